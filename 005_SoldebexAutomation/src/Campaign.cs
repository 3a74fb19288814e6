/*
 * Turns server XML into read-only campaign statistics. ListFromStringXml parses a whole XML string
 * and hands each child of its root element to FromXml, which fills a fresh instance field by field
 * through the XmlUtils readers. Once built, an instance only exposes its values through
 * getter-only properties, so nothing changes them afterwards. The close date is the one value
 * whose presence depends on another: it is read only when the status read just before it equals
 * Closed.
 */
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
    /// Campaign statistics as returned by the server.
    /// </summary>
    public class Campaign
    //------------------------------------------------------------------------------
    {
        #region Fields

        private string m_ModelName;
        private long m_ModelId;
        private DateTime m_DateArrete;
        private DateTime m_DateExecution;
        /// <summary>
        /// Stays null unless the parsed status is exactly CampStatus.Closed; see FromXml.
        /// </summary>
        private DateTime? m_DateClosed;
        private CampStatus m_Status;
        private int m_NbQstSent;
        private int m_NbQstReponse;
        private int m_NbReponse;
        private int m_NbReponseRefuse;
        private int m_NbValid;
        private int m_NbInvalid;
        private int m_NbEnAttente;
        private int m_NbLaunch;
        private long m_ActId;

        #endregion

        /// <summary>
        /// Private, so instances come only from FromXml, which fills the fields itself.
        /// </summary>
        private Campaign()
        {
        }

        #region Methods

        internal static Campaign FromXml(XElement ARoot)
        {
            Campaign lCampaign = new Campaign();
            lCampaign.m_ModelName = XmlUtils.ReadXmlEltStr(ARoot, XmlConsts.XML_MODELNAME);
            lCampaign.m_ModelId = XmlUtils.ReadXmlEltInt64(ARoot, XmlConsts.XML_MODELID);
            // The statement date goes through ConvertUtils.FromDateArreteFmt, while the execution
            // and close dates use DateTime.Parse, which follows the current culture and throws
            // FormatException on text it cannot read.
            lCampaign.m_DateArrete = ConvertUtils.FromDateArreteFmt(XmlUtils.ReadXmlEltStr(ARoot, XmlConsts.XML_DATEARRETE));
            lCampaign.m_DateExecution = DateTime.Parse(XmlUtils.ReadXmlEltStr(ARoot, XmlConsts.XML_DATEEXECUTION));
            // The cast to CampStatus does not check the number, so a value such as 2 is kept as an
            // unnamed status and, not being Closed, leaves the close date null.
            lCampaign.m_Status = (CampStatus)XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_STATUS);
            if (lCampaign.m_Status == CampStatus.Closed)
            {
                lCampaign.m_DateClosed = DateTime.Parse(XmlUtils.ReadXmlEltStr(ARoot, XmlConsts.XML_CLOSEDTIME));
            }
            lCampaign.m_NbQstSent = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBQSTSENT);
            lCampaign.m_NbQstReponse = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBQSTREPONSE);
            lCampaign.m_NbReponse = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBREPONSE);
            lCampaign.m_NbReponseRefuse = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBREPONSEREFUSE);
            lCampaign.m_NbValid = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBVALID);
            lCampaign.m_NbInvalid = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBINVALID);
            lCampaign.m_NbEnAttente = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBENATTENTE);
            lCampaign.m_NbLaunch = XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_NBLAUNCH);
            // The action id is read as a 64-bit value.
            lCampaign.m_ActId = XmlUtils.ReadXmlEltInt64(ARoot, XmlConsts.XML_AID);
            return lCampaign;
        }

        internal static List<Campaign> ListFromStringXml(string AXmlString)
        {
            List<Campaign> lCampaigns = new List<Campaign>();
            // The string is encoded to UTF-8 bytes and read through an XmlReader; malformed XML
            // makes XElement.Load throw, and no list is returned.
            using (XmlReader lReader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                // Every direct child of the root becomes one Campaign in document order, whatever
                // its element name; a root with no children gives an empty list.
                foreach (XElement lElt in XElement.Load(lReader).Elements())
                {
                    Campaign lCampaign = FromXml(lElt);
                    lCampaigns.Add(lCampaign);
                }
            }
            return lCampaigns;
        }

        public override string ToString()
        {
            // Returns object's default text, the full type name, with none of the statistics.
            return base.ToString();
        }

        #endregion

        #region Properties

        public string ModelName
        {
            get { return m_ModelName; }
        }

        public long ModelId
        {
            get { return m_ModelId; }
        }

        /// <summary>
        /// Exposes the value read from the DateArrete element.
        /// </summary>
        public DateTime StatementDate
        {
            get { return m_DateArrete; }
        }

        public CampStatus Status
        {
            get { return m_Status; }
        }

        public DateTime ExecutionDate
        {
            get { return m_DateExecution; }
        }

        public DateTime? CloseDate
        {
            get { return m_DateClosed; }
        }

        public int NbQstSent
        {
            get { return m_NbQstSent; }
        }

        public int NbQstAnswer
        {
            get { return m_NbQstReponse; }
        }

        public int NbAnswer
        {
            get { return m_NbReponse; }
        }

        public int NbRefusedAnswer
        {
            get { return m_NbReponseRefuse; }
        }

        public int NbValid
        {
            get { return m_NbValid; }
        }

        public int NbInvalid
        {
            get { return m_NbInvalid; }
        }

        public int NbPending
        {
            get { return m_NbEnAttente; }
        }

        public int NbLaunch
        {
            get { return m_NbLaunch; }
        }

        public long ActionId
        {
            get { return m_ActId; }
        }

        #endregion

        public enum CampStatus
        {
            Opened = 0,
            Closed = 1,
        }
    }
}
