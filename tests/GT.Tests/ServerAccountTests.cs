/*
 * Drives the running server's account requests over its TCP protocol through the shared
 * ServerFixture. Replies are checked by their OK or ERR-and-code prefix, along with the mail
 * caught by the fixture's SMTP server and the rows in the repository. WithUserAndPolicy creates a
 * user and hands the live password policy to the test. It then copies the saved settings back in a
 * finally block, so later tests in the "server" collection find the policy unchanged.
 */
using System.Linq;
using System.Xml.Linq;
using netDumbster.smtp;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The server's password and profile jobs over TCP (17, 1101, 1105, 1138, 1140, 1154, 1155; locking and 1106).</summary>
    [Collection("server")]
    public class ServerAccountTests
    {
        readonly ServerFixture m_Server;
        public ServerAccountTests(ServerFixture server) { m_Server = server; }

        /// <summary>A user of that login (mail login@example.org, the fixture's password) and the instance's password policy, restored afterwards.</summary>
        void WithUserAndPolicy(string login, System.Action<PasswordPolicy> test)
        {
            m_Server.NewUser(login, UserPrivilege.MANAGER);
            // saved is a separate object filled by Assign rather than a second reference, so the
            // test can change policy freely and the original values remain available to restore.
            PasswordPolicy policy = GTEnvironment.Instance.Config.PasswordPolicy, saved = new PasswordPolicy();
            saved.Assign(policy);
            try { test(policy); }
            finally { policy.Assign(saved); }
        }

        [Fact]
        public void ForgottenPasswordChangedUnderThePolicyThenProfileEdited()
        {
            const string login = "d1.forgot", mail = login + "@example.org", newMail = "d1.forgot.new@example.org";
            WithUserAndPolicy(login, policy =>
            {
                // While the forgotten-password feature is still off, request 17 is refused even
                // with the user's right address.
                Assert.StartsWith("ERR\t3026\t", m_Server.Send($"17\t{login}\t{mail}")); // EGtCalDataForgotPasswordFeatureDisabled
                policy.EnableForgot = true;
                policy.EnableConstraints = true;
                Assert.StartsWith("ERR\t3024\t", m_Server.Send($"17\t{login}\tother@example.org")); // EGtCalDataNoValidUserEmailException
                // Mail from earlier tests may remain on the shared server, so it is cleared before
                // Single() expects exactly one message.
                m_Server.Smtp.ClearReceivedEmail();
                Assert.Equal("OK", m_Server.Send($"17\t{login}\t{mail}"));
                SmtpMessage sent = m_Server.Smtp.ReceivedEmail.Single();
                Assert.Equal(mail, sent.ToAddresses.Single().Address);
                string body = sent.MessageParts[0].BodyData.Trim();
                // The new password is taken to be the text after the last ": " in the mail body.
                string newPwd = body.Substring(body.LastIndexOf(": ") + 2);

                // Once the password has been reset, the fixture's original password no longer logs
                // on.
                Assert.StartsWith("ERR\t3001\t", m_Server.Logon(100, login, ServerFixture.Password));
                string[] logon = m_Server.Logon(100, login, newPwd).Split('\t');
                // Field 4 of the logon reply is expected to be "1" here and "0" after the change;
                // field 1 is the session that later requests carry.
                Assert.Equal("1", logon[4]); // must change it

                var inForce = new PasswordPolicy();
                // Substring(3) drops the leading "OK" and its tab, leaving the XML.
                inForce.LoadFromXml(XElement.Parse(m_Server.Send("1105\t" + logon[1]).Substring(3)));
                Assert.True(inForce.EnableForgot && inForce.EnableConstraints);

                // Request 1101 takes the current and the new password cyphered together, and a
                // wrong current password gives the same 3001 as a failed logon.
                Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1101\t{logon[1]}\t{m_Server.Cyphered("Wrong#Pwd3", "Chosen#Pwd2")}"));
                Assert.StartsWith("ERR\t3031\t", m_Server.Send($"1101\t{logon[1]}\t{m_Server.Cyphered(newPwd, "weakpwd")}")); // EGtCalDataInvalidPasswordSyntax
                Assert.Equal("OK", m_Server.Send($"1101\t{logon[1]}\t{m_Server.Cyphered(newPwd, "Chosen#Pwd2")}"));
                string[] changed = m_Server.Logon(100, login, "Chosen#Pwd2").Split('\t');
                Assert.Equal("0", changed[4]);

                // Profile: e-mail (another user's refused), notifications, names; 1154 shows them.
                string session = changed[1];
                // The expected code comes from the exception class itself, and the address used
                // belongs to the administrator, so it is already taken.
                Assert.StartsWith("ERR\t" + new EGtCalDataDuplicateEmail(GTDBConsts.GTTable.User, "").ErrCode() + "\t",
                    m_Server.Send($"1138\t{session}\t{ServerFixture.Login}@example.org"));
                Assert.Equal("OK", m_Server.Send($"1138\t{session}\t{newMail}"));
                Assert.Equal("OK", m_Server.Send($"1140\t{session}\t0"));
                Assert.Equal("OK", m_Server.Send($"1155\t{session}\tAnne\tDurand"));
                XElement user = XElement.Parse(m_Server.Send("1154\t" + session).Substring(3));
                Assert.Equal(new[] { login, newMail, "Anne", "Durand" }, new[] { "Login", "EMail", "Firstname", "Lastname" }.Select(e => user.Element(e).Value));
                // Request 1140 with 0 is expected to leave the user row's notification column
                // false.
                Assert.Equal(false, m_Server.Sql($"SELECT usr_emailnotifications FROM t_user_usr WHERE usr_login = '{login}'"));
            });
        }

        /// <summary>
        /// The account-locked mail to the administrators (with "d'utilisateur", not "d''utilisateur"). The user's
        /// password has expired: a wrong one is refused all the same, the right one logs on.
        /// </summary>
        [Fact]
        public void LockedAccountMailsAdminsAndStaysLockedUntilUnlocked()
        {
            const string login = "d1.locked", pwd = ServerFixture.Password;
            WithUserAndPolicy(login, policy =>
            {
                // Under this policy, three failed attempts lock the account.
                policy.EnableLockFailedAttempts = true;
                policy.LockFailedAttemptsCount = 3;
                m_Server.Sql($"UPDATE t_password_pwd SET pwd_expired = 1 WHERE usr_id = (SELECT usr_id FROM t_user_usr WHERE usr_login = '{login}')");
                m_Server.Smtp.ClearReceivedEmail();
                for (int i = 0; i < 3; i++)
                    Assert.StartsWith("ERR\t3001\t", m_Server.Logon(100, login, "Wrong#Pwd" + i));
                // After three failures, even the right password is refused because the account is
                // now locked.
                Assert.StartsWith("ERR\t3001\t", m_Server.Logon(100, login, pwd));
                Assert.Equal(1, m_Server.Sql($"SELECT usr_locked FROM t_user_usr WHERE usr_login = '{login}'"));

                SmtpMessage blocked = m_Server.Smtp.ReceivedEmail.Single();
                Assert.Contains(ServerFixture.Login + "@example.org", blocked.ToAddresses.Select(a => a.Address));
                Assert.Contains("Compte d'utilisateur bloqué.", blocked.Subject);
                Assert.Contains($"Le compte de l'utilisateur {login} pour l'instance {ServerFixture.Instance} a été bloqué après 3 tentatives.", blocked.MessageParts[0].BodyData);

                string admin = m_Server.AdminSession();
                // Request 1106 expects the numeric user id, so passing a login instead is rejected
                // with 10005.
                Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1106\t{admin}\t{login}")); // EGtInvalidParams: an id is expected
                object id = m_Server.Sql($"SELECT usr_id FROM t_user_usr WHERE usr_login = '{login}'");
                Assert.Equal("OK", m_Server.Send($"1106\t{admin}\t{id}"));
                // Once unlocked, the right password logs on again even though the password is
                // still marked expired.
                Assert.StartsWith("OK\t", m_Server.Logon(100, login, pwd));
            });
        }
    }
}
