/*
 * Three action commands that differ only in their XML hook. The combined action writes a
 * DateArrete element only when the nullable date has a value. The mass-user and
 * remove-answer-rights commands write nothing, so their XML parameter is an empty root element.
 */
using System;
using System.Xml;

namespace Soldebex.Automation
{
    class CommandExecuteActionCombined : CommandExecuteAction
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

    class CommandExecuteActionCreateMassUser : CommandExecuteAction
    {
        protected override void AddXmlParams(XmlWriter AWriter)
        {

        }
    }
    class CommandExecuteRemoveAnswerRights: CommandExecuteAction
    {
        protected override void AddXmlParams(XmlWriter AWriter)
        {

        }
    }
}
