/*
 * Base class for each database server kind. It builds the SQL scripts that create, upgrade and
 * drop the GT schema, and runs them over a DB connection. Script text comes from the ScriptDB
 * resources keyed by Name(), with CommandBeforeDDL in front and generated default-message and
 * group inserts after it. Statements are joined with "\r\n;" and split again on that separator,
 * one command per piece. ReinitGTBase drops everything through DeleteGTBase and then runs the init
 * script; UpgradeGTBase reads the stored version and runs the step scripts up to
 * GTDBConsts.I_DB_VERSION.
 */
using Soldebex.GT;
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Brarora
{
    public abstract class DBServer
    {
        // initialized within our derived classes
        protected int m_DefaultPort;
        protected bool m_DoShowPort;
        protected bool m_DoShowdatabase;
        protected bool m_DoShowListdatabase;
        public int DefaultPort { get { return m_DefaultPort; } }
        public bool DoShowPort { get { return m_DoShowPort; } }
        public bool DoShowdatabase { get { return m_DoShowdatabase; } }
        public bool DoShowListdatabase { get { return m_DoShowListdatabase; } }
        public abstract string Name();
        public abstract string PrettyName();
        public abstract List<string> ListDatabase(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, out string ErrMsg);
        public override string ToString() { return PrettyName(); }
        /// <summary>
        /// DBServerFactory.GetDBServerList uses these two flags to decide whether a server is
        /// offered for the GT base, the client base or both; the base class answers true to both.
        /// </summary>
        public virtual bool GTBaseCompatible() { return true; }
        public virtual bool ClientBaseCompatible() { return true; }
        /// <summary>
        /// Embedded servers work on a database file: reinit creates it with CreateDatabase, delete
        /// removes it with DropDatabase, and the init and upgrade runs open no explicit
        /// transaction.
        /// </summary>
        public virtual bool IsEmbededServer() { return false; }
        /// <summary>
        /// These file operations do nothing in the base class and return an empty message, which
        /// the callers here read as success.
        /// </summary>
        public virtual void CreateDatabase(string aFileName, out string Errmsg) { Errmsg = ""; }
        public virtual void DropDatabase(string aFileName, out string Errmsg) { Errmsg = ""; }
        public virtual void Compact(string aFileName, string bFileName, out string Errmsg) { Errmsg = ""; }
        public virtual void Bacukp(string aFileName, string bFileName, out string Errmsg) { Errmsg = ""; }
        public virtual void Restore(string aFileName, string bFileName, out string Errmsg) { Errmsg = ""; }
        /// <summary>
        /// The base parse fills nothing: every output is empty or zero and it returns false.
        /// </summary>
        public virtual bool ParseConString(string AConString, out string AServer, out int APortNum, out string ALogin, out string APwd, out string ADatabase)
        {
            AServer = "";
            APortNum = 0;
            ALogin = "";
            APwd = "";
            ADatabase = "";
            return false;
        }
        /// <summary>
        /// Fills only the fields shared by every server and ignores server, port, login, password
        /// and database; overrides build the connection string and password from those.
        /// </summary>
        public virtual DB.DBParams BuildParams(string AServer, string AsPortNum, bool AUseSSPI, string ALogin, string APwd, string ADatabase, string ASchema, string AAddConnectionString)
        {
            return new DB.DBParams
            {
                Schema = ASchema,
                TypeName = Name(),
                AddConnectionString = AAddConnectionString,
                IntegratedSecurity = AUseSSPI
            };
        }
        /// <summary>
        /// Order matters: CommandBeforeDDL, then the creation script stored under Name(), then the
        /// default-message and default-group inserts, which need the created tables. The base
        /// GTGroupInsert throws NotSupportedException, so this method throws for any server that
        /// does not override it. A missing resource string gives null, which concatenates as empty.
        /// </summary>
        public virtual string GetInitGTBaseScript(DB.DBParams AParams)
        {
            System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.ScriptDB", this.GetType().Assembly);

            try
            {
                return CommandBeforeDDL(AParams) + l_rm.GetString(Name()) + GTGetDefaultMessagesInsert() + GTGetDefaultGroupsInsert();
            }
            finally
            {
                l_rm.ReleaseAllResources();
            }
        }
        /// <summary>
        /// Joins the step scripts from ifrom to ito after CommandBeforeDDL. Example: ifrom 22 and
        /// ito 24 with Name() MSSQL reads MSSQL_22to23, then MSSQL_23to24. When ifrom is not below
        /// ito, only the prefix is returned.
        /// </summary>
        public virtual string GetUpgradeGTBaseScript(DB.DBParams AParams, int ifrom, int ito)
        {
            System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.ScriptDB", this.GetType().Assembly);
            string l_Command = CommandBeforeDDL(AParams);
            try
            {
                for (int i = ifrom; i < ito; i++)
                {
                    string l_resname = Name() + "_" + i.ToString() + "to" + (i + 1).ToString();
                    // NameXX_XXtoXX
                    // Sample MSSQL_22to23
                    l_Command += l_rm.GetString(l_resname);
                }
                return l_Command;
            }
            catch
            {
                return "";
            }
            finally
            {
                l_rm.ReleaseAllResources();
            }
        }
        /// <summary>
        /// Each statement ends with "\r\n;\r\n\r\n", so DeleteGTBase can split the script on
        /// "\r\n;".
        /// </summary>
        public string GetDropGTBaseScript(DB.DBParams AParams)
        {
            StringBuilder l_sb = new StringBuilder("");

            l_sb.Append(CommandBeforeDDL(AParams));
            // Tables are dropped in the reverse of GTTablesCreateOrdered, so each table goes
            // before the ones created ahead of it.
            for (int i = GTDBConsts.GTTablesCreateOrdered.Length - 1; i >= 0; i--)
            {
                l_sb.Append(GTDropTable(GTDBConsts.GetTableName(GTDBConsts.GTTablesCreateOrdered[i])));
                l_sb.Append("\r\n;\r\n\r\n");
            }

            foreach (GTDBConsts.GTSequence gt in Enum.GetValues(typeof(GTDBConsts.GTSequence)))
            {
                l_sb.Append(GTDropSequence(GTDBConsts.GetSequenceName(gt)));
                l_sb.Append("\r\n;\r\n\r\n");
            }
            // Domains come last. The base GTDropDomain returns an empty string, so nothing is
            // added unless a derived server supplies a drop statement.
            for (int i = 0; i < GTDBConsts.GTDomains.Length; i++)
            {
                string str = GTDropDomain(GTDBConsts.GTDomains[i]);
                if (!string.IsNullOrEmpty(str))
                {
                    l_sb.Append(str);
                    l_sb.Append("\r\n;\r\n\r\n");
                }
            }
            return l_sb.ToString();
        }

        /// <summary>
        /// Runs the init script one statement at a time in a single transaction, except on embedded
        /// servers. It returns at the first failing statement with strInitKO and skips the commit;
        /// the finally block still disconnects.
        /// </summary>
        private void ReinitGTBaseSplit(DB.DBParams aDBParams, out string ErrMsg)
        {
            ErrMsg = "";

            // Connexion à la BD
            DB aDB = null;
            System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

            try
            {
                // On failure CreateAndConnectDB returns null and leaves its reason in ErrMsg; that
                // reason is wrapped in strBaseConKO.
                aDB = DB.CreateAndConnectDB(aDBParams, true, out ErrMsg);
                if (aDB == null)
                {
                    ErrMsg = string.Format(l_rm.GetString("strBaseConKO"), ErrMsg);
                    l_rm.ReleaseAllResources();
                    return;
                }
                const string strSeparator = "\r\n;";
                string[] Sep = new string[] { strSeparator };
                // The separator matches the terminators of the generated inserts;
                // RemoveEmptyEntries drops the empty pieces, such as the one after the last
                // separator.
                string[] strSQLInstr = GetInitGTBaseScript(aDBParams).Split(Sep, StringSplitOptions.RemoveEmptyEntries);
                int x = 0;
                if (!IsEmbededServer())
                {
                    aDB.BeginTransaction();
                }
                for (int cpt = 0; cpt < strSQLInstr.Length; cpt++)
                {
                    // Only CR and LF are trimmed; x counts the statements actually sent.
                    string strInstr = strSQLInstr[cpt].Trim(new char[] { '\n', '\r' });
                    if (!String.IsNullOrEmpty(strInstr))
                    {
                        x++;
                        using (DBCommand l_dbc = aDB.CreateCommand(strInstr))
                        {
                            try
                            {
                                l_dbc.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                ErrMsg = string.Format(l_rm.GetString("strInitKO"), ex.Message);
                                l_rm.ReleaseAllResources();
                                return;
                            }
                        }

                    }
                }
                // A script with no statements is reported as strInitKO2 and is never committed.
                if (x == 0)
                {
                    ErrMsg = l_rm.GetString("strInitKO2");
                    l_rm.ReleaseAllResources();
                    return;
                }
                if (!IsEmbededServer())
                {
                    aDB.CommitTransaction();
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-statement handler, such as building the script
                // or beginning or committing the transaction.
                ErrMsg = string.Format(l_rm.GetString("strInitKO"), e.Message);
            }
            finally
            {
                // Déconnexion
                if (aDB != null)
                {
                    aDB.Disconnect();
                }
            }
            l_rm.ReleaseAllResources();
        }

        private void UpdgradeGTModels(DB ADB)
        {
            // The action and procedure model tables that older versions emptied here are gone from this
            // schema, and T_MODELE_MDL holds the models ModeleUpgrader rewrites: nothing is deleted.
            ModeleUpgrader.ProcessUpgrade(ADB);
        }

        /// <summary>
        /// Recomputes GRP_PRIVILEGE for every group on the caller's connection. All rows are read
        /// first, and the reader is closed before any UPDATE runs, so no second command executes
        /// while it is open.
        /// </summary>
        private void UpdgradeGTGroups(DB ADB)
        {
            // read all groups
            List<Group> groups = new List<Group>();

            const string cstrCmd = "SELECT G.GRP_ID, G.GRP_NAME, G.GRP_RIGHTS, G.GRP_PRIVILEGE FROM {0} G";
            using (DBCommand l_dbc = ADB.CreateCommand(string.Format(cstrCmd, ADB.GTTableName(GTDBConsts.GTTable.Group))))
            {
                using (DbDataReader l_dbr = l_dbc.ExecuteReader())
                {
                    while (l_dbr.Read())
                    {
                        // A NULL privilege becomes null, and Convert.ToInt32(null) gives 0, so
                        // such a group is built with privilege 0.
                        object GRP_PRIVILEGE = l_dbr.GetValue(3);
                        if (Convert.IsDBNull(GRP_PRIVILEGE))
                        {
                            GRP_PRIVILEGE = null;
                        }

                        Group grp = new Group(
                            Convert.ToInt64(l_dbr.GetValue(0))
                            , l_dbr.GetString(1), Convert.ToString(l_dbr.GetValue(2))
                            , (UserPrivilege)Convert.ToInt32(GRP_PRIVILEGE));

                        groups.Add(grp);
                    }
                }
            }

            foreach (Group g in groups)
            {
                // The stored privilege is the value of g.Rights.Privilege(), not the value just
                // read; both numbers are formatted straight into the statement text.
                using (DBCommand l_cmd = ADB.CreateCommand(string.Format(
                    "UPDATE {0} SET GRP_PRIVILEGE = {1} WHERE GRP_ID = {2}"
                    , ADB.GTTableName(GTDBConsts.GTTable.Group)
                    , (int)g.Rights.Privilege(), g.Id)))
                {
                    l_cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads VER_VERSION and runs the step scripts from it to I_DB_VERSION. Then it runs the
        /// model and group rewrites the old version calls for and clears all sessions, all in one
        /// transaction except on embedded servers. It returns at the first failing statement
        /// without committing.
        /// </summary>
        private void UpgradeGTBaseSplit(DB.DBParams aDBParams, out string ErrMsg)
        {
            ErrMsg = "";


            // Connexion à la BD
            DB aDB = null;
            int Version = 0;
            System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

            try
            {
                aDB = DB.CreateAndConnectDB(aDBParams, true, out ErrMsg);
                if (aDB == null)
                {
                    ErrMsg = string.Format(l_rm.GetString("strBaseConKO"), ErrMsg);
                    l_rm.ReleaseAllResources();
                    return;
                }
                string cmd_txt = string.Format("SELECT VER_VERSION FROM {0}", aDB.GTTableName(GTDBConsts.GTTable.Version));
                DBCommand _cmd = null;
                try
                {
                    _cmd = aDB.CreateCommand(cmd_txt);
                    object overs = _cmd.ExecuteScalar();
                    if (!Convert.IsDBNull(overs))
                    {
                        Version = Convert.ToInt32(overs);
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
                // Version 0 means the value was NULL or could not be read. Nothing is changed; a
                // read error stays in ErrMsg, while a NULL version returns with an empty message.
                if (Version == 0)
                {
                    l_rm.ReleaseAllResources();
                    return;
                }
                const string strSeparator = "\r\n;";
                string[] Sep = new string[] { strSeparator };
                string[] strSQLInstr = GetUpgradeGTBaseScript(aDBParams, Version, GTDBConsts.I_DB_VERSION).Split(Sep, StringSplitOptions.RemoveEmptyEntries);
                int x = 0;
                if (!IsEmbededServer())
                {
                    aDB.BeginTransaction();
                }
                for (int cpt = 0; cpt < strSQLInstr.Length; cpt++)
                {
                    string strInstr = strSQLInstr[cpt].Trim(new char[] { '\n', '\r' });

                    if (!String.IsNullOrEmpty(strInstr))
                    {
                        x++;
                        using (DBCommand l_dbc = aDB.CreateCommand(strInstr))
                        {
                            try
                            {
                                l_dbc.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                ErrMsg = string.Format(l_rm.GetString("strUpgKO"), ex.Message);
                                l_rm.ReleaseAllResources();
                                return;
                            }
                        }
                    }
                }
                // With the base CommandBeforeDDL, a database already at I_DB_VERSION gives an
                // empty script and ends here with strUpgKO2.
                if (x == 0)
                {
                    ErrMsg = l_rm.GetString("strUpgKO2");
                    l_rm.ReleaseAllResources();
                    return;
                }

                // The model and group rewrites run after the step scripts, on the same connection
                // and transaction.
                if (Version < GTDBConsts.I_DB_MIN_UPGRADEMODELS_VERSION)
                {
                    // délégation : we must upgrade all models
                    UpdgradeGTModels(aDB);
                }
                if (Version < GTDBConsts.I_DB_MIN_UPGRADEGROUPS_VERSION)
                {
                    // we must upgrade all groups
                    UpdgradeGTGroups(aDB);
                }

                // cleanup all active sessions
                Session.CleanupAllSessions(aDB);
                
                if (!IsEmbededServer())
                {
                    aDB.CommitTransaction();
                }
            }
            catch (Exception e)
            {
                ErrMsg = string.Format(l_rm.GetString("strUpgKO"), e.Message);
            }
            finally
            {
                // Déconnexion
                if (aDB != null)
                {
                    aDB.Disconnect();
                }
            }
            l_rm.ReleaseAllResources();
        }

        // some database bugware
        protected virtual string CommandBeforeDDL(DB.DBParams AParams)
        {
            // Placed in front of the init, upgrade and drop scripts; the base adds nothing.
            return "";
        }
        protected virtual string GTCharFunc()
        {
            return "CHR";
        }
        protected virtual string GTConcatOperator()
        {
            return "||";
        }
        /// <summary>
        /// Turns text into a SQL string expression with no raw line breaks. Quotes are doubled, and
        /// each CRLF becomes CHR(13) and CHR(10) joined by the concatenation operator. Example:
        /// a'b, CRLF, c gives 'a''b' || CHR(13) || CHR(10) || 'c'. This also keeps a body line that
        /// starts with ; from matching the "\r\n;" separator. Null or empty input gives an empty
        /// string.
        /// </summary>
        protected virtual string GTQuoteAndRemoveCRLFForInsert(string AString)
        {
            if (string.IsNullOrEmpty(AString))
            {
                return "";
            }
            // c€est moche : mais confirmé par Microsoft : http://support.microsoft.com/kb/32990/fr
            string[] st = AString.Replace("'", "''").Split(new string[] { "\r\n" }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder("");
            for (int i = 0; i < st.Length - 1; i++)
            {
                string s = st[i];
                if (!string.IsNullOrEmpty(s))
                {
                    sb.Append(string.Format("'{0}' {1}", s, GTConcatOperator()));
                }
                sb.Append(string.Format(" {0}(13) {1} {0}(10) {1} ", GTCharFunc(), GTConcatOperator()));
            }
            // The last piece is always quoted, even when empty, so text ending in CRLF ends with
            // ''.
            sb.Append("'" + st.Last() + "'");
            return sb.ToString();
        }

        /// <summary>
        /// Overrides must end each statement with their own "\r\n;", since GTGetDefaultGroupsInsert
        /// adds only "\r\n" after each one.
        /// </summary>
        protected virtual string GTGroupInsert(string AName, Rights ARights)
        {
            throw new System.NotSupportedException();
        }

        protected virtual string GTDropDomain(string ADomain)
        {
            return "";
        }

        protected virtual string GTDropSequence(string ASequence)
        {
            return string.Format("DROP SEQUENCE {0}", ASequence);
        }

        protected virtual string GTDropTable(string ATable)
        {
            return string.Format("DROP TABLE {0}", ATable);
        }

        protected string GTGetDefaultGroupsInsert()
        {
            StringBuilder aSB = new StringBuilder();

            aSB.Append(GTGroupInsert("Gestionnaire", new RightsDefaultGestionnaire()));
            aSB.Append("\r\n");
            aSB.Append(GTGroupInsert("Gestionnaire de suivi", new RightsDefaultGestionnaireSuivi()));
            aSB.Append("\r\n");
            aSB.Append(GTGroupInsert("Valideur", new RightsValidatorOnly()));
            aSB.Append("\r\n");
            aSB.Append(GTGroupInsert("Visualiseur", new RightsViewOnly()));
            aSB.Append("\r\n");
            aSB.Append(GTGroupInsert("Répondant", new RightsReplier()));
            aSB.Append("\r\n");

            return aSB.ToString();
        }

        /// <summary>
        /// Writes one INSERT per entry of DefaultMessage.DefaultMessagesForInsert, using the
        /// message type's integer value and the quoted subject and body.
        /// </summary>
        protected string GTGetDefaultMessagesInsert()
        {
            Dictionary<MessageType, DefaultMessage.DefMsgValues> l_DictDefaultMessage = DefaultMessage.DefaultMessagesForInsert();
            StringBuilder aSB = new StringBuilder("");

            foreach (KeyValuePair<MessageType, DefaultMessage.DefMsgValues> pair in l_DictDefaultMessage)
            {
                string s = string.Format("INSERT INTO {0}(DMSG_TYPE, DMSG_SUBJECT, DMSG_BODY) VALUES ({1}, {2}, {3})\r\n;\r\n\r\n"
                    , GTDBConsts.GetTableName(GTDBConsts.GTTable.DefaultMessage)
                    , (int)pair.Key
                    , GTQuoteAndRemoveCRLFForInsert(pair.Value.Subject)
                    , GTQuoteAndRemoveCRLFForInsert(pair.Value.Body)
                );
                aSB.Append(s);
            }

            return aSB.ToString();
        }

        /// <summary>
        /// DeleteGTBase drops everything first, and its messages are not passed on, so objects that
        /// are already missing do not stop the rebuild. On embedded servers the file is then
        /// created again, and the init run starts only if that left ErrMsg empty.
        /// </summary>
        public void ReinitGTBase(DB.DBParams aDBParams, out string ErrMsg)
        {
            ErrMsg = "";

            // suppression au préalable de tout
            List<string> recursive_error;
            this.DeleteGTBase(aDBParams, out recursive_error);

            if (IsEmbededServer())
            {
                // The file name is what is left of the connection string after its first nine
                // characters and the fixed ServerType/UserID suffix are removed; DeleteGTBase
                // derives it the same way.
                string databasename = aDBParams.ConnectionString.Remove(0, 9).Replace(";ServerType=1;UserID=SYSDBA", "");
                this.CreateDatabase(databasename, out ErrMsg);
            }

            if (ErrMsg == "")
            {
                ReinitGTBaseSplit(aDBParams, out ErrMsg);
            }
        }

        public void UpgradeGTBase(DB.DBParams aDBParams, out string ErrMsg)
        {
            ErrMsg = "";
            UpgradeGTBaseSplit(aDBParams, out ErrMsg);
        }

        /// <summary>
        /// Deletion uses no transaction and does not stop at a failed statement: it collects each
        /// message and goes on dropping the remaining objects.
        /// </summary>
        public void DeleteGTBase(DB.DBParams aDBParams, out List<string> ErrMsgs)
        {
            ErrMsgs = new List<string>();
            DB aDB = null;
            string ErrMsg;
            System.Resources.ResourceManager l_rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            try
            {
                if (IsEmbededServer())
                {
                    string databasename = aDBParams.ConnectionString.Remove(0, 9).Replace(";ServerType=1;UserID=SYSDBA", "");

                    // Only an existing file is dropped; a missing file returns with no message and
                    // no connection.
                    if (System.IO.File.Exists(databasename))
                    {
                        this.DropDatabase(databasename, out ErrMsg);
                        if (ErrMsg != "")
                        {
                            ErrMsgs.Add(ErrMsg = string.Format(l_rm.GetString("strDelKO2"), ErrMsg));
                        }
                    }
                    l_rm.ReleaseAllResources();
                    return;
                }

                aDB = DB.CreateAndConnectDB(aDBParams, true, out ErrMsg);
                if (aDB == null)
                {
                    ErrMsgs.Add(ErrMsg = string.Format(l_rm.GetString("strBaseConKO"), ErrMsg));
                    l_rm.ReleaseAllResources();
                    return;
                }

                const string strSeparator = "\r\n;";
                string[] Sep = new string[] { strSeparator };
                string[] strSQLInstr = GetDropGTBaseScript(aDBParams).Split(Sep, StringSplitOptions.RemoveEmptyEntries);

                foreach (string instr in strSQLInstr)
                {
                    string strInstr = instr.Trim(new char[] { '\n', '\r' });
                    if (!String.IsNullOrEmpty(strInstr))
                    {
                        using (DBCommand l_dbc = aDB.CreateCommand(strInstr))
                        {
                            try
                            {
                                l_dbc.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                ErrMsgs.Add(string.Format(l_rm.GetString("strError"), ex.Message));
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                ErrMsgs.Add(string.Format(l_rm.GetString("strError"), e.Message));
            }
            finally
            {
                // Déconnexion
                if (aDB != null)
                {
                    aDB.Disconnect();
                }
            }
            l_rm.ReleaseAllResources();
        }
    }
}
