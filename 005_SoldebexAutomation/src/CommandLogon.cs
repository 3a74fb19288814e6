namespace Soldebex.Automation
{
    /// <summary>
    /// Automation logon. Parameters, after the code and without a session: protocol version,
    /// login, encrypted password, its IV, the kill-previous-session flag, then the client's public
    /// key, from which the server derives the secret that decrypts the password. The reply starts
    /// with the new session id.
    /// </summary>
    class CommandLogon : Command
    {
        public string Login;
        public string Password;
        internal ECDiffieHellman Secret;

        protected override int CommandCte()
        {
            return GtCommandConsts.CMD_SYS_LOGON_AUTOMATION;
        }

        protected override bool HasSession()
        {
            return false;
        }

        protected override void BuildParams()
        {
            base.BuildParams();

            string lCyphered;
            string lInit;
            cypher(Password, Secret.secret, out lCyphered, out lInit);

            m_Params.Add(GtCommandConsts.I_PROTOCOL_VERSION.ToString());
            m_Params.Add(Login);
            m_Params.Add(lCyphered);
            m_Params.Add(lInit);
            // The server reads the public key only as the sixth field, so the flag must be sent;
            // it has no effect on an automation logon, which keeps the other sessions.
            m_Params.Add("0");
            m_Params.Add(EncryptionHelper.ECDHPublicKeyToBase64(Secret.privateKey));
        }
    }
}
