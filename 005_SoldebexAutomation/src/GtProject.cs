namespace Soldebex.Automation
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    //------------------------------------------------------------------------------
    /// <summary>
    /// A project, the folder that groups models, as listed by the server.
    /// </summary>
    public class GtProject
    //------------------------------------------------------------------------------
    {
        #region Fields

        private long m_Id;
        private string m_Name;

        #endregion

        private GtProject()
        {
        }

        #region Methods

        /// <summary>
        /// Reads one Item of the project list: elements Id and Name.
        /// </summary>
        internal static GtProject FromXml(XElement ARoot)
        {
            GtProject lProject = new GtProject();
            lProject.m_Id = XmlUtils.ReadXmlEltInt64(ARoot, XmlConsts.XML_ID);
            lProject.m_Name = XmlUtils.ReadXmlEltStr(ARoot, XmlConsts.XML_NAME);
            return lProject;
        }

        /// <summary>
        /// Each child of the root element (List) is one project.
        /// </summary>
        internal static List<GtProject> ListFromStringXml(string AXmlString)
        {
            List<GtProject> lProjects = new List<GtProject>();
            using (XmlReader lReader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                foreach (XElement lElt in XElement.Load(lReader).Elements())
                {
                    lProjects.Add(FromXml(lElt));
                }
            }
            return lProjects;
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

        #endregion
    }
}
