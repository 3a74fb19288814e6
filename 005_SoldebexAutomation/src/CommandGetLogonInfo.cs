using System;

namespace Soldebex.Automation
{
    class CommandGetLogonInfo : Command
    {
        /// <summary>
        /// Member order matches the field order of the tab-separated response, since GetInfo
        /// indexes by the enum value.
        /// </summary>
        public enum InstanceInfo
        {
            AUTH_TYPE, ECDH_PUBLIC_KEY, AUTHORIZATION_ENDPOINT, TOKEN_ENDPOINT,
            SCOPE, CLIENT_ID, PROFILE_ENDPOINT, ALLOW_GT_LOGON, OIDC_PORTAL_NAME,
            CLIENT_SECRET
        };

        /// <summary>
        /// Runs before logon, so no session id is sent.
        /// </summary>
        protected override bool HasSession() { return false; }

        protected override int CommandCte() { return GtCommandConsts.CMD_LOGON_GET_INFO; }

        protected override string BuildCommand(string ASessionId)
        {
            return String.Format("{0}", CommandCte());
        }

        public static string GetInfo(Command.Result result, InstanceInfo info)
        {
            string[] fields = result.ResponseString.Split('\t');
            // The server sends all ten fields only for OAuth authentication; otherwise just the
            // authentication type and the public key. Asking for a field it did not send throws.
            if (fields.Length <= (int)info)
                throw new Exception("Invalid server response");
            return fields[(int)info];
        }
    }
}
