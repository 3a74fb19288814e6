/*
 * Supplies PostgreSQL dialect and Npgsql connection handling for the DBServer framework. DDL can
 * be preceded by a search_path command that points unqualified names at the configured schema.
 * Drops use native IF EXISTS, and group ids come from NEXTVAL on a sequence. Port and database
 * travel as their own Port and Database keys, both when parsing and when building connection
 * strings.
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
	// PostgreSQL, data acccess from Npgsql
	public class DBServerPostgreSQL : DBServer
	{
		protected override string CommandBeforeDDL(DB.DBParams AParams)
		{
			// No params or an empty schema gives an empty command. Otherwise schema gt gives SET
			// search_path='gt'; and any quote in the name is doubled.
			if (AParams == null || string.IsNullOrEmpty(AParams.Schema))
			{
				return "";
			}
			else
			{
				return string.Format("SET search_path='{0}';", AParams.Schema.Replace("'", "''"));
			}
		}
		protected override string GTDropDomain(string ADomain)
		{
			return string.Format("DROP DOMAIN IF EXISTS {0}", ADomain);
		}
		protected override string GTDropTable(string ATable)
		{
			return string.Format("DROP TABLE IF EXISTS {0}", ATable);
		}
		protected override string GTDropSequence(string ASequence)
		{
			return string.Format("DROP SEQUENCE IF EXISTS {0}", ASequence);
		}
		protected override string GTGroupInsert(string AName, Rights ARights)
		{
			string SafeName = AName == null ? null : AName.Replace("'", "''");
			// NEXTVAL takes the sequence name as a string literal, hence the quotes around {1}.
			// The group name's quotes are doubled.
			return string.Format("INSERT INTO {0}(GRP_ID, GRP_NAME, GRP_RIGHTS, GRP_PRIVILEGE) VALUES (NEXTVAL('{1}'), '{2}', '{3}', {4})\r\n;\r\n",
				GTDBConsts.GetTableName(GTDBConsts.GTTable.Group), GTDBConsts.GetSequenceName(GTDBConsts.GTSequence.Group), SafeName, ARights, (int) ARights.Privilege());
		}
		public DBServerPostgreSQL()
		{
			// 5432 is PostgreSQL's usual port, and the port flag is on because the connection
			// string carries a Port key.
			m_DefaultPort = 5432;
			m_DoShowPort = true;
			m_DoShowdatabase = true;
			m_DoShowListdatabase = true;
		}
		public override string Name()
		{
			return "POSTGRESQL";
		}
		public override string PrettyName()
		{
			return "PostgreSQL";
		}
		public override bool ParseConString(string AConString,
									 out string AServer,
									 out int APortNum,
									 out string ALogin,
									 out string APwd,
									 out string ADatabase)
		{
			DbConnectionStringBuilder ConStrBuilder = new DbConnectionStringBuilder();
			AServer = "";
			APortNum = 1;
			ALogin = "";
			APwd = "";
			ADatabase = "";
			try
			{
				ConStrBuilder.ConnectionString = AConString;
				// Keys match case-insensitively through ToUpper. A Port value that is not an
				// integer makes int.Parse throw, so the method returns false with the outputs
				// already reset to empty and port 1.
				foreach (string CurKey in ConStrBuilder.Keys)
				{
					if (CurKey.ToUpper() == "SERVER")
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
					if (CurKey.ToUpper() == "DATABASE")
					{
						ADatabase = ConStrBuilder[CurKey].ToString();
					}
					if (CurKey.ToUpper() == "PORT")
					{
						APortNum = int.Parse(ConStrBuilder[CurKey].ToString());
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
			DB.DBParams Params = base.BuildParams(AServer, AsPortNum, AUseSSPI, ALogin, APwd, ADatabase, ASchema, AAddConnectionString);
			ConStrBuilder.Add("Server", AServer);
			// The caller's port string is passed through unchecked. The password stays out of the
			// string and is stored encrypted in Params.Password unless integrated security is
			// used.
			ConStrBuilder.Add("Port", AsPortNum);
			if (Params.IntegratedSecurity)
			{
				ConStrBuilder.Add("Integrated Security", "SSPI");
			}
			else
			{
				ConStrBuilder.Add("User Id", ALogin);
				Params.Password = EncryptionHelper.Encrypt(APwd);
			}
			ConStrBuilder.Add("Database", ADatabase);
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
			try
			{
				ConStrBuilder.Add("Server", AServer);
				ConStrBuilder.Add("Port", AsPortNum);
				if (AUseSSPI)
				{
					ConStrBuilder.Add("Integrated Security", "SSPI");
				}
				else
				{
					ConStrBuilder.Add("User Id", ALogin);
					ConStrBuilder.Add("Password", APwd);
				}
				// A Database key is added even when ADatabase is empty, and this temporary
				// connection gets the plain password so that it can log in.
				ConStrBuilder.Add("Database", ADatabase);
				// The Npgsql provider factory creates the connection, and the database_name column
				// of the Databases schema collection fills the result. Any exception fills ErrMsg
				// from strListDatabaseKO instead.
				DbConnection LocalConnection = DbProviderFactories.GetFactory("Npgsql").CreateConnection();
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
				ResourceManager ResMan = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				ErrMsg = string.Format(ResMan.GetString("strListDatabaseKO"), E.Message);
				ResMan.ReleaseAllResources();
			}
			return Result;
		}
	}
}
