namespace Soldebex.Automation
{
    /// <summary>
    /// Asks whether a polling runs, without a session; the reply is "1" or "0".
    /// </summary>
    class CommandPollStatus : Command
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_POLLSTATUS;
        }

        protected override bool HasSession()
        {
            return false;
        }
    }
}
