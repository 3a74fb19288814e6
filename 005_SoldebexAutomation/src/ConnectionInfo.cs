namespace Soldebex.Automation
{
    //------------------------------------------------------------------------------
    /// <summary>
    /// Address of a GTServer instance and the account the automation commands log on with.
    /// </summary>
    public class ConnectionInfo
    //------------------------------------------------------------------------------
    {
        public string Host;
        public int Port;
        public string Login;
        public string Password;

        public ConnectionInfo(string AHost, int APort, string ALogin, string APassword)
        {
            Host = AHost;
            Port = APort;
            Login = ALogin;
            Password = APassword;
        }
    }
}
