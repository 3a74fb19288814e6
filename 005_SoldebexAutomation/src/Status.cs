namespace Soldebex.Automation
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Status of a reply, from its first field (GtCommandConsts.S_*).
    /// </summary>
    internal enum Status
    //------------------------------------------------------------------------------
    {
        /// <summary> "OK" </summary>
        NoError,
        /// <summary> "ERR", followed by the error code and the message </summary>
        Error,
        /// <summary> "ACK", followed by the id of a command the server runs in the background </summary>
        Acknowledged,
        /// <summary> "NPR": the server is stopping and did not run the command </summary>
        NotProcessed,
        /// <summary> None of the above </summary>
        InvalidResponse
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// Name under which some callers compare Result.Status.
    /// </summary>
    internal static class StatusEnum
    //------------------------------------------------------------------------------
    {
        public const Status Success = Status.NoError;
    }
}
