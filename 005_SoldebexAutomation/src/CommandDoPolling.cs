using System;
namespace Soldebex.Automation
{
    /// <summary>
    /// Starts a polling of the mailboxes. The server refuses it while a polling or an action runs;
    /// otherwise the reply is the id of the new polling.
    /// </summary>
    class CommandDoPolling : Command
    {
        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_DOPOLLING;
        }

        public Int64 GetIdFromResponse(Result AResult)
        {
            return Convert.ToInt64(AResult.ResponseString.Split('\t')[0]);
        }
    }
}
