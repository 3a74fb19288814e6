/*
 * Supplies an action command's message type, QstSend, and its extra XML parameters by overriding
 * CommandExecuteAction; each parameter becomes one element written through XmlUtils.
 */
using System;
using System.Xml;

namespace Soldebex.Automation
{
    /// <summary>
    /// Action lancement et restitution
    /// </summary>
    class CommandExecuteActionLancementRestitution : CommandExecuteAction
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
            // Written only when set, as yyyy-MM-ddT00:00:00, so the time of day is always replaced
            // by midnight.
            if (DateArrete != null)
                XmlUtils.WriteStringToXml(AWriter, "DateArrete", ConvertUtils.ToDateArreteFmt((DateTime)DateArrete, true));
            // One flag feeds both DoSign and DoCryptAnswer, so the two elements always carry the
            // same 1 or 0.
            XmlUtils.WriteBoolToXml(AWriter, "DoSign", UseCypher);
            XmlUtils.WriteBoolToXml(AWriter, "DoCryptAnswer", UseCypher);
            if (!string.IsNullOrEmpty(GlobalRedirectAddress))
                XmlUtils.WriteStringToXml(AWriter, "GlobalRedirAddr", GlobalRedirectAddress);
        }
    }
}
