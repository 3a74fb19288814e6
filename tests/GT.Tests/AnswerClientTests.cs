using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Ionic.Zip;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The questionnaire client's commands (no session: post, sync, last answer date, address mail; 1129 with one).</summary>
    [Collection("server")]
    public class AnswerClientTests
    {
        // EGtInvalidParams and EGtInvalidRepoGUID (internal to SoldebexGT).
        const string InvalidParams = "ERR\t10005\t", InvalidRepo = "ERR\t10011\t";

        static string Unique(string APrefix) => APrefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        readonly ServerFixture m_Server;
        public AnswerClientTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// 8 posts an answer (empty data refused), 10 too with the repository id and campaign (another
        /// repository's refused): the package is saved for the poller, which loads it into the repository;
        /// 15 gives the model's last answer date of the statement date. The poller acknowledges the first answer.
        /// </summary>
        [Fact]
        public void PostedAnswersAreLoadedByThePoller()
        {
            string name = Unique("post");
            var camp = Campaigns.Launch(m_Server, m_Server.AdminSession(), name, new DateTime(2026, 12, 31));
            // The model acknowledges first answers (its flag set by the test's own SQL).
            m_Server.Sql($"UPDATE t_modele_mdl SET mdl_poll_sendfirst = 1 WHERE mdl_id = {camp.ModelId}");
            var sent = Answers.Sent(m_Server, camp.CampaignId);
            long ann = sent["ann@north.example.org"], eve = sent["eve@south.example.org"];
            DateTime first = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), second = first.AddHours(2);
            var values = new Dictionary<string, string> { ["amount"] = "12.5", ["comment"] = "fine" };

            Assert.StartsWith(InvalidParams, m_Server.Send("8\t<Answer><Data></Data></Answer>"));
            m_Server.Smtp.ClearReceivedEmail();
            long annAnswer = Answers.Answer(m_Server, ann, "ann@north.example.org", values, "from Ann", ASentUtc: first);

            byte[] package = Answers.Package(m_Server, eve, "eve@south.example.org", values, "from Eve", ASentUtc: second);
            Assert.StartsWith(InvalidRepo, Answers.Post(m_Server, package, 10, "other-repository"));
            // After saving the answer, 10 starts a poll, which stops at its licence read.
            Assert.StartsWith("ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t", Answers.Post(m_Server, package, 10));
            string posted = GTEnvironment.Instance.EnvDir.Replace('\\', '/') + "/Polling/PostedAnswers";
            Assert.Contains(Directory.GetFiles(posted), f => File.ReadAllBytes(f).SequenceEqual(package));
            Answers.Load(m_Server);
            // That poll sent the acknowledgement the previous one queued.
            Assert.Contains(m_Server.Smtp.ReceivedEmail, m => m.ToAddresses.Single().Address == "ann@north.example.org" && m.Subject == "Réception de votre première réponse");

            Assert.Equal("ann@north.example.org|from Ann|" + first.ToString("s"), m_Server.Sql(
                $"SELECT qans_effective_address || '|' || qans_repcomment || '|' || to_char(qans_sent, 'YYYY-MM-DD\"T\"HH24:MI:SS') FROM t_qst_reponse_qans WHERE qans_id = {annAnswer}"));
            Assert.Equal("eve@south.example.org|from Eve", m_Server.Sql($"SELECT qans_effective_address || '|' || qans_repcomment FROM t_qst_reponse_qans WHERE qsnt_id = {eve}"));

            Assert.Equal("OK\t" + second.ToString("s"), m_Server.Send($"15\t{name}\t2026-12-31"));
            Assert.Equal("OK\t" + DateTime.MinValue.ToString("s"), m_Server.Send($"15\t{name}\t2026-11-30"));
            Assert.StartsWith(InvalidParams, m_Server.Send($"15\t{name}"));
        }

        /// <summary>
        /// 4 tells the questionnaire's state (ok; an unknown campaign is deleted; the newer questionnaire of a
        /// later run); 18 and 20 give the pattern's rows of the questionnaire's entity only, from the
        /// campaign's synchronisation action (set by the test: its publication flag needs a publication URL).
        /// </summary>
        [Fact]
        public void SyncGivesTheEntitysRowsOnly()
        {
            string lines = "lines" + Guid.NewGuid().ToString("N").Substring(0, 8);
            m_Server.Sql($"CREATE TABLE {lines} (entity VARCHAR(50), line VARCHAR(50))");
            m_Server.Sql($"INSERT INTO {lines} VALUES ('North', 'n1'), ('South', 's1'), ('North', 'n2')");
            // The launch of Campaigns.Launch with the pattern's compartment on that table.
            string session = m_Server.AdminSession(), name = Unique("sync");
            long action = Campaigns.InsertAction(m_Server, session, 0, name, Models.InsertQst(m_Server, name, -1, 2), Campaigns.LaunchAction(m_Server, name + "_rcp")
                .Replace("<Compartments/>", $"<Compartments><Compartment><TableName>{lines}</TableName><MO></MO><PB>Lines</PB><TR></TR></Compartment></Compartments>"));
            // Run twice: the second run sends Ann a new questionnaire, which 4 gives when asked for a newer one.
            for (int run = 0; run < 2; run++)
                Assert.Equal("2", Campaigns.Run(m_Server, session, action, "<Root><DateArrete>2026-12-31</DateArrete></Root>")[1]);
            long cid = Convert.ToInt64(m_Server.Sql($"SELECT MIN(csnt_id) FROM t_campagne_lance_csnt WHERE act_id = {action}"));
            m_Server.Sql($"UPDATE t_campagne_lance_csnt SET act_sync_id = {action} WHERE csnt_id = {cid}");
            string repo = (string)m_Server.Sql("SELECT VER_REPO_GUID FROM T_VERSION_VER");
            long ann = Answers.Sent(m_Server, cid)["ann@north.example.org"];

            Assert.Equal("OK\t1000", m_Server.Send($"4\t{repo}\t{cid}\t{ann}"));
            Assert.Equal("OK\t1002", m_Server.Send($"4\t{repo}\t987654321\t{ann}"));
            string[] again = m_Server.Send($"4\t{repo}\t{cid}\t{ann}\t1").Split('\t');
            Assert.Equal(new[] { "OK", "1003" }, again.Take(2));
            Assert.Equal((byte[])m_Server.Sql($"SELECT qsnt_blob FROM t_qst_envoye_qsnt WHERE qsnt_email = 'ann@north.example.org' AND csnt_id = " +
                $"(SELECT csnt_id FROM t_campagne_lance_csnt WHERE act_id = {action} AND csnt_id <> {cid})"), Convert.FromBase64String(XElement.Parse(again[2]).Element("Data").Value));
            Assert.StartsWith(InvalidRepo, m_Server.Send($"4\tother-repository\t{cid}\t{ann}"));

            string items = Convert.ToBase64String(Encoding.UTF8.GetBytes("<Sync><items><item>Lines</item></items></Sync>"));
            Assert.Equal(new[] { "line", "n1", "n2" }, SyncFile(m_Server.Send(
                $"18\t<Sync><RepoID>{repo}</RepoID><CId>{cid}</CId><QId>{ann}</QId><Data>{items}</Data></Sync>"), "Lines"));
            Assert.Equal(new[] { "email;entity;name;line;Date_Arrete", "ann@north.example.org;North;Ann;n1;12/31/2026", "ann@north.example.org;North;Ann;n2;12/31/2026" },
                SyncFile(m_Server.Send($"20\t<Sync><RepoID>{repo}</RepoID><CId>{cid}</CId><QId>{ann}</QId></Sync>"), "patterns/Lines"));
            Assert.StartsWith(InvalidParams, m_Server.Send($"20\t<Sync><RepoID>{repo}</RepoID><CId>{cid}</CId></Sync>"));
        }

        /// <summary>The lines of one file of a sync answer's zip.</summary>
        static string[] SyncFile(string AReply, string AName)
        {
            Assert.StartsWith("OK\t", AReply);
            using (var zip = ZipFile.Read(new MemoryStream(Convert.FromBase64String(AReply.Split('\t')[1]))))
            using (var file = new MemoryStream())
            {
                zip[AName].Extract(file);
                return Encoding.UTF8.GetString(file.ToArray()).TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>12: the client's Answer.checkmail file (sentinel, version 2, date, language, RC4 address) is mailed back to its address.</summary>
        [Fact]
        public void ValidationAddressMailGoesToTheFilesAddress()
        {
            var file = new MemoryStream();
            using (var w = new BinaryWriter(file))
            {
                byte[] to = RC4.CryptStringBytes("check@client.example.org");
                w.Write(1080863906273951744L);
                w.Write(2);
                w.Write(DateTime.UtcNow.Ticks);
                w.Write(1);
                w.Write(to.Length);
                w.Write(to);
            }
            string Request(string ARepo) => $"12\t<Check><RepoID>{ARepo}</RepoID><CId>1</CId><Data>{Convert.ToBase64String(file.ToArray())}</Data></Check>";

            m_Server.Smtp.ClearReceivedEmail();
            Assert.StartsWith(InvalidRepo, m_Server.Send(Request("other-repository")));
            // The refused request has given the repository its GUID if it had none.
            Assert.Equal("OK", m_Server.Send(Request((string)m_Server.Sql("SELECT VER_REPO_GUID FROM T_VERSION_VER"))));
            for (int i = 0; i < 100 && m_Server.Smtp.ReceivedEmailCount == 0; i++) Thread.Sleep(50);
            var mail = m_Server.Smtp.ReceivedEmail.Single();
            Assert.Equal("check@client.example.org", mail.ToAddresses.Single().Address);
            Assert.Equal("Gathering Tools: settings test", mail.Subject);
            Assert.Contains("Answer.checkmail", mail.Data);
        }

        /// <summary>1129: the picture goes to the session's user only.</summary>
        [Fact]
        public void UploadPictureSetsTheSessionUsersPhoto()
        {
            string login = "pic" + Guid.NewGuid().ToString("N").Substring(0, 8);
            m_Server.NewUser(login, UserPrivilege.ADMIN);
            string session = m_Server.Logon(100, login, ServerFixture.Password).Split('\t')[1];
            byte[] photo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

            Assert.Equal("OK", m_Server.Send($"1129\t{session}\t{Convert.ToBase64String(photo)}"));
            Assert.Equal(photo, (byte[])m_Server.Sql($"SELECT USR_PHOTO FROM T_USER_USR WHERE USR_LOGIN = '{login}'"));
        }
    }
}
