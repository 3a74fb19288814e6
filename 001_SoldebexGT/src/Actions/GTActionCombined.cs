/*
 * Runs a configured sequence of entries in ascending ExecutionOrder. Each entry is either a stored
 * action or a locking poll. LoadConfig reads an optional statement-date source and the entry list;
 * SetExecutionParams then fixes m_DateArrete, taking it from the source table when one is
 * configured and from the parameters otherwise. For an action entry, ExecuteActionEntry loads the
 * action by id, builds execution parameters suited to its type, records an action-status row, runs
 * the action and reads the status back. Poll entries get a new poller id and are run through the
 * polling service. Every entry result goes into m_Results. On the first failure, the remaining
 * entries are added with status None and the whole list is thrown as XML inside
 * EGtActionPartialyExecuted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;

using Soldebex.GT.Database;
using static Soldebex.GT.Logs;

namespace Soldebex.GT.Actions
{
    internal class GTActionCombined : GTActionWithModel
    {
        /// <summary>
        /// Filled in file order by LoadConfig and sorted by ExecutionOrder at the start of Execute.
        /// </summary>
        private List<SequenceEntry> m_Sequence = new List<SequenceEntry>();
        /// <summary>
        /// Appended in a finally block by both entry kinds, so a failing entry still leaves a
        /// result. Execute's catch relies on the last result being the entry that failed.
        /// </summary>
        private List<SequenceEntryResult> m_Results = new List<SequenceEntryResult>();
        public List<SequenceEntry> SequenceEntries { get { return m_Sequence; } }

        /// <summary>
        /// Created by LoadConfig. Prepare, SetExecutionParams and ExecuteActionEntry dereference
        /// it, so LoadConfig must run before them. A null Table means no source table is
        /// configured.
        /// </summary>
        private SourceDateArrete m_SourceDateArrete;
        public SourceDateArrete SourceDateArrete { get { return m_SourceDateArrete; } }

        //===========================================================================
        public GTActionCombined(DB.DBParams calParams, DB.DBParams cliParams, long AId) 
            : base(calParams, cliParams, AId)
        { }

        //===========================================================================
        public GTActionCombined(Soldebex.GT.Database.DB calDB, Soldebex.GT.Database.DB cliDB, long AId)
        {
            m_Id = AId;
            m_dbCli = cliDB;
            m_dbCal = calDB;
        }

        //===========================================================================
        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_COMBINED;
        }

        //===========================================================================
        public override int ActionType()
        {
            return GTAction.ACT_COMBINED;
        }

        //===========================================================================
        public override void Execute(string ATmpLocation, string AAddParams, DateTime startTime)
        {
            // The licence check runs before the try block, so a missing automation licence throws
            // without writing start or end log entries.
            if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
            {
                throw new EGtCommandRequireAutomationLicense();
            }
            AddStartToLog();

            List<SequenceEntryResult> entryResults = new List<SequenceEntryResult>();

            try
            {
                SetExecutionParams(AAddParams);

                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Entry count: {0}", m_Sequence.Count());
                // List.Sort is not stable, so entries with equal ExecutionOrder may run in either
                // relative order.
                m_Sequence.Sort((left, right) => { return left.Entry.ExecutionOrder.CompareTo(right.Entry.ExecutionOrder); });

                // Saves the current log builder so it can be restored if it is gone after a
                // locking poll returns.
                LogStringBuilder logSave = GTEnvironment.Instance.CurrentLogStringBuilder();

                foreach (SequenceEntry seqEntry in m_Sequence)
                {
                    // Restarts log capture when no builder is active, so each entry's log output
                    // is recorded.
                    if(GTEnvironment.Instance.CurrentLogStringBuilder() == null)
                        GTEnvironment.Instance.StartLogLogging();

                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Start Sequence Entry {0}", seqEntry.Entry.ExecutionOrder);
                    SequenceEntryResult entryResult = new SequenceEntryResult();
                    entryResult.Entry = seqEntry.Entry;

                    if (seqEntry.Entry.Type == EntryType.Action)
                    {
                        ExecuteActionEntry(seqEntry, AAddParams, startTime);
                    }
                    else
                    {
                        try
                        {
                            // The poller id is committed at once in its own short transaction
                            // before the poll starts. The poll's status is then read back by this
                            // id.
                            dbCal.BeginTransaction();
                            long sqcId = dbCal.GetNextSequenceVal(GTDBConsts.GTSequence.Poller);
                            dbCal.CommitTransaction();
                            entryResult.StatusId = sqcId;
                            GTEnvironment.Instance.Polling.StartLockingPoll(sqcId);

                            if (GTEnvironment.Instance.CurrentLogStringBuilder() == null)
                                GTEnvironment.Instance.SetCurrentLogStringBuilder(logSave);

                            GTEnvironment.Instance.AddToLog(LogLevel.Info, "******************************** Locking Polling ended.");
                            // A failed poll is turned into an exception so the sequence stops. The
                            // finally block still reads the poller status into the result and
                            // records it.
                            if (GetPollerStatus(sqcId) == Polling.Polling.PollerStatus.Failed)
                            {
                                throw new Exception("Polling failed");
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                        finally
                        {
                            GetPollStatus(ref entryResult);
                            m_Results.Add(entryResult);
                        }
                    }

                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "End Sequence Entry {0}", seqEntry.Entry.ExecutionOrder);
                }
            }
            catch(Exception e)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, e.Message);


                // Takes the ExecutionOrder of the last recorded result, which is the failed entry
                // because both paths record in finally. For example, with orders 1, 2, 3 and a
                // failure at 2, the list holds 1 and 2, and 3 is added with status None. With no
                // results, -1 lets every entry with a higher order be added.
                int lastExecuteOrder = -1;

                if (m_Results.Count() > 0)
                {
                    lastExecuteOrder = m_Results.Last().Entry.ExecutionOrder;
                }

                foreach (SequenceEntry sEntry in m_Sequence)
                {
                    if (sEntry.Entry.ExecutionOrder > lastExecuteOrder)
                    {
                        SequenceEntryResult entryResult = new SequenceEntryResult() { Entry = sEntry.Entry };
                        entryResult.Status = GTAction.Status.None;
                        m_Results.Add(entryResult);
                    } 
                }

                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "entry in result {0}", entryResults.Count());

                // The exception message is the XML produced by ResultToString, which lists each
                // entry's status.
                throw new EGtActionPartialyExecuted(
                    ResultToString(m_Results)
                );
            }
            finally
            {
                AddEndToLog();
            }
        }

        //===========================================================================
        private void ExecuteActionEntry(SequenceEntry entry, string AAddParams, DateTime startTime)
        {
            SequenceEntryResult result = new SequenceEntryResult();
            result.Entry = entry.Entry;
            // When a source table is configured, the date is re-read from it for each action, so
            // later entries can see a changed value. Otherwise the date from SetExecutionParams is
            // used.
            if (m_SourceDateArrete.Table != null)
            {
                m_DateArrete = m_SourceDateArrete.ReadDateArrete();
            }


            Soldebex.GT.Actions.GTAction refAction = null;
            // Records the current length of the log text. Together with the length taken after
            // execution, it marks the span of the log that belongs to this action when its status
            // is updated.
            int startIndex = GTEnvironment.Instance.CurrentLogStringBuilder().Builder.ToString().Count();


            try
            {
                refAction = GTActionFactory.GetAction(GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, entry.Entry.ActionId);

                refAction.Session = this.Session;
                ActionHelper.PrepareAction(ref refAction, m_DateArrete);

                string executionParams = "";
                // Each action type gets parameters in its own format. Types not listed here run
                // with an empty parameter string.
                switch (refAction.ActionType())
                {
                    case GTAction.ACT_CLOSE_CAMP:
                        executionParams = ActionHelper.CloseCampExecutionParams(m_DateArrete);
                        break;
                    case GTAction.ACT_INTEGR_CAMP:
                        executionParams = ActionHelper.IntegrateCampExecutionParams(m_DateArrete);
                        break;
                    case GTAction.ACT_RELANCE_CAMP:
                        executionParams = ActionHelper.RelanceExecutionParams(entry, refAction, m_DateArrete);
                        break;
                    case GTAction.ACT_EXEC_SQL:
                        executionParams = ActionHelper.SQLExecutionParams();
                        break;
                    case GTAction.ACT_LAUNCH_CAMP:
                    case GTAction.ACT_LAUNCH_RST:
                        GTActionLancementPublication act = (GTActionLancementPublication)refAction;
                        executionParams = ActionWithKernel(entry, act, act.StatmentDateSrc, act.Kernel);
                        break;
                    case GTAction.ACT_RESTITUTION_QST:
                        GTActionRestitutionQst act2 = (GTActionRestitutionQst)refAction;
                        executionParams = ActionWithKernel(entry, act2, act2.StatmentDateSrc, act2.Kernel);
                        break;
                    case GTAction.ACT_XLCAL_SIMPLE:
                        GTActionXlCalSimple act3 = (GTActionXlCalSimple)refAction;
                        executionParams = ActionWithKernel(entry, act3, null, act3.Kernel);
                        break;
                    case GTAction.ACT_OPEN_CLOSE_QST:
                        GTActionOpenCloseQst act4 = (GTActionOpenCloseQst)refAction;
                        executionParams = ActionOpenCloseQst(act4, act4.StatmentDateSrc, act4.Kernel);
                        break;
                }

                // The status row is inserted and committed before execution, so a positive AcsId
                // tells the catch block that a row exists to update.
                dbCal.BeginTransaction();
                refAction.AcsId = GTAction.InsertActionStatus(
                    dbCal,
                    entry.Entry.ActionId);
                dbCal.CommitTransaction();

                result.StatusId = refAction.AcsId;

                DateTime actStartTime;
                // Gets the temporary directory for the action. The action receives the start time
                // of the combined run, not the value returned through actStartTime.
                string tmpDirName = GTAction.UpdateActionStatusInProgress(refAction, out actStartTime);

                refAction.Execute(tmpDirName, executionParams, startTime);

                int count = GTEnvironment.Instance.CurrentLogStringBuilder().Builder.ToString().Count();

                // After a successful run, the status row is marked Terminated and read back, so
                // the result carries the stored error text, code and warning flag.
                GTAction.UpdateActionStatus(refAction, GTAction.Status.Terminated, null, startIndex, count, 1);
                GetActionStatus(ref result);
            }
            catch (Exception e)
            {
                int count = GTEnvironment.Instance.CurrentLogStringBuilder().Builder.ToString().Count();
                // If the failure came before a status row existed, the result is filled from the
                // exception. The error code is taken from EGtException, and any other exception
                // gets -1. Otherwise the row is set to Error and read back. In both cases the
                // exception is rethrown, which stops the sequence.
                if (refAction == null || refAction.AcsId <= 0)
                {
                    result.Status = Soldebex.GT.Actions.GTAction.Status.Error;
                    result.ErrMessage = e.Message;
                    result.ErrCode = (e is EGtException) ? ((EGtException)e).ErrCode() : -1;
                }
                else
                {
                    GTAction.UpdateActionStatus(refAction, GTAction.Status.Error, e, startIndex, count, 1);

                    GetActionStatus(ref result);
                }
                throw e;
            }
            finally
            {
                m_Results.Add(result);
            }
        }

        //===========================================================================
        public override void LoadConfig(string name, long mdlId, XElement rootNode)
        {
            // A new date source is always created, so its Table stays null when the DateArrete
            // element is absent. The entry list is cleared so a reload does not add to earlier
            // entries.
            base.LoadConfig(name, mdlId, rootNode);

            m_Sequence.Clear();

            m_SourceDateArrete = new SourceDateArrete();

            XElement dateArreteNode = rootNode.Element("DateArrete");
            if (dateArreteNode != null)
            {
                m_SourceDateArrete.LoadFromXml(dateArreteNode, dbCli, true);
            }


            XElement listNode = rootNode.Element("List");
            if (listNode != null)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GTActionCombined entry load count:  {0}", listNode.Elements().Count());
                foreach (XElement entryNode in listNode.Elements())
                {
                    SequenceEntry seqEntry = new SequenceEntry();
                    seqEntry.FromXml(entryNode);
                    GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Entry type {0}, order {1}, action id {2}", seqEntry.Entry.Type, seqEntry.Entry.ExecutionOrder, seqEntry.Entry.ActionId);

                    m_Sequence.Add(seqEntry);
                }
            }

            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Entry count: {0}", m_Sequence.Count());
        }

        //===========
        public override void LoadConfig(long AId, byte[] AConfig)
        {
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GTActionCombined start LoadConfig");
            long mdlId;
            string name;
            using (DBCommand cmd = dbCal.CreateCommand(
                string.Format("SELECT MDL_ID, ACT_NAME FROM {0} WHERE ACT_ID={1}", dbCal.GTTableName(GTDBConsts.GTTable.Action), AId)))
            {
                using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) throw new EGtCalDataNotFound("Not action with Id = {0}", AId);

                    mdlId = Convert.ToInt64(reader.GetValue(0));
                    name = reader.GetString(1);
                }
            }
            m_Id = AId;
            LoadConfig(name, mdlId, AConfig);
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "GTActionCombined end LoadConfig");
        }

        //===========================================================================
        public override string Prepare(string AParams)
        {
            // Prepare enforces the same automation-licence rule as Execute before writing
            // anything.
            if (LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nAuto < 1)
            {
                throw new EGtCommandRequireAutomationLicense();
            }

            MemoryStream strm;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out strm, false))
            {
                writer.WriteStartElement("root");
                Prepare(AParams, writer);
                writer.WriteFullEndElement(); // root
                writer.Close();
                return StringUtils.StreamToString(strm);
            }
        }

        //===========================================================================
        public override void Prepare(string AParams, XmlWriter AWriter)
        {
            // Writes a DateArrete element only when a source table is configured. Otherwise the
            // root element stays empty.
            if (m_SourceDateArrete.Table != null)
            {
                m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                XmlUtils.WriteStringToXml(AWriter, "DateArrete", ConvertUtils.ToDateArreteFmt(m_DateArrete, false));
            }
        }

        //===========================================================================
        protected override void SetExecutionParams(string AString)
        {
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Start setExecutionParams");


            using (XmlReader reader = XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(AString))))
            {
                XElement node = XElement.Load(reader);

                // A configured source table takes precedence, and the DateArrete parameter is
                // required only when there is no table. The parsed XML is otherwise unused.
                if (m_SourceDateArrete.Table != null)
                {
                    m_DateArrete = m_SourceDateArrete.ReadDateArrete();
                }
                else if(!XmlUtils.TryReadXmlEltDate(node, "DateArrete", out m_DateArrete))
                {
                    throw new EGtInvalidParams("Missing or invalid statement date");
                }

                // Drops the time of day, so every entry receives a date at midnight.
                m_DateArrete = m_DateArrete.Date;

            }
            GTEnvironment.Instance.AddToLog(LogLevel.Debug, "end setExecutionParams");
        }

        //===========================================================================
        private string ActionWithKernel(SequenceEntry entry, GTAction act, SourceDateArrete statmentDateSrc, DiffusionKernel kernel)
        {
            // Transactions are opened on both databases only while the kernel writes its XML, and
            // both are rolled back in finally, so no work done during building is kept. The
            // entry's statement-date source is used when it has a table; otherwise the combined
            // run's date is used. DiagMode and Preview are always false, while DoSign and
            // DoCryptAnswer come from the entry's parameters.
            try
            {
                dbCli.BeginTransaction();
                dbCal.BeginTransaction();


                XmlWriter writer;
                MemoryStream strm;
                using (writer = XmlUtils.GetNewWriter(out strm, false))
                {
                    writer.WriteStartElement("root");

                    if (statmentDateSrc == null || statmentDateSrc.Table == null)
                    {
                        XmlUtils.WriteStringToXml(writer, "DateArrete", ConvertUtils.ToDateArreteFmt(m_DateArrete, false));
                    }
                    else
                    {
                        XmlUtils.WriteStringToXml(writer, "DateArrete", ConvertUtils.ToDateArreteFmt(statmentDateSrc.ReadDateArrete(), false));
                    }


                    XmlUtils.WriteBoolToXml(writer, "DiagMode", false);
                    XmlUtils.WriteBoolToXml(writer, "DoSign", entry.ActionParams.DoSign);
                    XmlUtils.WriteBoolToXml(writer, "DoCryptAnswer", entry.ActionParams.DoCrypt);
                    XmlUtils.WriteBoolToXml(writer, "Preview", false);

                    kernel.ToXml(writer, this.dbCal, this.Session.User, act.ActionBit());

                    writer.WriteFullEndElement();
                    writer.Close();
                    return StringUtils.StreamToString(strm);
                }
            }
            finally
            {
                dbCli.RollbackTransaction();
                dbCal.RollbackTransaction();
            }
        }

        //===========================================================================
        private string ActionOpenCloseQst(GTAction act, SourceDateArrete statmentDateSrc, DiffusionKernel kernel)
        {
            try
            {
                dbCli.BeginTransaction();
                dbCal.BeginTransaction();


                XmlWriter writer;
                MemoryStream strm;
                using (writer = XmlUtils.GetNewWriter(out strm, false))
                {
                    writer.WriteStartElement("root");

                    if (statmentDateSrc.Table == null)
                    {
                        XmlUtils.WriteStringToXml(writer, "DateArrete", ConvertUtils.ToDateArreteFmt(m_DateArrete, false));
                    }
                    else
                    {
                        XmlUtils.WriteStringToXml(writer, "DateArrete", ConvertUtils.ToDateArreteFmt(statmentDateSrc.ReadDateArrete(), false));
                    }

                    kernel.ToXml(writer, this.dbCal, this.Session.User, act.ActionBit());

                    writer.WriteFullEndElement();
                    writer.Close();
                    return StringUtils.StreamToString(strm);
                }
            }
            finally
            {
                dbCli.RollbackTransaction();
                dbCal.RollbackTransaction();
            }
        }

        //===========================================================================
        private void GetActionStatus(ref SequenceEntryResult entryResult)
        {
            // Reads the status row named by StatusId inside a transaction that is always rolled
            // back. A NULL error code becomes 0, and a missing row throws EGtCalDataNotFound.
            dbCal.BeginTransaction();
            try
            {
                using (DBCommand cmd = dbCal.CreateCommand(string.Format(
                    "SELECT ACS_STATUS, ACS_ERRORTEXT, ACS_ERRORCODE, ACS_HASWARNING FROM {0} WHERE ACS_ID = {1}",
                    dbCal.GTTableName(GTDBConsts.GTTable.ActionStatus),
                    entryResult.StatusId)))
                {
                    using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            entryResult.Status = (GTAction.Status)Convert.ToInt32(reader.GetValue(0));
                            entryResult.ErrMessage = Convert.ToString(reader.GetValue(1));
                            entryResult.ErrCode = 0;
                            if (!Convert.IsDBNull(reader.GetValue(2)))
                            {
                                entryResult.ErrCode = Convert.ToInt32(reader.GetValue(2));
                            }

                            entryResult.HasWarning = Convert.ToBoolean(reader.GetValue(3));
                        }
                        else throw new EGtCalDataNotFound("Cannot find AcsId = {0}", entryResult.StatusId);
                    }
                }
            }
            finally
            {
                dbCal.RollbackTransaction();
            }
        }

        //===========================================================================
        private void GetPollStatus(ref SequenceEntryResult entryResult)
        {
            // For a poll entry, StatusId holds the poller id, not an action-status id.
            entryResult.Status = PollingStatusToActionStatus(GetPollerStatus(entryResult.StatusId));
        }

        //===========================================================================
        private Polling.Polling.PollerStatus GetPollerStatus(long StatusId)
        {
            // Throws EGtCalDataNotFound when no poller row has this id. The read runs inside a
            // transaction that is rolled back afterwards.
            dbCal.BeginTransaction();
            try
            {
                using (DBCommand cmd = dbCal.CreateCommand(string.Format(
                    "SELECT POL_STATUS FROM {0} WHERE POL_ID = {1}",
                    dbCal.GTTableName(GTDBConsts.GTTable.Poller),
                    StatusId)))
                {
                    using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return (Polling.Polling.PollerStatus)reader.GetValue(0);
                        }
                        else throw new EGtCalDataNotFound("Cannot find PollId = {0}", StatusId);
                    }
                }
            }
            finally
            {
                dbCal.RollbackTransaction();
            }
        }

        //===========================================================================
        private Soldebex.GT.Actions.GTAction.Status PollingStatusToActionStatus(Polling.Polling.PollerStatus pStatus)
        {
            // Ok, Stopped and Warning all count as Terminated. Only Failed maps to Error, Running
            // maps to InProgress, and any other value maps to None.
            switch (pStatus)
            {
                case Polling.Polling.PollerStatus.Ok:
                    return GTAction.Status.Terminated;
                case Polling.Polling.PollerStatus.Stopped:
                    return GTAction.Status.Terminated;
                case Polling.Polling.PollerStatus.Failed:
                    return GTAction.Status.Error;
                case Polling.Polling.PollerStatus.Warning:
                    return GTAction.Status.Terminated;
                case Polling.Polling.PollerStatus.Running:
                    return GTAction.Status.InProgress;
                default:
                    return GTAction.Status.None;
            }
        }

        //===========================================================================
        private string ResultToString(List<SequenceEntryResult> results)
        {
            // Writes one Item element per result under root/List, in the order the results were
            // recorded.
            MemoryStream strm;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out strm, false))
            {
                writer.WriteStartElement("root");
                writer.WriteStartElement("List");
                foreach (SequenceEntryResult entryResult in results)
                {
                    writer.WriteStartElement("Item");
                    entryResult.ToXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteFullEndElement(); // root
                writer.Close();
                return StringUtils.StreamToString(strm);
            }
        }
    }
}
