/*
 * Fetches a polling log by Id and extracts its text. GetLogFromResponse falls back to an empty
 * string instead of throwing when the server reports failure or the Text element is absent.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;


namespace Soldebex.Automation
{
    class CommandGetPollingLog : Command
    {
        public Int64 Id;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEW_POLLING;
        }


        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(Id.ToString());
        }

        public string GetLogFromResponse(Result ARep)
        {
            // Any status other than Success yields "" without parsing the response at all.
            if (ARep.Status != StatusEnum.Success)
            {
                return "";
            }
            using (XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(ARep.ResponseString))))
            {
                XElement root = XElement.Load(reader);

                XElement el = root.Element("Text");
                if (el == null)
                {
                    return "";
                }
                // XElement.Value concatenates all text inside Text, so any nested markup is
                // flattened into one string.
                return el.Value;

            }
        }

    }
}
