/*
 * Manages configured actions in the "cal" database and tracks each run in a separate action-status
 * table. A concrete action subclasses GTAction, which opens both the "cli" and "cal" connections
 * in its constructor and closes them in Dispose. Subclasses supply configuration loading,
 * preparation and execution. The static helpers keep the action rows: insert, update, and delete
 * after usage checks. They also move a status row through its lifecycle: InsertActionStatus
 * creates it as Pending, UpdateActionStatusInProgress marks it InProgress with a temp path, and
 * UpdateActionStatus records the final state and appends a slice of the log. Every status update
 * is keyed on AcsId, so the status row must exist first.
 */
using Soldebex.GT;
using Soldebex.GT.Database;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT.Actions
{
    /// <summary>
    /// Implements IDisposable because each instance owns two open database connections; callers
    /// must dispose it to close them.
    /// </summary>
    public abstract class GTAction : GTNamedObject, IDisposable
    {
        /// <summary>
        /// Stored as an integer in ACS_STATUS. None (-1) is the value GetTmpLocationAndStatus
        /// assigns before reading the row.
        /// </summary>
        public enum Status
        {
            None = -1,
            Pending = 0,
            InProgress = 1,
            Terminated = 2,
            Error = 3,
            Prepared = 4,
            Diagnostic = 5,
            PartialyExecuted = 6
        };

        /// <summary>
        /// ACT_TYPE codes. ACT_COMBINED needs an automation licence in InsertDB, UpdateDB and
        /// DeleteDB, and DeleteDB refuses ACT_CLOSE_CAMP and ACT_RELANCE_CAMP when it checks the
        /// type.
        /// </summary>
        public const int ACT_LAUNCH_CAMP = 0;
        public const int ACT_INTEGR_CAMP = 1;
        public const int ACT_XLCAL_SIMPLE = 2;
        public const int ACT_RELANCE_CAMP = 3;
        public const int ACT_CLOSE_CAMP = 4;
        public const int ACT_EXEC_SQL = 5;
        public const int ACT_RESTITUTION_QST = 6;
        public const int ACT_LAUNCH_RST = 7;
        public const int ACT_COMBINED = 8;
        public const int ACT_CREATE_USER = 9;
        public const int ACT_REMOVE_ANS_RIGHTS = 10;
        public const int ACT_OPEN_CLOSE_QST = 11;

        /// <summary>
        /// Leaves m_dbCal and m_dbCli null, so members that use dbCal fail until a subclass assigns
        /// the connections.
        /// </summary>
        protected GTAction()
        {

        }

        /// <summary>
        /// Connects to the client DB first (flag false), then to the cal DB (flag true). If the
        /// second connection fails, the first one is closed and nulled before throwing, because a
        /// throwing constructor gives the caller no object to Dispose.
        /// </summary>
        public GTAction(Soldebex.GT.Database.DB.DBParams calParams, Soldebex.GT.Database.DB.DBParams cliParams, long AId)
        {
            m_Id = AId;
            string ErrAdd;

            // A null return means the connection failed; ErrAdd carries the reason that goes into
            // the exception.
            m_dbCli = Database.DB.CreateAndConnectDB(cliParams, false, out ErrAdd);
            if (m_dbCli == null)
            {
                throw new EGtCliDBConnection(ErrAdd);
            }

            m_dbCal = Database.DB.CreateAndConnectDB(calParams, true, out ErrAdd);
            if (m_dbCal == null)
            {
                try
                {
                    // Any error while disconnecting is swallowed so that the cal connection error
                    // is the one the caller sees.
                    m_dbCli.Disconnect();
                }
                catch { }
                m_dbCli = null;

                throw new EGtCalDBConnection(ErrAdd);
            }
        }



        public override GTDBConsts.GTTable Table()
        {
            return GTDBConsts.GTTable.Action;
        }
        public override GTDBConsts.GTSequence Sequence()
        {
            return GTDBConsts.GTSequence.Action;
        }


        /// <summary>
        /// The nested try/finally still disconnects the client DB when the cal disconnect throws.
        /// Both fields are nulled in every case, so a second Dispose call finds nothing to close. A
        /// disconnect exception still propagates after the cleanup.
        /// </summary>
        public void Dispose()
        {
            try
            {
                try
                {
                    if (m_dbCal != null)
                    {
                        m_dbCal.Disconnect();
                    }
                }
                finally
                {
                    if (m_dbCli != null)
                    {
                        m_dbCli.Disconnect();
                    }
                }
            }
            finally
            {
                m_dbCal = null;
                m_dbCli = null;
            }

        }

        public abstract int ActionBit();
        /// <summary>
        /// The value returned here is written to ACT_TYPE on the status row by
        /// UpdateActionStatusInProgress.
        /// </summary>
        public abstract int ActionType();


        protected void AddStartToLog()
        {
            AddStartToLog(false);
        }
        /// <summary>
        /// Marks the counter so that AddEndToLog can log the elapsed milliseconds. AForCommit puts
        /// "COMMIT" into the banner; without it the placeholder is empty and the banner reads
        /// "START  ACTION".
        /// </summary>
        protected void AddStartToLog(bool AForCommit)
        {
            m_Counter.Point();
            string SCommit = (AForCommit) ? "COMMIT" : "";
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, string.Format("------------ START {2} ACTION {0}: {1} ------------ ", StringUtils.ExtractClassName(this), Name, SCommit));
        }

        protected void AddEndToLog()
        {
            AddEndToLog(false);
        }
        protected void AddEndToLog(bool AForCommit)
        {
            // Marks the counter again before GetMSec reads the duration logged on the next line.
            m_Counter.Point();
            string SCommit = (AForCommit) ? "COMMIT" : "";
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Timings, "Action took {0:0.00} ms.", m_Counter.GetMSec());
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, string.Format("------------ END   {2} ACTION {0}: {1} ------------ ", StringUtils.ExtractClassName(this), Name, SCommit));
            GTEnvironment.Instance.AddMemoryUsageToLog();
        }


        /// <summary>
        /// Reads the status row for AcsId and returns its status as an int and its temp path.
        /// Throws EGtCalDataNotFound when no such row exists.
        /// </summary>
        public virtual void GetTmpLocationAndStatus(out string ATmpLocation, out int AStatus)
        {
            AStatus = (int)Status.None;
            ATmpLocation = "";

            using (var cmdSel = dbCal.CreateCommand(String.Format("SELECT ACS_STATUS, ACS_TMPLOCATION FROM {0} WHERE ACS_ID = {1}",
                dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), AcsId)))
            {
                using (var reader = cmdSel.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new EGtCalDataNotFound("No ACS with ACS_ID = {0}", AcsId);
                    }

                    // Both columns go through Convert, so numeric column types from different
                    // database providers end up as int and string.
                    AStatus = Convert.ToInt32(reader.GetValue(0));
                    ATmpLocation = Convert.ToString(reader.GetValue(1));
                }
            }
        }

        /// <summary>
        /// Removes only the status row for AcsId. The action row itself is untouched.
        /// </summary>
        public void DeleteAcs()
        {
            using (var cmdSelAct = dbCal.CreateCommand(String.Format("DELETE FROM {0} WHERE ACS_ID = {1}",
                dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), AcsId)))
            {
                cmdSelAct.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the last path segment, for example "abc" from "D:\tmp\abc". A location with no
        /// backslash throws, and a location ending in a backslash yields an empty string.
        /// </summary>
        protected string TmpNameFromLocation(string ATmpLocation)
        {
            int p = ATmpLocation.LastIndexOf('\\');
            if (p >= 0)
            {
                return ATmpLocation.Substring(p + 1);
            }

            throw new EGtException("Invalid TmpLocation: {0}", ATmpLocation);
        }


        /// <summary>
        /// Writes DateArrete into ACS_DATEARRETE as the only updated column, hence parameter 0.
        /// Unless a subclass sets m_DateArrete, the value written is DateTime.MaxValue.Date.
        /// </summary>
        protected void UpdateStatusDateArrete()
        {
            using (var cmd = dbCal.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", AcsId, new string[] { "ACS_DATEARRETE" }))
            {
                cmd.Parameters[0].Value = DateArrete;
                cmd.ExecuteNonQuery();
            }
        }

        public Database.DB dbCal
        {
            get { return m_dbCal; }
        }

        public Database.DB dbCli
        {
            get { return m_dbCli; }
        }

        public Session Session
        {
            get { return m_Session; }
            set { m_Session = value; }
        }

        public long AcsId
        {
            get { return m_AcsId; }
            set { m_AcsId = value; }
        }

        public long SyncId
        {
            get { return m_SyncId; }
            set { m_SyncId = value; }
        }

        /// <summary>
        /// Diagnostic mode forces preview, whatever m_Preview holds.
        /// </summary>
        public bool Preview
        {
            get
            {
                // always a preview in diagnostic mode
                if (m_DiagMode)
                {
                    return true;
                }

                return m_Preview;
            }
        }

        public bool DiagMode
        {
            get { return m_DiagMode; }
        }

        /// <summary>
        /// The raw configuration bytes; UpdateActionStatusInProgress copies them into ACS_CONFIG on
        /// the status row.
        /// </summary>
        public byte[] LoadedConfig
        {
            get { return m_LoadedConfig; }
            internal set { m_LoadedConfig = value; }
        }

        public int SQLTimeout
        {
            get { return m_SqlTimeout; }
        }

        /// <summary>
        /// Drops the time part, so callers always get midnight of the stored day.
        /// </summary>
        public DateTime DateArrete { get { return m_DateArrete.Date; } }

        protected void DoDeleteTmpDirectory(string ATmpLocation)
        {
            // A failed delete is only logged as a warning and never throws.
            if (IOUtils.DeleteDirectory(ATmpLocation, true))
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "Tmp directory deleted: {0}", ATmpLocation);
            }
            else
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Cannot delete tmp directory: {0}", ATmpLocation);
            }
        }



        // loading and preparing

        public virtual void LoadConfig(string name, long mdlId, XElement rootNode)
        {
            // CommandTimeout is read with a default of 600 and clamped to the range 600 to 21600
            // (10 minutes to 6 hours, since 600 is 10 minutes). For example, 30 becomes 600, 50000
            // becomes 21600, and 1800 stays 1800.
            m_SqlTimeout = XmlUtils.ReadXmlAttrInt32(rootNode, "CommandTimeout", 600);
            if (m_SqlTimeout < 600)
            {
                m_SqlTimeout = 600;
            }
            else if (m_SqlTimeout > 21600)
            {
                m_SqlTimeout = 21600;
            }
        }

        /// <summary>
        /// Parses the bytes as XML and passes the root element to the XElement overload. Because
        /// that overload is virtual, a subclass's override runs here too.
        /// </summary>
        public virtual void LoadConfig(string AName, long AIdMdl, byte[] AConfig)
        {
            using (var mem = new MemoryStream(AConfig))
            {
                using (var reader = XmlReader.Create(mem))
                {
                    XElement rootNode = XElement.Load(reader);
                    LoadConfig(AName, AIdMdl, rootNode);
                }
            }
        }


        /// <summary>
        /// DeleteDB calls this overload on GTActionCombined to read its sequence entries.
        /// </summary>
        public abstract void LoadConfig(long AId, byte[] AConfig);


        public abstract string Prepare(string AParams);
        public abstract void Prepare(string AParams, XmlWriter AWriter);

        protected abstract void SetExecutionParams(string AString);      // executing params

        public abstract void Execute(string ATmpLocation, string AAddParams, DateTime startTime);     // in tmp

        /// <summary>
        /// Both the commit step and the two preview getters default to doing nothing or returning
        /// an empty string.
        /// </summary>
        public virtual void Commit(bool AFromPreview)
        {
        }

        public virtual string GetPreviewXml(string ATmpLocation)
        {
            return "";
        }
        public virtual string GetPreviewItemXml(string ATmpLocation, long AId)
        {
            return "";
        }




        //*** STATIC TOOLS

        public static long InsertDB(Database.DB ADB, User AUser, string AName, string ADescription, long AMdlId, int AType, byte[] AConfig, long ASyncId, bool ANonExec, bool AVisible)
        {
            // A combined action needs at least one automation licence before anything is written.
            if (AType == ACT_COMBINED)
            {
                Licence lic = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                if (lic.nAuto < 1)
                {
                    throw new EGtCommandRequireAutomationLicense();
                }
            }
            GTNamedObject.CheckValidName(AName);

            // The id comes from the sequence before the insert, so a failed insert still uses up a
            // value.
            long id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Action);
            try
            {
                // Parameter indexes follow the order of this column array; adding a column means
                // shifting every index after it.
                using (var cmdIns = ADB.CreateInsertCommand(GTDBConsts.GTTable.Action,
                    new string[] { "ACT_NAME", "MDL_ID", "ACT_CONFIG", "ACT_TYPE", "ACT_ID", "ACT_CREATE_TIME", "USR_ID_CREATE", "ACT_UPDATE_TIME", "USR_ID_UPDATE", "ACT_SYNC_ID", "ACT_DESCRIPTION", "ACT_NONEXEC", "ACT_VISIBLE" }))
                {
                    // One UTC timestamp serves as both creation and update time.
                    DateTime now = DateTime.UtcNow;
                    cmdIns.Parameters[0].Value = AName;
                    cmdIns.Parameters[1].Value = AMdlId;
                    cmdIns.Parameters[2].Value = AConfig;
                    cmdIns.Parameters[3].Value = AType;
                    cmdIns.Parameters[4].Value = id;
                    cmdIns.Parameters[5].Value = now;
                    cmdIns.Parameters[6].Value = AUser.Id;
                    cmdIns.Parameters[7].Value = now;
                    cmdIns.Parameters[8].Value = AUser.Id;
                    // A sync id of zero or less is stored as NULL.
                    if (ASyncId > 0)
                    {
                        cmdIns.Parameters[9].Value = ASyncId;
                    }
                    else
                    {
                        cmdIns.Parameters[9].Value = DBNull.Value;
                    }
                    cmdIns.Parameters[10].Value = ADescription;
                    cmdIns.Parameters[11].Value = ANonExec ? 1 : 0;
                    cmdIns.Parameters[12].Value = AVisible ? 1 : 0;
                    cmdIns.ExecuteNonQuery();

                    return id;
                }
            }
            catch (ECalDBSQL e)
            {
                // Only ECalDBSQL is rewrapped, with the action name prepended; other exceptions
                // pass through unchanged.
                throw new ECalDBSQL(string.Format("Action: {0}\n{1}", AName, e.Message));
            }
        }


        /// <summary>
        /// Reads the stored ACT_TYPE to apply the licence rule to combined actions. It then
        /// rewrites name, config, update stamp, sync id, description and flags. Type, model and
        /// creation fields are left as they are.
        /// </summary>
        public static void UpdateDB(Database.DB ADB, User AUser, string AName, string ADescription, long AId, byte[] AConfig, long ASyncId, bool ANonExec, bool AVisible)
        {
            // ckeck for prohibited modification
            using (var cmdInfo = ADB.CreateCommand(String.Format("SELECT ACT_TYPE FROM {0} WHERE ACT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AId)))
            {
                object oActType = cmdInfo.ExecuteScalar();
                if (!Convert.IsDBNull(oActType))
                {
                    int actType = Convert.ToInt32(oActType);
                    if (actType == ACT_COMBINED)
                    {
                        Licence lic = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                        if (lic.nAuto < 1)
                        {
                            throw new EGtCommandRequireAutomationLicense();
                        }
                    }
                }
            }

            GTNamedObject.CheckValidName(AName);
            try
            {
                using (DBCommand cmdUpd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Action, "ACT_ID", AId,
                        new string[] { "ACT_NAME", "ACT_CONFIG", "ACT_UPDATE_TIME", "USR_ID_UPDATE", "ACT_SYNC_ID", "ACT_DESCRIPTION", "ACT_NONEXEC", "ACT_VISIBLE" }))
                {
                    cmdUpd.Parameters[0].Value = AName;
                    cmdUpd.Parameters[1].Value = AConfig;
                    cmdUpd.Parameters[2].Value = DateTime.UtcNow;
                    cmdUpd.Parameters[3].Value = AUser.Id;
                    if (ASyncId > 0)
                    {
                        cmdUpd.Parameters[4].Value = ASyncId;
                    }
                    else
                    {
                        cmdUpd.Parameters[4].Value = DBNull.Value;
                    }
                    cmdUpd.Parameters[5].Value = ADescription;
                    cmdUpd.Parameters[6].Value = ANonExec ? 1 : 0;
                    cmdUpd.Parameters[7].Value = AVisible ? 1 : 0;
                    cmdUpd.ExecuteNonQuery();
                }
            }
            catch (ECalDBSQL e)
            {
                throw new ECalDBSQL(string.Format("Action: {0}\n{1}", AName, e.Message));
            }
        }

        /// <summary>
        /// Checks run in this order: type restrictions (only when ACheckType is set), publications
        /// launched by the action, actions synchronised on it, then combined actions and triggers
        /// that reference it. Only then is the row deleted. The first use found throws EGtCalData,
        /// and nothing is deleted.
        /// </summary>
        public static void DeleteDB(Database.DB ADB, Database.DB cliDB, long AId, bool ACheckType)
        {
            // Stays -1 when ACheckType is false, so the combined-action and trigger scan below
            // always runs in that case.
            int actType = -1;
            if (ACheckType)
            {
                using (var cmdInfo = ADB.CreateCommand(String.Format("SELECT ACT_TYPE FROM {0} WHERE ACT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AId)))
                {
                    object oActType = cmdInfo.ExecuteScalar();
                    if (!Convert.IsDBNull(oActType))
                    {
                        actType = Convert.ToInt32(oActType);
                        if (actType == ACT_CLOSE_CAMP)
                        {
                            throw new EGtCalData("Cannot delete close campaign action");
                        }
                        else if (actType == ACT_RELANCE_CAMP)
                        {
                            throw new EGtCalData("Cannot delete followup action");
                        }
                        else if (actType == ACT_COMBINED)
                        {
                            Licence lic = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
                            if (lic.nAuto < 1)
                            {
                                throw new EGtCommandRequireAutomationLicense();
                            }
                        }
                    }
                }
            }


            // look for usage in campaign or combined actions
            using (var cmdInfo = ADB.CreateCommand(String.Format("SELECT COUNT(*) FROM {0} WHERE ACT_ID={1}", ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), AId)))
            {
                object oUsed = cmdInfo.ExecuteScalar();
                if (!Convert.IsDBNull(oUsed)
                    && Convert.ToInt32(oUsed) != 0)
                {
                    throw new EGtCalData("Cannot delete action: at least one publication has been launched by this action");
                }
            }

            // look for usage in synchronized actions
            using (var cmdInfo = ADB.CreateCommand(String.Format("SELECT COUNT(*) FROM {0} WHERE ACT_SYNC_ID={1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AId)))
            {
                object oUsed = cmdInfo.ExecuteScalar();
                if (!Convert.IsDBNull(oUsed)
                    && Convert.ToInt32(oUsed) != 0)
                {
                    throw new EGtCalData("Cannot delete action: used for synchronisation of another action");
                }
            }

            // look for usage in combined action and trigerring
            if (actType != ACT_COMBINED)
            {
                using (var cmdAct = ADB.CreateCommand(String.Format("SELECT ACT_ID, ACT_CONFIG, ACT_NAME FROM {0} WHERE ACT_TYPE = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), ACT_COMBINED)))
                {
                    using (var readerAction = cmdAct.ExecuteReader())
                    {
                        while (readerAction.Read())
                        {
                            long actId = readerAction.GetInt64(0);
                            object oConfig = readerAction.GetValue(1);
                            if (oConfig != null)
                            {
                                // Each combined row is loaded into a temporary action that opens
                                // its own pair of connections from the two DBs' parameters. The
                                // using block closes them before the next row.
                                using (GTActionCombined combined = new GTActionCombined(ADB.Params, cliDB.Params, actId))
                                {
                                    combined.LoadConfig(actId, (byte[])oConfig);
                                    foreach (SequenceEntry sq in combined.SequenceEntries)
                                    {
                                        // Only entries of type Action count as references here.
                                        if (sq.Entry.Type == EntryType.Action && sq.Entry.ActionId == AId)
                                        {
                                            throw new EGtCalData("Cannot delete action: used in combined action \"{0}\"", readerAction.GetString(2));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                using (var cmdTrg = ADB.CreateCommand(String.Format("SELECT TGG_NAME, TGG_CONFIG FROM {0}", ADB.GTTableName(GTDBConsts.GTTable.Trigger))))
                {
                    using (var readerTrg = cmdTrg.ExecuteReader())
                    {
                        while (readerTrg.Read())
                        {
                            object oConfig = readerTrg.GetValue(1);
                            if (oConfig != null)
                            {
                                TriggerConfig tok = Trigger.GetConfig(cliDB, (byte[])oConfig);
                                // A trigger references the action either as its source or through
                                // any entry whose ActionId matches. Entries are not filtered by
                                // type here.
                                if (tok.SourceActionId == AId)
                                {
                                    throw new EGtCalData("Cannot delete action: used in trigger \"{0}\"", readerTrg.GetString(0));
                                }
                                foreach (SequenceEntry seq in tok.Entries)
                                {
                                    if (seq.Entry.ActionId == AId)
                                    {
                                        throw new EGtCalData("Cannot delete action: used in trigger \"{0}\"", readerTrg.GetString(0));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            using (var cmdIns = ADB.CreateCommand(String.Format("DELETE FROM {0} WHERE ACT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AId)))
            {
                cmdIns.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the final state of the status row. The time column is ACS_PREPARED_TIME for
        /// Prepared and ACS_END_TIME for every other status. The user is the session user, or
        /// adminUserId (default 1) when there is no session user. An exception adds an error code
        /// (the EGtException code, otherwise -1) and its message. Finally, characters logStart to
        /// logEnd of the current log are appended to ACS_FULLLOG.
        /// </summary>
        public static void UpdateActionStatus(GTAction AAction, Status AStatus, Exception AException, int logStart, int logEnd, long adminUserId = 1)
        {
            Logs.LogStringBuilder log = GTEnvironment.Instance.CurrentLogStringBuilder();

            // date field
            string strDate;
            if (AStatus == Status.Prepared)
            {
                strDate = "ACS_PREPARED_TIME";
            }
            else
            {
                strDate = "ACS_END_TIME";
            }

            // update row
            if (AException != null)
            {
                using (var cmdUpd = AAction.dbCal.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", AAction.AcsId, new string[] { "USR_ID", "ACS_STATUS", strDate, "ACS_HASWARNING", "ACS_ERRORCODE", "ACS_ERRORTEXT" }))
                {
                    // Both branches resolve the user the same way; they differ only in whether the
                    // error columns are written.
                    if (AAction.Session != null && AAction.Session.User != null)
                    {
                        cmdUpd.Parameters[0].Value = AAction.Session.User.Id;
                    }
                    else
                    {
                        cmdUpd.Parameters[0].Value = adminUserId;
                    }
                    cmdUpd.Parameters[1].Value = (Int32)AStatus;
                    cmdUpd.Parameters[2].Value = DateTime.UtcNow;
                    cmdUpd.Parameters[3].Value = log.HasWarning ? 1 : 0;
                    cmdUpd.Parameters[4].Value = (AException is EGtException) ? (AException as EGtException).ErrCode() : -1;
                    cmdUpd.Parameters[5].Value = AException.Message;
                    cmdUpd.ExecuteNonQuery();
                }
            }
            else
            {
                using (var cmdUpd = AAction.dbCal.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", AAction.AcsId, new string[] { "USR_ID", "ACS_STATUS", strDate, "ACS_HASWARNING" }))
                {
                    if (AAction.Session != null && AAction.Session.User != null)
                    {
                        cmdUpd.Parameters[0].Value = AAction.Session.User.Id;
                    }
                    else
                    {
                        cmdUpd.Parameters[0].Value = adminUserId;
                    }
                    cmdUpd.Parameters[1].Value = (Int32)AStatus;
                    cmdUpd.Parameters[2].Value = DateTime.UtcNow;
                    cmdUpd.Parameters[3].Value = log.HasWarning ? 1 : 0;
                    cmdUpd.ExecuteNonQuery();
                }
            }

            // update log
            string paramName = AAction.dbCal.SQLMakeParam("ACS_FULLLOG");
            // SQL Server casts the appended text to NVARCHAR(MAX). COALESCE gives a NULL log a
            // starting value; Oracle uses a one-space CLOB there because Oracle treats '' as NULL.
            string stringConvert = (AAction.dbCal is Database.DBSQLServer) ? " CAST({1} AS NVARCHAR(MAX)) " : " {1} ";
            string stringChar = (AAction.dbCal is Database.DBOracle) ? "COALESCE(ACS_FULLLOG, TO_CLOB(' ')) " : "COALESCE(ACS_FULLLOG, '') ";
            // Placeholder {1} (the parameter name) sits inside stringConvert. The statement
            // becomes "UPDATE table SET ACS_FULLLOG = COALESCE(...) <concat> param WHERE ACS_ID =
            // id".
            string req = string.Format("UPDATE {0} SET ACS_FULLLOG = " + stringChar + AAction.dbCal.SQLConcatOperator() + stringConvert + "WHERE ACS_ID = {2}", AAction.dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), paramName, AAction.AcsId);
            using (var cmdUpd = AAction.dbCal.CreateCommand(req))
            {
                try
                {
                    // With logStart 120 and logEnd 450, this appends the 330 characters that were
                    // logged between those two positions.
                    string alogcontent = log.Builder.ToString().Substring(logStart, logEnd - logStart);
                    cmdUpd.AddParameter(paramName, alogcontent);
                    cmdUpd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // A failure to store the log is only logged at debug level, so the status
                    // update above still stands.
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Cannot write log for '{0}' exec {1} to database: \n{2}", AAction.Name, AAction.AcsId, e.Message);
                }
            }
        }

        /// <summary>
        /// Creates a Pending status row for action AId and returns its new ACS_ID. Model id, name
        /// and type are copied from the action row. Any failure, including an unknown action id, is
        /// rethrown as an EGtException carrying only the original message.
        /// </summary>
        public static long InsertActionStatus(Database.DB ADB, long AId)
        {
            try
            {
                long mdlId = 0;
                string actName = "";
                int actType = 0;
                using (var cmdSelAct = ADB.CreateCommand(String.Format("SELECT MDL_ID, ACT_NAME, ACT_TYPE FROM {0} WHERE ACT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AId)))
                {
                    using (var reader = cmdSelAct.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new EGtException("Unknown action id = {0}", AId);
                        }
                        mdlId = Convert.ToInt64(reader.GetValue(0));
                        actName = Convert.ToString(reader.GetValue(1));
                        actType = Convert.ToInt32(reader.GetValue(2));
                    }
                }
                long newAcsId = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.ActionStatus);

                using (var cmdIns = ADB.CreateInsertCommand(GTDBConsts.GTTable.ActionStatus, new string[] { "ACS_ID", "ACS_STATUS", "ACT_ID", "ACS_QUEUED_TIME", "MDL_ID", "ACT_NAME", "ACT_TYPE" }))
                {
                    cmdIns.Parameters[0].Value = newAcsId;
                    cmdIns.Parameters[1].Value = (Int32)Status.Pending;
                    cmdIns.Parameters[2].Value = AId;
                    cmdIns.Parameters[3].Value = DateTime.UtcNow;
                    cmdIns.Parameters[4].Value = mdlId;
                    cmdIns.Parameters[5].Value = actName;
                    cmdIns.Parameters[6].Value = actType;
                    cmdIns.ExecuteNonQuery();
                }
                return newAcsId;
            }
            catch (Exception e)
            {
                throw new EGtException("Cannot insert action {0} status: {1}", AId, e.Message);
            }
        }

        /// <summary>
        /// Only composes the temp path; nothing here creates the directory. The start time is
        /// returned through actStartTime, and the action's type, name and loaded config are saved
        /// on the row as they are when execution starts.
        /// </summary>
        public static string UpdateActionStatusInProgress(GTAction AAction, out DateTime actStartTime)
        {
            // tmp directory
            string tmpLocation = GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + StringUtils.GetTmpName();

            // update ACS row
            actStartTime = DateTime.UtcNow;
            using (var cmdUpd = AAction.dbCal.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", AAction.AcsId, new string[] { "ACS_STATUS", "ACS_START_TIME", "ACS_TMPLOCATION", "ACT_TYPE", "ACT_NAME", "ACT_CONFIG" }))
            {
                cmdUpd.Parameters[0].Value = (Int32)Status.InProgress;
                cmdUpd.Parameters[1].Value = actStartTime;
                cmdUpd.Parameters[2].Value = tmpLocation;
                cmdUpd.Parameters[3].Value = AAction.ActionType();
                cmdUpd.Parameters[4].Value = AAction.Name;
                cmdUpd.Parameters[5].Value = AAction.LoadedConfig;
                cmdUpd.ExecuteNonQuery();
                return tmpLocation;
            }
        }

        /// <summary>
        /// Owned by this action and released by Dispose.
        /// </summary>
        protected Database.DB m_dbCal;
        protected Database.DB m_dbCli;
        protected Session m_Session;

        private long m_AcsId;
        private byte[] m_LoadedConfig;
        private long m_SyncId;
        protected bool m_Preview;
        protected bool m_DiagMode;
        private PerfCounter m_Counter = new PerfCounter();
        /// <summary>
        /// MaxValue until a subclass assigns a real cut-off date.
        /// </summary>
        protected DateTime m_DateArrete = DateTime.MaxValue;
        protected int m_SqlTimeout = 600;           // default timeout for SQL commands in this action (10 min)

        public bool NonExec { get; set; }
        public bool Visible { get; set; }

    }
}
