/*
 * Tests a desktop form's Users button and the creation of a user with a welcome mail. The first
 * test writes the H13A instance, keeps the message the licence lookup throws, opens the main form
 * on an STA thread, clicks Users, and expects that message as the only message box. The second
 * fills frmUser, lets it accept its own fields, then stores the user in a new repository and mails
 * the account-created default message to a local netDumbster server. It checks the stored row and
 * the received mail only after the STA work returns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brarora;
using netDumbster.smtp;
using Soldebex.GT;
using Soldebex.GT.Database;
using Soldebex.GT.Processes;
using Soldebex.GT.SMTP;
using Xunit;
using static GT.Tests.BraroRaUi;

namespace GT.Tests
{
    /// <summary>
    /// BraroRa's Users button: frmUsers opens only with a licence for the instance, which is not
    /// installed here; a new user is made as frmUsers.NewUser does after its licence check.
    /// </summary>
    public class BraroRaUserTests
    {
        [Fact]
        public void UsersButtonStopsAtTheLicence()
        {
            WriteH13A();
            // The refusal is taken before any form opens, so the button's message box can be
            // compared with it word for word.
            string refusal = Assert.ThrowsAny<Exception>(() => LicenceManager.GetLicence("H13A")).Message;
            RunSta(() =>
            {
                using (frmMain f = OpenMain("H13A"))
                using (var mb = new MessageBoxes())
                {
                    // frmUsers is modal: had it opened, this click would not return.
                    Click(f, "btnUsers_Click");
                    Assert.Equal(new[] { refusal }, mb.Texts);
                }
            });
        }

        [Fact]
        public void NewUserFromFrmUserIsStoredAndWelcomed()
        {
            string env = WriteH13A();
            DB.DBParams repo = TestInstance.CreateRepository("gt_h13_repo");
            // A free port lets the SMTP server start without clashing with another listener.
            int port = TestInstance.FreePort();
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(port))
            {
                RunSta(() =>
                {
                    var inst = new Instance("H13A", new GTEnvConfig(env));
                    // The sender points at the local server's port, so the welcome mail lands in
                    // smtp.ReceivedEmail.
                    inst.Config.Mails.Sender = new GTMailSMTP { Server = "127.0.0.1", Port = port, TimeOut = 10, EMailAddr = "gt@test.local" };
                    using (var u = new frmUser(inst, true, false, false))
                    {
                        Field<TextBox>(u, "tbLogin").Text = "h13user";
                        Field<TextBox>(u, "tbPwd").Text = "Pwd-h13-1";
                        Field<TextBox>(u, "tbEmail").Text = "h13user@test.local";
                        // Clicking OK from Shown lets ShowDialog return without a person; OK means
                        // frmUser accepted the three fields.
                        u.Shown += (s, e) => Field<Button>(u, "btnOk").PerformClick();
                        Assert.Equal(DialogResult.OK, u.ShowDialog());

                        // frmUsers.NewUser, less its licence count check.
                        DB db = DB.CreateAndConnectDB(repo, true, out string err);
                        // The mail is sent inside the transaction, so a failing send throws before
                        // CommitTransaction and the user row is not committed.
                        db.BeginTransaction();
                        new User(db, 0, Field<TextBox>(u, "tbLogin").Text, "Pwd-h13-1", u.GetSelected(), "", "h13user@test.local", true).InsertDB(db, inst.Config.PasswordPolicy, out long hist, false);
                        DefaultMessage m = DefaultMessage.GetDefaultMessages(db).First(x => x.Type == MessageType.AccountCreated);
                        var sender = new SMTPSender(inst.Config.Mails.Sender);
                        sender.Items.Add(new SMTPSender.Item { To = "h13user@test.local", Subject = m.Subject, BodyText = TagUtils.UnTagOne(m.BodyText, new SysVarUserLogin("h13user"), out bool kept) });
                        sender.Send(inst.Config);
                        db.CommitTransaction();
                        db.Disconnect();
                    }
                });
                // Exactly one row must match both the login and the e-mail.
                Assert.Equal(1L, TestInstance.Scalar("gt_h13_repo", "SELECT COUNT(*) FROM T_USER_USR WHERE USR_LOGIN = 'h13user' AND USR_EMAIL = 'h13user@test.local'"));
                // Delivery can lag behind Send: this waits at most 100 × 50 ms = 5 s, and Single
                // below then requires exactly one mail.
                for (int i = 0; i < 100 && smtp.ReceivedEmailCount == 0; i++) Thread.Sleep(50);
                SmtpMessage mail = smtp.ReceivedEmail.Single();
                Assert.Equal("h13user@test.local", mail.ToAddresses.Single().Address);
                Assert.Contains("h13user", mail.MessageParts[0].BodyData);
            }
        }
    }
}
