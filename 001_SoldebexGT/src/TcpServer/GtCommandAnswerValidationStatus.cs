/*
 * Changes the validation status of one answer and passes the change on to others. Execute parses
 * the answer id and comment, opens transactions on two connections and loads the answer's campaign
 * context through Init. It then checks rights and gathers every answer that shares the same model
 * and closing date. FilterByValidationAxes keeps the answers whose diffusion and validation axis
 * values equal the selected one's. UpdateValidationStatus writes the status, inserts
 * notifications, sends emails and, on validation only, sets the status on those matches. Init must
 * run first because the later steps read the fields it fills, and the answer and notification ids
 * collected along the way are passed on after both commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using Soldebex.GT.SMTP;

namespace Soldebex.GT.TcpServer
{
    /// <summary>
    /// Base class for commands ValidateAnswer, InvalidateAnswer
    /// </summary>
    internal abstract class GtCommandAnswerValidationStatus: GtCommand
    {
        /// <summary>
        /// Context of the answer's sent campaign, filled by Init and read by every later step;
        /// m_MdlId and m_DateArrete together select the group of answers loaded in
        /// GetAllAnswerInfos.
        /// </summary>
        protected long m_MdlId;
        protected string m_MdlName;
        protected DateTime m_DateArrete;
        public long m_CId;
        protected string m_MdlBlobName;
        protected long m_MdlPjtId;
        /// <summary>
        /// Left as an empty string when the answer's effective address is NULL; it is used only to
        /// look up the sender name shown in notification emails.
        /// </summary>
        protected string m_replierEmail;
        protected string m_qsntFileName;

        /// <summary>
        /// Ids of every answer row the command wrote and of every notification it inserted, both
        /// handed over after commit.
        /// </summary>
        protected List<long> m_AnswerIds = new List<long>();
        protected List<long> m_NotificationIds = new List<long>();

        // Params decoded from request
        protected class CmdParams
        {
            /// <summary>
            /// AId is the answer id read before the tab; Comment is read from the XML after it.
            /// </summary>
            public long AId;
            public string Comment;
        }

        /// <summary>
        /// Reads the campaign context for the answer whose id is ACandidateId by joining sent
        /// campaign, sent questionnaire and answer, with a left join on the model. Returns false
        /// when no row matches and leaves the fields unchanged; only the first row is read.
        /// </summary>
        protected bool Init(DB ADB, long ACandidateId)
        {
            using (DBCommand cmd = ADB.CreateCommand(String.Format(
                "SELECT C.CSNT_DATEARRETE, C.MDL_ID, C.CSNT_ID, M.MDL_NAME, M.MDL_BLOBNAME, M.PJT_ID, A.QANS_EFFECTIVE_ADDRESS, Q.QSNT_ATTACHFILENAME " +
                "FROM {0} C INNER JOIN {1} Q ON C.CSNT_ID = Q.CSNT_ID INNER JOIN {2} A ON Q.QSNT_ID = A.QSNT_ID " +
                "LEFT JOIN {3} M ON M.MDL_ID = C.MDL_ID WHERE A.QANS_ID = {4}",
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                ADB.GTTableName(GTDBConsts.GTTable.Answer),
                ADB.GTTableName(GTDBConsts.GTTable.Modele),
                ACandidateId)))
            {
                using (System.Data.Common.DbDataReader currs = cmd.ExecuteReader())
                {
                    if (!currs.Read())
                        return false;
                    // Only the date part is kept, because GetAllAnswerInfos compares it with
                    // CSNT_DATEARRETE for equality.
                    m_DateArrete = Convert.ToDateTime(currs.GetValue(0)).Date;
                    m_MdlId = Convert.ToInt64(currs.GetValue(1));
                    m_CId = Convert.ToInt64(currs.GetValue(2));
                    m_MdlName = currs.GetString(3);
                    m_MdlBlobName = currs.GetString(4);
                    m_MdlPjtId = Convert.ToInt64(currs.GetValue(5));
                    m_replierEmail = "";
                    // QANS_EFFECTIVE_ADDRESS may be NULL, and in that case the empty default
                    // stays.
                    if(!currs.IsDBNull(6))
                        m_replierEmail = currs.GetString(6);
                    m_qsntFileName = currs.GetString(7);
                    return true;
                }
            }
        }

        /// <summary>
        /// Used to store all answers for the same date
        /// </summary>
        public class AnswerInfo
        {
            public long AId;
            public long QId;
            public AxesValues Values; // Contains only diffusion axes and validation axes
            public AnswerValidationStatus Status;
            /// <summary>
            /// Stays DateTime.MinValue when QANS_SENT is NULL.
            /// </summary>
            public DateTime DateSent = DateTime.MinValue;
            public string SentAddress;
            public string EffectiveAddress;
        }

        /// <summary>
        /// All the answers for the same date
        /// </summary>
        protected List<AnswerInfo> GetAllAnswerInfos(DB ADB, long ACandidateId, out AnswerInfo ASelected)
        {
            // Loads every answer whose sent campaign has model m_MdlId and closing date
            // m_DateArrete, so Init must have run first. The row whose AId equals ACandidateId
            // comes back through ASelected. When no row matches it, the method returns null
            // instead of the list, even if other rows were read.
            ASelected = null;
            //Get all answers to campagne sent with same campagne id and same dates of cloture
            string sqlParamArrete = ADB.SQLMakeParam("CSNT_DATEARRETE");
            using (DBCommand cmd = ADB.CreateCommand(String.Format(
                "SELECT A.QANS_ID, A.QSNT_ID, A.QANS_KV_AXES_VALUES, A.QANS_SENT, A.QANS_VALIDATIONSTATUS, Q.QSNT_EMAIL, A.QANS_EFFECTIVE_ADDRESS " +
                "FROM {0} A INNER JOIN {1} Q ON A.QSNT_ID = Q.QSNT_ID INNER JOIN {2} C ON C.CSNT_ID = Q.CSNT_ID " +
                "WHERE (C.MDL_ID = {3}) AND (C.CSNT_DATEARRETE = {4})",
                ADB.GTTableName(GTDBConsts.GTTable.Answer),
                ADB.GTTableName(GTDBConsts.GTTable.QstSent),
                ADB.GTTableName(GTDBConsts.GTTable.CampagneSent),
                m_MdlId, sqlParamArrete)))
            {
                // The date is passed as a parameter, while the model id is written into the SQL
                // text.
                cmd.AddParameter(sqlParamArrete, m_DateArrete.Date);
                using (System.Data.Common.DbDataReader rec = cmd.ExecuteReader())
                {
                    List<AnswerInfo> res = new List<AnswerInfo>();
                    while (rec.Read())
                    {
                        AnswerInfo info = new AnswerInfo();
                        info.AId = Convert.ToInt64(rec.GetValue(0));
                        info.QId = Convert.ToInt64(rec.GetValue(1));
                        info.Values = AxesValues.GetNewFromXml((Byte[])rec.GetValue(2), ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis); // Keep only the diffusion axes and validation axes
                        // Sorting by column name gives every answer the same column order, so
                        // FilterByValidationAxes can compare the value arrays position by
                        // position.
                        info.Values.SortByColumnNames(); // Faster comparison
                        object objectSent = rec.GetValue(3);
                        if (!Convert.IsDBNull(objectSent))
                            info.DateSent = ConvertUtils.AsZulu(Convert.ToDateTime(objectSent));
                        info.Status = (AnswerValidationStatus) Convert.ToInt32(rec.GetValue(4));
                        info.SentAddress = rec.GetString(5);
                        // Convert.ToString turns DBNull into an empty string, so EffectiveAddress
                        // is never null when it is trimmed later.
                        info.EffectiveAddress = Convert.ToString(rec.GetValue(6));
                        if (info.AId == ACandidateId)
                            ASelected = info;
                        res.Add(info);
                    }
                    return ASelected == null ? null : res;
                }
            }
        }

        /// <summary>
        /// Returns every answer except ASelected itself whose axis values equal the selected
        /// answer's element by element. For example, with the selected answer at (A, X), an answer
        /// at (A, X) is kept and one at (A, Y) is dropped. The self-skip compares references, so
        /// ASelected has to be the same object that appears in AInfos, as GetAllAnswerInfos
        /// provides.
        /// </summary>
        public static List<AnswerInfo> FilterByValidationAxes(Database.DB ADB, List<AnswerInfo> AInfos, AnswerInfo ASelected)
        {
            List<AnswerInfo> res = new List<AnswerInfo>();
            object[] selectedAxesValues = ASelected.Values.GetValues(); // Already containt only validation axes

            foreach (AnswerInfo info in AInfos)
            {
                if (info == ASelected) // Do not add self
                    continue;
                // The structure check against the selected answer runs before the arrays are
                // compared index by index.
                info.Values.CheckSameStruct(ASelected.Values);
                object[] infoValues = info.Values.GetValues();

                if (ComparerUtils.ObjectArrayComparer.Equals(selectedAxesValues, infoValues))
                    res.Add(info);
            }
            return res;
        }

        /// <summary>
        /// Writes AStatus, the sanitized comment, the UTC time and the current login to the
        /// selected answer. For Validated or Invalidated it then inserts notifications and may send
        /// emails. Last, for Validated only, it sets Validated on each answer in AToUpdate that is
        /// not already Validated or Invalidated. A status of None throws before anything is
        /// written.
        /// </summary>
        protected void UpdateValidationStatus(DB ADB, AnswerInfo ASelected, List<AnswerInfo> AToUpdate, AnswerValidationStatus AStatus, string AComment)
        {
            if (AStatus == AnswerValidationStatus.None)
                throw new EGtException("Wrong status.");
            int statusBd = (int) AStatus;

            DateTime now = DateTime.UtcNow;
            string sqlParamComment = ADB.SQLMakeParam("QANS_VALIDATIONCOMMENT");
            string sqlParamTime = ADB.SQLMakeParam("QANS_VALIDATIONTIME");
            string sqlParamLogin = ADB.SQLMakeParam("QANS_VALIDATOR");

            //Update selected answer
            using (DBCommand cmd = ADB.CreateCommand(String.Format("UPDATE {0} SET " +
                " QANS_VALIDATIONSTATUS = {1}, QANS_VALIDATIONCOMMENT = {2} , QANS_VALIDATIONTIME = {3}, QANS_VALIDATOR = {4} " +
                "WHERE QANS_ID = {5}",
                ADB.GTTableName(GTDBConsts.GTTable.Answer),
                statusBd,
                sqlParamComment,
                sqlParamTime,
                sqlParamLogin,
                ASelected.AId)))
            {
                // The comment is stored only after passing through HTMLSanitizer.
                cmd.AddParameter(sqlParamComment, HTMLSanitizer.Sanitize(AComment));
                cmd.AddParameter(sqlParamTime, now);
                cmd.AddParameter(sqlParamLogin, Session.User.Login);
                cmd.ExecuteNonQuery();
            }
            m_AnswerIds.Add(ASelected.AId);

            Message selectedMessage = null;
            // Notifications and emails exist only for these two statuses; any other status other
            // than None just updates the selected row and returns.
            if (AStatus == AnswerValidationStatus.Validated || AStatus == AnswerValidationStatus.Invalidated)
            {
                // The first message of each type for the model is read, and one is picked by
                // status. A null pick means users get notifications but no email.
                Message mesValidated = Message.GetFirstMessage(ADB, MessageType.AnswerValidated, m_MdlId);
                Message mesInvalidated = Message.GetFirstMessage(ADB, MessageType.AnswerInvalidated, m_MdlId);
                selectedMessage = null;
                if (AStatus == AnswerValidationStatus.Validated)
                    selectedMessage = mesValidated;
                else if (AStatus == AnswerValidationStatus.Invalidated)
                    selectedMessage = mesInvalidated;


                // Corresps gets the sent addresses of the selected and matched answers plus the
                // email of every replier returned for the selected questionnaire. Answerers gets
                // the effective addresses of the same answers. Each address is trimmed before it
                // is added.
                Message.CCInfo cc = new Message.CCInfo();
                cc.Corresps.Add(ASelected.SentAddress.Trim());
                cc.Answerers.Add(ASelected.EffectiveAddress.Trim());
                foreach (AnswerInfo info in AToUpdate)
                {
                    cc.Corresps.Add(info.SentAddress.Trim());
                    cc.Answerers.Add(info.EffectiveAddress.Trim());
                }

                //On rajoute tous les paleurs des correspondants
                foreach (User user in User.GetRepliersInEntity(ADB, ASelected.QId))
                    cc.Corresps.Add(user.EMail);



                if (selectedMessage != null)
                {
                    // The sender collects one email for each notified user who wants email plus
                    // one message item for each To entry, and sends them all together at the end.
                    SMTPSender sender = new SMTPSender();
                    List<SMTPSender.Item> items = new List<SMTPSender.Item>();

                    // These answer details fill the system variables that are substituted into the
                    // message text and into an overridden To.
                    FilteredAnswers.AnswerData ansdata = FilteredAnswers.GetAnswerData(ADB, ASelected.AId);
                    //On recupere les variables systemes

                    List<SysVar> lstVars = new List<SysVar>();
                    lstVars.Add(new SysVarModelName(m_MdlName));
                    lstVars.Add(new SysVarModelFile(m_MdlBlobName));
                    lstVars.Add(new SysVarDateArrete(m_DateArrete));
                    lstVars.Add(new SysVarAnswerStatus(ansdata.GetAnswerStatusText()));
                    lstVars.Add(new SysVarDateAnswer(ansdata.DateSent));
                    lstVars.Add(new SysVarDateReception(ansdata.DateReceived));
                    lstVars.Add(new SysVarValidationComment(ansdata.ValidationComment));
                    lstVars.Add(new SysVarValidationValidator(ansdata.Validator));
                    lstVars.Add(new SysVarValidationTime(ansdata.ValidationTime));
                    lstVars.Add(new SysVarDateLaunch(ansdata.DateLaunch));

                    lstVars.Add(new SysVarUrlInstanceParams(null, null)); // special var
                    lstVars.Add(new SysVarUrlInstanceAnswer(m_MdlPjtId, m_MdlId, m_DateArrete, ansdata.QId));

                    //ON recupere les adresses email auquelles on devait envoyer le mail
                    HashSet<string> sendTo = new HashSet<string>();
                    //Construction dynamique du "to" via le dynatrigger
                    if (selectedMessage.AutoTo == MessageAutoTo.Overrided && !String.IsNullOrEmpty(selectedMessage.ToOverride))
                    {
                        // Reached only when the message overrides its To and ToOverride is not
                        // empty. The tags in ToOverride are replaced using the sent axis values
                        // merged with the received ones, plus the system variables, which gives a
                        // single To entry. Otherwise ProccessToForEach builds the entries from cc.
                        AxesValues attributes = AxesValues.Merge(AxesValues.Concat(ansdata.SentKVValues, ansdata.SentRootExKVValues), AxesValues.Concat(ansdata.KVValues, ansdata.RootExKVValues));
                        bool allReplaced;
                        string toOverrided = TagUtils.UnTag(selectedMessage.ToOverride, attributes.GetColumns(), attributes.GetValues(), lstVars, out allReplaced);
                        sendTo.Add(toOverrided);
                    }
                    else
                        sendTo = selectedMessage.ProccessToForEach(cc);


                    //On notifie un a un tous ceux qui doivent lire
                    List<long> notified = new List<long>();

                    // Numbers the per-user notification emails from 0, and increases only when an
                    // email is actually built.
                    long id = 0;
                    // Display name for m_replierEmail, which may be the empty string set by Init,
                    // used as the sender in notification emails.
                    string senderName = User.UserNameFromEmail(ADB, m_replierEmail);

                    //Pour chaque "senTo"
                    foreach (string foreTo in sendTo)
                    {
                        //Pour chaque mail actuel
                        foreach (string mail in foreTo.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // A To entry may hold several addresses separated by commas or
                            // semicolons. Each address is mapped to a user id, and only ids above
                            // zero are treated as users.
                            long userid = User.GetUserIdFromEmail(ADB, mail);

                            //Pas à lui même et pas envoyé plusieurs fois
                            if (userid > 0 && userid != m_Session.User.Id && !notified.Contains(userid))
                            {
                                // Skipping the acting user and anyone already in notified means
                                // each user gets at most one notification across all entries. For
                                // example, with entries "a;b" and "b;c" and the actor being c,
                                // notifications go to a and b once each.
                                notified.Add(userid);
                                Notification n = new Notification(
                                    AStatus == AnswerValidationStatus.Validated ? NotificationType.VALIDATED_ANSWER : NotificationType.INVALIDATED_ANSWER,
                                    userid, Session.User.Id, m_CId, ASelected.QId);

                                // The notification row is inserted whether or not the user wants
                                // email; only the email item depends on this check.
                                if (User.WantsEmailNotifications(ADB, userid))
                                {
                                    // Only this user's address is passed, so each notified user
                                    // receives a single email.
                                    SMTPSender.Item item = n.CreateEmail(id, mail, m_MdlName, m_DateArrete, m_qsntFileName, senderName);
                                    sender.Items.Add(item);
                                    id++;
                                }

                                // InsertDB returns the new notification id, which is kept for the
                                // post-commit call.
                                m_NotificationIds.Add(n.InsertDB(ADB));
                            }
                        }



                        // Removing the entry from both cc lists keeps the message items built next
                        // from copying it again. List.Remove drops only the first element equal to
                        // the whole entry string.
                        cc.Corresps.Remove(foreTo);
                        cc.Answerers.Remove(foreTo);
                    }
                    
                    //Pour la dynacc
                    foreach (string foreTo in sendTo)
                    {
                        // One message item per To entry, built from the template with cc, the sent
                        // and received axis values and the system variables.
                        SMTPSender.Item item = selectedMessage.CreateItemWithAutoForEach(
                            foreTo, cc, 
                            AxesValues.Concat(ansdata.SentKVValues, ansdata.SentRootExKVValues), 
                            AxesValues.Concat(ansdata.KVValues, ansdata.RootExKVValues),
                            lstVars);

                        //Si on communique avec qq d'interne, on ne doit pas rajouter le texte.
                        if (User.Exists(ADB, foreTo))
                            item.BodyText = Message.RemoveFooter(item.BodyText);
                        //Sinon, on doit rajouter les motclés du pied de page
                        else
                            item.BodyText = Message.RemoveFooterKeyWords(item.BodyText);

                        //Information pour le mail
                        item.Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Id).ToString();
                        // The item id comes from the database sequence, and Entity comes from the
                        // sent axis values.
                        item.Entity = ansdata.SentKVValues.GetEntityString();
                        
                        items.Add(item);
                    }

                    // Message items are added after the per-user notification emails already in
                    // sender.Items.
                    sender.Items.AddRange(items);
                    Dictionary<long, bool> dicToErrors;
                    // The number sent is compared with the total item count only for the log line.
                    int sent = sender.Send(out dicToErrors);
                    if (sent > 0)
                        GTEnvironment.Instance.AddToLog(LogLevel.Info, "{0}/{1} mails sent.", sent, sender.Items.Count);
                    else
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning, "No mail sent");
                }
                else // selected message == null
                {
                    //On notifie un a un tous ceux qui doivent lire mais pas de mail

                    //On notifie un a un tous ceux qui doivent lire
                    List<long> notified = new List<long>();
                    //Il y a un changement de status d'une réponse
                    //à tous les gens, sauf moi même, dans les "to" ET dans les "cc"
                    //on ne notifie qu'une seule fois un utilisateur
                    foreach (string mail in cc.Answerers)
                    {
                        // With no message, only notifications are created: answerers first, then
                        // correspondents. Both loops share one notified list, so a user who
                        // appears in both lists is notified once.
                        long userid = User.GetUserIdFromEmail(ADB, mail);

                        //Pas à lui même et pas envoyé plusieurs fois
                        if (userid > 0 && userid != m_Session.User.Id && !notified.Contains(userid))
                        {
                            notified.Add(userid);
                            Notification n = new Notification(
                                AStatus == AnswerValidationStatus.Validated ? NotificationType.VALIDATED_ANSWER : NotificationType.INVALIDATED_ANSWER,
                                userid, Session.User.Id, m_CId, ASelected.QId);
                            m_NotificationIds.Add(n.InsertDB(ADB));
                        }
                    }

                    foreach (string mail in cc.Corresps)
                    {
                        // Same rules as the answerer loop: a real user id, not the actor, and not
                        // already notified.
                        long userid = User.GetUserIdFromEmail(ADB, mail);

                        //Pas à lui même et pas envoyé plusieurs fois
                        if (userid > 0 && userid != m_Session.User.Id && !notified.Contains(userid))
                        {
                            notified.Add(userid);
                            Notification n = new Notification(
                                AStatus == AnswerValidationStatus.Validated ? NotificationType.VALIDATED_ANSWER : NotificationType.INVALIDATED_ANSWER,
                                userid, Session.User.Id, m_CId, ASelected.QId);
                            m_NotificationIds.Add(n.InsertDB(ADB));
                        }
                    }
                    // Logged only after the notifications have been inserted.
                    if (AStatus == AnswerValidationStatus.Validated)
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning, "No validation message for model");
                    else if (AStatus == AnswerValidationStatus.Invalidated)
                        GTEnvironment.Instance.AddToLog(LogLevel.Warning, "No invalidation message for model");
                }
            }

            // Validated is applied to matching answers only on validation. An invalidation
            // leaves them unchanged.
            if (AStatus != AnswerValidationStatus.Validated)
                return;

            // A single parameterized command is reused for every matching answer, and only the id
            // value changes between runs. The WHERE clause leaves rows that are already Validated
            // or Invalidated unchanged, yet each id is still added to m_AnswerIds.
            string sqlParamId = ADB.SQLMakeParam("QANS_ID");
            using (DBCommand cmd = ADB.CreateCommand(String.Format(
                "UPDATE {0} SET QANS_VALIDATIONSTATUS = {1} WHERE (QANS_ID = {2}) AND (QANS_VALIDATIONSTATUS <> {1})" +
                " AND (QANS_VALIDATIONSTATUS <> {3})",
                ADB.GTTableName(GTDBConsts.GTTable.Answer), (byte)AnswerValidationStatus.Validated, sqlParamId, (byte)AnswerValidationStatus.Invalidated)))
            {
                System.Data.Common.DbParameter paramId = cmd.AddParameter(sqlParamId);
                for (int i = 0; i < AToUpdate.Count; i++)
                {
                    paramId.Value = AToUpdate[i].AId;
                    cmd.ExecuteNonQuery();
                    m_AnswerIds.Add(AToUpdate[i].AId);
                }
            }
        }

        /// <summary>
        /// Expects the answer id in decimal, a tab, then XML carrying a Comment element; for
        /// example "42\t&lt;...&gt;" gives AId 42. Returns null when the tab is missing or the id
        /// does not parse. Everything after the first tab goes to StringToXml.
        /// </summary>
        protected CmdParams ParseParams(string AParams)
        {
            CmdParams res = new CmdParams();
            int pos = AParams.IndexOf('\t');
            if (pos < 0)
                return null;
            // Remove(pos) keeps only the text before the tab.
            if (!Int64.TryParse(AParams.Remove(pos), out res.AId))
                return null;
            XElement xml = StringToXml(AParams.Substring(pos + 1));
            res.Comment = XmlUtils.ReadXmlEltStr(xml, "Comment");
            return res;
        }

        /// <summary>
        /// This bit is used both for the model rights check and for getting the user's item filter
        /// in Execute.
        /// </summary>
        public override int GetCommandBit()
        {
            return GtCommandConsts.BIT_VALIDATION;
        }

        /// <summary>
        /// After this command, the client is asked to refresh its campaigns tab.
        /// </summary>
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new[] { GtClientDisplayRefreshTab.Campaigns };
        }

        /// <summary>
        /// Runs the whole change inside transactions on both connections. An exception before the
        /// commits skips them, and the finally block disconnects both in every case.
        /// </summary>
        public override string Execute(string AParams)
        {
            // The session part is stripped before parsing, and bad parameters raise
            // EGtInvalidParams before any connection is opened.
            CmdParams @params = ParseParams(RemoveSession(AParams));
            if (@params == null)
                throw new EGtInvalidParams();
            DB calDB, cliDB;
            GetBothConnection(out calDB, out cliDB);
            try
            {
                calDB.BeginTransaction();
                cliDB.BeginTransaction();
                // Get dates
                if (!Init(calDB, @params.AId))
                    throw new EGtCalDataNotFound("Cannot find campagne sent for answer {0}", @params.AId);

                //Vérification de droits AVANT de changer le status
                CheckRights(m_MdlId, GetCommandBit());

                // The filter may be null, and then no per-value rights check is made on the
                // selected answer.
                ItemFilter oFilter = Session.User.GetFilterForModelAndBit(calDB, m_MdlId, GetCommandBit());

                // Get all answers with same dates
                AnswerInfo selected;
                List<AnswerInfo> infos = GetAllAnswerInfos(calDB, @params.AId, out selected);
                if (infos == null) // Should not happen, answer already checked
                    throw new EGtCalDataNotFound("Cannot find answer {0}", @params.AId);


                //comme ma selection du d'infos est la liste complète des réponses, je vérifie que chaque réponse
                //se trouve dans oFilter.
                if (oFilter != null)
                    oFilter.CheckRightsForKVValues(cliDB, Session.User.Identifier, selected.Values);

                // Filter by validation axe
                List<AnswerInfo> toValidate = FilterByValidationAxes(calDB, infos, selected);

                // Update. Set selected then filtered
                UpdateValidationStatus(calDB, selected, toValidate, Status(), @params.Comment);

                // Both commits come before the migration call and the triggers, so those run only
                // after the status writes have been committed.
                calDB.CommitTransaction();
                cliDB.CommitTransaction();


                // Trigger calimero after commit for answer updated
                Soldebex.GT.GtOnline.MigrationRequest.MigrateNewValidation(m_AnswerIds.ToArray(), m_NotificationIds.ToArray(), null);

                // Triggers use the selected answer's questionnaire, axis values and closing date;
                // any other status runs no trigger.
                if (Status() == AnswerValidationStatus.Validated)
                    TriggerManager.ExecuteValidationTriggers(calDB, selected.QId, selected.Values, m_DateArrete);
                else if (Status() == AnswerValidationStatus.Invalidated)
                    TriggerManager.ExecuteInvalidationTriggers(calDB, selected.QId, selected.Values, m_DateArrete);

                return "OK";
            }
            finally
            {
                // Runs on success and on failure, so both connections are always released.
                DisconnectBoth(calDB, cliDB);
            }

        }


        /// <summary>
        /// The status a subclass applies. It must not be None, because UpdateValidationStatus
        /// rejects that value.
        /// </summary>
        protected abstract AnswerValidationStatus Status();
    }
}
