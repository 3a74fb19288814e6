/*
 * Checks the poller's job records through the server's commands and through one full mailbox poll.
 * Poll inserts records straight into the poller table through the fixture, Count reads them back,
 * and the first test compares the status, list, view and delete replies with those rows. The
 * second test launches a campaign, builds an answer package, serves it in one mail along with a
 * second mail for an unknown repository from a local POP3 box, points the instance's poller config
 * at that box for the length of the answer load, and then checks that only the matching mail was
 * deleted and one answer stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soldebex.GT;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;
using Xunit;

namespace GT.Tests
{
    /// <summary>The poller's jobs over TCP: status (5, 16), log list (1077), view (1079) and delete (1078).</summary>
    [Collection("server")]
    public class PollingTests
    {
        /// <summary>
        /// The shared server fixture; its poller table is shared with other tests, so counts here
        /// are taken from the table rather than fixed.
        /// </summary>
        readonly ServerFixture m_Server;
        public PollingTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// Inserts a finished poll record with the given status and text, taking its id from the
        /// poller sequence, and returns that id.
        /// </summary>
        long Poll(int AStatus, string AText) => m_Server.Row(GTDBConsts.GTTable.Poller, GTDBConsts.GTSequence.Poller, "POL_ID",
            ("POL_START", (object)DateTime.UtcNow), ("POL_END", DateTime.UtcNow), ("POL_STATUS", AStatus), ("POL_TEXT", AText));

        /// <summary>
        /// The condition is appended to the SQL as text; the result is converted because the
        /// provider's COUNT type is not fixed here.
        /// </summary>
        long Count(string AWhere) => Convert.ToInt64(m_Server.Sql("SELECT COUNT(*) FROM T_POLLER_POL WHERE " + AWhere));

        [Fact]
        public void PollerLogsListViewStatusAndDelete()
        {
            string session = m_Server.AdminSession();
            // Two records with statuses 3 and 2; the angle brackets in the first text check that
            // the view command escapes it.
            long warned = Poll(3, "I poll <warned>"), failed = Poll(2, "I poll failed");

            // Commands 5 and 16 are sent with no session field at all.
            Assert.Equal("OK\t0", m_Server.Send("5"));
            // Command 16 answers with the stored POL_STATUS of the given poll: 3 and 2 here.
            Assert.Equal("OK\t3", m_Server.Send("16\t" + warned));
            Assert.Equal("OK\t2", m_Server.Send("16\t" + failed));
            // EGtInvalidParams (10005) for a non-number, EGtCalDataNotFound (3001) for an unknown poll.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("16\tx"));
            // -5 is never a sequence value, so it names no poll.
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("16\t-5"));

            // The count field must equal every row in the table, including rows left by other
            // tests.
            string[] list = m_Server.Send($"1077\t{session}\t0\t0").Split('\t');
            Assert.Equal("OK", list[0]);
            Assert.Equal(Count("1=1"), long.Parse(list[1]));
            Assert.Contains($"<Id>{warned}</Id>", list[2]);
            Assert.Contains($"<Id>{failed}</Id>", list[2]);

            // The view wraps the text in XML with its angle brackets escaped; the declaration and
            // line breaks are stripped so the comparison ignores formatting.
            Assert.Equal("OK\t<root><Text>I poll &lt;warned&gt;</Text></root>", m_Server.Send($"1079\t{session}\t{warned}").Replace("\r\n", "").Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", ""));
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1079\t{session}\t-5"));

            // Deleting one poll leaves the other, as the two counts show.
            Assert.Equal("OK", m_Server.Send($"1078\t{session}\t{warned}"));
            Assert.Equal(0, Count("POL_ID = " + warned));
            Assert.Equal(1, Count("POL_ID = " + failed));
            // An id of 0 deletes every poller record, so the table count then drops to 0.
            Assert.Equal("OK", m_Server.Send($"1078\t{session}\t0"));
            Assert.Equal(0, Count("1=1"));
        }

        /// <summary>A mail as the questionnaire client sends an answer: the poller's subject and the package as answer.xdat.</summary>
        static string AnswerMail(string ARepo, long ACId, long AQId, byte[] APackage)
            => $"From: ann@north.example.org\r\nTo: gt@test.local\r\nSubject: Gathering Tools Answer Environment {ARepo} Report {ACId},{AQId}\r\n" +
               "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nanswer\r\n" +
               "--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"answer.xdat\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
               Convert.ToBase64String(APackage, Base64FormattingOptions.InsertLineBreaks) + "\r\n--b--\r\n";

        [Fact]
        public void MailboxPollStoresTheAnswerAndLeavesAnotherRepositorysMail()
        {
            string session = m_Server.AdminSession();
            // Eight hex characters of a new Guid keep the campaign name unique.
            var campaign = Campaigns.Launch(m_Server, session, "i_poll_" + Guid.NewGuid().ToString("N").Substring(0, 8), DateTime.UtcNow);
            // The lowest sent-questionnaire id of the campaign is the one answered.
            long qId = Convert.ToInt64(m_Server.Sql($"SELECT MIN(QSNT_ID) FROM T_QST_ENVOYE_QSNT WHERE CSNT_ID = {campaign.CampaignId}"));
            // The package is an answer for the first person with the amount set to 42.
            byte[] package = Answers.Package(m_Server, qId, Models.People[0][0], new Dictionary<string, string> { ["amount"] = "42" });
            var qst = new Questionnaire();
            // Loading the package gives its repository name, which the first mail's subject must
            // carry to be accepted.
            Assert.True(qst.LoadFromBytes(package, AnswerMode.None, out string err), err);

            var config = GTEnvironment.Instance.Config.Mails;
            using (var box = new BraroRaMailTests.Pop3Box(AnswerMail(qst.QstSentInfo.RepoName, campaign.CampaignId, qId, package),
                AnswerMail(Guid.NewGuid().ToString(), campaign.CampaignId, qId, package)))
            {
                // The config keeps the password encrypted, so it is set through Encrypt; the
                // address matches the mails' To header.
                config.Poller = new GTMailPOP { Server = "127.0.0.1", Port = box.Port, Login = "gtpoll", Password = EncryptionHelper.Encrypt("pw"), EMailAddr = "gt@test.local" };
                // Poller is reset in finally, so no later test polls the closed box even if the
                // load throws.
                try { Answers.Load(m_Server); }
                finally { config.Poller = null; }
                // Commands is read under its lock; only the first mail is deleted, so the mail
                // with a new Guid as repository stays in the box.
                lock (box.Commands) Assert.Equal(new[] { "DELE 1" }, box.Commands.Where(c => c.StartsWith("DELE")));
            }
            // The poll stored exactly one answer for the questionnaire.
            Assert.Equal(1L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM T_QST_REPONSE_QANS WHERE QSNT_ID = {qId}")));
        }
    }
}
