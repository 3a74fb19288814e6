using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Validation and comments (1041/1042, 1153, 1055/1054, 1072, 1136, 1070, 1076, 1128).</summary>
    [Collection("server")]
    public class ValidationTests
    {
        static readonly Dictionary<string, string> Values = new Dictionary<string, string> { ["amount"] = "7", ["comment"] = "fine" };

        readonly ServerFixture m_Server;
        public ValidationTests(ServerFixture server) { m_Server = server; }

        static string Unique(string APrefix) => APrefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>Status, validator and validation comment of answers, by answer id.</summary>
        string[] Validation(params long[] AIds)
            => AIds.Select(id => (string)m_Server.Sql("SELECT qans_validationstatus || '|' || coalesce(qans_validator, '') || '|' || coalesce(qans_validationcomment, '') " +
                $"FROM t_qst_reponse_qans WHERE qans_id = {id}")).ToArray();

        /// <summary>
        /// 1041 validates an answer with its comment (tags a mail must not carry stripped), validates the
        /// other answers of its entity and mails the entity's answerers with the model's validation message;
        /// its validation triggers then read the licence, so 1041 and 1042 answer its error after their
        /// commit. 1042 invalidates (mailing that answer's answerer), 1072 edits one's own validation comment, 1055 clears the validations of
        /// an answer's entity, 1153 sets many, 1054 clears the campaign's.
        /// </summary>
        [Fact]
        public void ValidationsSetMailAndClear()
        {
            string session = m_Server.AdminSession(), licence = "ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t";
            var camp = Campaigns.Launch(m_Server, session, Unique("val"), new DateTime(2026, 12, 31));
            var sent = Answers.Sent(m_Server, camp.CampaignId);
            long[] ids = Models.People.Select(p => Answers.Answer(m_Server, sent[p[0]], p[0], Values)).ToArray();
            long ann = ids[0], bob = ids[1], eve = ids[2];

            m_Server.Smtp.ClearReceivedEmail();
            Assert.StartsWith(licence, m_Server.Send($"1041\t{session}\t{ann}\t<V><Comment>&lt;script&gt;x()&lt;/script&gt;Good</Comment></V>"));
            Assert.Equal(new[] { "1|tadmin|Good", "1||", "0||" }, Validation(ann, bob, eve));
            for (int i = 0; i < 100 && m_Server.Smtp.ReceivedEmailCount < 2; i++) Thread.Sleep(50);
            Assert.Equal(new[] { "ann@north.example.org", "bob@north.example.org" },
                m_Server.Smtp.ReceivedEmail.Where(m => m.Subject == "Validation d'une réponse").Select(m => m.ToAddresses.Single().Address).OrderBy(a => a));
            m_Server.Smtp.ClearReceivedEmail();
            Assert.StartsWith(licence, m_Server.Send($"1042\t{session}\t{eve}\t<V><Comment>Missing</Comment></V>"));
            Assert.Equal("2|tadmin|Missing", Validation(eve)[0]);
            for (int i = 0; i < 100 && m_Server.Smtp.ReceivedEmailCount < 1; i++) Thread.Sleep(50);
            Assert.Equal("eve@south.example.org", m_Server.Smtp.ReceivedEmail.Single().ToAddresses.Single().Address);
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1041\t{session}\t987654321\t<V><Comment/></V>"));

            Assert.Equal("OK", m_Server.Send($"1072\t{session}\t{eve}\t<V><Comment>&lt;b onclick=\"x()\"&gt;Late&lt;/b&gt;&lt;script&gt;x()&lt;/script&gt;</Comment></V>"));
            Assert.Equal("2|tadmin|<b>Late</b>", Validation(eve)[0]);

            Assert.Equal("OK", m_Server.Send($"1055\t{session}\t{bob}"));
            Assert.Equal(new[] { "0||", "0||", "2|tadmin|<b>Late</b>" }, Validation(ann, bob, eve));
            Assert.Equal("OK", m_Server.Send($"1153\t{session}\t<M><Comment>All</Comment><Status>1</Status><List><I>{ann}</I><I>{eve}</I></List></M>"));
            Assert.Equal(new[] { "1|tadmin|All", "1||", "1|tadmin|All" }, Validation(ann, bob, eve));
            Assert.Equal("OK", m_Server.Send($"1054\t{session}\t{camp.ModelId}\t{camp.Date}"));
            Assert.Equal(new[] { "0||", "0||", "0||" }, Validation(ann, bob, eve));
        }

        /// <summary>
        /// A replier who answered Ann's questionnaire: 1136 edits the comment of their own answer (another's
        /// refused), 1128 lists their entity; 1070 accepts an answer refused because its questionnaire was
        /// closed; 1076 deletes an answer (the administrator's only).
        /// </summary>
        [Fact]
        public void AnswerersCommentsRefusedAndDeletedAnswers()
        {
            string session = m_Server.AdminSession(), login = Unique("rep"), address = login + "@example.org";
            var camp = Campaigns.Launch(m_Server, session, Unique("own"), new DateTime(2026, 12, 31));
            // A replier of the model (the group link a replier's account has, set up by the test's own SQL).
            long user = m_Server.NewUser(login, UserPrivilege.REPLIER);
            m_Server.Sql("INSERT INTO T_L_MGU (USR_ID, MDL_ID, GRP_ID) VALUES (@V0, @V1, @V2)", user, camp.ModelId,
                m_Server.WithDB(db => User.GrpIdFromPrivilege(db, UserPrivilege.REPLIER)));
            string replier = m_Server.Logon(100, login, ServerFixture.Password).Split('\t')[1];
            var sent = Answers.Sent(m_Server, camp.CampaignId);
            long mine = Answers.Answer(m_Server, sent["ann@north.example.org"], address, Values, "first");
            Assert.Equal("OK", m_Server.Send($"1082\t{session}\t{sent["eve@south.example.org"]}\t0"));
            long refused = Answers.Answer(m_Server, sent["eve@south.example.org"], "eve@south.example.org", Values);

            Assert.Equal("OK", m_Server.Send($"1136\t{replier}\t{mine}\t<C><Comment>&lt;script&gt;x()&lt;/script&gt;Second</Comment></C>"));
            Assert.StartsWith("ERR\t0\tCannot change comment", m_Server.Send($"1136\t{replier}\t{refused}\t<C><Comment>Not mine</Comment></C>"));
            Assert.Equal("Second", m_Server.Sql($"SELECT qans_repcomment FROM t_qst_reponse_qans WHERE qans_id = {mine}"));
            Assert.Equal("", m_Server.Sql($"SELECT qans_repcomment FROM t_qst_reponse_qans WHERE qans_id = {refused}"));

            string[] my = m_Server.Send($"1128\t{replier}\t{camp.ModelId}\t{camp.Date}\t0\t0").Split('\t');
            Assert.Equal("OK", my[0]);
            // Only the entity of the questionnaire the replier answered (its axis: entity).
            Assert.Equal(new[] { "North" }, XElement.Parse(my[3]).Element("Entities").Elements("Entity").Select(e => e.Element("Axes").Element("Value").Value));

            Assert.Equal("2", m_Server.Sql($"SELECT qans_refusstatus || '' FROM t_qst_reponse_qans WHERE qans_id = {refused}"));
            Assert.Equal("OK", m_Server.Send($"1070\t{session}\t{refused}"));
            Assert.Equal("0", m_Server.Sql($"SELECT qans_refusstatus || '' FROM t_qst_reponse_qans WHERE qans_id = {refused}"));
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1070\t{session}\t987654321"));

            Assert.StartsWith("ERR\t10008\t", m_Server.Send($"1076\t{replier}\t{refused}"));
            Assert.Equal("OK", m_Server.Send($"1076\t{session}\t{refused}"));
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM t_qst_reponse_qans WHERE qans_id IN ({mine}, {refused})"));
        }
    }
}
