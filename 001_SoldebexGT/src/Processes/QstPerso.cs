/*
 * Gathers the settings for a questionnaire personalization run and writes them to an XML parameter
 * file. The constructor fixes the identifiers, sent address, repository GUID, authentication mode,
 * publication flags and the two optional flags. ConsoAddr, DocumentName and QstPath stay settable
 * afterwards, and AddItem appends one CSV entry at a time. SaveToXml writes the header values, a
 * few settings read from the global environment, and then one Csv element per item in the order
 * they were added. Items and properties must be in place before SaveToXml is called, because it
 * reads them only at write time.
 */
using System.Xml;
using System.Collections.Generic;

namespace Soldebex.GT.Processes
{
    class QstPerso
    {
        /// <summary>
        /// These names form the file's schema, so changing one changes what the consumer of the XML
        /// receives.
        /// </summary>
        private const string XML_QSTPERSO = "QstPerso",
                            XML_CSV = "Csv",
                            XML_MANAGERID = "ManagerID",
                            XML_FILENAME = "FileName",
                            XML_PB = "PB",
                            XML_MO = "MO",
                            XML_CAMPID = "CampID",
                            XML_UID_UP = "UID",
                            XML_REPOGUID = "RepoGUID",
                            XML_SENTADDRESS = "SentAddress",
                            XML_CONSOADDR = "ConsoAddr",
                            XML_DOCUMENTNAME = "DOCUMENTNAME",
                            XML_USEADDRVALIDATION = "UseAddrValidation",
                            XML_PUBLICATIONFLAGS = "PublicationFlags",
                            XML_URLPUBLICATION = "URLPublication",
                            XML_AUTHENTMODE = "AuthentMode",
                            XML_INSTANCENAME = "InstanceName",
                            XML_NEWWEBMODE = "NewWebMode",
                            XML_FORCEPREVIEW = "ForcePreview",
                            XML_ISRESTITUTION = "Restitution";


      /// <summary>
      /// One CSV input. MO and PB are optional and are left out of the XML when null or empty,
      /// while FilePath is always written.
      /// </summary>
      public class Item
      {
         public readonly string MO;
         public readonly string PB;
         public readonly string FilePath;

         public Item(string AMO,
                     string APB,
                     string AFilePath)
         {
            MO = AMO;
            PB = APB;
            FilePath = AFilePath;
         }
      }

        private readonly List<Item> m_Items;
        private string m_QstPath;
        private readonly long m_CSntId;
        private readonly long m_QId;
        private readonly string m_SentAddress;
        private readonly int m_AuthentMode;
        private string m_ConsoAddr;
        private string m_DocumentName;
        private readonly string m_RepoGUID;
        private readonly bool m_UseAddrValidation;
        private readonly PublicationFlags m_PublicationFlags;
        private bool m_ForcePreview;
        private bool m_IsRestitution;

        /// <summary>
        /// The root is QstPerso. ManagerID carries its identifiers as attributes, and the other
        /// settings are child elements, followed by the Csv entries.
        /// </summary>
        public void SaveToXml(string AXmlPath)
        {
            using (XmlWriter writer = XmlUtils.GetNewWriter(AXmlPath, false))
            {
                writer.WriteStartElement(XML_QSTPERSO);
                writer.WriteStartElement(XML_MANAGERID);
                // CampID is filled from CSntId and UID from QId.
                writer.WriteAttributeString(XML_CAMPID, CSntId.ToString());
                writer.WriteAttributeString(XML_UID_UP, QId.ToString());
                writer.WriteAttributeString(XML_REPOGUID, m_RepoGUID);
                writer.WriteAttributeString(XML_SENTADDRESS, m_SentAddress);
                writer.WriteFullEndElement();
                XmlUtils.WriteStringToXml(writer, XML_CONSOADDR, ConsoAddr);
                XmlUtils.WriteStringToXml(writer, XML_DOCUMENTNAME, m_DocumentName);
                // The environment name, web mode and publication URL come from
                // GTEnvironment.Instance, so a loaded Config is required.
                XmlUtils.WriteStringToXml(writer, XML_INSTANCENAME, GTEnvironment.Instance.EnvName);
                XmlUtils.WriteBoolToXml(writer, XML_USEADDRVALIDATION, m_UseAddrValidation);
                XmlUtils.WriteBoolToXml(writer, XML_NEWWEBMODE, GTEnvironment.Instance.Config.Publishs.NewWebMode);
                // The flags are written as their integer value.
                XmlUtils.WriteIntToXml(writer, XML_PUBLICATIONFLAGS, (int)m_PublicationFlags);
                XmlUtils.WriteStringToXml(writer, XML_URLPUBLICATION, GTEnvironment.Instance.Config.Publishs.PublishURL);
                XmlUtils.WriteIntToXml(writer, XML_AUTHENTMODE, m_AuthentMode);
                // These two booleans are written as the strings "1" and "0", while the two above
                // go through WriteBoolToXml.
                XmlUtils.WriteStringToXml(writer, XML_FORCEPREVIEW, m_ForcePreview ? "1" : "0");
                XmlUtils.WriteStringToXml(writer, XML_ISRESTITUTION, m_IsRestitution ? "1" : "0");

                for (int i = 0; i < m_Items.Count; i++)
                {
                    Item item = m_Items[i];
                    writer.WriteStartElement(XML_CSV);
                    if (!string.IsNullOrEmpty(item.MO))
                    {
                        XmlUtils.WriteStringToXml(writer, XML_MO, item.MO);
                    }
                    if (!string.IsNullOrEmpty(item.PB))
                    {
                        XmlUtils.WriteStringToXml(writer, XML_PB, item.PB);
                    }
                    XmlUtils.WriteStringToXml(writer, XML_FILENAME, item.FilePath);
                    writer.WriteFullEndElement();
                }
                // Closes the QstPerso root, so the using block then ends with a complete document.
                writer.WriteEndElement();
            }
        }


      /// <summary>
      /// forcePreview and isRestitution default to false. Every other value is fixed for the
      /// lifetime of the instance.
      /// </summary>
      public QstPerso(long ACsntId,
                      long AQId,
                      string ASentAddress,
                      string ARepoGUID,
                      bool AUseAddrValidation,
                      int AAuthentMode,
                      PublicationFlags APubFlags,
                      bool forcePreview = false,
                      bool isRestitution = false)
      {
         m_Items = new System.Collections.Generic.List<Item>(); 
         m_CSntId = ACsntId;
         m_QId = AQId;
         m_SentAddress = ASentAddress;
         m_RepoGUID = ARepoGUID;
         m_UseAddrValidation = AUseAddrValidation;
         m_PublicationFlags = APubFlags;
         m_AuthentMode = AAuthentMode;
         m_ForcePreview = forcePreview;
         m_IsRestitution = isRestitution;
        }

      /// <summary>
      /// Items keep their insertion order in the output, and duplicates are not filtered.
      /// </summary>
      public void AddItem(Item AItem)
      {
         m_Items.Add(AItem);
      }

      /// <summary>
      /// Kept on the object but not written by SaveToXml.
      /// </summary>
      public string QstPath
      {
         get { return m_QstPath; }
         set { m_QstPath = value; }
      }

      public string ConsoAddr
        {
         get { return m_ConsoAddr; }
         set { m_ConsoAddr = value; }
      }

      public string DocumentName
      {
         get { return m_DocumentName; }
         set { m_DocumentName = value; }
      }

      public long CSntId
        {
         get { return m_CSntId; }
      }

      public long QId
        {
         get { return m_QId; }
      }
   }
}
