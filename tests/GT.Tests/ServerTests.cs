using System.Net.Sockets;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The instance's TCP protocol behind the licence check (issue: GTServer serves TCP clients).</summary>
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
