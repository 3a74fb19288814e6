/*
 * Lists current campaigns; the response carries a prefix ended by a tab before the XML, and
 * GetListFromResponse strips it.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.Automation
{
    class CommandListCampagne : Command
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_LIST_CAMPENCOURS;
        }


        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add("0");
            m_Params.Add("0");
        }

        public List<Campaign> GetListFromResponse(Result AResult)
        {
            string content = AResult.ResponseString;
            // Everything up to and including the first tab is dropped, so "5\t<list/>" becomes
            // "<list/>"; with no tab, the whole string is parsed.
            int tabPos = content.IndexOf('\t');
            if (tabPos >= 0)
            {
                content = content.Substring(tabPos + 1);
            }
            return Campaign.ListFromStringXml(content);
        }

    }
}
