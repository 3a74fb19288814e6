/*
 * Exercises SMTPSender end to end against an in-process netDumbster server on a free loopback
 * port, and also checks its XML persistence and its address checks. Each test instance gets its
 * own temporary folder, created in the constructor and deleted by Dispose, which holds the
 * attachment and the saved XML. Account builds a login-free account, and NewItem fills an item's
 * fields. WaitForCount polls the server because delivered mail can arrive after Send returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using netDumbster.smtp;
using Soldebex.GT.Processes;
using Soldebex.GT.SMTP;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// SMTPSender against netDumbster, an SMTP server running in the test process on 127.0.0.1.
    /// </summary>
    public class SMTPSenderTests : IDisposable
    {
        const string SenderAddr = "gt.sender@test.local";
        /// <summary>
        /// This is the attachment text; the send test looks for its UTF-8 bytes, Base64-encoded,
        /// inside the received message data.
        /// </summary>
        const string AttachContent = "attachment content: 123";

        readonly string m_Dir;

        public SMTPSenderTests()
        {
            // A GUID in "N" form, 32 hex digits with no dashes, gives each test instance a folder
            // of its own.
            m_Dir = Path.Combine(Path.GetTempPath(), "SMTPSenderTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            // The deletion is recursive, and an IOException is swallowed so that cleanup never
            // fails a test.
            try { Directory.Delete(m_Dir, true); } catch (IOException) { }
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused port, which is read back before the
            // listener is stopped so the SMTP server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// An SMTP account as the configuration holds it: no login (so no password to decrypt),
        /// no security (SSLMode left to its default, None), timeout in seconds.
        /// </summary>
        static GTMailSMTP Account(int port)
        {
            var mail = new GTMailSMTP();
            mail.Server = "127.0.0.1";
            mail.Port = port;
            mail.TimeOut = 10;
            mail.EMailAddr = SenderAddr;
            mail.Name = "GT Sender";
            return mail;
        }

        string WriteAttachment()
        {
            string path = Path.Combine(m_Dir, "file_1.tmp");
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the bytes
            // whose Base64 the send test expects to find.
            File.WriteAllText(path, AttachContent, new UTF8Encoding(false));
            return path;
        }

        static SMTPSender.Item NewItem(string id, string to, string subject, string body)
        {
            var item = new SMTPSender.Item();
            item.Id = id;
            item.Entity = "Entity " + id;
            item.To = to;
            item.Subject = subject;
            item.BodyText = body;
            // OriginalBody starts equal to the body; the round-trip test overrides it to check
            // that it is saved separately.
            item.OriginalBody = body;
            return item;
        }

        static void WaitForCount(SimpleSmtpServer server, int count)
        {
            // This makes up to 100 polls 50 ms apart, about 5 seconds in all, and returns quietly
            // on timeout so the assert that follows reports the failure.
            for (int i = 0; i < 100 && server.ReceivedEmailCount < count; i++)
                Thread.Sleep(50);
        }

        [Fact]
        public void SendsValidItemsAndReportsInvalidAddressAsNotSent()
        {
            int port = FreePort();
            using (SimpleSmtpServer server = SimpleSmtpServer.Start(port))
            {
                var sender = new SMTPSender(Account(port));
                sender.Items.Add(NewItem("11", "first@test.local", "First mail", "<p>Hello <b>first</b></p>"));
                SMTPSender.Item second = NewItem("12", "second@test.local", "Second mail", "Plain body\r\nline 2");
                second.CC = "copy@test.local";
                second.AddAttachment(WriteAttachment(), "Report.txt");
                sender.Items.Add(second);
                // This recipient cannot be parsed: Send is expected to skip it without stopping
                // the other items and to report it as false.
                sender.Items.Add(NewItem("13", "not an address", "Third mail", "never sent"));

                Dictionary<long, bool> results;
                // Send returns the number of items delivered and fills results keyed by each
                // item's Id as a number, so item "11" is found under key 11.
                int sent = sender.Send(out results);

                Assert.Equal(2, sent);
                Assert.Equal(3, results.Count);
                Assert.True(results[11]);
                Assert.True(results[12]);
                Assert.False(results[13]);

                WaitForCount(server, 2);
                Assert.Equal(2, server.ReceivedEmailCount);
                SmtpMessage[] received = server.ReceivedEmail;
                Assert.DoesNotContain(received, m => m.Subject == "Third mail");

                SmtpMessage first = received.Single(m => m.Subject == "First mail");
                Assert.Equal(SenderAddr, first.FromAddress.Address);
                Assert.Equal("first@test.local", first.ToAddresses.Single().Address);
                // The first item's HTML body is expected to go out as text/html.
                Assert.Contains("text/html", first.Data);

                SmtpMessage withPJ = received.Single(m => m.Subject == "Second mail");
                Assert.Equal("second@test.local", withPJ.ToAddresses.Single().Address);
                Assert.Equal("copy@test.local", withPJ.CcAddresses.Single().Address);
                Assert.Contains("Report.txt", withPJ.Data);
                // The attachment is checked both by its display name and by its content in Base64,
                // the form MIME carries it in.
                Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(AttachContent)), withPJ.Data);
            }
        }

        [Fact]
        public void SaveAndLoadItemsRoundTrip()
        {
            string attachPath = WriteAttachment();
            // No connection is made in this test, so port 25 is never contacted; only saving and
            // loading are exercised.
            var sender = new SMTPSender(Account(25));
            // Two recipients in one field, accented and XML-special characters in the subject, and
            // CRLF with indentation in the body must all come back unchanged.
            SMTPSender.Item item = NewItem("42", "a@test.local,b@test.local", "Sujet éè & <co>", "<p>Corps</p>\r\n  <p>ligne 2 //FOOTER pied</p>");
            item.Entity = "FR;Paris";
            item.CC = "c@test.local";
            item.BCC = "d@test.local";
            item.ReplyTo = "reply@test.local";
            item.OriginalBody = "original body";
            // The display name has accents and differs from the file name on disk; both must
            // survive the round trip.
            item.AddAttachment(attachPath, "Rapport été.xlsx");
            sender.Items.Add(item);
            sender.Items.Add(NewItem("43", "e@test.local", "No attachment", ""));

            string xmlPath = Path.Combine(m_Dir, "Sending.xml");
            sender.SaveItemsToXml(xmlPath);

            var loaded = new SMTPSender(Account(25));
            loaded.LoadItemsFromXml(xmlPath);

            Assert.Equal(2, loaded.Items.Count);
            SMTPSender.Item back = loaded.Items[0];
            Assert.Equal("42", back.Id);
            Assert.Equal("FR;Paris", back.Entity);
            Assert.Equal("a@test.local,b@test.local", back.To);
            Assert.Equal("c@test.local", back.CC);
            Assert.Equal("d@test.local", back.BCC);
            Assert.Equal("reply@test.local", back.ReplyTo);
            Assert.Equal("Sujet éè & <co>", back.Subject);
            Assert.Equal("<p>Corps</p>\r\n  <p>ligne 2 //FOOTER pied</p>", back.BodyText);
            Assert.Equal("original body", back.OriginalBody);
            Assert.Single(back.PJs);
            Assert.Equal(attachPath, back.PJs[0].FilePath);
            Assert.Equal("Rapport été.xlsx", back.PJs[0].DisplayName);

            SMTPSender.Item other = loaded.Items[1];
            Assert.Equal("43", other.Id);
            // An item saved without CC or body comes back with empty strings rather than null, and
            // with no attachments.
            Assert.Equal("", other.CC);
            Assert.Equal("", other.BodyText);
            Assert.Empty(other.PJs);

            // Loading replaces the items rather than adding to them.
            loaded.LoadItemsFromXml(xmlPath);
            Assert.Equal(2, loaded.Items.Count);
        }

        [Fact]
        public void ValidatesAddresses()
        {
            Assert.True(SMTPSender.IsValidAddress("someone@test.local"));
            // A semicolon-separated list with spaces is accepted, while in the last case a single
            // entry with no local part makes the whole list fail.
            Assert.True(SMTPSender.IsValidAddress("a@test.local; b@test.local"));
            Assert.False(SMTPSender.IsValidAddress(""));
            Assert.False(SMTPSender.IsValidAddress("not an address"));
            Assert.False(SMTPSender.IsValidAddress("a@test.local,@test.local"));

            var sender = new SMTPSender(Account(25));
            sender.Items.Add(NewItem("1", "ok@test.local", "s", "b"));
            sender.TestAddresses();
            sender.Items.Add(NewItem("2", "bad address", "s", "b"));
            // TestAddresses throws once an invalid item is present, and its message names the
            // offending address.
            Exception e = Assert.ThrowsAny<Exception>(() => sender.TestAddresses());
            Assert.Contains("bad address", e.Message);
        }
    }
}
