/*
 * Action-log request whose only extra parameter is AcsId as a decimal string, appended after the
 * base parameters.
 */
using System;
namespace Soldebex.Automation
{
    class CommandGetActionLog : Command
    {
        public Int64 AcsId;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_VIEWACTIONLOG;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(AcsId.ToString());
        }


    }
}
