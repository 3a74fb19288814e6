/*
 * Runs a recurring job on a System.Timers.Timer whose interval is at least 30 minutes, and lets
 * callers start a run on demand. A tracked run, held in m_Polling, is started by each timer tick
 * or by PollOnDemand. While that run exists, or while GTEnvironment.SynchMutex is held elsewhere,
 * further tracked requests return -1. Locking and soft runs are not recorded in m_Polling. Every
 * start path stops the timer and the termination callbacks restart it, with an untracked run
 * leaving the restart to a tracked run still in progress.
 */
using System;
using System.Timers;
using System.Threading;

namespace Soldebex.GT.Polling
{
    public class PollingManager
    {
        #region Constructor

        internal PollingManager(int PollingIntMin)
        {
            // Shorter intervals are raised to 30 minutes, so for example 10 becomes 30 and the
            // timer gets 60 * 1000 * 30 = 1,800,000 ms.
            if (PollingIntMin < 30)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Polling interval overriden from {0} to {1} minutes.", PollingIntMin, 30);
                PollingIntMin = 30;
            }
            // The Timer interval is in milliseconds. For example, 45 minutes gives 2,700,000 ms.
            m_Timer = new System.Timers.Timer(60 * 1000 * PollingIntMin);
            m_Timer.Elapsed += OnPollingTimerEllapsed;
            m_Timer.Start();
        }

        #endregion
        #region Methods

        /// <summary>
        /// Reports only the tracked run, so locking and soft runs never make this return true.
        /// </summary>
        internal bool IsPolling()
        {
            lock (thisLock)
            {
                return m_Polling != null;
            }
        }

        /// <summary>
        /// Returns the id from StartThread, or -1 when a run is already going, the mutex is busy,
        /// or starting fails.
        /// </summary>
        internal long PollOnDemand()
        {
            return DoStartPolling();
        }
        /// <summary>
        /// Builds a fresh Polling that is never stored in m_Polling. Failures are logged and
        /// rethrown to the caller.
        /// </summary>
        internal void StartLockingPoll(long pollId)
        {
            DoStartLockingPolling(pollId);
        }
        internal void StartSoftPoll()
        {
            DoStartSoftPolling();
        }

        /// <summary>
        /// Stops the tracked run and the timer but leaves m_Polling set.
        /// </summary>
        internal void Stop()
        {
            if (m_Polling != null)
            {
                m_Polling.Stop();
            }
            m_Timer.Stop();
        }

        /// <summary>
        /// Order matters here: refuse if a tracked run or a mutex holder exists, stop the timer so
        /// no tick overlaps, then create and start the run.
        /// </summary>
        private long DoStartPolling()
        {
            try
            {
                // on verifie si le polling n'est pas deja en cours
                if (m_Polling != null)
                {
                    return -1;
                }
                // on verifie aussi si un action n'est pas en cours...
                if (GTEnvironment.SynchMutex.WaitOne(0))
                {
                    // WaitOne(0) takes the mutex only to test that it is free. Releasing it at
                    // once means the run itself does not hold it.
                    GTEnvironment.SynchMutex.ReleaseMutex();
                }
                else
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Polling request rejected: already polling or action running...");
                    return -1;
                }
                // on arrete le timer...
                m_Timer.Stop();
                // on instancie l'objet...
                m_Polling = new Polling(new Polling.OnTerminateEvent(OnTerminatePolling));
                // on lance le thread
                long pollId = m_Polling.StartThread();
                // A negative id means the thread did not start. The object is stopped and cleared
                // so that later requests are not refused forever.
                if (pollId < 0)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, "Cannot start polling...");
                    m_Polling.Stop();
                    m_Polling = null;
                }
                else
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "******************************** Polling started.");
                }
                return pollId;
            }
            catch (Exception e)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "DoPolling exception : {0}", e.Message);
                // Clearing here has the same reason as the failed start above, and the method
                // returns -1 just as it does for a refusal.
                if (m_Polling != null)
                {
                    m_Polling.Stop();
                    m_Polling = null;
                }
                return -1;
            }
        }

        /// <summary>
        /// Skips the m_Polling and mutex checks entirely. Its end is handled by
        /// OnLockingTerminatePolling, not OnTerminatePolling.
        /// </summary>
        private void DoStartLockingPolling(long pollId)
        {
            try
            {
                // on arrete le timer...
                // on ne se synchronise pas en attendant le mutex global car le dataset est specifique a chaque thread
                m_Timer.Stop();
                // on instancie l'objet...
                Polling p = new Polling(new Polling.OnTerminateEvent(OnLockingTerminatePolling));
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "******************************** Locking Polling started.");
                // on lance le thread sur le thread appelant...
                p.Start(pollId);
            }
            catch (Exception e)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "DoPolling exception : {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Follows the same path as the locking run, except that it calls StartSoftPoll and takes
        /// no id.
        /// </summary>
        private void DoStartSoftPolling()
        {
            try
            {
                // on arrete le timer...
                m_Timer.Stop();
                // on instancie l'objet...
                Polling p = new Polling(new Polling.OnTerminateEvent(OnLockingTerminatePolling));
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "******************************** Soft Polling started.");
                // on lance le thread sur le thread appelant...
                p.StartSoftPoll();
            }
            catch (Exception e)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "DoStartSoftPolling exception : {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Each tick goes through the same checks as PollOnDemand. The returned id is discarded.
        /// </summary>
        private void OnPollingTimerEllapsed(object sender, EventArgs e)
        {
            DoStartPolling();
        }

        /// <summary>
        /// m_Polling is cleared before the timer restarts, so the next tick is not refused as a run
        /// already in progress.
        /// </summary>
        private void OnTerminatePolling()
        {
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, "******************************** Polling ended.");
            // on met la propriété dependantes de m_Polling dans le lock...
            lock (thisLock)
            {
                m_Polling = null;
            }
            // on redemarre le timer
            m_Timer.Start();
        }

        /// <summary>
        /// If a tracked run exists, the timer is left stopped because OnTerminatePolling will
        /// restart it when that run ends.
        /// </summary>
        private void OnLockingTerminatePolling()
        {
            lock (thisLock)
            {
                // un polling suivi est encore en cours: il redemarrera le timer a sa fin
                if (m_Polling != null)
                {
                    return;
                }
            }
            // on redemarre le timer
            m_Timer.Start();
        }
        #endregion
        #region Variables

        public const int MAX_SKIPPED_MAILS_BEFORE_WARNING = 50;
        public const string POLLING_DIR = @"\Polling";
        public const string POSTANSWER_DIR = POLLING_DIR + @"\PostedAnswers";

        public static readonly object postAnswerLock = new object();

        private System.Timers.Timer m_Timer;
        private static object thisLock = new object();
        /// <summary>
        /// The tracked run, or null when none is active.
        /// </summary>
        private Polling m_Polling;

        #endregion
    }
}
