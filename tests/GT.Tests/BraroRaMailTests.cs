using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Brarora;
using netDumbster.smtp;
using Soldebex.GT.Processes;
using Xunit;
using static GT.Tests.BraroRaUi;

namespace GT.Tests
{
    /// <summary>
    /// The Mail tab's settings dialog (frmMailSettings) and its Test button, for the sender (SMTP,
    /// netDumbster) and the poller (POP3 through CalGetMail.exe beside BraroRa.exe).
    /// </summary>
    public class BraroRaMailTests : IDisposable
    {
        static readonly string BraroRaDir = Path.GetFullPath(Path.Combine(Run.BinDir, "..", "..", "..", "..", "006_Brarora", "bin", "Debug"));
        readonly string m_ExeDirectory = ExternProcess.ExeDirectory;

        // ShowForm points the companion programs at BraroRa's folder: put back what other tests use.
        public void Dispose() => ExternProcess.ExeDirectory = m_ExeDirectory;

        /// <summary>
        /// A POP3 mailbox on 127.0.0.1 holding the mails given (one plain mail when none), numbered from 1,
        /// for one session; keeps the commands it got. The server's poll uses it too.
        /// </summary>
        internal sealed class Pop3Box : IDisposable
        {
            const string Mail = "From: a@test.local\r\nTo: gt@test.local\r\nSubject: Soldebex answer\r\n\r\nbody\r\n";
            public readonly List<string> Commands = new List<string>();
            readonly string[] m_Mails;
            readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

            public Pop3Box(params string[] AMails)
            {
                m_Mails = AMails.Length > 0 ? AMails : new[] { Mail };
                m_Listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            /// <summary>"+OK" then one line per mail ("n text"), or "+OK n text" for the one asked.</summary>
            string Listing(string AArg, Func<int, string> ALine)
                => AArg != null ? "+OK " + AArg + " " + ALine(int.Parse(AArg))
                    : "+OK\r\n" + string.Concat(Enumerable.Range(1, m_Mails.Length).Select(n => n + " " + ALine(n) + "\r\n")) + ".";

            void Serve()
            {
                try
                {
                    using (TcpClient c = m_Listener.AcceptTcpClient())
                    using (var r = new StreamReader(c.GetStream()))
                    using (var w = new StreamWriter(c.GetStream()) { NewLine = "\r\n", AutoFlush = true })
                    {
                        w.WriteLine("+OK ready");
                        // MailKit sends CAPA, USER, PASS, CAPA, STAT, RETR n (no TOP offered), DELE n, QUIT.
                        for (string line; (line = r.ReadLine()) != null;)
                        {
                            lock (Commands) Commands.Add(line);
                            string[] words = line.Split(' ');
                            string arg = words.Length > 1 ? words[1] : null;
                            switch (words[0].ToUpperInvariant())
                            {
                                case "CAPA": w.WriteLine("+OK\r\nUSER\r\nUIDL\r\n."); break;
                                case "STAT": w.WriteLine("+OK " + m_Mails.Length + " " + m_Mails.Sum(m => m.Length)); break;
                                case "LIST": w.WriteLine(Listing(arg, n => m_Mails[n - 1].Length.ToString())); break;
                                case "UIDL": w.WriteLine(Listing(arg, n => "m" + n)); break;
                                case "RETR": w.WriteLine("+OK\r\n" + m_Mails[int.Parse(arg) - 1] + "."); break;
                                case "QUIT": w.WriteLine("+OK"); return;
                                case "TOP": w.WriteLine("-ERR"); break;
                                default: w.WriteLine("+OK"); break; // USER, PASS, DELE, NOOP
                            }
                        }
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
            }

            public void Dispose() => m_Listener.Stop();
        }

        /// <summary>
        /// Opens frmMailSettings as the Mail tab's buttons do, types the account (rows: address,
        /// login, password, server, port, timeout), presses Test then OK; returns the messages shown.
        /// </summary>
        static List<string> SetAndTest(bool ASender, string AType, string ALogin, string APwd, int APort, out GTMail AMail)
        {
            List<string> texts = null;
            GTMail mail = null;
            RunSta(() =>
            {
                using (var frm = new frmMailSettings())
                using (var mb = new MessageBoxes())
                {
                    frm.Shown += (s, e) =>
                    {
                        var cb = Field<ComboBox>(frm, "cbSelectMail");
                        cb.SelectedItem = cb.Items.Cast<GUIMail>().Single(g => g.Mail.ClassName() == AType);
                        Field<TextBox>(frm, "txtName").Text = "H13 " + AType;
                        string[] values = { "gt@test.local", ALogin, APwd, "127.0.0.1", APort.ToString(), "10" };
                        for (int i = 0; i < values.Length; i++) frm.SelectedMail.ParamsCtrls[i].Edit.Text = values[i];
                        Click(frm, "btnTest_Click");
                        Click(frm, "btnOk_Click");
                    };
                    Assert.Equal(DialogResult.OK, frm.ShowForm(null, BraroRaDir, ASender));
                    texts = mb.Texts;
                    mail = frm.SelectedMail.Mail;
                }
            });
            AMail = mail;
            return texts;
        }

        [Fact]
        public void SenderTestMailReachesSmtpServer()
        {
            int port = TestInstance.FreePort();
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(port))
            {
                Assert.Equal(new[] { Text("strMailTestSuccess") }, SetAndTest(true, "SMTP", "", "", port, out GTMail mail));
                Assert.Equal(port, ((GTMailSMTP)mail).Port);
                for (int i = 0; i < 100 && smtp.ReceivedEmailCount == 0; i++) Thread.Sleep(50);
                SmtpMessage received = smtp.ReceivedEmail.Single();
                Assert.Equal("gt@test.local", received.ToAddresses.Single().Address);
                Assert.Equal(Text("strMailTestSubject"), received.Subject);
            }
        }

        [Fact]
        public void PollerTestRetrievalGetsMailFromPop3()
        {
            using (var pop = new Pop3Box())
            {
                Assert.Equal(new[] { Text("strMailTestSuccess") }, SetAndTest(false, "POP", "gtuser", "secret", pop.Port, out GTMail mail));
                Assert.Equal("gtuser", ((GTMailPOP)mail).Login);
                // The password typed, not its encrypted form from the parameter file.
                lock (pop.Commands) Assert.Equal(new[] { "USER gtuser", "PASS secret", "RETR 1" }, pop.Commands.Where(c => c.StartsWith("USER") || c.StartsWith("PASS") || c.StartsWith("RETR")));
            }
        }
    }
}
