/*
 * Fetches a sent questionnaire by QId and decodes it the same way as the answer fetch: UTF-8 XML
 * with BlobName returned through the out parameter and Base64 Data returned as bytes. The
 * for-modification variant swaps only the command constant.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;

namespace Soldebex.Automation
{
    class CommandGetQstSent : Command
    {
        public Int64 QId;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEW_QSTENVOYE;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(QId.ToString());
        }

        public byte[] GetAnswerFromResponse(Result AResult, out string ABlobName)
        {
            using (XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AResult.ResponseString))))
            {

                XElement root = XElement.Load(reader);
                ABlobName = XmlUtils.ReadXmlEltStr(root, "BlobName");
                // Data must exist and hold valid Base64; otherwise .Value on null or
                // Convert.FromBase64String throws.
                byte[] ret = Convert.FromBase64String(root.Element("Data").Value);
                return ret;
            }

        }

    }

    class CommandGetQstSentForModif : CommandGetQstSent
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEW_QSTENVOYE_FOR_MODIF;
        }
    }
}
