/*
 * Lists users and parses them with User.ListFromStringXml after dropping everything up to and
 * including the first tab, as the campaign list does. CommandGetPasswordConfig adds nothing, so it
 * sends the same CMD_LIST_USERS command with the same parameters and parsing.
 */
using System;
using System.Collections.Generic;

namespace Soldebex.Automation
{
    class CommandListUser : Command
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_LIST_USERS;
        }


        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add("0");
            m_Params.Add("0");
        }

        internal List<User> GetListFromResponse(Result AResult)
        {
            string content = AResult.ResponseString;
            int tabPos = content.IndexOf('\t');
            if (tabPos >= 0)
            {
                content = content.Substring(tabPos + 1);
            }
            return User.ListFromStringXml(content);
        }

    }

    class CommandGetPasswordConfig : CommandListUser
    {

    }

}
