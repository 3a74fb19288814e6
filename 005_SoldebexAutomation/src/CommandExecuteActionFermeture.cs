/*
 * End-of-campaign action: it accepts only a Message of type EndCampaign, and its XML always
 * carries the DateArrete and Restitution elements.
 */
using System;
using System.Xml;
namespace Soldebex.Automation
{
    class CommandExecuteActionFermeture : CommandExecuteAction
    {
        public DateTime DateArrete;

        public bool AttachQst;
        public bool AttachHisto;
        public bool DoSendMessage;
        public bool isRestitution;

        /// <summary>
        /// Defaults to true, which leaves out the Params block so AttachQst, AttachHisto and
        /// DoSendMessage are not sent; set it to false to send all three.
        /// </summary>
        public bool UseDefaultActionSettings = true;

        protected override Message.MessageType MessageType()
        {
            return Message.MessageType.EndCampaign;
        }

        protected override void AddXmlParams(XmlWriter AWriter)
        {
            XmlUtils.WriteStringToXml(AWriter, "DateArrete",
                ConvertUtils.ToDateArreteFmt(DateArrete, true));

            XmlUtils.WriteBoolToXml(AWriter, "Restitution", isRestitution);      

            // The three flags are grouped under a Params element only in the non-default case.
            if (!UseDefaultActionSettings)
            {
                AWriter.WriteStartElement("Params");
                XmlUtils.WriteBoolToXml(AWriter, "AttachQst", AttachQst);
                XmlUtils.WriteBoolToXml(AWriter, "AttachHisto", AttachHisto);
                XmlUtils.WriteBoolToXml(AWriter, "DoSendMessage", DoSendMessage);
                AWriter.WriteFullEndElement();
            }
        }
    }
}
