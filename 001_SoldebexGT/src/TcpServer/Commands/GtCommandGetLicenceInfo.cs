/*
 * Reports the current environment's licence counts as an XML document whose root holds eight
 * integer elements, sent back after "OK" through BuildResponse.
 */
using System.IO;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandGetLicenceInfo : GtCommand
    {
        public override string Execute(string AParams)
        {
            Licence lLicence = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);

            XmlWriter lWriter;
            MemoryStream lMemStream;
            lWriter = XmlUtils.GetNewWriter(out lMemStream, false);
            try
            {
                lWriter.WriteStartElement("root");

                XmlUtils.WriteIntToXml(lWriter, "nAdmin", lLicence.nAdmin);
                XmlUtils.WriteIntToXml(lWriter, "nDev", lLicence.nDev);
                XmlUtils.WriteIntToXml(lWriter, "nAuto", lLicence.nAuto);
                XmlUtils.WriteIntToXml(lWriter, "nVal", lLicence.nVal);
                XmlUtils.WriteIntToXml(lWriter, "nGest", lLicence.nGest);
                XmlUtils.WriteIntToXml(lWriter, "nRep", lLicence.nRep);
                XmlUtils.WriteIntToXml(lWriter, "nQST", lLicence.nQst);
                XmlUtils.WriteIntToXml(lWriter, "nXLS", lLicence.nXls);

                lWriter.WriteFullEndElement();
                // Closing the writer before reading the memory stream flushes the serialized XML
                // so StreamToString sees all of it. The finally block then disposes the writer on
                // every path, including when a write throws.
                lWriter.Close();
                return BuildResponse("OK", StringUtils.StreamToString(lMemStream));
            }
            finally
            {
                if (lWriter != null) lWriter.Dispose();
            }
        }
    }
}
