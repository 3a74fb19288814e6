/*
 * Integration action whose XML holds only a DateArrete element, written when the nullable date has
 * a value; any Message is ignored because MessageType stays Unassigned.
 */
using System;
using System.Xml;
namespace Soldebex.Automation
{
    class CommandExecuteActionIntegration : CommandExecuteAction
    {
        public DateTime? DateArrete;

        protected override void AddXmlParams(XmlWriter AWriter)
        {

            if (DateArrete.HasValue)
            {
                XmlUtils.WriteStringToXml(AWriter, "DateArrete",
                    ConvertUtils.ToDateArreteFmt(DateArrete.Value, true));
            }
        }

    }
}
