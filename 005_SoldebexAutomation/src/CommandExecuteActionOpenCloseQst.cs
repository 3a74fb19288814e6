/*
 * Adds an optional DateArrete element to an action command's XML by overriding
 * CommandExecuteAction's AddXmlParams.
 */
using System;
using System.Xml;

namespace Soldebex.Automation
{
    /// <summary>
    /// Action (ouverture et) fermeture de questionnaire
    /// </summary>
    class CommandExecuteActionOpenCloseQst : CommandExecuteAction
    {
        public DateTime? DateArrete;

        protected override void AddXmlParams(XmlWriter AWriter)
        {
            // Omitted when null; otherwise written with a midnight time part.
            if (DateArrete != null)
                XmlUtils.WriteStringToXml(AWriter, "DateArrete", ConvertUtils.ToDateArreteFmt((DateTime)DateArrete, true));
        }
    }
}
