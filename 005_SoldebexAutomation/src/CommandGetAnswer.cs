/*
 * Fetches an answer by AId and decodes the reply: the response string is parsed as UTF-8 XML,
 * BlobName is read into the out parameter, and the Base64 Data element is returned as bytes. The
 * for-modification variant changes only the command constant and inherits the parameters and
 * parsing.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;

namespace Soldebex.Automation
{
    class CommandGetAnswer : Command
    {
        public Int64 AId;
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEW_ANSWER;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(AId.ToString());
        }

        public byte[] GetAnswerFromResponse(Result AResult, out string ABlobName)
        {
            using (XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AResult.ResponseString))))
            {
                XElement root = XElement.Load(reader);
                ABlobName = XmlUtils.ReadXmlEltStr(root, "BlobName");
                // A missing Data element makes .Value throw on null, and text that is not Base64
                // makes Convert.FromBase64String throw FormatException.
                byte[] ret = Convert.FromBase64String(root.Element("Data").Value);
                return ret;
            }


        }



    }

    class CommandGetAnswerForModif : CommandGetAnswer
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEW_ANSWER_FOR_MODIF;
        }
    }

}
