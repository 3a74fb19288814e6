using System;

namespace Soldebex.Automation
{
    /// <summary>
    /// Outcome of CmdDoPolling.ExecuteEx: the polling id (-1 when unknown) and its last status.
    /// </summary>
    public sealed class PollingResult
    {
        private readonly Int64 m_Id;
        private readonly PollingStatus m_Status;

        internal PollingResult(Int64 AId, PollingStatus AStatus)
        {
            m_Id = AId;
            m_Status = AStatus;
        }

        /// <summary>
        /// The id to pass to CmdGetPollingLog.
        /// </summary>
        public Int64 Id
        {
            get { return m_Id; }
        }

        public PollingStatus Status
        {
            get { return m_Status; }
        }
    }
}
