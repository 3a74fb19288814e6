/*
 * Launch action that accepts only QstSend messages; its XML carries an optional DateArrete,
 * signing and answer-encryption flags, and an optional redirect address.
 */
using System;
using System.Xml;
namespace Soldebex.Automation
{
    class CommandExecuteActionLancement : CommandExecuteAction
    {
        public bool UseCypher;
        public string GlobalRedirectAddress;
        public DateTime? DateArrete;

        protected override Message.MessageType MessageType()
        {
            return Message.MessageType.QstSend;
        }

        protected override void AddXmlParams(XmlWriter AWriter)
        {

            if (DateArrete.HasValue)
            {
                XmlUtils.WriteStringToXml(AWriter, "DateArrete",
                    ConvertUtils.ToDateArreteFmt(DateArrete.Value, true));
            }

            // UseCypher drives both DoSign and DoCryptAnswer, so the two are always written with
            // the same value.
            XmlUtils.WriteBoolToXml(AWriter, "DoSign", UseCypher);
            XmlUtils.WriteBoolToXml(AWriter, "DoCryptAnswer", UseCypher);

            // A null or empty address leaves the GlobalRedirAddr element out.
            if (!string.IsNullOrEmpty(GlobalRedirectAddress))
            {
                XmlUtils.WriteStringToXml(AWriter, "GlobalRedirAddr", GlobalRedirectAddress);
            }
        }

    }
}
