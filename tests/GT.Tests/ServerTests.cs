extern alias Automation;
using System.Net.Sockets;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The instance's TCP protocol behind the licence check: GTServer serves TCP clients.</summary>
    [Collection("server")]
    public class ServerTests
    {
        readonly ServerFixture m_Server;
        public ServerTests(ServerFixture server) { m_Server = server; }

        [Fact]
        public void LogonGetInfoGivesAuthTypeAndEcdhKey()
        {
            string[] reply = m_Server.Send("1142").Split('\t');
            Assert.Equal("OK", reply[0]);
            Assert.Equal("0", reply[1]);
            Assert.Contains("BEGIN PUBLIC KEY", System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(reply[2])));

            // The same request reaching the server in two parts, the command number cut in two.
            using (var client = new TcpClient("127.0.0.1", m_Server.Port))
            using (var stream = client.GetStream())
            {
                stream.Write(new byte[] { 4, 0, 0, 0, (byte)'1', (byte)'1' }, 0, 6);
                System.Threading.Thread.Sleep(300);
                stream.Write(new byte[] { (byte)'4', (byte)'2' }, 0, 2);
                var r = new System.IO.BinaryReader(stream);
                Assert.StartsWith("OK\t0\t", System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())));
            }
        }

        [Fact]
        public void SessionOfLogon100ServesThenEndsAtLogout()
        {
            Assert.StartsWith("ERR\t", m_Server.Logon(100, ServerFixture.Login, "wrong password"));

            string[] logon = m_Server.Logon(100, ServerFixture.Login, ServerFixture.Password).Split('\t');
            Assert.Equal("OK", logon[0]);
            string session = logon[1];

            string models = m_Server.Send("1028\t" + session + "\t0\t0");
            Assert.StartsWith("OK\t", models);
            Assert.Contains("<List", models);
            Assert.StartsWith("OK", m_Server.Send("2\t" + session));
            Assert.StartsWith("OK", m_Server.Send("1\t" + session));
            Assert.StartsWith("ERR\t10003\t", m_Server.Send("1028\t" + session + "\t0\t0"));
        }

        [Fact]
        public void LogonClientsShareOrKillTheirSessions()
        {
            const string login = "d1.sessions", pwd = ServerFixture.Password;
            m_Server.NewUser(login, UserPrivilege.MANAGER);
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("100\t17\t" + login)); // EGtInvalidParams: fields missing

            // 100 and 102 share one slot: without the kill flag the second is refused, with it the first ends.
            string gtClient = m_Server.Logon(100, login, pwd).Split('\t')[1];
            Assert.StartsWith("ERR\t3027\t", m_Server.Logon(102, login, pwd, kill: false));
            string web = m_Server.Logon(102, login, pwd).Split('\t')[1];
            Assert.Equal("ERR", m_Server.Send("2\t" + gtClient));
            Assert.Equal("OK", m_Server.Send("2\t" + web));

            // 101 (design client) has its own slot; its password comes in AES under the server's own design key, no ECDH.
            var designKey = (byte[])typeof(GTEnvironment).Assembly.GetType("Soldebex.GT.AES")
                .GetField("key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Automation::Soldebex.Automation.Command.cypher(pwd, designKey, out string cyphered, out string iv);
            Assert.StartsWith("OK\t", m_Server.Send($"101\t17\t{login}\t{cyphered}\t{iv}\t0"));
            Assert.StartsWith("ERR\t3027\t", m_Server.Send($"101\t17\t{login}\t{cyphered}\t{iv}\t0"));
            Assert.Equal("101,102", m_Server.Sql("SELECT string_agg(ses_clientcode::text, ',' ORDER BY ses_clientcode) FROM t_session_ses s " +
                $"JOIN t_user_usr u ON u.usr_id = s.usr_id WHERE usr_login = '{login}'"));

            Assert.StartsWith("ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t", m_Server.Logon(103, login, pwd));

            // Logout frees the slot and stamps the session log.
            Assert.Equal("OK", m_Server.Send("1\t" + web));
            Assert.IsType<System.DateTime>(m_Server.Sql($"SELECT sel_logout_time FROM t_sessionlog_sel WHERE ses_id = '{web}'"));
            Assert.StartsWith("OK\t", m_Server.Logon(100, login, pwd, kill: false));

            // 3: last refresh time of a client tab; an unknown tab answers 0.
            Assert.True(System.DateTime.TryParse(m_Server.Send("3\t0").Split('\t')[1], out _));
            Assert.Equal("OK\t0", m_Server.Send("3\t7"));
        }

        [Fact]
        public void LicenceGatedListUserAnswersLicenceError()
        {
            string session = m_Server.Logon(100, ServerFixture.Login, ServerFixture.Password).Split('\t')[1];
            Assert.StartsWith("ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t", m_Server.Send("1060\t" + session + "\t0\t0"));
        }

        [Fact]
        public void GTServerStartEndsAtLicenceCheck()
        {
            // The program as the README starts it, from its own folder where the companion programs lie.
            string config = System.IO.Path.GetFileName(Run.BinDir.TrimEnd('/'));
            string exe = System.IO.Path.GetFullPath(System.IO.Path.Combine(Run.BinDir, "../../../../003_GTServer/bin", config, "GTServer.exe"));
            Assert.Equal(200, Run.Mono(exe, ServerFixture.Instance + " -c", out string output));
            // Exit 100 would mean the instance did not load (Env.xml, database version 31, companion programs).
            string logDir = GTEnvironment.Instance.Config.Dirs.LogDir.Replace('\\', '/');
            string log = string.Concat(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(logDir, "*.log"), System.IO.File.ReadAllText));
            Assert.Contains("Invalid instance License Key: No licence installed.", log);
        }

        [Fact]
        public void StopClosesTheListener()
        {
            GTEnvironment.Instance.Stop();
            try
            {
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", m_Server.Port).Dispose());
            }
            finally
            {
                GTEnvironment.Instance.Start();
            }
        }
    }
}
