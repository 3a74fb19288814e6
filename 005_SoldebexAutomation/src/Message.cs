/*
 * Carries an e-mail template between the server and the caller. FromXml builds one from a server
 * element, reading name and type from attributes, text parts from child elements, and the three
 * automatic-recipient settings from an optional Auto child. Callers then adjust it through the
 * public setters. ToXml writes it back as a Message element whose type comes from the argument
 * rather than from the stored type.
 */
namespace Soldebex.Automation
{
    using System.Xml;
    using System.Xml.Linq;

    //------------------------------------------------------------------------------
    /// <summary>
    /// E-mail message template sent by the server.
    /// </summary>
    public class Message
    //------------------------------------------------------------------------------
    {
        #region Fields

        private string m_Subject;
        private string m_BodyText;
        private string m_CC;
        private string m_BCC;
        private string m_ReplyTo;
        private string m_OverrideTo;
        private MessageAutoTo m_AutoTo;
        private MessageAutoCC m_AutoCC;
        private MessageAutoCC m_AutoBCC;
        /// <summary>
        /// These defaults only last for instances made with the default constructor; FromXml
        /// overwrites both from the element's attributes.
        /// </summary>
        private string m_Name = "#Automation#";
        private MessageType m_Type = MessageType.Unassigned;

        #endregion

        #region Methods

        internal static Message FromXml(XElement AElement)
        {
            Message lMessage = new Message();
            int lType = XmlUtils.ReadXmlAttrInt32(AElement, XmlConsts.XML_TYPE);
            lMessage.m_Type = (MessageType)lType;
            lMessage.m_Name = XmlUtils.ReadXmlAttrStr(AElement, XmlConsts.XML_NAME);
            lMessage.m_Subject = XmlUtils.ReadXmlEltStr(AElement, XmlConsts.XML_SUBJECT);
            lMessage.m_BodyText = XmlUtils.ReadXmlEltStr(AElement, XmlConsts.XML_BODYTEXT);
            lMessage.m_CC = XmlUtils.ReadXmlEltStr(AElement, XmlConsts.XML_CC);
            lMessage.m_BCC = XmlUtils.ReadXmlEltStr(AElement, XmlConsts.XML_BCC);
            lMessage.m_ReplyTo = XmlUtils.ReadXmlEltStr(AElement, XmlConsts.XML_REPLYTO);
            lMessage.m_OverrideTo = XmlUtils.ReadXmlEltStr(AElement, XmlConsts.XML_TO_OVERRIDE);

            // When there is no Auto child, the three automatic settings keep their zero defaults:
            // AutoTo is Corresp, and AutoCC and AutoBCC are None.
            XElement lAuto = AElement.Element(XmlConsts.XML_AUTO);
            if (lAuto != null)
            {
                // The integer casts are not range-checked, so an unknown number from the server is
                // kept and written back unchanged by ToXml.
                lMessage.m_AutoTo = (MessageAutoTo)XmlUtils.ReadXmlAttrInt32(lAuto, XmlConsts.XML_TO);
                // CC and BCC share the MessageAutoCC enum, and the To, CC and BCC names serve here
                // as attribute names on Auto, while above CC and BCC are child element names.
                lMessage.m_AutoCC = (MessageAutoCC)XmlUtils.ReadXmlAttrInt32(lAuto, XmlConsts.XML_CC);
                lMessage.m_AutoBCC = (MessageAutoCC)XmlUtils.ReadXmlAttrInt32(lAuto, XmlConsts.XML_BCC);
            }
            return lMessage;
        }

        internal void ToXml(XmlWriter AWriter, MessageType AType)
        {
            int lType = (int)AType;
            AWriter.WriteStartElement(XmlConsts.XML_MESSAGE);
            // Id is always written as -1; no id is stored on the instance.
            AWriter.WriteAttributeString(XmlConsts.XML_ID, "-1");
            AWriter.WriteAttributeString(XmlConsts.XML_NAME, m_Name);
            // The type written is AType, so a message read as one type can be sent back as
            // another; m_Type is not consulted.
            AWriter.WriteAttributeString(XmlConsts.XML_TYPE, lType.ToString());
            XmlUtils.WriteStringToXml(AWriter, XmlConsts.XML_SUBJECT, m_Subject);
            XmlUtils.WriteStringToXml(AWriter, XmlConsts.XML_BODYTEXT, m_BodyText);
            XmlUtils.WriteStringToXml(AWriter, XmlConsts.XML_CC, m_CC);
            XmlUtils.WriteStringToXml(AWriter, XmlConsts.XML_BCC, m_BCC);
            XmlUtils.WriteStringToXml(AWriter, XmlConsts.XML_REPLYTO, m_ReplyTo);
            XmlUtils.WriteStringToXml(AWriter, XmlConsts.XML_TO_OVERRIDE, m_OverrideTo);

            // Unlike FromXml, which accepts a missing Auto element, ToXml always writes one, with
            // each setting as its integer value.
            AWriter.WriteStartElement(XmlConsts.XML_AUTO);
            AWriter.WriteAttributeString(XmlConsts.XML_TO, ((int)m_AutoTo).ToString());
            AWriter.WriteAttributeString(XmlConsts.XML_CC, ((int)m_AutoCC).ToString());
            AWriter.WriteAttributeString(XmlConsts.XML_BCC, ((int)m_AutoBCC).ToString());
            AWriter.WriteEndElement();

            // Closes Message; Auto was closed just before, so Auto ends up nested inside Message.
            AWriter.WriteEndElement();
        }

        #endregion

        #region Properties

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

        public string CC
        {
            get { return m_CC; }
            set { m_CC = value; }
        }

        public string BCC
        {
            get { return m_BCC; }
            set { m_BCC = value; }
        }

        public string ReplyTo
        {
            get { return m_ReplyTo; }
            set { m_ReplyTo = value; }
        }

        public MessageAutoTo AutoTo
        {
            get { return m_AutoTo; }
            set { m_AutoTo = value; }
        }

        public MessageAutoCC AutoCC
        {
            get { return m_AutoCC; }
            set { m_AutoCC = value; }
        }

        public MessageAutoCC AutoBCC
        {
            get { return m_AutoBCC; }
            set { m_AutoBCC = value; }
        }

        public string OverrideTo
        {
            get { return m_OverrideTo; }
            set { m_OverrideTo = value; }
        }

        internal MessageType Type
        {
            get { return m_Type; }
        }

        #endregion

        #region Enums

        public enum MessageAutoCC
        {
            None = 0,
            Corresps = 1,
            Answerers = 2,
            /// <summary>
            /// Both equals 3, the sum of Corresps (1) and Answerers (2).
            /// </summary>
            Both = 3,
        }

        public enum MessageAutoTo
        {
            Corresp = 0,
            Answerer = 1,
            Both = 2,
            /// <summary>
            /// MessageAutoTo has no None value, since its zero is Corresp; OverrideTo (3) shares
            /// its name with the OverrideTo string property.
            /// </summary>
            OverrideTo = 3,
        }

        internal enum MessageType
        {
            /// <summary>
            /// Unassigned (-1) is only the field default; the type sent to the server is whatever
            /// ToXml is given.
            /// </summary>
            Unassigned = -1,
            QstSend = 0,
            AnswerARFirst = 1,
            AnswerARNext = 2,
            AnswerRefusedCampClosed = 3,
            EndCampaign = 4,
            FollowUp = 5,
            XLSSend = 6,
            AnswerRefusedQstClosed = 7,
            AccountCreated = 8,
        }

        #endregion
    }
}
