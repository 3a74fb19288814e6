/*
 * Starts a polling on the server inside its own logon session and can block until that polling
 * stops running. ExecuteEx logs on and sends the polling command. If asked to wait, it then
 * queries the status with a growing delay until a non-running status, an unreadable reply or the
 * time limit ends the loop. Logout runs in the finally block on every exit from the try, and
 * Execute reduces the result to a bool.
 */
namespace Soldebex.Automation
{
    using System.Security.Cryptography;
    using System.Threading;

    //------------------------------------------------------------------------------
    /// <summary>
    /// Starts a polling on the server and optionally waits for its end.
    /// </summary>
    public static class CmdDoPolling
    //------------------------------------------------------------------------------
    {
        /// <summary> Maximum delay between two status requests </summary>
        private const int MAX_SLEEP_SEC = 10;

        public static bool Execute(ConnectionInfo AInfo, bool AWaitTerminated, int AMaxWaitMin)
        {
            PollingResult lResult = ExecuteEx(AInfo, AWaitTerminated, AMaxWaitMin);
            // True for None, Stopped, Failed and Warning; false for WaitError, WaitTimeOut and any
            // other status.
            return lResult.Status == PollingStatus.None || lResult.Status == PollingStatus.Stopped
                || lResult.Status == PollingStatus.Failed || lResult.Status == PollingStatus.Warning;
        }

        public static PollingResult ExecuteEx(ConnectionInfo AInfo, bool AWaitTerminated, int AMaxWaitMin)
        {
            ECDiffieHellman lSecret = Command.GetEcdhSecret(AInfo);
            string lSessionId;
            Command.Result lResult = Command.Logon(AInfo, lSecret, out lSessionId);
            // A failed logon throws here, before the try block, so no logout is sent for a session
            // that was never opened.
            if (lResult.Status != Command.ResultStatus.OK)
            {
                throw new ECommandException(lResult);
            }

            try
            {
                CommandDoPolling lDoPolling = new CommandDoPolling();
                lResult = lDoPolling.Execute(AInfo, lSessionId);
                if (lResult.Status != Command.ResultStatus.OK)
                {
                    throw new ECommandException(lResult);
                }
                if (!AWaitTerminated)
                {
                    // Without waiting, the polling id is not read from the response and -1 is
                    // returned with status None.
                    return new PollingResult(-1L, PollingStatus.None);
                }

                long lPollingId = lDoPolling.GetIdFromResponse(lResult);
                CommandPollStatusEx lPollStatus = new CommandPollStatusEx();
                lPollStatus.Id = lPollingId;

                // Wait delay grows by one second each time, up to MAX_SLEEP_SEC
                int lDelay = 2;
                int lElapsed = 0;
                // Only sleep time is counted. With AMaxWaitMin = 1 the sleeps are 3, 4, ... 10, 10
                // seconds, totalling 52 after eight and 62 after nine, so the last check can fall
                // past the limit; a limit of zero or less returns WaitTimeOut with no status
                // request.
                while (lElapsed < AMaxWaitMin * 60)
                {
                    lDelay++;
                    int lSleep = lDelay > MAX_SLEEP_SEC ? MAX_SLEEP_SEC : lDelay;
                    Thread.Sleep(lSleep * 1000);
                    lElapsed += lSleep;

                    lResult = lPollStatus.Execute(AInfo, lSessionId);
                    if (lResult.Status != Command.ResultStatus.OK)
                    {
                        throw new ECommandException(lResult);
                    }

                    int lStatusValue;
                    // A reply that is not an integer ends the waiting with WaitError rather than
                    // an exception.
                    if (!int.TryParse(lResult.ResponseString, out lStatusValue))
                    {
                        return new PollingResult(lPollingId, PollingStatus.WaitError);
                    }

                    PollingStatus lStatus = (PollingStatus)lStatusValue;
                    if (lStatus != PollingStatus.Running)
                    {
                        return new PollingResult(lPollingId, lStatus);
                    }
                }
                return new PollingResult(lPollingId, PollingStatus.WaitTimeOut);
            }
            finally
            {
                new CommandLogout().Execute(AInfo, lSessionId);
            }
        }
    }
}
