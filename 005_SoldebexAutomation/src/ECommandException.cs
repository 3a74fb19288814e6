namespace Soldebex.Automation
{
    using System;

    //------------------------------------------------------------------------------
    /// <summary>
    /// A request the server refused or did not run. For an "ERR" reply, ErrorCode and Message are
    /// the server's; otherwise ErrorCode is -1.
    /// </summary>
    public class ECommandException : Exception
    //------------------------------------------------------------------------------
    {
        private readonly int m_ErrorCode;

        internal ECommandException(Command.Result AResult)
            : base(GetMessage(AResult))
        {
            m_ErrorCode = GetErrorCode(AResult);
        }

        /// <summary>
        /// The server's error code, or -1 when the reply carries none.
        /// </summary>
        public int ErrorCode
        {
            get { return m_ErrorCode; }
        }

        private static int GetErrorCode(Command.Result AResult)
        {
            int lCode;
            if (AResult.Status == Status.Error && int.TryParse(FirstField(AResult.ResponseString), out lCode))
            {
                return lCode;
            }
            return -1;
        }

        private static string GetMessage(Command.Result AResult)
        {
            switch (AResult.Status)
            {
                case Status.Error:
                    // "code\tmessage"; a bare "ERR" has neither.
                    int lTabPos = AResult.ResponseString.IndexOf('\t');
                    if (lTabPos >= 0)
                    {
                        return AResult.ResponseString.Substring(lTabPos + 1);
                    }
                    return "Server error";
                case Status.NotProcessed:
                    return "Command not processed by the server";
                case Status.NoError:
                case Status.Acknowledged:
                    return string.Format("Unexpected server reply: {0}", AResult.Status);
                default:
                    return string.Format("Invalid server reply: {0}", AResult.ResponseString);
            }
        }

        private static string FirstField(string AString)
        {
            int lTabPos = AString.IndexOf('\t');
            return lTabPos < 0 ? AString : AString.Remove(lTabPos);
        }
    }
}
