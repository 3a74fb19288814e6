/*
 * Runs a stored action as an asynchronous command and records its life cycle in the action status
 * table. PreExecute checks that the action may be run, inserts a Pending status row and keeps its
 * id in AcsId. ExecuteCancelPending deletes that row. Execute reloads the action, marks the row
 * InProgress, runs it while capturing the log, then writes Error, PartialyExecuted, Diagnostic,
 * Prepared or Terminated together with the log. Both later calls rely on the AcsId set by
 * PreExecute on the same instance, so PreExecute must run first.
 */
using System;
using System.Data.Common;
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using static Soldebex.GT.GTDBConsts;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandExecuteAction : GtCommandAsynchronous
    {
        /// <summary>
        /// Id of the status row created by PreExecute; it stays 0 until PreExecute sets it.
        /// </summary>
        private long AcsId;

        /// <summary>
        /// Expects "actionId\tparams" and splits at the first tab only: "42\ta\tb" gives AId 42 and
        /// Params "a\tb". A missing tab or a non-numeric id returns null, which both callers turn
        /// into EGtInvalidParams.
        /// </summary>
        protected virtual GtCommandExecuteAction.CmdParams ParseParams(string AParams)
        {
            GtCommandExecuteAction.CmdParams cmdParams = new GtCommandExecuteAction.CmdParams();
            int index = AParams.IndexOf('\t');
            if (index < 0)
                return null;
            if (!long.TryParse(AParams.Remove(index), out cmdParams.AId))
                return null;
            cmdParams.Params = AParams.Substring(index + 1);
            return cmdParams;
        }

        /// <summary>
        /// Hook for subclasses that must fill AId after parsing. ACalDB is the open calibration
        /// connection in PreExecute and null in Execute. Here AId already comes from the request,
        /// so nothing is done.
        /// </summary>
        protected virtual void SetParamsId(CmdParams AParams, Soldebex.GT.Database.DB ACalDB)
        {
        }

        /// <summary>
        /// Creates the Pending status row for action AId and returns its new ACS_ID, taken from the
        /// action-status sequence. The model id, name and type are copied from the action table at
        /// queue time. Any failure, including an unknown action id, is rethrown as an EGtException
        /// whose text carries the action id and the original message.
        /// </summary>
        private long InsertActionStatus(Soldebex.GT.Database.DB ADB, long AId)
        {
            try
            {
                long mdlId = 0;
                string actName = "";
                int actType = 0;
                DBCommand dbCommand = ADB.CreateCommand(string.Format("SELECT MDL_ID, ACT_NAME, ACT_TYPE FROM {0} WHERE ACT_ID = {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), AId));
                try
                {
                    using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                    {
                        if (!dbDataReader.Read())
                            throw new EGtException("Unknown action id = {0}", AId);
                        mdlId = Convert.ToInt64(dbDataReader.GetValue(0));
                        actName = Convert.ToString(dbDataReader.GetValue(1));
                        actType = Convert.ToInt32(dbDataReader.GetValue(2));
                        dbDataReader.Close();
                    }
                }
                finally
                {
                    if (dbCommand != null)
                        dbCommand.Dispose();
                }
                long nextSequenceVal = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.ActionStatus);
                DBCommand insertCommand = ADB.CreateInsertCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", "ACS_STATUS", "ACT_ID", "ACS_QUEUED_TIME", "MDL_ID", "ACT_NAME", "ACT_TYPE");
                try
                {
                    insertCommand.Parameters[0].Value = nextSequenceVal;
                    insertCommand.Parameters[1].Value = (int)Soldebex.GT.Actions.GTAction.Status.Pending;
                    insertCommand.Parameters[2].Value = AId;
                    // All times written by this class are UTC.
                    insertCommand.Parameters[3].Value = DateTime.UtcNow;
                    insertCommand.Parameters[4].Value = mdlId;
                    insertCommand.Parameters[5].Value = actName;
                    insertCommand.Parameters[6].Value = actType;
                    insertCommand.ExecuteNonQuery();
                }
                finally
                {
                    if (insertCommand != null)
                        insertCommand.Dispose();
                }
                return nextSequenceVal;
            }
            catch (Exception ex)
            {
                throw new EGtException("Cannot insert action {0} status: {1}", AId, ex.Message);
            }
        }

        private string UpdateActionStatusInProgress(
          Soldebex.GT.Actions.GTAction AAction,
          out DateTime actStartTime)
        {
            // The temporary path is the configured temp directory plus a generated name, joined
            // with a backslash. It is stored in the status row and returned so Execute can pass it
            // to GTAction.Execute.
            string path = GTEnvironment.Instance.Config.Dirs.TmpDir + "\\" + StringUtils.GetTmpName();
            // The same start time is stored in ACS_START_TIME and returned through actStartTime
            // for GTAction.Execute, so the row and the run agree.
            actStartTime = DateTime.UtcNow;
            DBCommand updateCommand = AAction.dbCal.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", AAction.AcsId, "ACS_STATUS", "ACS_START_TIME", "ACS_TMPLOCATION", "ACT_TYPE", "ACT_NAME", "ACT_CONFIG");
            try
            {
                updateCommand.Parameters[0].Value = (int)Soldebex.GT.Actions.GTAction.Status.InProgress;
                updateCommand.Parameters[1].Value = actStartTime;
                updateCommand.Parameters[2].Value = path;
                updateCommand.Parameters[3].Value = AAction.ActionType();
                updateCommand.Parameters[4].Value = AAction.Name;
                // Name, type and configuration are written again from the loaded action, so the
                // row shows what actually ran, even if the queued copy from InsertActionStatus
                // differs.
                updateCommand.Parameters[5].Value = AAction.LoadedConfig;
                updateCommand.ExecuteNonQuery();
            }
            finally
            {
                if (updateCommand != null)
                    updateCommand.Dispose();
            }
            return path;
        }

        /// <summary>
        /// Marks the row Error when the action cannot even be loaded. It opens its own connection
        /// because Execute has none open at that point, and returns without writing if none is
        /// obtained.
        /// </summary>
        private void UpdateActionStatusInvalidAction(string AErrMsg, int AErrCode)
        {
            Soldebex.GT.Database.DB calConnection = this.GetCalConnection();
            if (calConnection == null)
                return;
            try
            {
                DBCommand updateCommand = calConnection.CreateUpdateCommand(GTDBConsts.GTTable.ActionStatus, "ACS_ID", this.AcsId, "ACS_STATUS", "ACS_ERRORTEXT", "ACS_ERRORCODE");
                try
                {
                    updateCommand.Parameters[0].Value = (int)Soldebex.GT.Actions.GTAction.Status.Error;
                    updateCommand.Parameters[1].Value = AErrMsg;
                    updateCommand.Parameters[2].Value = AErrCode;
                    updateCommand.ExecuteNonQuery();
                }
                finally
                {
                    if (updateCommand != null)
                        updateCommand.Dispose();
                }
            }
            finally
            {
                calConnection.Disconnect();
            }
        }

        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[2]
            {
        GtClientDisplayRefreshTab.Historique,
        GtClientDisplayRefreshTab.Campaigns
            };
        }

        /// <summary>
        /// Records the outcome of a run in two updates. The first sets the status, the user and the
        /// warning flag, plus ACS_PREPARED_TIME for Prepared or ACS_END_TIME for every other
        /// status; the error code and text are added only when AException is given. The second
        /// update appends the captured log to ACS_FULLLOG.
        /// </summary>
        public static void UpdateActionStatus(
          Soldebex.GT.Actions.GTAction AAction,
          Soldebex.GT.Actions.GTAction.Status AStatus,
          Exception AException,
          Logs.LogStringBuilder ABuilder)
        {
            string timeColumn;
            if (AStatus == Soldebex.GT.Actions.GTAction.Status.Prepared)
                timeColumn = "ACS_PREPARED_TIME";
            else
                timeColumn = "ACS_END_TIME";
            string sqlParam1 = AAction.dbCal.SQLMakeParam(timeColumn);
            string sqlParam2 = AAction.dbCal.SQLMakeParam("ACS_STATUS");
            string sqlParam3 = AAction.dbCal.SQLMakeParam("ACS_FULLLOG");
            string sqlParam4 = AAction.dbCal.SQLMakeParam("ACS_HASWARNING");
            string sqlParam5 = AAction.dbCal.SQLMakeParam("ACS_ERRORCODE");
            string sqlParam6 = AAction.dbCal.SQLMakeParam("ACS_ERRORTEXT");
            string str1 = "";
            if (AException != null)
                str1 = string.Format(", ACS_ERRORCODE = {0}, ACS_ERRORTEXT = {1} ", sqlParam5, sqlParam6);
            // User id 0 is written when the action has no session, or its session has no user.
            long userId = 0;
            if (AAction.Session != null)
            {
                if (AAction.Session.User != null)
                    userId = AAction.Session.User.Id;
            }
            DBCommand dbCommand1 = AAction.dbCal.CreateCommand(string.Format("UPDATE {0} SET  USR_ID = {1}, ACS_STATUS = {2}, {3} = {4}, ACS_HASWARNING = {5} " + str1 + "WHERE ACS_ID = {6}", AAction.dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), userId, sqlParam2, timeColumn, sqlParam1, sqlParam4, AAction.AcsId));
            try
            {
                dbCommand1.AddParameter(sqlParam2, (int)AStatus);
                dbCommand1.AddParameter(sqlParam1, DateTime.UtcNow);
                dbCommand1.AddParameter(sqlParam4, ABuilder.HasWarning ? 1 : 0);
                if (AException != null)
                {
                    // An EGtException supplies its own code; any other exception is recorded with
                    // code -1.
                    dbCommand1.AddParameter(sqlParam5, AException is EGtException ? ((EGtException)AException).ErrCode() : -1);
                    dbCommand1.AddParameter(sqlParam6, AException.Message);
                }
                dbCommand1.ExecuteNonQuery();
            }
            finally
            {
                if (dbCommand1 != null)
                    dbCommand1.Dispose();
            }
            // COALESCE turns a null log into an empty value so the concatenation keeps the new
            // text. On Oracle the seed is a one-space CLOB, because '' is null there. On SQL
            // Server the parameter is cast to NVARCHAR(MAX). Each call for the same ACS_ID appends
            // again.
            DBCommand dbCommand2 = AAction.dbCal.CreateCommand(string.Format("UPDATE {0} SET ACS_FULLLOG = " + (AAction.dbCal is DBOracle ? "COALESCE(ACS_FULLLOG, TO_CLOB(' ')) " : "COALESCE(ACS_FULLLOG, '') ") + AAction.dbCal.SQLConcatOperator() + (AAction.dbCal is DBSQLServer ? " CAST({1} AS NVARCHAR(MAX)) " : " {1} ") + "WHERE ACS_ID = {2}", AAction.dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus), sqlParam3, AAction.AcsId));
            try
            {
                try
                {
                    dbCommand2.AddParameter(sqlParam3, ABuilder.Builder.ToString());
                    dbCommand2.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Cannot write log for '{0}' exec {1} to database: \n{2}", AAction.Name, AAction.AcsId, ex.Message);
                }
            }
            finally
            {
                if (dbCommand2 != null)
                    dbCommand2.Dispose();
            }
        }

        /// <summary>
        /// Validates and queues a run. It parses the request, lets SetParamsId resolve the action
        /// id inside the open transaction, loads the action only to check it, and inserts the
        /// Pending row. A non-executable action is refused unless the session is an automation
        /// session. Returns the new ACS_ID, which is also kept in AcsId.
        /// </summary>
        public override long PreExecute(string AParams)
        {
            GtCommandExecuteAction.CmdParams param = this.ParseParams(RemoveSession(AParams));
            if (param == null)
                throw new EGtInvalidParams();
            Soldebex.GT.Database.DB calConnection = this.GetCalConnection();
            try
            {
                calConnection.BeginTransaction();
                this.SetParamsId(param, calConnection);
                // The action is disposed right after the check; Execute loads it again later.
                using (Soldebex.GT.Actions.GTAction action = GTActionFactory.GetAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, param.AId))
                    if (action.NonExec && !this.Session.IsAutomation())
                        throw new EGtActionNonExecutable();
                this.AcsId = this.InsertActionStatus(calConnection, param.AId);
                calConnection.CommitTransaction();
                return this.AcsId;
            }
            finally
            {
                calConnection.Disconnect();
            }
        }

        /// <summary>
        /// Deletes the Pending row that PreExecute created for this instance. It opens no
        /// transaction and depends on AcsId already being set.
        /// </summary>
        public override void ExecuteCancelPending(string AParams)
        {
            Soldebex.GT.Database.DB calConnection = this.GetCalConnection();
            try
            {
                DBCommand dbCommand = calConnection.CreateCommand("DELETE FROM {0} WHERE ACS_ID = {1}", calConnection.GTTableName(GTDBConsts.GTTable.ActionStatus), this.AcsId);
                try
                {
                    dbCommand.ExecuteNonQuery();
                }
                finally
                {
                    if (dbCommand != null)
                        dbCommand.Dispose();
                }
            }
            finally
            {
                calConnection.Disconnect();
            }
        }

        /// <summary>
        /// Runs the queued action. If loading fails, the status row is marked Error and the
        /// exception is rethrown. Checks that fail after loading (non-executable, no model, missing
        /// rights) throw without this method touching the row. Once the run starts, every outcome
        /// goes through UpdateActionStatus after log capture ends.
        /// </summary>
        public override string Execute(string AParams)
        {
            Soldebex.GT.Actions.GTAction GTAction = null;
            try
            {
                GtCommandExecuteAction.CmdParams param = this.ParseParams(RemoveSession(AParams));
                if (param == null)
                    throw new EGtInvalidParams();
                // Passing null makes a subclass open and close its own connection for the lookup.
                this.SetParamsId(param, null);
                try
                {
                    GTAction = GTActionFactory.GetAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, param.AId);
                }
                catch (Exception ex)
                {
                    int AErrCode = -1;
                    if (ex is EGtException)
                        AErrCode = ((EGtException)ex).ErrCode();
                    this.UpdateActionStatusInvalidAction(ex.Message, AErrCode);
                    throw;
                }
                if (GTAction.NonExec && !this.Session.IsAutomation())
                    throw new EGtActionNonExecutable();
                // Only actions with a model can run here, because the rights check needs the model
                // id.
                if (!(GTAction is GTActionWithModel))
                    throw new NotImplementedException();
                this.CheckRights(((GTActionWithModel)GTAction).Model.Id, GTAction.ActionBit());
                Logs.LogStringBuilder startLogLogging = GTEnvironment.Instance.StartLogLogging();
                try
                {
                    // Overwritten by the out argument of UpdateActionStatusInProgress before it is
                    // used.
                    DateTime actStartTime = DateTime.MaxValue;
                    // AcsId and Session must be set before the status updates: they find the row
                    // through AAction.AcsId and read the user from AAction.Session.
                    GTAction.AcsId = this.AcsId;
                    GTAction.Session = this.Session;
                    string tmpFileName = this.UpdateActionStatusInProgress(GTAction, out actStartTime);
                    GTAction.Execute(tmpFileName, param.Params, actStartTime);
                }
                catch (EGtActionPartialyExecuted ex)
                {
                    GTEnvironment.Instance.EndLogLogging();
                    GtCommandExecuteAction.UpdateActionStatus(GTAction, Soldebex.GT.Actions.GTAction.Status.PartialyExecuted, ex, startLogLogging);
                    throw;
                }
                catch (Exception ex)
                {
                    GTEnvironment.Instance.EndLogLogging();
                    GtCommandExecuteAction.UpdateActionStatus(GTAction, Soldebex.GT.Actions.GTAction.Status.Error, ex, startLogLogging);
                    throw;
                }
                GTEnvironment.Instance.EndLogLogging();
                // DiagMode takes precedence over Preview. A preview run becomes Prepared, which
                // fills ACS_PREPARED_TIME instead of ACS_END_TIME.
                if (GTAction.DiagMode)
                    GtCommandExecuteAction.UpdateActionStatus(GTAction, Soldebex.GT.Actions.GTAction.Status.Diagnostic, null, startLogLogging);
                else if (GTAction.Preview)
                    GtCommandExecuteAction.UpdateActionStatus(GTAction, Soldebex.GT.Actions.GTAction.Status.Prepared, null, startLogLogging);
                else
                    GtCommandExecuteAction.UpdateActionStatus(GTAction, Soldebex.GT.Actions.GTAction.Status.Terminated, null, startLogLogging);
                return "OK";
            }
            finally
            {
                // Runs on every path, including a failure before the action was loaded, hence the
                // null check; the forced collection comes after the action is disposed.
                if (GTAction != null)
                    GTAction.Dispose();
                GTAction = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Parsed request: the action id, plus the remaining parameter text that is passed to
        /// GTAction.Execute.
        /// </summary>
        protected class CmdParams
        {
            public long AId;
            public string Params;
        }
    }
}
