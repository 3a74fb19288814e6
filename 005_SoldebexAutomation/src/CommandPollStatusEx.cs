namespace Soldebex.Automation
{
    /// <summary>
    /// Status of one polling, without a session: the id is the only parameter and the reply is
    /// the number of a PollingStatus (Ok to Running).
    /// </summary>
    class CommandPollStatusEx : CommandWithId
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_POLLSTATUS_EX;
        }

        protected override bool HasSession()
        {
            return false;
        }
    }
}
