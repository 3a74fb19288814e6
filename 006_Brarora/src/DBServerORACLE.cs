/*
 * Supplies Oracle SQL and connection handling for the DBServer framework. The public DoOracleEx
 * flag chooses between two Data Source forms, a bare alias or host:port/service, and
 * ParseConString, BuildParams and ListDatabase all branch on it, so it has to be set before they
 * are called. Group ids come from a real sequence through NEXTVAL, and ListDatabase lists
 * databases through a temporary connection from the Oracle.DataAccess.Client provider factory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Resources;
using System.Text.RegularExpressions;
using Soldebex.GT;
using Soldebex.GT.Database;

namespace Brarora
{
	// Oracle, data acccess from Oracle.DataAccess.Client
	public class DBServerOracle : DBServer
	{
		public bool DoOracleEx = false;

		protected override string GTDropTable(string ATable)
		{
			// PURGE drops the table without keeping it in Oracle's recycle bin, so the name is
			// free at once.
			return string.Format("DROP TABLE {0} PURGE", ATable);
		}
		protected override string GTGroupInsert(string AName, Rights ARights)
		{
			string SafeName = AName == null ? null : AName.Replace("'", "''");
			// Oracle requires a FROM clause, so the sequence's NEXTVAL is selected from DUAL to
			// feed the insert. Quotes in the name are doubled.
			return string.Format("INSERT INTO {0}(GRP_ID, GRP_NAME, GRP_RIGHTS, GRP_PRIVILEGE) SELECT {1}.NEXTVAL, '{2}', '{3}', {4} FROM DUAL\r\n;\r\n",
				GTDBConsts.GetTableName(GTDBConsts.GTTable.Group), GTDBConsts.GetSequenceName(GTDBConsts.GTSequence.Group), SafeName, ARights, (int) ARights.Privilege());
		}
		public DBServerOracle()
		{
			m_DefaultPort = 1521;
			// These flags copy DoOracleEx as it is when the constructor runs, which is its
			// initializer value false. Setting the field later does not change them.
			m_DoShowPort = DoOracleEx;
			m_DoShowdatabase = DoOracleEx;
			m_DoShowListdatabase = false;
		}
		public override string Name()
		{
			return "ORACLE";
		}
		public override string PrettyName()
		{
			return "Oracle";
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
				foreach (string CurKey in ConStrBuilder.Keys)
				{
					if (CurKey.ToUpper() == "DATA SOURCE")
					{
						// Data Source=host:port/service_name for ODP.Net
						if (DoOracleEx)
						{
							// The greedy first group takes everything up to the last colon that is
							// followed by digits and a slash. For example, dbhost:1521/ORCL gives
							// server dbhost, port 1521 and database ORCL. With no match the
							// outputs keep their defaults.
							Regex RC = new Regex(@"(.*):([0-9]+)/(.*)$", RegexOptions.IgnoreCase);
							Match M = RC.Match(ConStrBuilder[CurKey].ToString());
							if (M.Success)
							{
								AServer = M.Groups[1].Value;
								APortNum = int.Parse(M.Groups[2].Value);
								ADatabase = M.Groups[3].Value;
							}
						}
						else
						{
							AServer = ConStrBuilder[CurKey].ToString();
						}
					}
					if (CurKey.ToUpper() == "USER ID")
					{
						ALogin = ConStrBuilder[CurKey].ToString();
					}
					if (CurKey.ToUpper() == "PASSWORD")
					{
						APwd = ConStrBuilder[CurKey].ToString();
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
			if (DoOracleEx)
			{
				// The database reaches the connection string only in DoOracleEx mode, as the
				// service part of Data Source; there is no separate catalog key.
				ConStrBuilder.Add("Data Source", AServer + ":" + AsPortNum + "/" + ADatabase);
			}
			else
			{
				ConStrBuilder.Add("Data Source", AServer);
			}
			if (Params.IntegratedSecurity)
			{
				// A User Id of / asks Oracle for operating-system authentication, so no login or
				// password is stored.
				ConStrBuilder.Add("User Id", "/");
			}
			else
			{
				ConStrBuilder.Add("User Id", ALogin);
				Params.Password = EncryptionHelper.Encrypt(APwd);
			}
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
				if (DoOracleEx)
				{
					ConStrBuilder.Add("Data Source", AServer + ":" + AsPortNum + "/" + ADatabase);
				}
				else
				{
					ConStrBuilder.Add("Data Source", AServer);
				}
				if (AUseSSPI)
				{
					ConStrBuilder.Add("Integrated Security", "SSPI");
				}
				else
				{
					ConStrBuilder.Add("User Id", ALogin);
					ConStrBuilder.Add("Password", APwd);
				}
				// Same flow as the other servers: connect, read the Databases schema collection,
				// close, and copy its database_name column. Failures end up in ErrMsg through
				// strListDatabaseKO.
				DbConnection LocalConnection = DbProviderFactories.GetFactory("Oracle.DataAccess.Client").CreateConnection();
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
