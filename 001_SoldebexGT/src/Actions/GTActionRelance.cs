/*
 * Sends follow-up mails for a model's campaign at a statement date. Prepare reads the date and
 * checks that the campaign exists. It then groups accepted answers by axis values and writes
 * messages, compartments, axes, columns and one row per group whose questionnaires are not all
 * closed. Execute takes its own parameter string through SetExecutionParams. That call sets
 * m_DateArrete, the message, and either auto-select flags, a selected value list or
 * answer/question id sets. Execute then filters the groups and, inside one dbCal transaction,
 * inserts a chat item and notifications per group. It commits, then sends the collected mails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Soldebex.GT.Database;
using Soldebex.GT.GtOnline;
using static Soldebex.GT.Logs;
using Soldebex.GT.SMTP;

namespace Soldebex.GT.Actions
{
    internal class GTActionRelance : GTActionWithModelQst
    {
        /// <summary>
        /// Message parsed from the execution parameters; when none is given, Execute falls back to
        /// the model's default FollowUp message.
        /// </summary>
        private Message m_MsgFollowUp;

        /// <summary>
        /// Attachment flags passed to mail building; LoadFromXml sets only m_AttachQst, while
        /// ReloadConfig sets both from the execution parameters.
        /// </summary>
        private bool m_AttachQst;
        private bool m_AttachHisto;

        /// <summary>
        /// Axis value tuples picked by the caller, compared by content through ObjectArrayComparer;
        /// null when no List element was given.
        /// </summary>
        private HashSet<object[]> m_SelectedValues;

        /// <summary>
        /// Filled only on the IdList path of SetExecutionParams, together with m_QIds; Execute
        /// relies on both being non-null to choose ProcessDictionaryFromIds.
        /// </summary>
        private HashSet<long> m_AIds; 
        private HashSet<long> m_QIds;

        /// <summary>
        /// The three detail flags below are read only when m_AutoSelect is true, and
        /// ProcessDictionary consults them only in that case.
        /// </summary>
        private bool m_AutoSelect;
        private bool m_AutoSelectNoAnswers;
        private bool m_AutoSelectPending;
        private bool m_AutoSelectInvalidated;

        public bool AttachQst()
        {
            return m_AttachQst;
        }

        public bool AttachHisto()
        {
            return m_AttachHisto;
        }

        /// <summary>
        /// Keeps the groups that match the auto-select flags, in a new dictionary keyed by array
        /// content. For example, with only m_AutoSelectPending set: a group without answers is
        /// dropped, a Draft group is kept, and a Validated group is dropped. A group without
        /// answers reaches the else branch only when m_AutoSelectNoAnswers is false, so that branch
        /// runs exactly for groups that have answers.
        /// </summary>
        private Dictionary<object[], List<FilteredAnswers.AnswerData>> ProcessDictionary(Dictionary<object[], List<FilteredAnswers.AnswerData>> ADic)
        {
            List<object[]> keys = ADic.Keys.ToList();
            Dictionary<object[], List<FilteredAnswers.AnswerData>> retVal = new Dictionary<object[], List<FilteredAnswers.AnswerData>>(ComparerUtils.ObjectArrayComparer);

            foreach (object[] key in keys)
            {
                List<FilteredAnswers.AnswerData> datas = ADic[key];

                bool hasAnswers = FilteredAnswers.HasAnswers(datas);

                if (m_AutoSelectNoAnswers && !hasAnswers)
                {
                    retVal.Add(key, datas);
                }
                else if (m_AutoSelectNoAnswers || hasAnswers)  // si pas AutoSelectNoAnswer, il faut qu'il y ait des réponses
                {
                    AnswerValidationStatus status = FilteredAnswers.GetGlobalStatus(datas);

                    if (m_AutoSelectPending)
                    {
                        if (status == AnswerValidationStatus.None || status == AnswerValidationStatus.Draft)
                        {
                            retVal.Add(key, datas);
                            // Skips the Invalidated test for a group already added; a second Add
                            // of the same key would throw.
                            continue;
                        }
                    }

                    if (m_AutoSelectInvalidated)
                    {
                        if (status == AnswerValidationStatus.Invalidated)
                        {
                            retVal.Add(key, datas);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Keeps a group when any of its answers has an AId in m_AIds or a QId in m_QIds. Both sets
        /// must be non-null.
        /// </summary>
        private Dictionary<object[], List<FilteredAnswers.AnswerData>> ProcessDictionaryFromIds(Dictionary<object[], List<FilteredAnswers.AnswerData>> ADic)
        {
            List<object[]> keys = ADic.Keys.ToList();
            Dictionary<object[], List<FilteredAnswers.AnswerData>> retVal = new Dictionary<object[], List<FilteredAnswers.AnswerData>>(ComparerUtils.ObjectArrayComparer);

            foreach (object[] key in keys)
            {
                List<FilteredAnswers.AnswerData> datas = ADic[key];

                foreach (FilteredAnswers.AnswerData data in datas)
                {
                    if (m_AIds.Contains(data.AId) || m_QIds.Contains(data.QId))
                    {
                        retVal.Add(key, datas);
                        // Stops at the first match, so a group with several matching answers is
                        // added once instead of throwing on a duplicate key.
                        break;
                    }
                }
            }
            return retVal;
        }

        #region + Params loading
        /// <summary>
        /// Resets the attachment flags and the message, then reads AttachQst from the optional
        /// Params node. Without that node the flag stays false, and AttachHisto is not read here at
        /// all.
        /// </summary>
        protected override void LoadFromXml(System.Xml.Linq.XElement rootNode)
        {
            base.LoadFromXml(rootNode);

            m_AttachQst = false;
            m_AttachHisto = false;
            m_MsgFollowUp = null;

            // ReSharper disable once PossibleNullReferenceException
            XElement xelParams = rootNode.Element("Params");

            if (xelParams != null)
            {
                m_AttachQst = XmlUtils.ReadXmlEltInt32(xelParams, "AttachQst")!=0;
            }
        }
        #endregion

        /// <summary>
        /// Turns each VS element into its validation-sorted axis values. Repeated tuples collapse
        /// into one entry because the set compares arrays by content.
        /// </summary>
        protected HashSet<object[]> GetSelectedValidationAxesValuesAsObjects(XElement ARoot)
        {
            HashSet<object[]> retVal = new HashSet<object[]>(ComparerUtils.ObjectArrayComparer);

            foreach (XElement xelKeyVal in ARoot.Elements("VS"))
            {
                AxesValues keyVal = new AxesValues();
                keyVal.LoadFromXml(xelKeyVal);

                object[] valsA = keyVal.GetSortedValidation().GetValues();

                if (!retVal.Contains(valsA))
                {
                    retVal.Add(valsA);
                }
            }

            return retVal;
        }

        public GTActionRelance(DB.DBParams calParams, DB.DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        public override int ActionType()
        {
            return ACT_RELANCE_CAMP;
        }

        public override int ActionBit()
        {
            return GtCommandConsts.BIT_EXECUTE_ACTION_RELANCE;
        }

        /// <summary>
        /// Builds the default action configuration: an Action element holding Params with AttachQst
        /// set to true, returned as UTF-8 bytes.
        /// </summary>
        public static byte[] EmptyConfig()
        {
            MemoryStream strm;
            using (System.Xml.XmlWriter w = XmlUtils.GetNewWriter(out strm, false))
            {
                w.WriteStartElement("Action");
                w.WriteStartElement("Params");
                XmlUtils.WriteBoolToXml(w, "AttachQst", true);
                w.WriteFullEndElement();
                w.WriteFullEndElement();

                w.Close();

                return Encoding.UTF8.GetBytes(StringUtils.StreamToString(strm));
            }
        }

        /// <summary>
        /// Wraps the data written by the overload below in a root element and returns it as a
        /// string.
        /// </summary>
        public override string Prepare(string AParams)
        {
            MemoryStream strm;
            using (System.Xml.XmlWriter w = XmlUtils.GetNewWriter(out strm, false))
            {
                w.WriteStartElement("root");
                Prepare(AParams, w);
                w.WriteFullEndElement();
                w.Close();
                return StringUtils.StreamToString(strm);
            }
        }

        /// <summary>
        /// Writes the data needed to pick follow-up targets. The statement date from AParams is
        /// stored in m_DateArrete and must name an existing campaign. Each group of accepted
        /// answers that is non-empty and not fully closed becomes an EntiteInfo row.
        /// </summary>
        public override void Prepare(string AParams, System.Xml.XmlWriter AWriter)
        {
            MessageList msgs = Model.Messages.SubList(MessageType.FollowUp);

            #region + Reading Prepare XML config
            // AParams is parsed as UTF-8 XML; a missing or unreadable DateArrete throws before any
            // database work.
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AParams))))
            {
                XElement xelRoot = XElement.Load(reader);

                if (!XmlUtils.TryReadXmlEltDate(xelRoot, "DateArrete", out m_DateArrete))
                {
                    throw new EGtInvalidParams("Missing or invalid statement date");
                }
            }

            Campaign.CheckCampaignExists(dbCal, Model.Id, m_DateArrete, false);
        
            #endregion

            // Preparation
            FilteredAnswers answers = new FilteredAnswers(Session, dbCal, dbCli, Model);
            // Restricts the answers to the Values filter registered under this action's bit.
            answers.AddFilterHash(FilteredAnswers.FilterHashType.Values, ActionBit());

            #region + Get Relations values list
            // Groups the accepted answers at the statement date by their axis value tuple.
            Dictionary<object[], List<FilteredAnswers.AnswerData>> ADic
                = FilteredAnswers.ToValItemsDictionary(answers.GetAnswerDatas(m_DateArrete, 
                    FilteredAnswers.FilterStatus.Accepted, false, false, true, false));

            List<EntiteInfo> valuesMetaInfo = new List<EntiteInfo>();

            foreach (KeyValuePair<object[], List<FilteredAnswers.AnswerData>> pair in ADic)
            {
                // Null and empty groups are skipped, so the helpers below always receive at least
                // one answer.
                if (pair.Value != null && pair.Value.Count != 0)
                {
                    if (!FilteredAnswers.AllQstClosed(pair.Value))
                    {
                        // The validated-or-last answer supplies the axis values, and the last
                        // validation change supplies the status and time shown per row.
                        FilteredAnswers.AnswerData datas = FilteredAnswers.GetValidatedOrLast(pair.Value);
                        FilteredAnswers.AnswerData lastChange = FilteredAnswers.GetLastValidationChange(pair.Value);

                        EntiteInfo ei = new EntiteInfo(FilteredAnswers.GetGlobalStatus(pair.Value),
                            datas.KVValues, FilteredAnswers.HasAnswers(pair.Value),
                            lastChange.ValidationStatus, lastChange.ValidationTime);
                        valuesMetaInfo.Add(ei);
                    }
                }
            }

            #endregion

            #region + Preparing xml Data file
            // Ecriture des données en xml
            msgs.ToXml(AWriter, "Messages");
            Model.SaveCompartmentsXML(AWriter);
            GetKernelAxesToXml(AWriter);
            AWriter.WriteStartElement("Columns");
            // Column nodes are written from the first entity's values only; an empty list writes an
            // empty Columns node.
            for (int i = 0; i < Math.Min(1, valuesMetaInfo.Count); i++)
            {
                AxesValues vals = valuesMetaInfo[i].Values.GetSortedValidation();
                for (int j = 0; j < vals.Count; j++)
                {
                    AxisValue val = vals[j];

                    AWriter.WriteStartElement("Column");
                    // U is the integer column usage, T the column type, and the element text is
                    // the column name.
                    AWriter.WriteAttributeString("U", ((int)val.ColUsage).ToString());
                    AWriter.WriteAttributeString("T", val.ColType.ToString());
                    AWriter.WriteString(val.ColName);
                    AWriter.WriteFullEndElement();
                }
            }
            AWriter.WriteFullEndElement();

            // Each row gets its position in valuesMetaInfo as Idx; the caller sends rows back as
            // VS elements in the List of the execution parameters.
            AWriter.WriteStartElement("List");
            for (int idx = 0; idx < valuesMetaInfo.Count; idx++)
            {
                valuesMetaInfo[idx].SaveToXml(AWriter, idx);
            }
            AWriter.WriteFullEndElement();
            #endregion
        }

        /// <summary>
        /// Lets the execution parameters override both attachment flags; without a Params node, the
        /// values from LoadFromXml stay.
        /// </summary>
        private void ReloadConfig(XElement AParamsNode)
        {
            if (AParamsNode == null)
                return;

            m_AttachQst = XmlUtils.ReadXmlEltInt32(AParamsNode, "AttachQst") != 0;
            m_AttachHisto = XmlUtils.ReadXmlEltInt32(AParamsNode, "AttachHisto") != 0;
        }

        /// <summary>
        /// Parses the execution parameters and clears the previous selection first, so nothing
        /// carries over between runs. With AutoSelect, at least one detail flag must be set, and
        /// List is optional. Without it, List or IdList is required, and List wins when both are
        /// present. Ids go through Convert.ToInt64, so non-numeric text throws. Duplicates
        /// collapse: AIds 5, 5 and QId 7 give m_AIds {5} and m_QIds {7}.
        /// </summary>
        protected override void SetExecutionParams(string AString)
        {
            m_SelectedValues = null;
            m_AIds = null;
            m_QIds = null;

            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AString))))
            {
                XElement xelParams = XElement.Load(reader);

                m_MsgFollowUp = null;

                if (xelParams.Element("Message")!=null)
                {
                    m_MsgFollowUp = Message.FromXml(xelParams.Element("Message"),-1);
                }

                // Date d'arrêté
                if (!XmlUtils.TryReadXmlEltDate(xelParams, "DateArrete", out m_DateArrete))
                {
                    throw new EGtInvalidParams("Missing or invalid statement date");
                }

                // Auto-selection
                m_AutoSelect = XmlUtils.ReadXmlEltBool(xelParams, "AutoSelect");

                if (m_AutoSelect)
                {
                    m_AutoSelectNoAnswers = XmlUtils.ReadXmlEltBool(xelParams, "AutoSelectNoAnswers");
                    m_AutoSelectPending = XmlUtils.ReadXmlEltBool(xelParams, "AutoSelectPending");
                    m_AutoSelectInvalidated = XmlUtils.ReadXmlEltBool(xelParams, "AutoSelectInvalidated");

                    if (!(m_AutoSelectInvalidated || m_AutoSelectNoAnswers || m_AutoSelectPending))
                    {
                        throw new EGtInvalidParams("Nothing to select");
                    }

                    XElement xelList = xelParams.Element("List");

                    if (xelList != null)
                    {
                        m_SelectedValues = GetSelectedValidationAxesValuesAsObjects(xelList);
                    }
                }
                else
                {
                    XElement xelList = xelParams.Element("List");
                    XElement xelIdList = xelParams.Element("IdList");

                    if (xelList == null && xelIdList == null)
                    {
                        throw new EGtInvalidParams();
                    }

                    if (xelList != null)
                    {
                        m_SelectedValues = GetSelectedValidationAxesValuesAsObjects(xelList);
                    }
                    else
                    {
                        m_AIds = new HashSet<long>();
                        m_QIds = new HashSet<long>();

                        foreach (XElement aIdElt in xelIdList.Elements("AId"))
                        {
                            long aid = Convert.ToInt64(aIdElt.Value);
                            if (!m_AIds.Contains(aid))
                            {
                                m_AIds.Add(aid);
                            }
                        }

                        foreach (XElement qIdElt in xelIdList.Elements("QId"))
                        {
                            long qid = Convert.ToInt64(qIdElt.Value);
                            if (!m_QIds.Contains(qid))
                            {
                                m_QIds.Add(qid);
                            }
                        }
                    }
                }

                // Read last, after the selection mode, so a Params node in the execution
                // parameters can set AttachHisto, which LoadFromXml never reads.
                ReloadConfig(xelParams.Element("Params"));
            }
        }

        /// <summary>
        /// The order matters: parameters and date first, then the default message. A transaction is
        /// opened and the campaign must be Opened, otherwise the method throws. The groups are then
        /// fetched and filtered, and mail items, chat items and notifications are built.
        /// Sending.xml is saved before the commit, and mails go out only after the commit and the
        /// migration request.
        /// </summary>
        public override void Execute(string ATmpLocation, string AAddParams, DateTime actStartTime)
        {
            AddStartToLog();

            try
            {
                SetExecutionParams(AAddParams);
                UpdateStatusDateArrete();

                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if (m_MsgFollowUp == null)
                {
                    m_MsgFollowUp = GetMessageDefault(MessageType.FollowUp);
                }

                dbCal.BeginTransaction();
                // Checked inside the transaction, so nothing is written for a campaign that is no
                // longer open at the statement date.
                if (Campaign.GetCampaignStatus(dbCal, Model.Id, m_DateArrete, false, true)
                    != CampaignStatus.Opened)
                    throw new EGtCalDataCampaignClosed(Model.Name, m_DateArrete);

                // This directory is TmpDir for mail building and also receives Sending.xml.
                IOUtils.CreateDirectory(ATmpLocation, false);

                Dictionary<object[], List<FilteredAnswers.AnswerData>> ADic;

                // m_SelectedValues is null on the IdList path and for auto-select without a List.
                ADic = GetListByValidation(m_SelectedValues, true, true);

                if (m_AutoSelect)
                {
                    ADic = ProcessDictionary(ADic);
                }
                else if (m_QIds != null & m_AIds != null)
                {
                    ADic = ProcessDictionaryFromIds(ADic);
                }

                SMTPSender sender = new SMTPSender();

                FilteredAnswers.BuildMailParams buildParams = new FilteredAnswers.BuildMailParams(Model, m_DateArrete)
                {
                    TmpDir = ATmpLocation,
                    Msg = m_MsgFollowUp,
                    DoQST = m_AttachQst,
                    DoHisto = m_AttachHisto,
                    Preview = false
                };

                List<long> chatIds = new List<long>();
                List<long> noticationIds = new List<long>();

                foreach (KeyValuePair<object[], List<FilteredAnswers.AnswerData>> pair in ADic)
                {
                    // Groups whose questionnaires are all closed get no chat item, notification or
                    // mail.
                    if (FilteredAnswers.AllQstClosed(pair.Value))
                    {
                        GTEnvironment.Instance.AddToLog(LogLevel.Debug, "Skiping Qst close {0}", pair.Key);
                        continue;
                    }

                    // This answer provides the tag values and system variables for the message
                    // body.
                    FilteredAnswers.AnswerData datas = FilteredAnswers.GetValidatedOrLast(pair.Value);

                    List<SMTPSender.Item> its = FilteredAnswers.BuildMailItemsForKey(dbCal, pair.Value, buildParams, true, Model, m_DateArrete);

                    List<SysVar> lsVars = new List<SysVar>();
                    lsVars.AddRange(buildParams.SysVars);
                    lsVars.Add(new SysVarAnswerStatus(datas.GetAnswerStatusText()));
                    lsVars.Add(new SysVarDateAnswer(datas.DateSent));
                    lsVars.Add(new SysVarDateReception(datas.DateReceived));
                    lsVars.Add(new SysVarValidationComment(datas.ValidationComment));
                    lsVars.Add(new SysVarValidationValidator(datas.Validator));
                    lsVars.Add(new SysVarValidationTime(datas.ValidationTime));
                    lsVars.Add(new SysVarDateLaunch(datas.DateLaunch));
                    lsVars.Add(new SysVarUrlInstanceParams(null, null));
                    lsVars.Add(new SysVarUrlInstanceAnswer(Model.ProjectId, Model.Id, m_DateArrete, datas.QId));

                    string strBodyHtml;
                    bool foundDefault;

                    // Tags in the message body are replaced with this group's axis columns and
                    // values and with the system variables above.
                    strBodyHtml = TagUtils.UnTag(buildParams.Msg.BodyText, datas.KVValues.GetColumns(), datas.KVValues.GetValues(),lsVars, out foundDefault);
                    strBodyHtml = Message.RemoveFooter(strBodyHtml);

                    // Stays 0 when there is no session user, and the chat item and notifications
                    // then carry sender 0.
                    long senderId = 0;
                    if (this.Session != null && this.Session.User != null)
                    {
                        senderId = this.Session.User.Id;
                    }

                    ChatItem chatItem = new ChatItem(datas.CSntId, senderId, datas.KVValues, datas.QId,
                        datas.AId, strBodyHtml, ChatItem.ChatItemType.Relance);
                    chatIds.Add(chatItem.InsertDB(dbCal));

                    // Kept per group, so a user listed in the To of one item and the CC of another
                    // gets only one notification for that group. The sender and unknown addresses,
                    // which give id 0, get none.
                    List<long> alreadyNotifyIds = new List<long>();
                    foreach (SMTPSender.Item item in its)
                    {
                        // Recipients may be separated by commas or semicolons, and empty entries
                        // are dropped.
                        string[] tos = item.To.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string to in tos)
                        {
                            var to1 = User.GetUserIdFromEmail(dbCal, to);
                            if ((to1 != 0) && (to1 != senderId) && !alreadyNotifyIds.Contains(to1))
                            {
                                alreadyNotifyIds.Add(to1);
                                Notification noti = new Notification(NotificationType.FOLLOW_UP,
                                    to1, senderId, datas.CSntId, datas.QId);
                                noticationIds.Add(noti.InsertDB(dbCal));
                            }
                        }

                        string[] ccs = item.CC.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string cc in ccs)
                        {
                            var cc1 = User.GetUserIdFromEmail(dbCal, cc);
                            if ((cc1 != 0) && (cc1 != senderId) && !alreadyNotifyIds.Contains(cc1))
                            {
                                alreadyNotifyIds.Add(cc1);
                                Notification noti = new Notification(NotificationType.FOLLOW_UP,
                                    cc1, senderId, datas.CSntId, datas.QId);
                                noticationIds.Add(noti.InsertDB(dbCal));
                            }
                        }
                    }

                    sender.Items.AddRange(its);
                }

                // Returning here skips CommitTransaction, so the chat and notification inserts of
                // this run are not committed by this method.
                if (sender.Items.Count == 0)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "Nothing to send...");
                    IOUtils.DeleteDirectory(ATmpLocation);
                    return;
                }

                string sendingPath = ATmpLocation + "\\Sending.xml";
                sender.SaveItemsToXml(sendingPath);

                // The commit comes before sending, so the chat items and notifications stay stored
                // even when mail delivery fails.
                dbCal.CommitTransaction();

                MigrationRequest.MigrationNewFollowUp(chatIds.ToArray(), noticationIds.ToArray(), null);

                Dictionary<long, bool> dicoRes;

                int cntOk = sender.Send(out dicoRes);

                if (cntOk > 0)
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Info, "{0}/{1} mails sent.", cntOk, sender.Items.Count);
                }
                else
                {
                    GTEnvironment.Instance.AddToLog(LogLevel.Warning, "No mail sent");
                }

                // The temporary directory, with Sending.xml, is removed only when every item was
                // sent, and is kept otherwise.
                if (cntOk == sender.Items.Count)
                {
                    DoDeleteTmpDirectory(ATmpLocation);
                }
            }
            finally
            {
                dbCal.RollbackTransaction();
                AddEndToLog();
            }
        }

        /// <summary>
        /// One row of the list Prepare writes: the group's global status, its axis values, whether
        /// it has answers, and its last validation change.
        /// </summary>
        private class EntiteInfo
        {
            public readonly AnswerValidationStatus Status;
            public readonly AxesValues Values;
            public readonly bool HasAnswer;
            public readonly AnswerValidationStatus LastChangeStatus;
            public readonly DateTime LastChangeStatusTime = DateTime.MinValue;

            public EntiteInfo(AnswerValidationStatus AStatus, AxesValues AValues, bool AHasAnswer, AnswerValidationStatus ALastChangeStatus, DateTime ALastChangeStatusTime)
            {
                Status = AStatus;
                Values = AValues.GetSortedValidationAndVisualization();
                HasAnswer = AHasAnswer;
                LastChangeStatus = ALastChangeStatus;
                LastChangeStatusTime = ALastChangeStatusTime;
            }

            /// <summary>
            /// Writes the values under a VS element, the same element name
            /// GetSelectedValidationAxesValuesAsObjects reads back from execution parameters, with
            /// the row index and statuses as extra items.
            /// </summary>
            public void SaveToXml(System.Xml.XmlWriter AWriter, int AIndex)
            {
                Values.SaveToXml(AWriter, "VS",
                    "Idx", AIndex,
                    "ValidationStatus", Status,
                    "HasAnswers", HasAnswer,
                    "LCS", LastChangeStatus,
                    "LCST",LastChangeStatusTime);
            }
        }
    }
}
