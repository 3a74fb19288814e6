/*
 * DB2 version of DBServer. It maps a DB2 connection string to and from the edit fields, builds the
 * group insert with a DB2 sequence, and lists databases through the registered DB2 provider
 * factory. The fixed DoDB2Ex flag picks the field layout. With false, the port and database fields
 * are hidden, and one server field holds either a bare database name or host:port/database;
 * ParseConString produces that text and BuildParams splits it again.
 */
using Soldebex.GT;
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Brarora
{
    public class DBServerDB2 : DBServer
    {
        /// <summary>
        /// True means separate server, port and database fields; false means a single combined
        /// server field. The constructor copies this flag into the show flags.
        /// </summary>
        bool DoDB2Ex = false;
        protected override string GTGroupInsert(string AName, Rights ARights)
        {
            // NEXTVAL FOR takes the group id from the group sequence. A null name becomes empty
            // and its quotes are doubled. The trailing "\r\n;" lets the init run split this out as
            // its own statement.
            return string.Format("INSERT INTO {0}(GRP_ID, GRP_NAME, GRP_RIGHTS, GRP_PRIVILEGE) VALUES (NEXTVAL FOR {1}, '{2}', '{3}', {4})\r\n;\r\n",
                GTDBConsts.GetTableName(GTDBConsts.GTTable.Group)
                , GTDBConsts.GetSequenceName(GTDBConsts.GTSequence.Group)
                , (AName ?? "").Replace("'", "''")
                , ARights.ToString()
                , (int)ARights.Privilege()

            );
        }
        public DBServerDB2()
        {
            // 50000 is only the default port; the database-list flag is off for this server.
            m_DefaultPort = 50000;
            m_DoShowPort = DoDB2Ex;
            m_DoShowdatabase = DoDB2Ex;
            m_DoShowListdatabase = false;
        }

        public override string Name() { return DBServerFactory.PRETTY_DB2; }
        public override string PrettyName() { return DBServerFactory.PRETTY_DB2; }

        /// <summary>
        /// Reads a connection string back into the edit fields, comparing keys in upper case. In
        /// the combined layout, SERVER and DATABASE are joined as server/database whichever key
        /// comes first: Server=h:50000;Database=D gives AServer h:50000/D. APortNum stays 1 unless
        /// the separate layout reads a port. Any exception returns false with whatever was filled
        /// so far.
        /// </summary>
        public override bool ParseConString(string AConString, out string AServer, out int APortNum, out string ALogin, out string APwd, out string ADatabase)
        {
            DbConnectionStringBuilder l_BU = new DbConnectionStringBuilder();
            AServer = "";
            APortNum = 1;
            ALogin = "";
            APwd = "";
            ADatabase = "";

            try
            {
                l_BU.ConnectionString = AConString;
                foreach (string key in l_BU.Keys)
                {
                    if ( DoDB2Ex )
                    {
                        if (key.ToUpper() == "SERVER")
                        {
                            // In the separate layout only a SERVER value ending in :digits is
                            // used: h:50000 gives host h and port 50000, and a port too large for
                            // Int32 throws, so the method returns false.
                            Regex myRegEx = new Regex(@"(.*):([0-9]+)$", RegexOptions.IgnoreCase);
                            Match m = myRegEx.Match(l_BU[key].ToString());
                            if (m.Success)
                            {
                                AServer = m.Groups[1].Value;
                                APortNum = Int32.Parse(m.Groups[2].Value);
                            }
                        }
                        if (key.ToUpper() == "DATABASE")
                        {
                            ADatabase = l_BU[key].ToString();
                        }
                    }
                    else
                    {
                        if (key.ToUpper() == "DATABASE")
                        {
                            if (AServer == "")
                            {
                                AServer = l_BU[key].ToString();
                            }
                            else
                            {
                                AServer = AServer + "/" + l_BU[key].ToString();
                            }
                        }

                        if (key.ToUpper() == "SERVER")
                        {
                            if (AServer == "")
                            {
                                AServer = l_BU[key].ToString();
                            }
                            else
                            {
                                AServer = l_BU[key].ToString() + "/" + AServer;
                            }
                        }
                    }
                    if (key.ToUpper() == "UID")
                    {
                        ALogin = l_BU[key].ToString();
                    }
                    if (key.ToUpper() == "PASSWORD")
                    {
                        APwd = l_BU[key].ToString();
                    }

                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reverse of ParseConString. In the combined layout, h:50000/D becomes Server=h:50000 and
        /// Database=D, and text without that shape is used whole as Database. Without integrated
        /// security, the password goes encrypted into DBParams.Password and not into the connection
        /// string.
        /// </summary>
        public override DB.DBParams BuildParams(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, string ASchema, string AAddConnectionString)
        {
            // 28/01/2014
            // Dans https://www-01.ibm.com/support/knowledgecenter/SSEPGG_10.1.0/com.ibm.swg.im.dbclient.adonet.ref.doc/doc/r0023428.html?lang=fr
            // je ne trouve pas d'équivalent au IntegratedSecurity=true de SQLSERVER
            // attention, UID=/; PWD=/n'a pas de sens : ce n'est pas  paramétré dans ce cas par l'utilisateur (en fait, il est auto paramétré)
            DbConnectionStringBuilder l_BU = new DbConnectionStringBuilder();
            DB.DBParams l_Params = base.BuildParams(AServer, AsPortNum, AUseSSPI, ALogin, APwd, ADatabase, ASchema, AAddConnectionString);

            if (DoDB2Ex)
            {
                l_BU.Add("Server", AServer + ":" + AsPortNum);
                l_BU.Add("Database", ADatabase);
            }
            else
            {
                Regex myRegEx = new Regex(@"(.*):([0-9]+)/(.*)$", RegexOptions.IgnoreCase);
                Match m = myRegEx.Match(AServer);
                if (m.Success)
                {
                    l_BU.Add("Server", m.Groups[1].Value + ":" + m.Groups[2].Value);
                    l_BU.Add("Database", m.Groups[3].Value);
                }
                else
                {
                    l_BU.Add("Database", AServer);
                }
            }
            if (l_Params.IntegratedSecurity)
            {
                l_BU.Add("UID", "/");
            }
            else
            {
                l_BU.Add("UID", ALogin);
                l_Params.Password = EncryptionHelper.Encrypt(APwd);
            }

            l_Params.ConnectionString = l_BU.ConnectionString;

            return l_Params;
        }

        /// <summary>
        /// Opens a short-lived connection and returns the database_name column of the provider's
        /// Databases schema. In the combined layout the whole server text is used as Database,
        /// without the split BuildParams does. On error, ErrMsg gets strListDatabaseKO with the
        /// exception message.
        /// </summary>
        public override List<string> ListDatabase(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, out string ErrMsg)
        {
            ErrMsg = "";
            List<string> l_lstDatabase = new List<string>();
            DbConnectionStringBuilder l_BU = new DbConnectionStringBuilder();
            try
            {
                if (DoDB2Ex)
                {
                    l_BU.Add("Server", AServer + ":" + AsPortNum);
                    l_BU.Add("Database", ADatabase);
                }
                else
                {
                    l_BU.Add("Database", AServer);
                }

                if (AUseSSPI)
                {
                    l_BU.Add("Integrated Security", "SSPI");
                }
                else
                {
                    l_BU.Add("UID", ALogin);
                    l_BU.Add("Password", APwd);
                }

                DbConnection Ado_Con = DbProviderFactories.GetFactory("IBM.Data.DB2").CreateConnection();
                Ado_Con.ConnectionString = l_BU.ConnectionString;
                Ado_Con.Open();

                DataTable dataTable = Ado_Con.GetSchema("Databases");
                // The connection can be closed before the rows are read, because GetSchema returns
                // a filled DataTable.
                Ado_Con.Close();

                foreach (DataRow dataTableRow in dataTable.Rows)
                {
                    l_lstDatabase.Add(dataTableRow["database_name"].ToString());
                }
            }
            catch (Exception e)
            {
                System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                ErrMsg = string.Format(l_rm.GetString("strListDatabaseKO"), e.Message);
                l_rm.ReleaseAllResources();
            }
            return l_lstDatabase;
        }

    }
}
