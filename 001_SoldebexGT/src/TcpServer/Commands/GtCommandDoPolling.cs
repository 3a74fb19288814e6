/*
 * Calls PollOnDemand and returns the polling number it gives, but only if SynchMutex is free at
 * that moment; otherwise it throws EGtPollingRequestRejected.
 */
namespace Soldebex.GT.TcpServer.Commands
{
    /// <summary>
    /// Do polling command
    /// </summary>
    internal class GtCommandDoPolling : GtCommand
    {
        public override GtClientDisplayRefreshTab[] GetDisplayRefreshTab()
        {
            return new GtClientDisplayRefreshTab[] { GtClientDisplayRefreshTab.Campaigns };
        }

        public override string Execute(string AParams)
        {
            // WaitOne(0) probes without blocking, and the mutex is released right away, so this
            // only checks that no other holder exists before PollOnDemand runs.
            if (GTEnvironment.SynchMutex.WaitOne (0)) {
                // release the mutex just after we know its done right away
                GTEnvironment.SynchMutex.ReleaseMutex ();
                long pollingNumber = GTEnvironment.Instance.Polling.PollOnDemand();
                return BuildResponse("OK", pollingNumber.ToString());
            }

            throw new EGtPollingRequestRejected("Polling request rejected: already polling or action running...");
        }
    }

}
