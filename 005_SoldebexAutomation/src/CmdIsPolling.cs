/*
 * Asks the server whether a polling is running, with no logon or logout around the request, and
 * throws ECommandException when the command does not return OK.
 */
namespace Soldebex.Automation
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Tells whether a polling is running on the server.
    /// </summary>
    public static class CmdIsPolling
    //------------------------------------------------------------------------------
    {
        public static bool Execute(ConnectionInfo AInfo)
        {
            Command.Result lResult = new CommandPollStatus().Execute(AInfo, "");
            if (lResult.Status != Command.ResultStatus.OK)
            {
                throw new ECommandException(lResult);
            }
            // Only the exact reply "1" yields true.
            return lResult.ResponseString == "1";
        }
    }
}
