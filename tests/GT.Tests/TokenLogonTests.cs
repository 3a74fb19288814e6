using System;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Logons 105 (identity provider's token) and 106 (GT Online token), through the HTTP stand-in.</summary>
    [Collection("server")]
    public class TokenLogonTests
    {
        readonly ServerFixture m_Server;
        public TokenLogonTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// A token logon request (protocol 17, kill-previous-session flag set); an unknown token is
        /// answered with the "Failed to connect" error, a known one with OK and the session of the
        /// token's user, whose 1154 user info is returned.
        /// </summary>
        XElement LogonWithToken(int code, string token, string login)
        {
            Assert.StartsWith("ERR\t" + new EGtCalDataNotFound("", "").ErrCode() + "\t", m_Server.Send($"{code}\t17\tunknown-token\t1"));
            string[] logon = m_Server.Send($"{code}\t17\t{token}\t1").Split('\t');
            Assert.Equal(("OK", login), (logon[0], logon[2]));
            string[] info = m_Server.Send("1154\t" + logon[1]).Split('\t');
            Assert.Equal("OK", info[0]);
            return XElement.Parse(info[1]);
        }

        [Fact]
        public void Logon105CreatesTheUserOfAKnownTokenWithItsNames()
        {
            string login = "oidc" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (new OnlineServicesProcess($"tok-{login}\t{login}@example.org\t{login}\tAnne\tBrun"))
            {
                XElement user = LogonWithToken(105, "tok-" + login, login);
                Assert.Equal((login + "@example.org", "Anne", "Brun"), ((string)user.Element("EMail"), (string)user.Element("Firstname"), (string)user.Element("Lastname")));
            }
        }

        [Fact]
        public void Logon106CreatesTheGtOnlineUserWithItsNamesAndMigratesIt()
        {
            string email = "gto" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
            using (var services = new OnlineServicesProcess($"tok-{email}\t{email}\tignored\tClaire\tDurand"))
            {
                // GT Online's users log on with their e-mail; first and last name as GT Online gives them.
                XElement user = LogonWithToken(106, "tok-" + email, email);
                Assert.Equal((email, "Claire", "Durand"), ((string)user.Element("EMail"), (string)user.Element("Firstname"), (string)user.Element("Lastname")));
                // The new user is announced to GT Online.
                string migration = services.NextLine();
                Assert.StartsWith($"MIGRATION {OnlineServicesProcess.Organization} ", migration);
                Assert.Contains("\"request-type\":\"NEW_USERS\"", migration);
                Assert.Contains($"\"user-usr-ids\":[{user.Element("UId").Value}]", migration);
            }
        }
    }
}
