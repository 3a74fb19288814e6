/*
 * Turns the server's XML model list into read-only GtModel objects. ListFromStringXml loads the
 * root element and hands each child element to FromXml, which fills the private fields that the
 * properties expose. Only these two methods can build an instance, since the constructor is
 * private.
 */
namespace Soldebex.Automation
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    //------------------------------------------------------------------------------
    /// <summary>
    /// A model (questionnaire or workbook) as listed by the server.
    /// </summary>
    public class GtModel
    //------------------------------------------------------------------------------
    {
        #region Fields

        private long m_Id;
        private string m_Name;
        private ModelType m_Type;
        private long m_ProjectId;

        #endregion

        private GtModel()
        {
        }

        #region Methods

        /// <summary>
        /// Reads one Item of the model list: elements MId, Name, Type and ProjectId.
        /// </summary>
        internal static GtModel FromXml(XElement ARoot)
        {
            GtModel lModel = new GtModel();
            lModel.m_Id = XmlUtils.ReadXmlEltInt64(ARoot, XmlConsts.XML_MID);
            lModel.m_Name = XmlUtils.ReadXmlEltStr(ARoot, XmlConsts.XML_NAME);
            // Type and ProjectId are read with a default of 0, unlike the id and name. The integer
            // is cast to ModelType without checking that it names a member.
            lModel.m_Type = (ModelType)XmlUtils.ReadXmlEltInt32(ARoot, XmlConsts.XML_TYPE, 0);
            lModel.m_ProjectId = XmlUtils.ReadXmlEltInt64(ARoot, XmlConsts.XML_PROJECTID, 0);
            return lModel;
        }

        /// <summary>
        /// Each child of the root element (List) is one model.
        /// </summary>
        internal static List<GtModel> ListFromStringXml(string AXmlString)
        {
            List<GtModel> lModels = new List<GtModel>();
            // The string is encoded as UTF-8 bytes so that XmlReader can read it from a stream.
            using (XmlReader lReader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                // Only direct children are visited, so a root with no children gives an empty
                // list.
                foreach (XElement lElt in XElement.Load(lReader).Elements())
                {
                    lModels.Add(FromXml(lElt));
                }
            }
            return lModels;
        }

        #endregion

        #region Properties

        public long Id
        {
            get { return m_Id; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        public ModelType Type
        {
            get { return m_Type; }
        }

        public long ProjectId
        {
            get { return m_ProjectId; }
        }

        #endregion
    }
}
