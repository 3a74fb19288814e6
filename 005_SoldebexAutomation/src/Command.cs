namespace Soldebex.Automation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;

    //------------------------------------------------------------------------------
    /// <summary>
    /// One request of the server's TCP protocol. Each Execute opens its own connection, sends
    /// "code[\tsession]\tparam..." and reads the whole reply.
    /// </summary>
    internal abstract class Command
    //------------------------------------------------------------------------------
    {
        #region Fields

        /// <summary>
        /// Parameters sent after the code and the session, in order. Filled by BuildParams.
        /// </summary>
        protected List<string> m_Params = new List<string>();

        #endregion

        #region implementation Command

        /// <summary>
        /// Command code, as registered by the server's GtCommandManager.
        /// </summary>
        protected abstract int CommandCte();

        /// <summary>
        /// Commands the server runs without a session check read their parameters from the first
        /// field, so the session must then be left out.
        /// </summary>
        protected virtual bool HasSession()
        {
            return true;
        }

        /// <summary>
        /// Subclasses call the base first, then add their parameters in the server's order.
        /// </summary>
        protected virtual void BuildParams()
        {
        }

        /// <summary>
        /// Builds the text of the request: code, then the session when HasSession, then the
        /// parameters, separated by tabs.
        /// </summary>
        protected virtual string BuildCommand(string ASessionId)
        {
            m_Params = new List<string>();
            BuildParams();

            StringBuilder lCommand = new StringBuilder(CommandCte().ToString());
            if (HasSession())
            {
                lCommand.Append('\t');
                lCommand.Append(ASessionId);
            }
            foreach (string lParam in m_Params)
            {
                lCommand.Append('\t');
                lCommand.Append(lParam);
            }
            return lCommand.ToString();
        }

        #endregion implementation Command

        #region Methods

        /// <summary>
        /// Sends the request on a new connection and returns the parsed reply. A connection closed
        /// by the server without a reply (unknown or malformed command, refused address) throws
        /// IOException.
        /// </summary>
        public Result Execute(ConnectionInfo AInfo, string ASessionId)
        {
            string lReply = SendAndReceive(AInfo, BuildCommand(ASessionId));
            return new Result(lReply);
        }

        /// <summary>
        /// Framing read by GtTcpServer: a 32-bit little-endian byte count, then the UTF-8 text.
        /// The reply uses the same framing.
        /// </summary>
        private static string SendAndReceive(ConnectionInfo AInfo, string ACommand)
        {
            byte[] lData = Encoding.UTF8.GetBytes(ACommand);
            // Size and text go out in one write, so the server finds the command number in its
            // first read.
            byte[] lFrame = new byte[4 + lData.Length];
            WriteInt32LE(lFrame, lData.Length);
            Buffer.BlockCopy(lData, 0, lFrame, 4, lData.Length);

            using (TcpClient lClient = new TcpClient())
            {
                lClient.Connect(AInfo.Host, AInfo.Port);
                using (NetworkStream lStream = lClient.GetStream())
                {
                    lStream.Write(lFrame, 0, lFrame.Length);
                    lStream.Flush();

                    byte[] lSize = ReadExactly(lStream, 4);
                    int lLength = lSize[0] | (lSize[1] << 8) | (lSize[2] << 16) | (lSize[3] << 24);
                    if (lLength < 0)
                    {
                        throw new IOException(string.Format("Invalid reply size {0}", lLength));
                    }
                    return Encoding.UTF8.GetString(ReadExactly(lStream, lLength));
                }
            }
        }

        private static void WriteInt32LE(byte[] ABuffer, int AValue)
        {
            ABuffer[0] = (byte)AValue;
            ABuffer[1] = (byte)(AValue >> 8);
            ABuffer[2] = (byte)(AValue >> 16);
            ABuffer[3] = (byte)(AValue >> 24);
        }

        /// <summary>
        /// Reads until ACount bytes have come; the end of the stream before that throws.
        /// </summary>
        private static byte[] ReadExactly(Stream AStream, int ACount)
        {
            byte[] lBuffer = new byte[ACount];
            int lRead = 0;
            while (lRead < ACount)
            {
                int lNb = AStream.Read(lBuffer, lRead, ACount - lRead);
                if (lNb == 0)
                {
                    throw new IOException("Connection closed by the server before the end of the reply");
                }
                lRead += lNb;
            }
            return lBuffer;
        }

        /// <summary>
        /// Asks the instance for its public key (LogonGetInfo) and derives the shared secret with a
        /// fresh client key pair. The secret keys the password encryption of the logon.
        /// </summary>
        internal static ECDiffieHellman GetEcdhSecret(ConnectionInfo AInfo)
        {
            CommandGetLogonInfo lGetInfo = new CommandGetLogonInfo();
            Result lResult = lGetInfo.Execute(AInfo, "");
            if (lResult.Status != Status.NoError)
            {
                throw new ECommandException(lResult);
            }
            // The key field is the server's PEM, Base64-encoded once more.
            string lServerKey = CommandGetLogonInfo.GetInfo(lResult, CommandGetLogonInfo.InstanceInfo.ECDH_PUBLIC_KEY);
            string lServerPem = Encoding.UTF8.GetString(Convert.FromBase64String(lServerKey));
            return EncryptionHelper.ECDHDeriveSecret(lServerPem);
        }

        /// <summary>
        /// Opens an automation session with the login and password of AInfo. ASessionId is set
        /// only when the status is NoError; otherwise it is empty.
        /// </summary>
        internal static Result Logon(ConnectionInfo AInfo, ECDiffieHellman ASecret, out string ASessionId)
        {
            CommandLogon lLogon = new CommandLogon();
            lLogon.Login = AInfo.Login;
            lLogon.Password = AInfo.Password;
            lLogon.Secret = ASecret;
            Result lResult = lLogon.Execute(AInfo, "");

            ASessionId = "";
            if (lResult.Status == Status.NoError)
            {
                // The reply goes on with the privilege, expiry and other fields after the session.
                ASessionId = lResult.ResponseString.Split('\t')[0];
            }
            return lResult;
        }

        /// <summary>
        /// AES-256-CBC with PKCS7 padding of the UTF-16 text, keyed by the ECDH secret, under a
        /// random IV: the form the server's AES.decypher reverses. Both outputs are Base64.
        /// </summary>
        internal static void cypher(string AText, byte[] AKey, out string ACyphered, out string AInit)
        {
            using (Aes lAes = Aes.Create())
            {
                lAes.Mode = CipherMode.CBC;
                lAes.Padding = PaddingMode.PKCS7;
                lAes.Key = AKey;
                lAes.GenerateIV();

                byte[] lPlain = Encoding.Unicode.GetBytes(AText ?? "");
                using (ICryptoTransform lEncryptor = lAes.CreateEncryptor())
                {
                    byte[] lCyphered = lEncryptor.TransformFinalBlock(lPlain, 0, lPlain.Length);
                    ACyphered = Convert.ToBase64String(lCyphered);
                }
                AInit = Convert.ToBase64String(lAes.IV);
            }
        }

        #endregion

        //------------------------------------------------------------------------------
        /// <summary>
        /// A reply of the server: its first field gives the status, the rest is kept as it came.
        /// </summary>
        public class Result
        //------------------------------------------------------------------------------
        {
            public readonly Status Status;

            /// <summary>
            /// The reply less its first field and the tab after it; empty when the reply has a
            /// single field.
            /// </summary>
            public readonly string ResponseString;

            internal Result(string AReply)
            {
                int lTabPos = AReply.IndexOf('\t');
                string lHead = lTabPos < 0 ? AReply : AReply.Remove(lTabPos);
                ResponseString = lTabPos < 0 ? "" : AReply.Substring(lTabPos + 1);

                switch (lHead)
                {
                    case GtCommandConsts.S_OK:
                        Status = Status.NoError;
                        break;
                    case GtCommandConsts.S_ERROR:
                        Status = Status.Error;
                        break;
                    case GtCommandConsts.S_ACK:
                        Status = Status.Acknowledged;
                        break;
                    case GtCommandConsts.S_NOTPROCESSED:
                        Status = Status.NotProcessed;
                        break;
                    default:
                        // Keep the whole text so the exception can show it.
                        Status = Status.InvalidResponse;
                        ResponseString = AReply;
                        break;
                }
            }
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Name under which some callers compare Result.Status.
        /// </summary>
        public static class ResultStatus
        //------------------------------------------------------------------------------
        {
            public const Status OK = Status.NoError;
        }
    }
}
