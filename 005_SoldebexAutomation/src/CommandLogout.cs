namespace Soldebex.Automation
{
    /// <summary>
    /// Closes the session; the session is the only parameter.
    /// </summary>
    class CommandLogout : Command
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_LOGOUT;
        }
    }
}
