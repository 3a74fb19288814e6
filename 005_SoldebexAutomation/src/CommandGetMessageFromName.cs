/*
 * Looks up a message by model name and message name, then rebuilds a Message from the Message
 * child of the XML response via Message.FromXml.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;
namespace Soldebex.Automation
{
    class CommandGetMessageFromName : Command
    {
        public string ModelName;
        public string MessageName;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEW_MESSAGE_FROMNAMES;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            // Both names are checked after base.BuildParams has run, so a null or empty name
            // throws with only the base parameters in m_Params.
            if (string.IsNullOrEmpty(ModelName))
            {
                throw new Exception("Empty model name");
            }
            if (string.IsNullOrEmpty(MessageName))
            {
                throw new Exception("Empty message name");
            }


            m_Params.Add(ModelName);
            m_Params.Add(MessageName);
        }

        public Message GetMessageFromResponse(Result AResponse)
        {

            using (XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AResponse.ResponseString))))
            {
                XElement root = XElement.Load(reader);

                XElement el = root.Element("Message");
                // A response without a Message element under the root is reported as an invalid
                // server response instead of returning null.
                if (el == null)
                {
                    throw new Exception("Invalid GTServer response");
                }
                return Message.FromXml(el);
            }
        }

    }
}
