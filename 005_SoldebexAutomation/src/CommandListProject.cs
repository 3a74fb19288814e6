/*
 * Same shape as the model listing but for projects: sends CMD_LIST_PROJECTS with two trailing "0"
 * parameters and maps the XML after the response's first tab to GtProject objects.
 */
using System.Collections.Generic;

namespace Soldebex.Automation
{
    class CommandListProject : Command
    {
        #region implementation Command

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_LIST_PROJECTS;
        }

        #endregion implementation Command

        #region protected overridable

        protected override void BuildParams()
        {
            base.BuildParams();
            m_Params.Add("0");  // Parametre d'extension reserve
            m_Params.Add("0");  // Parametre filtre
        }

        #endregion protected overridable

        #region internal

        internal List<GtProject> GetListFromResponse(Command.Result AResult)
        {
            string str = AResult.ResponseString;
            // Only the first tab-separated field is dropped; later tabs stay in the XML text, and
            // a response without a tab is parsed whole.
            int tabPos = str.IndexOf('\t');
            if (tabPos >= 0)
                str = str.Substring(tabPos + 1);
            return (GtProject.ListFromStringXml(str));
        }

        #endregion internal
    }
}
