/*
 * Creates DBServer instances from a server-type key and tests database connections. A static table
 * maps upper-case keys to DBServer subclasses and is filled on first use. Each call builds a new
 * instance with Activator.CreateInstance, which needs a public parameterless constructor.
 * GetDBServerList builds one instance per key to filter and sort them, and TestDB connects once
 * and reports the repository version.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Soldebex.GT;
using Soldebex.GT.Database;
using System.Data.Common;
using System.Reflection;
using System.Resources;


namespace Brarora
{
    public sealed class DBServerFactory
    {
        /// <summary>
        /// Keys are stored in upper case and the requested name is upper-cased before lookup, so
        /// matching ignores case.
        /// </summary>
        private static readonly Dictionary<string, Type> m_DBServerClassesMapping = new Dictionary<string, Type>();
        private static bool m_Initialized = false;

        // Database Types
        public const string PRETTY_DB2 = "DB2";
        public const string PRETTY_FIREBIRD = "Firebird";
        public const string PRETTY_MYSQL = "MySQL";
        public const string PRETTY_ORACLE = "Oracle";
        public const string PRETTY_POSTGRESQL = "PostgreSQL";
        public const string PRETTY_SQLSERVER = "SQL Server 2005";
        public const string PRETTY_SQLSERVER2008 = "SQL Server 2008";
        public const string PRETTY_SQLSERVER2012 = "SQL Server 2012";
        public const string PRETTY_SQLSERVER2014 = "SQL Server 2014";
        public const string PRETTY_SQLSERVER2016 = "SQL Server 2016";
        public const string PRETTY_SQLSERVER2017 = "SQL Server 2017";
        public const string PRETTY_EMBFIREBIRD = "Embedded FireBird";

        /// <summary>
        /// Fills the table only once; m_Initialized prevents the duplicate-key exception
        /// Dictionary.Add would throw on a second pass.
        /// </summary>
        static void InitDBFactory()
        {
            if (m_Initialized)
            {
                return;
            }

            m_DBServerClassesMapping.Add("SQLSERVER", typeof(Brarora.DBServerMSSQL));
            m_DBServerClassesMapping.Add("POSTGRESQL", typeof(Brarora.DBServerPostgreSQL));
            m_DBServerClassesMapping.Add("ORACLE", typeof(Brarora.DBServerOracle));
            m_DBServerClassesMapping.Add(PRETTY_DB2.ToUpper(), typeof(Brarora.DBServerDB2));
            m_DBServerClassesMapping.Add("SQLSERVER2008", typeof(Brarora.DBServerMSSQL2008));
            m_DBServerClassesMapping.Add("SQLSERVER2012", typeof(Brarora.DBServerMSSQL2012));
            m_DBServerClassesMapping.Add("SQLSERVER2014", typeof(Brarora.DBServerMSSQL2014));
            m_DBServerClassesMapping.Add("SQLSERVER2016", typeof(Brarora.DBServerMSSQL2016));
            m_DBServerClassesMapping.Add("SQLSERVER2017", typeof(Brarora.DBServerMSSQL2017));
            m_DBServerClassesMapping.Add("EMBFIREBIRD", typeof(Brarora.DBServerEmbFireBird));

            m_Initialized = true;
        }

        public static DBServer CreateDBServer(string ADatabaseServerClass)
        {
            InitDBFactory();
            Type DBServerClass;

            // A key outside the table, such as "Firebird", throws. The PRETTY_ names are display
            // texts, and only some of them match a key.
            if (!m_DBServerClassesMapping.TryGetValue(ADatabaseServerClass.ToUpperInvariant(), out DBServerClass))
            {
                throw new Exception("Unsupported database server " + ADatabaseServerClass);
            }

            return (DBServer)Activator.CreateInstance(DBServerClass);
        }

        /// <summary>
        /// A server is kept when it supports a requested base: the GT base when AGTBaseCompatible
        /// is set, or the client base when AClientBaseCompatible is set. With both false the list
        /// is empty. Sorting uses string.CompareTo on PrettyName, which is culture-sensitive.
        /// </summary>
        public static List<DBServer> GetDBServerList(bool AGTBaseCompatible, bool AClientBaseCompatible)
        {
            List<DBServer> ADBServerList = new List<DBServer>();

            InitDBFactory();
            foreach (string key in m_DBServerClassesMapping.Keys)
            {
                DBServer ADBServer = CreateDBServer(key);
                if ((ADBServer.GTBaseCompatible() && AGTBaseCompatible) || (ADBServer.ClientBaseCompatible() && AClientBaseCompatible))
                {
                    ADBServerList.Add(ADBServer);
                }
            }

            ADBServerList.Sort((DBServer b1, DBServer b2) => { return b1.PrettyName().CompareTo(b2.PrettyName()); });
            return ADBServerList;
        }

        /// <summary>
        /// Returns -1 when the connection fails. It returns 0 when the connection works but no
        /// version is read (IsRepo false, a NULL value or a read error), and the stored VER_VERSION
        /// otherwise. ErrMsg carries any failure text, and the wait cursor is restored before
        /// returning.
        /// </summary>
        public static int TestDB(DB.DBParams Aparams, bool IsRepo, out string ErrMsg)
        {
            ErrMsg = "";
            Cursor l_cursor = frmMain.SetWaitCursor();
            DB aDB = null;
            int l_Version = -1;
            System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            try
            {
                aDB = DB.CreateAndConnectDB(Aparams, IsRepo, out ErrMsg);
                if (aDB == null)
                {
                    ErrMsg = string.Format(l_rm.GetString("strBaseConKO"), ErrMsg);
                }
                else
                {
                    l_Version = 0;

                    if (IsRepo)
                    {
                        DBCommand _cmd = null;
                        string cmd_txt;
                        cmd_txt = string.Format("SELECT VER_VERSION FROM {0}", aDB.GTTableName(GTDBConsts.GTTable.Version));
                        try
                        {
                            _cmd = aDB.CreateCommand(cmd_txt);
                            object overs = _cmd.ExecuteScalar();
                            if (!Convert.IsDBNull(overs))
                            {
                                l_Version = Convert.ToInt32(overs);
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrMsg = string.Format(l_rm.GetString("strRepoVerKO"), ex.Message);
                        }
                        if (_cmd != null)
                        {
                            _cmd.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrMsg = string.Format(l_rm.GetString("strBaseConKO"), e.Message);
            }
            if (aDB != null)
            {
                aDB.Disconnect();
            }
            Cursor.Current = l_cursor;
            return l_Version;
        }
    }
}
