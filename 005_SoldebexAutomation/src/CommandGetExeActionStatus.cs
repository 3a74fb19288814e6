/*
 * Execution-status request whose only extra parameter is AcsId as a decimal string, appended after
 * the base parameters.
 */
using System;
namespace Soldebex.Automation
{
    class CommandGetExeActionStatus : Command
    {
        public Int64 AcsId;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_GETEXECACTION_STATUS;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(AcsId.ToString());
        }


    }
}
