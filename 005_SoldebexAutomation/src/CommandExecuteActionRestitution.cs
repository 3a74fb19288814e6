/*
 * Restitution action that accepts only XLSSend messages; its XML adds just a GlobalRedirAddr
 * element, and only when the address is neither null nor empty.
 */
using System.Xml;

namespace Soldebex.Automation
{
    class CommandExecuteActionRestitution : CommandExecuteAction
    {

        public string GlobalRedirectAddress;


        protected override Message.MessageType MessageType()
        {
            return Message.MessageType.XLSSend;
        }

        protected override void AddXmlParams(XmlWriter AWriter)
        {

            if (!string.IsNullOrEmpty(GlobalRedirectAddress))
            {
                XmlUtils.WriteStringToXml(AWriter, "GlobalRedirAddr", GlobalRedirectAddress);
            }


        }


    }
}
