/*
 * Reports whether polling is running, as "1" or "0", without a session check.
 */
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPollStatus : GtCommandNoSessionCheck
    {
        public override string Execute(string AParams)
        {
            return BuildResponse("OK", GTEnvironment.Instance.Polling.IsPolling() ? "1" : "0");
        }
    }
}
