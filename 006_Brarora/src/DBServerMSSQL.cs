/*
 * Generates SQL Server dialect and connection handling for the DBServer framework. The GT*
 * overrides return T-SQL fragments: drops guarded by IF EXISTS so scripts can be rerun, and group
 * inserts that get their ids by executing a NextVal_ stored procedure, which together with a table
 * of the same name makes up a sequence here. ParseConString and BuildParams convert between a
 * connection string and separate fields, with the provider taken from the virtual
 * GetProviderString so that the version subclasses only swap it. ListDatabase opens a temporary
 * SqlClient connection to list databases, and GetInitGTBaseScript assembles the creation script
 * from embedded resources.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Resources;
using Soldebex.GT;
using Soldebex.GT.Database;

namespace Brarora
{
	// SQL Server, data acccess from System.Data.SqlClient
	public class DBServerMSSQL : DBServer
	{
		protected virtual string GetProviderString()
		{
			return "SQLOLEDB";
		}
		protected override string GTCharFunc()
		{
			return "CHAR";
		}
		protected override string GTConcatOperator()
		{
			return "+";
		}
		protected override string GTDropDomain(string ADomain)
		{
			// A domain is a user-defined type here, so it is looked up in sys.types, and the IF
			// EXISTS guard keeps the script from failing when the type is absent.
			return string.Format("IF EXISTS (SELECT * FROM sys.types WHERE name = N'{0}')\r\n" +
				"DROP TYPE {0}", ADomain);
		}
		protected override string GTDropTable(string ATable)
		{
			return string.Format("IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'{0}') AND type in (N'U'))\r\n" +
				"DROP TABLE {0}", ATable);
		}
		protected override string GTDropSequence(string ASequence)
		{
			// A sequence is two objects here, a table named after it and a NextVal_ procedure, and
			// each one is dropped under its own existence check.
			return string.Format("IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'{0}') AND type in (N'U'))\r\n" +
				"DROP TABLE {0}\r\n;\r\n" +
				"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'NextVal_{0}') AND type in (N'P', N'PC'))\r\n" +
				"DROP PROCEDURE NextVal_{0}", ASequence);
		}
		protected override string GTGroupInsert(string AName, Rights ARights)
		{
			// Quotes are doubled, so O'Neil becomes O''Neil inside the literal. ARights goes in
			// through its ToString form and the privilege as its integer value.
			string SafeName = AName == null ? null : AName.Replace("'", "''");
			// The procedure's return value becomes GRP_ID through EXEC @var =, so the id fetch and
			// the insert must stay in this one batch.
			return string.Format("DECLARE @NewIdForGroup D_N_ID\r\n" +
				"EXEC @NewIdForGroup = NextVal_{0}\r\n" +
				"INSERT INTO {1}(GRP_ID, GRP_NAME, GRP_RIGHTS, GRP_PRIVILEGE) VALUES (@NewIdForGroup, '{2}', '{3}', {4})\r\n;\r\n",
				GTDBConsts.GetSequenceName(GTDBConsts.GTSequence.Group), GTDBConsts.GetTableName(GTDBConsts.GTTable.Group), SafeName, ARights, (int)ARights.Privilege());
		}
		public DBServerMSSQL()
		{
			// Port 1 is the default and the port flag is off, since the SQL Server connection
			// strings built here carry no port key.
			m_DefaultPort = 1;
			m_DoShowPort = false;
			m_DoShowdatabase = true;
			m_DoShowListdatabase = true;
		}
		public override string Name()
		{
			return "SQLSERVER";
		}
		public override string PrettyName()
		{
			return "SQL Server 2005";
		}
		public override bool ParseConString(string AConString,
									 out string AServer,
									 out int APortNum,
									 out string ALogin,
									 out string APwd,
									 out string ADatabase)
		{
			DbConnectionStringBuilder ConStrBuilder = new DbConnectionStringBuilder();
			// Outputs are reset first so every out value is assigned even on failure. APortNum
			// stays 1 because no port key is read. A malformed string makes the ConnectionString
			// setter throw, giving false.
			AServer = "";
			APortNum = 1;
			ALogin = "";
			APwd = "";
			ADatabase = "";
			try
			{
				ConStrBuilder.ConnectionString = AConString;
				// Keys are compared upper-cased, so data source and Data Source both match, and
				// unrecognised keys are ignored.
				foreach (string CurKey in ConStrBuilder.Keys)
				{
					if (CurKey.ToUpper() == "DATA SOURCE")
					{
						AServer = ConStrBuilder[CurKey].ToString();
					}
					if (CurKey.ToUpper() == "USER ID")
					{
						ALogin = ConStrBuilder[CurKey].ToString();
					}
					if (CurKey.ToUpper() == "PASSWORD")
					{
						APwd = ConStrBuilder[CurKey].ToString();
					}
					if (CurKey.ToUpper() == "INITIAL CATALOG")
					{
						ADatabase = ConStrBuilder[CurKey].ToString();
					}
				}
			}
			catch
			{
				return false;
			}
			return true;
		}
		public override DB.DBParams BuildParams(string AServer,
												string AsPortNum,
												bool AUseSSPI,
												string ALogin,
												string APwd,
												string ADatabase,
												string ASchema,
												string AAddConnectionString)
		{
			DbConnectionStringBuilder ConStrBuilder = new DbConnectionStringBuilder();
			// Starts from the base parameters and adds an OLE DB connection string. The password
			// is never written into it but kept encrypted in Params.Password, and with integrated
			// security no login is stored.
			DB.DBParams Params = base.BuildParams(AServer, AsPortNum, AUseSSPI, ALogin, APwd, ADatabase, ASchema, AAddConnectionString);
			ConStrBuilder.Add("Provider", GetProviderString());
			ConStrBuilder.Add("Data Source", AServer);
			if (Params.IntegratedSecurity)
			{
				ConStrBuilder.Add("Integrated Security", "SSPI");
			}
			else
			{
				ConStrBuilder.Add("User Id", ALogin);
				Params.Password = EncryptionHelper.Encrypt(APwd);
			}
			ConStrBuilder.Add("Initial Catalog", ADatabase);
			Params.ConnectionString = ConStrBuilder.ConnectionString;
			return Params;
		}
		public override List<string> ListDatabase(string AServer,
												  string AsPortNum,
												  bool AUseSSPI,
												  string ALogin,
												  string APwd,
												  string ADatabase,
												  out string ErrMsg)
		{
			ErrMsg = "";
			List<string> Result = new List<string>();
			DbConnectionStringBuilder ConStrBuilder = new DbConnectionStringBuilder();
			bool DoUseInitialCatalog = false;
			try
			{
				ConStrBuilder.Add("Data Source", AServer);
				if (AUseSSPI)
				{
					ConStrBuilder.Add("Integrated Security", "SSPI");
				}
				else
				{
					ConStrBuilder.Add("User Id", ALogin);
					ConStrBuilder.Add("Password", APwd);
				}
				if ((ADatabase != "") & DoUseInitialCatalog)
				{
					ConStrBuilder.Add("Initial Catalog", ADatabase);
				}
				// This temporary connection gets the plain password and is opened only to read the
				// Databases schema collection, whose database_name column becomes the result.
				DbConnection LocalConnection = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection();
				LocalConnection.ConnectionString = ConStrBuilder.ConnectionString;
				LocalConnection.Open();
				DataTable DBSchema = LocalConnection.GetSchema("Databases");
				LocalConnection.Close();
				foreach (DataRow Row in DBSchema.Rows)
				{
					Result.Add(Row["database_name"].ToString());
				}
			}
			catch (Exception E)
			{
				// On any exception ErrMsg gets the localized strListDatabaseKO text with the
				// exception message as {0}. Names gathered so far are still returned, so an empty
				// ErrMsg is the success signal.
				System.Resources.ResourceManager ResMan = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				ErrMsg = string.Format(ResMan.GetString("strListDatabaseKO"), E.Message);
				ResMan.ReleaseAllResources();
			}
			return Result;
		}
		public override string GetInitGTBaseScript(DB.DBParams AParams)
		{
			System.Resources.ResourceManager ResMan = new System.Resources.ResourceManager("Brarora.ScriptDB", this.GetType().Assembly);
			try
			{
				// The script is the resource keyed by Name(), then SQLServerSequences, then the
				// default messages and groups. The finally releases the resource manager even if a
				// lookup throws.
				return ResMan.GetString(Name()) + ResMan.GetString("SQLServerSequences") +
					   GTGetDefaultMessagesInsert() + GTGetDefaultGroupsInsert();
			}
			finally
			{
				ResMan.ReleaseAllResources();
			}
		}
	}
}
