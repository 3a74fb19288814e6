/*
 * Questionnaire restitution action that, like the launch action, accepts only QstSend messages.
 * Its XML holds an optional DateArrete, present only when the nullable date has a value, and an
 * optional GlobalRedirAddr, left out when null or empty.
 */
using System;
using System.Xml;

namespace Soldebex.Automation
{
    class CommandExecuteActionRestitutionQst : CommandExecuteAction
    {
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


            if (!string.IsNullOrEmpty(GlobalRedirectAddress))
            {
                XmlUtils.WriteStringToXml(AWriter, "GlobalRedirAddr", GlobalRedirectAddress);
            }

        }


    }
}
