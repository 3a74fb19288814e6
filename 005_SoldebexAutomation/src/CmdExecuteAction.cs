namespace Soldebex.Automation
{
    using System;
    using System.Threading;

    //------------------------------------------------------------------------------
    /// <summary>
    /// Runs an action of the server by its name and optionally waits for its end. Subclasses give
    /// the command that carries the parameters of their kind of action.
    /// </summary>
    public abstract class CmdExecuteAction
    //------------------------------------------------------------------------------
    {
        /// <summary> Maximum delay between two status requests </summary>
        private const int MAX_SLEEP_SEC = 10;

        /// <summary>
        /// A new command for each run, filled from the fields of the subclass.
        /// </summary>
        internal abstract CommandExecuteAction GetCommand();

        /// <summary>
        /// Logs on and asks for the action. The server queues it and answers with the id of its
        /// execution; without AWaitTerminated this returns None at once. Otherwise the execution
        /// status is read until it leaves Pending and InProgress, or until AMaxWaitMin minutes of
        /// waiting have passed (WaitTimeOut). A non-numeric status gives WaitError. Failing
        /// commands throw ECommandException.
        /// </summary>
        public ActionStatus Execute(ConnectionInfo AInfo, string AActionName, bool AWaitTerminated, int AMaxWaitMin)
        {
            ECDiffieHellman lSecret = Command.GetEcdhSecret(AInfo);
            string lSessionId;
            Command.Result lResult = Command.Logon(AInfo, lSecret, out lSessionId);
            if (lResult.Status != Status.NoError)
            {
                throw new ECommandException(lResult);
            }

            try
            {
                CommandExecuteAction lExecute = GetCommand();
                lExecute.Name = AActionName;
                lResult = lExecute.Execute(AInfo, lSessionId);
                // The action runs in the background: the reply is an acknowledgement, not OK.
                if (lResult.Status != Status.Acknowledged)
                {
                    throw new ECommandException(lResult);
                }
                if (!AWaitTerminated)
                {
                    return ActionStatus.None;
                }

                CommandGetExeActionStatus lGetStatus = new CommandGetExeActionStatus();
                lGetStatus.AcsId = Convert.ToInt64(lResult.ResponseString.Split('\t')[0]);

                // Same pacing as CmdDoPolling: 3 s, then one more second each time up to
                // MAX_SLEEP_SEC; only the sleeps count against the budget.
                int lDelay = 2;
                int lElapsed = 0;
                while (lElapsed < AMaxWaitMin * 60)
                {
                    lDelay++;
                    int lSleep = lDelay > MAX_SLEEP_SEC ? MAX_SLEEP_SEC : lDelay;
                    Thread.Sleep(lSleep * 1000);
                    lElapsed += lSleep;

                    lResult = lGetStatus.Execute(AInfo, lSessionId);
                    if (lResult.Status != Status.NoError)
                    {
                        throw new ECommandException(lResult);
                    }

                    // Reply: status, error code, warning flag, error text.
                    int lStatusValue;
                    if (!int.TryParse(lResult.ResponseString.Split('\t')[0], out lStatusValue))
                    {
                        return ActionStatus.WaitError;
                    }

                    ActionStatus lStatus = (ActionStatus)lStatusValue;
                    if (lStatus != ActionStatus.Pending && lStatus != ActionStatus.InProgress)
                    {
                        return lStatus;
                    }
                }
                return ActionStatus.WaitTimeOut;
            }
            finally
            {
                new CommandLogout().Execute(AInfo, lSessionId);
            }
        }
    }
}
