/*
 * Holds one action's name, id and type, built by parsing an XML list whose root's child elements
 * each describe an action, and finds the first action of a given type in such a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.Automation
{
    internal class GtAction
    {
        public string Name;
        public Int64 Id;
        public ActionType Type;

        public static List<GtAction> ListFromStringXml(string AXmlString)
        {
            List<GtAction> actions = new List<GtAction>();
            XElement xml;

            // The string is re-encoded as UTF-8 bytes so XmlReader reads it from a stream.
            using (XmlReader xr = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(AXmlString))))
            {
                xml = XElement.Load(xr);
                foreach (XElement action in xml.Elements())
                {
                    GtAction gtAction = new GtAction();
                    gtAction.Name = XmlUtils.ReadXmlEltStr(action, "Name");
                    // A missing Name gives null; a missing AId or Type gives 0, since Convert maps
                    // null to 0.
                    gtAction.Id = XmlUtils.ReadXmlEltInt64(action, "AId");
                    gtAction.Type = (ActionType)XmlUtils.ReadXmlEltInt32(action, "Type");
                    actions.Add(gtAction);
                }
            }
            return (actions);
        }

        /// <summary>
        /// Scans in list order and returns null when no action matches, including for an empty
        /// list.
        /// </summary>
        public static GtAction GetFirstActionFromType(List<GtAction> AList, ActionType AType)
        {
            // Retourne la premiere action du type specifie trouvee dans la liste
            foreach (GtAction act in AList)
            {
                if (act.Type == AType)
                    return (act);
            }
            return (null);
        }
    }
}
