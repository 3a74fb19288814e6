/*
 * Holds one stored e-mail template per message type and moves it between the database, XML and the
 * IMessage interface. GetDefaultMessages adds rows for four types when they are absent, reads
 * every row of the default-message table into DefaultMessage objects, and requires one row per
 * MessageType member. UpdateDB and InsertDB write an object back, passing the body through
 * HTMLSanitizer first. ToXml and FromXml mirror each other, and ListToXml and ListFromXml apply
 * them to whole lists. The static templates are French HTML texts whose [[...]] markers are filled
 * by string.Format with placeholder token names, and DefaultMessagesForInsert bundles them per
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Data.Common;
using System.Xml.Linq;
using System.Xml;

using Soldebex.GT.Database;

namespace Soldebex.GT
{
	#region DefaultMessage
	/// <summary>
	/// default message class
	/// </summary>
    public class DefaultMessage : IMessage
    {
        /// <summary>
        /// Number of named members in MessageType, computed once when the type is initialized.
        /// GetDefaultMessages and ListToXml both require exactly this many entries, so adding an
        /// enum member without a matching row makes both throw.
        /// </summary>
        public static readonly int DEFAULTMESSAGES_NUMBER = Enum.GetValues(typeof(MessageType)).Cast<MessageType>().Count();

        /// <summary>
        /// Backing fields for the IMessage properties. The constructor sets only m_Type, so the
        /// strings start null and the auto enums start at their zero value until the database, XML
        /// or a setter fills them.
        /// </summary>
        private string m_Subject;
        private string m_BodyText;
        private string m_CC, m_BCC, m_ReplyTo;
        private MessageType m_Type;
        private MessageAutoTo m_AutoTo;
        private MessageAutoCC m_AutoCC, m_AutoBCC;



        /// <summary>
        /// Immutable pair of a ready-formatted subject and body, used as the values of the
        /// DefaultMessagesForInsert dictionary.
        /// </summary>
        public class DefMsgValues
        {
            public readonly string Subject,
                                   Body;

            public DefMsgValues(string ASubject, string ABody)
            {
                Subject = ASubject;
                Body    = ABody;
            }
        }

        public DefaultMessage(MessageType AType)
		{
            m_Type      = AType;
        }

        #region XML to / from
        /// <summary>
        /// Writes a Message element with the type as an integer attribute, one child element per
        /// text field, and an Auto child whose To, CC and BCC attributes hold the enum values as
        /// integers. FromXml reads exactly this layout back.
        /// </summary>
        public void ToXml(XmlWriter AWriter)
        {
            int vTmpInt = (int)m_Type;

            AWriter.WriteStartElement("Message");

            AWriter.WriteAttributeString("Type", vTmpInt.ToString());

            XmlUtils.WriteStringToXml(AWriter, "Subject", m_Subject);
            XmlUtils.WriteStringToXml(AWriter, "BodyText", m_BodyText);
            XmlUtils.WriteStringToXml(AWriter, "CC", m_CC);
            XmlUtils.WriteStringToXml(AWriter, "BCC", m_BCC);
            XmlUtils.WriteStringToXml(AWriter, "ReplyTo", m_ReplyTo);
            // The three auto settings share one element, so FromXml can read them as a group and
            // skip them when the element is absent.
            AWriter.WriteStartElement("Auto");
            AWriter.WriteAttributeString("To", ((int)m_AutoTo).ToString());
            AWriter.WriteAttributeString("CC", ((int)m_AutoCC).ToString());
            AWriter.WriteAttributeString("BCC", ((int)m_AutoBCC).ToString());
            AWriter.WriteEndElement();
 
            AWriter.WriteEndElement();
        }

        /// <summary>
        /// Rebuilds a message from an element shaped like ToXml output. Enum values are cast
        /// directly from the stored integers, so a number outside MessageType is kept as it is and
        /// is only rejected later by DefaultName.
        /// </summary>
        public static DefaultMessage FromXml(XElement AElement)
        {
            DefaultMessage vMsg;
            XElement vEltAuto;

            vMsg = new DefaultMessage((MessageType)XmlUtils.ReadXmlAttrInt32(AElement, "Type"));
            vMsg.m_Subject = XmlUtils.ReadXmlEltStr(AElement, "Subject");
            vMsg.m_BodyText = XmlUtils.ReadXmlEltStr(AElement, "BodyText");
            vMsg.m_CC = XmlUtils.ReadXmlEltStr(AElement, "CC");
            vMsg.m_BCC = XmlUtils.ReadXmlEltStr(AElement, "BCC");
            vMsg.m_ReplyTo = XmlUtils.ReadXmlEltStr(AElement, "ReplyTo");
            vEltAuto = AElement.Element("Auto");
            // Without an Auto child, the three auto fields keep their zero value.
            if (vEltAuto != null)
            {
                vMsg.m_AutoTo = (MessageAutoTo)XmlUtils.ReadXmlAttrInt32(vEltAuto, "To");
                vMsg.m_AutoCC = (MessageAutoCC)XmlUtils.ReadXmlAttrInt32(vEltAuto, "CC");
                vMsg.m_AutoBCC = (MessageAutoCC)XmlUtils.ReadXmlAttrInt32(vEltAuto, "BCC");
            }
            return vMsg;
        }

        /// <summary>
        /// Seeds one row for a type only when none exists. A SELECT on DMSG_TYPE looks for any
        /// matching row, and the INSERT fills just the type, subject and body columns, leaving the
        /// other columns to whatever the table supplies.
        /// </summary>
        public static void InsertDefaultMessageIfNotExists(DB ADB, 
                                                    MessageType Type,
                                                    string Subject,
                                                    string Body)
        {
            // The type goes into the SQL text as its integer value; the subject and body of the
            // insert travel as parameters.
            using (DBCommand vCommand = ADB.CreateCommand(string.Format("SELECT DMSG_TYPE FROM {0} WHERE DMSG_TYPE = {1}", ADB.GTTableName(GTDBConsts.GTTable.DefaultMessage), (int)Type)))
            {
                using (DbDataReader vReader = vCommand.ExecuteReader())
                {
                    // One matching row is enough to skip the insert; the using blocks dispose the
                    // reader and command on the early return.
                    if (vReader.Read() == true)
                    {
                        return;
                    }
                }

            }
            using (DBCommand vInsertCommand = ADB.CreateInsertCommand(GTDBConsts.GTTable.DefaultMessage,
                    new string[] { "DMSG_TYPE",
                            "DMSG_SUBJECT",
                            "DMSG_BODY" }))
            {
                // Parameters are positional and follow the column array above, so index 0 is
                // DMSG_TYPE, 1 is DMSG_SUBJECT and 2 is DMSG_BODY.
                vInsertCommand.Parameters[0].Value = (int)Type;
                vInsertCommand.Parameters[1].Value = Subject;
                vInsertCommand.Parameters[2].Value = Body;

                vInsertCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ensures the four account and answer-status types have rows, then loads the whole table.
        /// The seeded bodies keep placeholder tokens rather than real values: AnswerValidated_Body
        /// formatted with "VALID_TIME" and "MODEL_NAME" yields "...le [[VALID_TIME]] nous avons
        /// validé votre réponse à la campagne [[MODEL_NAME]]...".
        /// </summary>
        public static List<DefaultMessage> GetDefaultMessages(DB ADB)
        {
            List<DefaultMessage> vList = new List<DefaultMessage>();

            InsertDefaultMessageIfNotExists(ADB,
                                            MessageType.AccountCreated,
                                            AccountCreated_Subject,
                                            string.Format(AccountCreated_Body,
                                                "USER_LOGIN",
                                                "USER_PASSWORD",
                                                "URL_INSTANCE_PARAMS"));
            InsertDefaultMessageIfNotExists(ADB,
                                            MessageType.AnswerValidated,
                                            AnswerValidated_Subject,
                                            string.Format(AnswerValidated_Body,
                                                "VALID_TIME",
                                                "MODEL_NAME"));
            InsertDefaultMessageIfNotExists(ADB,
                                            MessageType.AnswerInvalidated,
                                            AnswerInvalidated_Subject,
                                            string.Format(AnswerInvalidated_Body,
                                                "VALID_TIME",
                                                "MODEL_NAME"));
            InsertDefaultMessageIfNotExists(ADB,
                                            MessageType.AnswerDraft,
                                            AnswerDraft_Subject,
                                            string.Format(AnswerDraft_Body,
                                                "DATE_RECEPTION",
                                                "MODEL_NAME"));
            // Columns are read by ordinal, so the column order in this SELECT must match the
            // GetValue indexes below.
            using (DBCommand vCommand = ADB.CreateCommand(string.Format("SELECT DMSG_TYPE, DMSG_SUBJECT, DMSG_BODY, DMSG_CC, DMSG_BCC, DMSG_REPLYTO  , DMSG_TO_AUTO, DMSG_CC_AUTO, DMSG_BCC_AUTO FROM {0}", ADB.GTTableName(GTDBConsts.GTTable.DefaultMessage))))
            {
                using (DbDataReader vReader = vCommand.ExecuteReader())
                {
                    while (vReader.Read() == true)
                    {
                        DefaultMessage vDfltMsg = new DefaultMessage((MessageType)Convert.ToInt32(vReader.GetValue(0)));

                        // Convert.ToString turns a DBNull into an empty string, so unset text
                        // columns come back as "" rather than null.
                        vDfltMsg.m_Subject = Convert.ToString(vReader.GetValue(1));
                        vDfltMsg.m_BodyText = Convert.ToString(vReader.GetValue(2));
                        vDfltMsg.m_CC = Convert.ToString(vReader.GetValue(3));
                        vDfltMsg.m_BCC = Convert.ToString(vReader.GetValue(4));
                        vDfltMsg.m_ReplyTo = Convert.ToString(vReader.GetValue(5));
                        // The auto columns hold integers that are cast back to their enums, the
                        // reverse of what UpdateDB and InsertDB store.
                        vDfltMsg.m_AutoTo = (MessageAutoTo)Convert.ToInt32(vReader.GetValue(6));
                        vDfltMsg.m_AutoCC = (MessageAutoCC)Convert.ToInt32(vReader.GetValue(7));
                        vDfltMsg.m_AutoBCC = (MessageAutoCC)Convert.ToInt32(vReader.GetValue(8));

                        vList.Add(vDfltMsg);
                    }

                    // The check runs after all rows are read. A missing type or a duplicate row
                    // both change the count and raise EGtCalDataInvalidData, which reports the
                    // count found.
                    if (vList.Count != DEFAULTMESSAGES_NUMBER)
                    {
                        throw new EGtCalDataInvalidData("Invalid number of default messages {0}", vList.Count);
                    }

                    return vList;
                }
            }
        }

        /// <summary>
        /// Writes nothing unless the list has one entry per MessageType member, so a partial list
        /// never reaches the writer. Entries are written in the order given.
        /// </summary>
        public static void ListToXml(List<DefaultMessage> AList, XmlWriter AWriter, string ARootNode)
        {
            if (AList.Count != DEFAULTMESSAGES_NUMBER)
            {
                throw new EGtCalDataInvalidData("Invalid number of default messages {0}", AList.Count);
            }

            AWriter.WriteStartElement(ARootNode);
            foreach (DefaultMessage vDefaultMessage in AList)
            {
                vDefaultMessage.ToXml(AWriter);
            }
            // WriteFullEndElement always emits an explicit closing tag, even for an empty root,
            // instead of a self-closing one.
            AWriter.WriteFullEndElement();
        }

        /// <summary>
        /// Collects every direct child named AMessageNode; pass "Message" to read what ListToXml
        /// wrote. Unlike ListToXml, it does not check the count, so a node with no matching
        /// children yields an empty list.
        /// </summary>
        public static List<DefaultMessage> ListFromXml(XElement ANode, string AMessageNode)
        {
            List<DefaultMessage> vRetList = new List<DefaultMessage>();

            foreach (XElement vNode in ANode.Elements(AMessageNode))
            {
                vRetList.Add(FromXml(vNode));
            }

            return vRetList;
        }
        #endregion

        #region SQL update / insert
        /// <summary>
        /// Overwrites the row whose DMSG_TYPE equals this message's type. SQLMakeParam builds each
        /// parameter name once, and the same string is placed in the SQL text and handed to
        /// AddParameter, which keeps the two in step.
        /// </summary>
        public void UpdateDB(DB ADB)
        {
            string vSubject, vBody,
                   vCC, vBCC, vReplyTo,
                   vAutoTo, vAutoCC, vAutoBCC;

            vSubject = ADB.SQLMakeParam("DMSG_SUBJECT");
            vBody = ADB.SQLMakeParam("DMSG_BODY");
            vCC = ADB.SQLMakeParam("DMSG_CC");
            vBCC = ADB.SQLMakeParam("DMSG_BCC");
            vReplyTo = ADB.SQLMakeParam("DMSG_REPLYTO");
            vAutoTo = ADB.SQLMakeParam("DMSG_TO_AUTO");
            vAutoCC = ADB.SQLMakeParam("DMSG_CC_AUTO");
            vAutoBCC = ADB.SQLMakeParam("DMSG_BCC_AUTO");
            // Only the type is formatted into the WHERE clause as an integer; every value being
            // set travels as a parameter.
            using (DBCommand vCommand = ADB.CreateCommand(string.Format("UPDATE {0} SET " +
"  DMSG_SUBJECT = {1}, " +
"DMSG_BODY = {2}, " +
"DMSG_CC = {3}, " +
"DMSG_BCC = {4}, " +
"DMSG_REPLYTO = {5} " +
", DMSG_TO_AUTO = {6} " +
", DMSG_CC_AUTO = {7} " +
", DMSG_BCC_AUTO = {8} " +
"WHERE DMSG_TYPE = {9}",
            ADB.GTTableName(GTDBConsts.GTTable.DefaultMessage),
            vSubject,
            vBody,
            vCC,
            vBCC,
            vReplyTo,
            vAutoTo,
            vAutoCC,
            vAutoBCC,
            (int)m_Type)))
            {
                vCommand.AddParameter(vSubject, m_Subject);
                // Only the body is sanitized; the subject, CC, BCC and ReplyTo are stored exactly
                // as set.
                vCommand.AddParameter(vBody, HTMLSanitizer.Sanitize(m_BodyText));
                vCommand.AddParameter(vCC, m_CC);
                vCommand.AddParameter(vBCC, m_BCC);
                vCommand.AddParameter(vReplyTo, m_ReplyTo);
                // Enums are stored as their integer values, matching the casts in
                // GetDefaultMessages.
                vCommand.AddParameter(vAutoTo, (int)m_AutoTo);
                vCommand.AddParameter(vAutoCC, (int)m_AutoCC);
                vCommand.AddParameter(vAutoBCC, (int)m_AutoBCC);
 
                vCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a row with all nine columns for this message. It uses the same positional
        /// parameter scheme as InsertDefaultMessageIfNotExists and the same body sanitizing as
        /// UpdateDB.
        /// </summary>
        public void InsertDB(DB ADB)
        {
            using (DBCommand vInsertCommand = ADB.CreateInsertCommand(GTDBConsts.GTTable.DefaultMessage,
                    new string[] { "DMSG_TYPE",
                            "DMSG_SUBJECT",
                            "DMSG_BODY",
                            "DMSG_CC",
                            "DMSG_BCC",
                            "DMSG_REPLYTO",
                            "DMSG_TO_AUTO",
                            "DMSG_CC_AUTO",
                            "DMSG_BCC_AUTO" }))
            {
                vInsertCommand.Parameters[0].Value = (int)m_Type;
                vInsertCommand.Parameters[1].Value = m_Subject;
                vInsertCommand.Parameters[2].Value = HTMLSanitizer.Sanitize(m_BodyText);
                vInsertCommand.Parameters[3].Value = m_CC;
                vInsertCommand.Parameters[4].Value = m_BCC;
                vInsertCommand.Parameters[5].Value = m_ReplyTo;
                vInsertCommand.Parameters[6].Value = (int)m_AutoTo;
                vInsertCommand.Parameters[7].Value = (int)m_AutoCC;
                vInsertCommand.Parameters[8].Value = (int)m_AutoBCC;

                vInsertCommand.ExecuteNonQuery();
            }
        }
        #endregion

        #region IMessage Members
        /// <summary>
        /// Setters only change the in-memory fields; nothing reaches the database until UpdateDB or
        /// InsertDB is called.
        /// </summary>
        public string Subject
		{
			get { return m_Subject; }
			set { m_Subject = value; }
		}

		public string BodyText
		{
			get { return m_BodyText; }
			set { m_BodyText = value; }
		}

        public string CC {
            get { return m_CC; }
            set { m_CC = value; }
        }

        public string BCC {
            get { return m_BCC; }
            set { m_BCC = value; }
        }

        public string ReplyTo {
            get { return m_ReplyTo; }
            set { m_ReplyTo = value; }
        }

        /// <summary>
        /// Read-only because the type is the row key used by UpdateDB and is fixed at construction.
        /// </summary>
        public MessageType Type {
            get { return m_Type; }
        }

        public MessageAutoTo AutoTo {
            get { return m_AutoTo; }
            set { m_AutoTo = value; }
        }

        public MessageAutoCC AutoCC {
            get { return m_AutoCC; }
            set { m_AutoCC = value; }
        }

        public MessageAutoCC AutoBCC {
            get { return m_AutoBCC; }
            set { m_AutoBCC = value; }
        }

        /// <summary>
        /// Default messages carry no fixed recipient, so this override is the empty string.
        /// </summary>
        public string ToOverride {
            get { return ""; }
        }

        /// <summary>
        /// Builds a new dictionary on each call, holding a formatted subject and body for each of
        /// the twelve types listed. Some subjects carry a placeholder too: QstSend_Subject
        /// formatted with "MODEL_NAME" becomes "Lancement de la campagne [[MODEL_NAME]]". XLSSend
        /// has no placeholders and is used unformatted.
        /// </summary>
        public static Dictionary<MessageType, DefMsgValues> DefaultMessagesForInsert()
        {
            return new Dictionary<MessageType, DefMsgValues>() {
                {MessageType.QstSend, new DefMsgValues(
                    string.Format(QstSend_Subject, "MODEL_NAME"),
                    string.Format(QstSend_Body,
                            "MODEL_NAME",
                            "PUBLISH_URL"))},
                {MessageType.AnswerARFirst, new DefMsgValues(
                    AnswerARFirst_Subject,
                    string.Format(AnswerARFirst_Body,
                            "DATE_LAUNCH",
                            "MODEL_NAME",
                            "DATE_RECEPTION"))},
                {MessageType.AnswerARNext, new DefMsgValues(
                    AnswerARNext_Subject,
                    string.Format(AnswerARNext_Body,
                            "DATE_RECEPTION",
                            "MODEL_NAME"))},
                {MessageType.AnswerRefusedCampClosed, new DefMsgValues(
                    string.Format(AnswerRefusedCampClosed_Subject, "MODEL_NAME"),
                    string.Format(AnswerRefusedCampClosed_Body,
                            "DATE_ANSWER",
                            "MODEL_NAME"))},
                {MessageType.EndCampaign, new DefMsgValues(
                    string.Format(EndCampaign_Subject, "MODEL_NAME"),
                    string.Format(EndCampaign_Body,
                            "MODEL_NAME",
                            "DATE_LAUNCH"))},
                {MessageType.FollowUp, new DefMsgValues(
                    string.Format(FollowUp_Subject, "MODEL_NAME"),
                    string.Format(FollowUp_Body,
                            "DATE_LAUNCH",
                            "MODEL_NAME"))},
                {MessageType.XLSSend, new DefMsgValues(
                    XLSSend_Subject,
                    XLSSend_Body)},
                {MessageType.AnswerRefusedQstClosed, new DefMsgValues(
                    AnswerRefusedQstClosed_Subject,
                    string.Format(AnswerRefusedQstClosed_Body,
                            "DATE_ANSWER",
                            "MODEL_NAME"))},
                {MessageType.AccountCreated, new DefMsgValues(
                    AccountCreated_Subject,
                    string.Format(AccountCreated_Body,
                        "USER_LOGIN",
                        "USER_PASSWORD",
                        "URL_INSTANCE_PARAMS"))},
                {MessageType.AnswerValidated, new DefMsgValues(
                    AnswerValidated_Subject,
                    string.Format(AnswerValidated_Body,
                        "VALID_TIME",
                        "MODEL_NAME"))},
                {MessageType.AnswerInvalidated, new DefMsgValues(
                    AnswerInvalidated_Subject,
                    string.Format(AnswerInvalidated_Body,
                        "VALID_TIME",
                        "MODEL_NAME"))},
                {MessageType.AnswerDraft, new DefMsgValues(
                    AnswerDraft_Subject,
                    string.Format(AnswerDraft_Body,
                        "DATE_RECEPTION",
                        "MODEL_NAME"))},};
        }

        /// <summary>
        /// Display names indexed by the integer value of MessageType, so their order must follow
        /// the enum's numeric values.
        /// </summary>
        private static readonly string[] DEFAULT_NAMES = {
            "Lancement",
            "Première réponse",
            "Réponses suivantes",
            "Refus réponse, campagne fermée",
            "Fin de campagne",
            "Relance",
            "Restitution",
            "Refus réponse, questionnaire fermé",
            "Nouveau compte",
            "Réponse validée",
            "Réponse invalidée",
            "Brouillon de réponse"};

        /// <summary>
        /// Returns the display name for m_Type. A value that is not a declared MessageType member,
        /// such as 99 read through FromXml, throws EGtException before the array is indexed.
        /// </summary>
        public string DefaultName()
        {
            if (Enum.GetValues(typeof(MessageType)).Cast<MessageType>().Contains(m_Type))
            {
                return DEFAULT_NAMES[(int)m_Type];
            }

            throw new EGtException("Invalid MessageType {0}", (int)m_Type);
        }
        #endregion

        #region default messages
        static readonly string THANKS = "Merci de votre participation.<br><br>";
        static readonly string AUTOGENERATED = "PS : ce message vous est transmis automatiquement, merci de ne pas y répondre.";

        private static readonly string HELLO              = "Bonjour,<br><br><br>";

        #region message "QstSend"
        /// <summary>
        /// The {0} and {1} indexes in each template are filled positionally by string.Format in
        /// GetDefaultMessages or DefaultMessagesForInsert, and the surrounding [[ ]] stay in the
        /// result to mark the token. In QstSend_Body, {0} receives the model name token and {1} the
        /// publish URL token.
        /// </summary>
        static readonly string QstSend_Subject = "Lancement de la campagne [[{0}]]";
        static readonly string QstSend_Body =
            HELLO +
				 "Nous démarrons aujourd'hui une campagne intitulée [[{0}]] dans laquelle votre participation est souhaitée.<br>" +
                 "<br>" +
				 "Dès réception de vos données, un accusé de réception vous sera automatiquement transmis.<br>" +
            	 "<br>" +
			     "//FOOTER <br>" +
                 "<br>" +
                 "Le formulaire que vous trouverez en pièce jointe est au format .qstx, vous aurez besoin de GTAnswer pour le lire, fournir et transmettre vos données.<br><br>" +
			     "Vous pouvez télécharger le document à l'aide de ce lien: [[{1}]] <br><br>" +
                 "Vous pouvez télécharger la dernière version de GTAnswer à l'adresse https://www.downloads.example/download/ <br><br>" +
                 "//FOOTER <br>" +
				 "<br>" +
			     THANKS + AUTOGENERATED;
		#endregion
		#region answer AR first
		static readonly string AnswerARFirst_Subject = "Réception de votre première réponse";
		/// <summary>
		/// {0} receives the launch date token, {1} the model name and {2} the reception date, in
		/// the argument order used by DefaultMessagesForInsert.
		/// </summary>
		static readonly string AnswerARFirst_Body = 
			HELLO +
				 "Nous avons lancé le [[{0}]] une campagne intitulée [[{1}]] dans laquelle votre participation était souhaitée." +
     			 "<br><br>" +
			     "Nous avons le plaisir de vous confirmer que, le [[{2}]] nous avons correctement" +
				 " intégré vos données. Celles-ci peuvent éventuellement être soumises à une validation ultérieure.<br><br>" +
				 "Vous pouvez soumettre de nouvelles versions jusqu'à ce que le gestionnaire ferme la campagne.<br><br>" +
				 THANKS + AUTOGENERATED;
		#endregion
		#region answer AR next
		static readonly string AnswerARNext_Subject = "Réception d'une nouvelle réponse";
		static readonly string AnswerARNext_Body = 
			HELLO +
				 "Nous avons le plaisir de vous confirmer que, le [[{0}]] nous avons correctement" +
				 " intégré votre nouvelle version pour la campagne [[{1}]]. Cette nouvelle version" +
				 " peut éventuellement être soumises à une validation ultérieure.<br><br>" +
				 "Vous pouvez soumettre de nouvelles versions jusqu'à ce que le gestionnaire ferme la campagne.<br><br>" +
				 THANKS + AUTOGENERATED;

        #endregion
        #region backmsg refused step 2 "campaign closed"
        static readonly string AnswerRefusedCampClosed_Subject = "Refus de votre réponse : la campagne [[{0}]] est fermée.";
        static readonly string AnswerRefusedCampClosed_Body = HELLO +
                "Vous nous avez transmis le [[{0}]] une réponse pour la campagne [[{1}]]." +
     			"<br><br>" +
			    "Malheureusement, cette campagne est fermée : votre réponse n'a pas été prise en compte." +
     			"<br><br>" + AUTOGENERATED;
        #endregion
        #region backmsg scenario A last step "campaign ended"
        static readonly string EndCampaign_Subject = "La campagne [[{0}]] est terminée.";
		/// <summary>
		/// Here {0} is the model name and {1} the launch date, the reverse of FollowUp_Body. Each
		/// caller's argument list follows its own template.
		/// </summary>
		static readonly string EndCampaign_Body = HELLO +
			"La campagne [[{0}]], lancée le [[{1}]], est à présent terminée. " +
			"Merci de ne plus transmettre de réponses.<br><br>" +
			 AUTOGENERATED;
		#endregion
		#region did we really get your entity answer eh (follow-up)
		static readonly string FollowUp_Subject = "Relance pour la campagne [[{0}]].";
		static readonly string FollowUp_Body = HELLO +
			 "Nous avons lancé le [[{0}]] une campagne intitulée [[{1}]]." +
     		 "<br><br>" +
			 "Sauf erreur de notre part, nous n'avons pas reçu votre réponse.<br><br>" +
			 "Pourriez-vous nous la transmettre au plus vite ?" +
			 "<br><br>" +
			 "//FOOTER <br><br>Le formulaire que vous trouverez en pièce jointe est au format .qstx, vous aurez besoin de GTAnswer pour le lire, fournir et transmettre vos données." +
			 "<br><br>" +
             "Vous pouvez télécharger la dernière version de GTAnswer à l'adresse https://www.downloads.example/download/ <br><br>" +
             "//FOOTER <br><br>" +
			 AUTOGENERATED;
		#endregion
		#region XLS(X) send
		static readonly string XLSSend_Subject = "Restitution des données collectées.";
		/// <summary>
		/// Has no placeholders, so DefaultMessagesForInsert passes it to DefMsgValues without
		/// string.Format.
		/// </summary>
		static readonly string XLSSend_Body = HELLO +
			 "Veuillez trouver ci-joint le tableau de bord restituant les données collectées.<br><br>" + AUTOGENERATED;
		#endregion

        #region message "AnswerRefusedQstClosed"
        static readonly string AnswerRefusedQstClosed_Subject = "Refus de votre réponse : votre formulaire est fermé.";
        static readonly string AnswerRefusedQstClosed_Body =
            HELLO +
                 "Vous nous avez transmis le [[{0}]] une réponse pour la campagne [[{1}]]." +
                 "<br><br>" +
                 "Malheureusement, le formulaire correspondant à votre entité a été fermé par le gestionnaire de la campagne : votre" +
                 " réponse n'a pas été prise en compte." +
                 "<br><br>" +
                 AUTOGENERATED;
        #endregion

        #region account creation notification
        static readonly string AccountCreated_Subject = "Nouveau compte Gathering-Tools.";
        /// <summary>
        /// The placeholders appear out of numeric order: {2}, the instance URL token, comes first,
        /// followed by {0} for the login and {1} for the password, matching the argument order
        /// USER_LOGIN, USER_PASSWORD, URL_INSTANCE_PARAMS.
        /// </summary>
        static readonly string AccountCreated_Body =
            HELLO +
                 "Votre compte Gathering-Tools vient d'être créé, voici vos identifiants :" +
                 "<br><br>" +
                 "Instance : [[{2}]] <br><br>" +
                 "Identifiant : [[{0}]] <br><br>" +
                 "Mot de passe : [[{1}]] <br><br>" +
                 AUTOGENERATED;
        #endregion

        #region answer validated notification
        static readonly string AnswerValidated_Subject = "Validation d'une réponse";
        static readonly string AnswerValidated_Body =
            HELLO +
                 "Nous avons le plaisir de vous informer que, le [[{0}]] nous avons validé votre réponse à la campagne [[{1}]].<br><br>" +
                 THANKS + AUTOGENERATED;
        #endregion

        #region answer invalidated notification
        static readonly string AnswerInvalidated_Subject = "Invalidation d'une réponse";
        static readonly string AnswerInvalidated_Body =
            HELLO +
                 "Nous sommes au regret de vous informer que, le [[{0}]] nous avons invalidé votre réponse à la campagne [[{1}]].<br><br>" +
                 THANKS + AUTOGENERATED;
        #endregion

        #region answer draft notification
        static readonly string AnswerDraft_Subject = "Nouveau brouillon";
        /// <summary>
        /// {0} receives the reception date token and {1} the model name, as in the seeding call in
        /// GetDefaultMessages.
        /// </summary>
        static readonly string AnswerDraft_Body =
            HELLO +
                 "Nous avons le plaisir de vous confirmer que, le [[{0}]] nous avons correctement receptionné votre brouillon pour la campagne [[{1}]].<br><br>" +
                 "Vous pouvez soumettre de nouvelles réponses et/ou brouillons jusqu'à ce que le gestionnaire ferme la campagne.<br><br>" +
                 THANKS + AUTOGENERATED;
        #endregion
        #endregion
    }
	#endregion
}
