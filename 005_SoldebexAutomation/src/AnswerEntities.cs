namespace Soldebex.Automation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    //------------------------------------------------------------------------------
    /// <summary>
    /// The entities of a campaign, as listed with its answers: each entity groups the forms sent
    /// to the same validation axis values.
    /// </summary>
    public sealed class AnswerEntities : List<AnswerEntity>
    //------------------------------------------------------------------------------
    {
        private AnswerEntities()
        {
        }

        /// <summary>
        /// Reads root/Entities/Entity. A campaign without entities has no Entities element and
        /// gives an empty list.
        /// </summary>
        internal static AnswerEntities ListFromStringXml(string AXmlString)
        {
            AnswerEntities lEntities = new AnswerEntities();
            using (XmlReader lReader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                XElement lList = XElement.Load(lReader).Element(XmlConsts.XML_ENTITIES);
                if (lList != null)
                {
                    foreach (XElement lElt in lList.Elements(XmlConsts.XML_ENTITY))
                    {
                        lEntities.Add(AnswerEntity.FromXml(lElt));
                    }
                }
            }
            return lEntities;
        }
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// One entity: its answers, and the sent forms that have none.
    /// </summary>
    public sealed class AnswerEntity
    //------------------------------------------------------------------------------
    {
        private readonly List<Answer> m_Answers = new List<Answer>();
        private readonly List<QstSent> m_QstSents = new List<QstSent>();

        private AnswerEntity()
        {
        }

        /// <summary>
        /// The server lists an answered line by its AId and a line without answer by its QId,
        /// both under the List element of the entity.
        /// </summary>
        internal static AnswerEntity FromXml(XElement AElement)
        {
            AnswerEntity lEntity = new AnswerEntity();
            XElement lList = AElement.Element(XmlConsts.XML_LIST);
            if (lList != null)
            {
                foreach (XElement lElt in lList.Elements())
                {
                    if (lElt.Name.LocalName == XmlConsts.XML_AID)
                    {
                        lEntity.m_Answers.Add(new Answer(Convert.ToInt64(lElt.Value)));
                    }
                    else if (lElt.Name.LocalName == XmlConsts.XML_QID)
                    {
                        lEntity.m_QstSents.Add(new QstSent(Convert.ToInt64(lElt.Value)));
                    }
                }
            }
            return lEntity;
        }

        public List<Answer> Answers
        {
            get { return m_Answers; }
        }

        public List<QstSent> QstSents
        {
            get { return m_QstSents; }
        }
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// An answer received for a sent form.
    /// </summary>
    public sealed class Answer
    //------------------------------------------------------------------------------
    {
        private readonly Int64 m_Id;

        internal Answer(Int64 AId)
        {
            m_Id = AId;
        }

        public Int64 AnwserId
        {
            get { return m_Id; }
        }
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// A form sent for which no answer came.
    /// </summary>
    public sealed class QstSent
    //------------------------------------------------------------------------------
    {
        private readonly Int64 m_Id;

        internal QstSent(Int64 AId)
        {
            m_Id = AId;
        }

        public Int64 QstSentId
        {
            get { return m_Id; }
        }
    }
}
