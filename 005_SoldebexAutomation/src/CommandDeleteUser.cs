/*
 * Delete-user command whose only extra parameter is UserId as a decimal string, appended after the
 * base parameters.
 */
using System;
namespace Soldebex.Automation
{
    class CommandDeleteUser : Command
    {
        public Int32 UserId;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_DELETE_USER;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            m_Params.Add(UserId.ToString());
        }
    }
}
