/*
 * Applies one validation status and comment to a batch of answers that must all belong to one
 * campaign, identified by model and statement date. Execute parses the XML parameters, loads a
 * BaseAnswerInfo per answer and checks rights on the shared model. For each answer it loads every
 * answer of that campaign, keeps those sharing its validation axes and hands them to
 * UpdateValidationStatus. A single SMTPSender and a single notification id list are filled across
 * all answers; both transactions are committed first, then the new validations are migrated and
 * the queued mails are sent.
 */
using Soldebex.GT.Database;
using Soldebex.GT.SMTP;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandManyAnswerValidationStatus : GtCommand
    {
        /// <summary>
        /// The parsed request: the answer ids to process, the comment stored on each selected
        /// answer, and the status to apply.
        /// </summary>
        protected class CmdParams
        {
            public List<long> AnswerIdList = new List<long>();
            public string Comment;
            public AnswerValidationStatus Status;
        }

        /// <summary>
        /// Campaign, model and questionnaire details for one requested answer, read by
        /// GetBaseAnswerInfos; StatmentDate keeps only the date part.
        /// </summary>
        protected class BaseAnswerInfo
        {
            public DateTime StatmentDate;
            public long AnswerId;
            public string QstSentName;
            public long CampaignId;
            public long ModelId;
            public string ModelName;
            public string ModelFileName;
            public long ProjectId;
            public string EffectiveAddress;
        }

        /// <summary>
        /// Reads one row per requested answer by joining the sent campaign, sent questionnaire,
        /// answer and model tables on an IN list built from the ids, so [5, 7] gives "IN (5, 7)".
        /// The first row fixes the model id and statement date, and any later row that differs
        /// throws EGtInvalidParams, so every returned entry shares one model and date. An empty id
        /// list would give an empty IN clause, but Execute returns before calling this in that
        /// case.
        /// </summary>
        protected List<BaseAnswerInfo> GetBaseAnswerInfos(DB ADB, List<long> CandidateIdList)
        {
            long? lModelId = null;
            DateTime? lStatementDate = null;
            List<BaseAnswerInfo> lRes = new List<BaseAnswerInfo>();
            string lAnswerIds = string.Join(", ", CandidateIdList.ConvertAll(x => x.ToString()));

            using (DBCommand lCmd = ADB.CreateCommand(
                string.Format("SELECT C.CSNT_DATEARRETE, C.MDL_ID, C.CSNT_ID, M.MDL_NAME, M.MDL_BLOBNAME, M.PJT_ID, A.QANS_ID, A.QANS_EFFECTIVE_ADDRESS, Q.QSNT_ATTACHFILENAME " +
                                       "FROM {0} C INNER JOIN {1} Q ON C.CSNT_ID = Q.CSNT_ID INNER JOIN {2} A ON Q.QSNT_ID = A.QSNT_ID " +
                                       "LEFT JOIN {3} M ON M.MDL_ID = C.MDL_ID " +
                                       "WHERE A.QANS_ID IN ({4})",
                                        ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                                        ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                                        ADB.GTTableName(GTDBConsts.GTTable.Answer),
                                        ADB.GTTableName(GTDBConsts.GTTable.Modele),
                                        lAnswerIds)))
            {
                using (DbDataReader lR = lCmd.ExecuteReader())
                {
                    while (lR.Read())
                    {
                        BaseAnswerInfo lInfo = new BaseAnswerInfo();
                        lInfo.StatmentDate = Convert.ToDateTime(lR.GetValue(0)).Date;
                        lInfo.ModelId = Convert.ToInt64(lR.GetValue(1));
                        lInfo.CampaignId = Convert.ToInt64(lR.GetValue(2));
                        lInfo.ModelName = lR.GetString(3);
                        lInfo.ModelFileName = lR.GetString(4);
                        lInfo.ProjectId = Convert.ToInt64(lR.GetValue(5));
                        lInfo.AnswerId = Convert.ToInt64(lR.GetValue(6));
                        // A null effective address is stored as an empty string, so later Trim
                        // calls and address lookups get a string.
                        lInfo.EffectiveAddress = "";
                        if (!lR.IsDBNull(7))
                        {
                            lInfo.EffectiveAddress = lR.GetString(7);
                        }
                        lInfo.QstSentName = lR.GetString(8);
                        lRes.Add(lInfo);
                        if (!lModelId.HasValue)
                        {
                            lModelId = lInfo.ModelId;
                            lStatementDate = lInfo.StatmentDate;
                        }
                        if (lModelId == lInfo.ModelId
                         && lStatementDate.HasValue && lStatementDate.Value == lInfo.StatmentDate) continue;
                        throw new EGtInvalidParams("All answer should be part of the same campaign");
                    }
                }
            }

            return lRes;
        }

        /// <summary>
        /// Loads every answer of the campaign identified by the base info's model and statement
        /// date, with axis values decoded and sorted by column name. ASelected receives the entry
        /// whose id equals the base answer id. When none matches, the method returns null and
        /// Execute reports the answer as not found.
        /// </summary>
        protected List<GtCommandAnswerValidationStatus.AnswerInfo> GetAllAnswerInfos(DB ADB, BaseAnswerInfo baseInfo, out GtCommandAnswerValidationStatus.AnswerInfo ASelected)
        {
            ASelected = null;
            string lSParamDateArrete = ADB.SQLMakeParam("CSNT_DATEARRETE");
            using (DBCommand lCmd = ADB.CreateCommand(
                string.Format("SELECT A.QANS_ID, A.QSNT_ID, A.QANS_KV_AXES_VALUES, A.QANS_SENT, A.QANS_VALIDATIONSTATUS, Q.QSNT_EMAIL, A.QANS_EFFECTIVE_ADDRESS FROM {0} A INNER JOIN {1} Q ON A.QSNT_ID = Q.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID " +
                                "WHERE (C.MDL_ID = {3}) AND (C.CSNT_DATEARRETE = {4})",
                                ADB.GTTableName(GTDBConsts.GTTable.Answer), ADB.GTTableName(GTDBConsts.GTTable.QstSent), ADB.GTTableName(GTDBConsts.GTTable.CampagneSent), baseInfo.ModelId, lSParamDateArrete)))
            {
                lCmd.AddParameter(lSParamDateArrete, baseInfo.StatmentDate.Date);
                using (DbDataReader lR = lCmd.ExecuteReader())
                {
                    List<GtCommandAnswerValidationStatus.AnswerInfo> lRes = new List<GtCommandAnswerValidationStatus.AnswerInfo>();
                    while (lR.Read())
                    {
                        GtCommandAnswerValidationStatus.AnswerInfo lInfo = new GtCommandAnswerValidationStatus.AnswerInfo();
                        lInfo.AId = Convert.ToInt64(lR.GetValue(0));
                        lInfo.QId = Convert.ToInt64(lR.GetValue(1));
                        lInfo.Values = AxesValues.GetNewFromXml((byte[])lR.GetValue(2), ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis);
                        lInfo.Values.SortByColumnNames();
                        object lDate = lR.GetValue(3);
                        // DateSent stays unset when the column is null; otherwise it is converted
                        // with ConvertUtils.AsZulu.
                        if (!Convert.IsDBNull(lDate)) lInfo.DateSent = ConvertUtils.AsZulu(Convert.ToDateTime(lDate));
                        lInfo.Status = (AnswerValidationStatus)Convert.ToInt32(lR.GetValue(4));
                        lInfo.SentAddress = lR.GetString(5);
                        lInfo.EffectiveAddress = Convert.ToString(lR.GetValue(6));
                        if (lInfo.AId == baseInfo.AnswerId) ASelected = lInfo;
                        lRes.Add(lInfo);
                    }
                    if (ASelected == null) return null;
                    return lRes;
                }
            }
        }

        /// <summary>
        /// Both the rights check and the user's value filter for this command are looked up with
        /// the validation bit.
        /// </summary>
        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_VALIDATION;
        }

        /// <summary>
        /// Expects XML with a Comment element, a List element whose children each hold one Int64
        /// answer id, and an integer Status element. Malformed values surface as exceptions from
        /// the conversions rather than as a null result.
        /// </summary>
        protected CmdParams ParseParams(string AParams)
        {
            CmdParams result = new CmdParams();

            System.Xml.Linq.XElement lXml = StringToXml(RemoveSession(AParams));
            string lComment = XmlUtils.ReadXmlEltStr(lXml, "Comment");
            List<long> lList = new List<long>();
            foreach (System.Xml.Linq.XElement lE in lXml.Element("List").Elements())
            {
                lList.Add(Convert.ToInt64(lE.Value));
            }
            AnswerValidationStatus lStatus = (AnswerValidationStatus)XmlUtils.ReadXmlEltInt32(lXml, "Status");

            return new CmdParams() { Comment = lComment, AnswerIdList = lList, Status = lStatus };
        }

        /// <summary>
        /// Writes the status, comment, UTC time and validator login on the selected answer. For
        /// Validated or Invalidated it then notifies the people involved and queues mails on the
        /// shared sender, and for Validated alone it propagates the status to AToUpdate. Any other
        /// status except None touches only the selected row, and None throws before any write.
        /// </summary>
        protected void UpdateValidationStatus(DB ADB, GtCommandAnswerValidationStatus.AnswerInfo ASelected, List<GtCommandAnswerValidationStatus.AnswerInfo> AToUpdate, AnswerValidationStatus AStatus, string AComment,
                                              BaseAnswerInfo baseAnswerInfo, SMTPSender sender, ref List<long> notificationIds)
        {
            if (AStatus == AnswerValidationStatus.None) throw new EGtException("Wrong status.");
            int lStatusInt = (int)AStatus;
            DateTime lValidationTime = DateTime.UtcNow;
            string lSParamComment = ADB.SQLMakeParam("QANS_VALIDATIONCOMMENT");
            string lSParamValidationTime = ADB.SQLMakeParam("QANS_VALIDATIONTIME");
            string lSParamValidator = ADB.SQLMakeParam("QANS_VALIDATOR");
            using (DBCommand lCmd = ADB.CreateCommand(
                string.Format("UPDATE {0} SET  QANS_VALIDATIONSTATUS = {1}, QANS_VALIDATIONCOMMENT = {2} , QANS_VALIDATIONTIME = {3}, QANS_VALIDATOR = {4} WHERE QANS_ID = {5}",
                               ADB.GTTableName(GTDBConsts.GTTable.Answer), lStatusInt, lSParamComment, lSParamValidationTime, lSParamValidator, ASelected.AId)))
            {
                lCmd.AddParameter(lSParamComment, AComment);
                lCmd.AddParameter(lSParamValidationTime, lValidationTime);
                lCmd.AddParameter(lSParamValidator, this.Session.User.Login);
                lCmd.ExecuteNonQuery();
            }

            // The correspondent list collects the sent addresses of the selected and propagated
            // answers plus the repliers' emails for the questionnaire; the answerer list collects
            // their effective addresses.
            if (AStatus == AnswerValidationStatus.Validated || AStatus == AnswerValidationStatus.Invalidated)
            {
                Message lValidationMessage = Message.GetFirstMessage(ADB, MessageType.AnswerValidated, baseAnswerInfo.ModelId);
                Message lInvalidationMessage = Message.GetFirstMessage(ADB, MessageType.AnswerInvalidated, baseAnswerInfo.ModelId);
                Message lMessage = null;
                if (AStatus == AnswerValidationStatus.Validated) lMessage = lValidationMessage;
                else if (AStatus == AnswerValidationStatus.Invalidated) lMessage = lInvalidationMessage;

                Message.CCInfo lCCInfo = new Message.CCInfo();
                lCCInfo.Corresps.Add(ASelected.SentAddress.Trim());
                lCCInfo.Answerers.Add(ASelected.EffectiveAddress.Trim());
                foreach (GtCommandAnswerValidationStatus.AnswerInfo lInfo in AToUpdate)
                {
                    lCCInfo.Corresps.Add(lInfo.SentAddress.Trim());
                    lCCInfo.Answerers.Add(lInfo.EffectiveAddress.Trim());
                }
                foreach (User lUser in User.GetRepliersInEntity(ADB, ASelected.QId))
                {
                    lCCInfo.Corresps.Add(lUser.EMail);
                }

                // lMessage is the template returned by Message.GetFirstMessage for the matching
                // type and model. When there is none, the else branch creates notifications only
                // and logs a warning.
                if (lMessage != null)
                {
                    List<SMTPSender.Item> lMailItems = new List<SMTPSender.Item>();

                    FilteredAnswers.AnswerData lFilteredData = FilteredAnswers.GetAnswerData(ADB, ASelected.AId);
                    // These are the system variables substituted into the message: model and
                    // campaign data come from the base info, and answer dates and validation
                    // details are read back through FilteredAnswers after the update above.
                    List<SysVar> lSysVars = new List<SysVar>();
                    lSysVars.Add(new SysVarModelName(baseAnswerInfo.ModelName));
                    lSysVars.Add(new SysVarModelFile(baseAnswerInfo.ModelFileName));
                    lSysVars.Add(new SysVarDateArrete(baseAnswerInfo.StatmentDate));
                    lSysVars.Add(new SysVarAnswerStatus(lFilteredData.GetAnswerStatusText()));
                    lSysVars.Add(new SysVarDateAnswer(lFilteredData.DateSent));
                    lSysVars.Add(new SysVarDateReception(lFilteredData.DateReceived));
                    lSysVars.Add(new SysVarValidationComment(lFilteredData.ValidationComment));
                    lSysVars.Add(new SysVarValidationValidator(lFilteredData.Validator));
                    lSysVars.Add(new SysVarValidationTime(lFilteredData.ValidationTime));
                    lSysVars.Add(new SysVarDateLaunch(lFilteredData.DateLaunch));
                    lSysVars.Add(new SysVarUrlInstanceParams(null, null));
                    lSysVars.Add(new SysVarUrlInstanceAnswer(baseAnswerInfo.ProjectId, baseAnswerInfo.ModelId, baseAnswerInfo.StatmentDate, lFilteredData.QId));

                    // Compute for-each recipients
                    HashSet<string> lForEach;
                    // An overridden recipient with non-empty text is untagged against the merged
                    // sent and answered axis values and becomes the single for-each recipient;
                    // otherwise the recipients come from the CC info.
                    if (lMessage.AutoTo == MessageAutoTo.Overrided && !string.IsNullOrEmpty(lMessage.ToOverride))
                    {
                        AxesValues lAllValues = AxesValues.Merge(AxesValues.Concat(lFilteredData.SentKVValues, lFilteredData.SentRootExKVValues), AxesValues.Concat(lFilteredData.KVValues, lFilteredData.RootExKVValues));
                        bool lOutUnknownTags;
                        string lForOverrided = TagUtils.UnTag(lMessage.ToOverride, lAllValues.GetColumns(), lAllValues.GetValues(), lSysVars, out lOutUnknownTags);
                        lForEach = new HashSet<string>();
                        lForEach.Add(lForOverrided);
                    }
                    else
                    {
                        lForEach = lMessage.ProccessToForEach(lCCInfo);
                    }

                    // Create notifications
                    List<long> lNotifSent = new List<long>();
                    long lSendDelta = 0;
                    string lUserNameGT = User.UserNameFromEmail(ADB, baseAnswerInfo.EffectiveAddress);
                    foreach (string lForEachItem in lForEach)
                    {
                        // Each for-each entry may list several addresses separated by commas or
                        // semicolons. Only known users other than the current one get a
                        // notification, at most one per user id, and they get an email only if
                        // they want email notifications.
                        foreach (string lAddress in lForEachItem.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            long lUserId = User.GetUserIdFromEmail(ADB, lAddress);
                            if (lUserId > 0 && lUserId != m_Session.User.Id && !lNotifSent.Contains(lUserId))
                            {
                                lNotifSent.Add(lUserId);
                                Notification lNotification = new Notification(AStatus == AnswerValidationStatus.Validated ? NotificationType.VALIDATED_ANSWER : NotificationType.INVALIDATED_ANSWER, lUserId, this.Session.User.Id, baseAnswerInfo.CampaignId, ASelected.QId);
                                if (User.WantsEmailNotifications(ADB, lUserId))
                                {
                                    // The mail index continues after the items already queued on
                                    // the shared sender, including those from earlier answers:
                                    // with 3 items queued, two emailed notifications get 3 and 4.
                                    SMTPSender.Item lMailItem = lNotification.CreateEmail(sender.Items.LongCount() + lSendDelta, lForEachItem, baseAnswerInfo.ModelName, baseAnswerInfo.StatmentDate, baseAnswerInfo.QstSentName, lUserNameGT);
                                    sender.Items.Add(lMailItem);
                                    ++lSendDelta;
                                }
                                notificationIds.Add(lNotification.InsertDB(ADB));
                            }
                        }
                        // Removing the for-each entry from both CC lists keeps the main recipient
                        // out of its own copy list in the mails built below.
                        lCCInfo.Corresps.Remove(lForEachItem);
                        lCCInfo.Answerers.Remove(lForEachItem);
                    }

                    // Creation emails
                    foreach (string lForEachItem in lForEach)
                    {
                        // One template mail is built per for-each entry. Internal users lose the
                        // footer, while external addresses keep it with its keywords removed. Each
                        // mail gets a fresh id from the sequence and the entity string of the sent
                        // axis values.
                        SMTPSender.Item lMailItem = lMessage.CreateItemWithAutoForEach(lForEachItem, lCCInfo, AxesValues.Concat(lFilteredData.SentKVValues, lFilteredData.SentRootExKVValues), AxesValues.Concat(lFilteredData.KVValues, lFilteredData.RootExKVValues), lSysVars);
                        if (User.Exists(ADB, lForEachItem))
                        {
                            // Internal user -> remove footer
                            lMailItem.BodyText = Message.RemoveFooter(lMailItem.BodyText);
                        }
                        else
                        {
                            // Externnal user -> remove keywords
                            lMailItem.BodyText = Message.RemoveFooterKeyWords(lMailItem.BodyText);
                        }
                        lMailItem.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                        lMailItem.Entity = lFilteredData.SentKVValues.GetEntityString();
                        lMailItems.Add(lMailItem);
                    }
                    // Template mails are appended after the notification emails already added to
                    // the sender.
                    sender.Items.AddRange(lMailItems);
                }
                else
                {
                    // No message else create notifications
                    List<long> lNotifSent = new List<long>();
                    // Without a template, answerers are notified before correspondents under the
                    // same rules: a known user, not the current one, and once per user id across
                    // both lists.
                    foreach (string lAns in lCCInfo.Answerers)
                    {
                        long lUserId = User.GetUserIdFromEmail(ADB, lAns);
                        if (lUserId > 0 && lUserId != m_Session.User.Id && !lNotifSent.Contains(lUserId))
                        {
                            lNotifSent.Add(lUserId);
                            Notification lNotification = new Notification(AStatus == AnswerValidationStatus.Validated ? NotificationType.VALIDATED_ANSWER : NotificationType.INVALIDATED_ANSWER, lUserId, this.Session.User.Id, baseAnswerInfo.CampaignId, ASelected.QId);
                            notificationIds.Add(lNotification.InsertDB(ADB));
                        }
                    }
                    foreach (string lRep in lCCInfo.Corresps)
                    {
                        long lUserId = User.GetUserIdFromEmail(ADB, lRep);
                        if (lUserId > 0 && lUserId != m_Session.User.Id && !lNotifSent.Contains(lUserId))
                        {
                            lNotifSent.Add(lUserId);
                            Notification lNotification = new Notification(AStatus == AnswerValidationStatus.Validated ? NotificationType.VALIDATED_ANSWER : NotificationType.INVALIDATED_ANSWER, lUserId, this.Session.User.Id, baseAnswerInfo.CampaignId, ASelected.QId);
                            notificationIds.Add(lNotification.InsertDB(ADB));
                        }
                    }
                    if (AStatus == AnswerValidationStatus.Validated)
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "No validation message for model");
                    }
                    else if (AStatus == AnswerValidationStatus.Invalidated)
                    {
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "No invalidation message for model");
                    }
                }
            }

            // The status spreads to the other answers with the same validation axes only for
            // Validated, and never overwrites an answer already Validated or Invalidated.
            if (AStatus != AnswerValidationStatus.Validated) return;

            string lSParamQAnsId = ADB.SQLMakeParam("QANS_ID");
            using (DBCommand lCmd = ADB.CreateCommand(string.Format("UPDATE {0} SET QANS_VALIDATIONSTATUS = {1} WHERE (QANS_ID = {2}) AND (QANS_VALIDATIONSTATUS <> {1}) AND (QANS_VALIDATIONSTATUS <> {3})",
                                                                    ADB.GTTableName(GTDBConsts.GTTable.Answer), (int)AnswerValidationStatus.Validated, lSParamQAnsId, (int)AnswerValidationStatus.Invalidated)))
            {
                // One prepared command is reused, changing only the id parameter for each answer.
                DbParameter lParam = lCmd.AddParameter(lSParamQAnsId);
                for (int i = 0; i < AToUpdate.Count; ++i)
                {
                    lParam.Value = AToUpdate[i].AId;
                    lCmd.ExecuteNonQuery();
                }
            }
        }

        public override string Execute(string AParams)
        {
            CmdParams lParams = ParseParams(RemoveSession(AParams));
            if (lParams == null) throw new EGtInvalidParams();
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "answer count {0}", lParams.AnswerIdList.Count);
            // An empty id list answers "OK" without opening any connection.
            if (lParams.AnswerIdList.Count == 0) return "OK";

            DB lCal, lCli;
            GetBothConnection(out lCal, out lCli);
            try
            {
                lCal.BeginTransaction();
                lCli.BeginTransaction();

                List<BaseAnswerInfo> baseInfo = GetBaseAnswerInfos(lCal, lParams.AnswerIdList);
                if (baseInfo.Count == 0) throw new EGtCalDataNotFound("Cannot find campaign sent for any of the given answers");

                // Checking rights on the first answer's model covers the whole batch, because
                // GetBaseAnswerInfos guarantees that all answers share that model.
                CheckRights(baseInfo[0].ModelId, GetCommandBit());

                ItemFilter lFilter = this.Session.User.GetFilterForModelAndBit(lCal, baseInfo[0].ModelId, GetCommandBit());
                SMTPSender lSender = new SMTPSender();
                List<long> lNotificationIds = new List<long>();
                List<long> lAnswered = new List<long>();

                foreach (BaseAnswerInfo lBaseInfo in baseInfo)
                {
                    List<GtCommandAnswerValidationStatus.AnswerInfo> lInfo = GetAllAnswerInfos(lCal, lBaseInfo, out GtCommandAnswerValidationStatus.AnswerInfo lSelected);

                    if (lInfo == null) throw new EGtCalDataNotFound("Cannot find answer {0}", lBaseInfo.AnswerId);
                    // When a value filter applies, each selected answer's axis values must pass it
                    // before that answer is updated.
                    if (lFilter != null) lFilter.CheckRightsForKVValues(lCli, this.Session.User.Identifier, lSelected.Values);

                    // lAnswered gathers each selected answer and the answers its status is
                    // propagated to, for the migration request after commit.
                    lAnswered.Add(lSelected.AId);
                    List<GtCommandAnswerValidationStatus.AnswerInfo> lToUp = GtCommandAnswerValidationStatus.FilterByValidationAxes(lCal, lInfo, lSelected);
                    lAnswered.AddRange(lToUp.ConvertAll(x => x.AId));

                    UpdateValidationStatus(lCal, lSelected, lToUp, lParams.Status, lParams.Comment, lBaseInfo, lSender, ref lNotificationIds);
                }

                // Both transactions are committed before migration and mail sending start.
                lCal.CommitTransaction();
                lCli.CommitTransaction();

                GtOnline.MigrationRequest.MigrateNewValidation(lAnswered.ToArray(), lNotificationIds.ToArray(), null);

                // Envoyer les mails.
                int lRes = lSender.Send(out Dictionary<long, bool> lIsValidated);
                if (lRes > 0)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "{0}/{1} mails sent.", lRes, lSender.Items.Count);
                }
                else
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "No mail sent");
                }
                return "OK";
            }
            finally
            {
                // On success and on failure alike, this block calls rollback on both connections
                // and then disconnects them.
                lCal.RollbackTransaction();
                lCli.RollbackTransaction();
                DisconnectBoth(lCal, lCli);
            }
        }
    }
}
