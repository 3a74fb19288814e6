/*
 * Tests how an administrator sees campaigns and answers after one launch, in which Ann answers and
 * Eve answers after her questionnaire was closed. The test checks the counts, the list of
 * questionnaires and answers, the answer and the sent questionnaire fetched as stored or marked
 * for preview, and the answer's status. It then builds a viewer restricted by a filter table and
 * checks which entities keep the right to view sent questionnaires. The Package helper decodes the
 * zip returned by the view commands and reports whether it holds preview.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ionic.Zip;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Campaigns and answers on the administrator's side (1039, 1040, 1027/1102, 1043, 1044/1103).</summary>
    [Collection("server")]
    public class AnswerAdminTests
    {
        /// <summary>
        /// The fixture is shared by the collection, so the campaign name is made unique with a
        /// GUID.
        /// </summary>
        readonly ServerFixture m_Server;
        public AnswerAdminTests(ServerFixture server) { m_Server = server; }

        /// <summary>The package of a view's answer (Answer/Data in base64) and whether it is marked for preview.</summary>
        static byte[] Package(string AReply, out bool APreview)
        {
            Assert.StartsWith("OK\t", AReply);
            byte[] data = Convert.FromBase64String(XElement.Parse(AReply.Substring(3)).Element("Data").Value);
            using (var zip = ZipFile.Read(new MemoryStream(data)))
                APreview = zip.ContainsEntry("preview.xml");
            return data;
        }

        /// <summary>
        /// Ann (North) answers; Eve's questionnaire (South) is closed by 1082 before she answers, so hers is
        /// refused. 1039 counts the campaign's entities sent, answered, answers and refused; 1040 lists its
        /// questionnaires and answers; the answer and the sent questionnaire are viewed as stored (1102,
        /// 1103) or marked for preview (1027, 1044); 1043 gives the answer's status. A filtered viewer's 1040 narrows
        /// the messages' rights.
        /// </summary>
        [Fact]
        public void CampaignCountsAndAnswersAsTheAdministratorSeesThem()
        {
            string session = m_Server.AdminSession(), name = "adm" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var camp = Campaigns.Launch(m_Server, session, name, new DateTime(2026, 12, 31));
            var sent = Answers.Sent(m_Server, camp.CampaignId);
            var values = new Dictionary<string, string> { ["amount"] = "7", ["comment"] = "fine" };
            long ann = Answers.Answer(m_Server, sent["ann@north.example.org"], "ann@north.example.org", values);
            // The questionnaire is closed before Eve answers, which is what makes her answer
            // refused.
            Assert.Equal("OK", m_Server.Send($"1082\t{session}\t{sent["eve@south.example.org"]}\t0"));
            long eve = Answers.Answer(m_Server, sent["eve@south.example.org"], "eve@south.example.org", values);

            // The counts come in field 2 of the 1039 reply, and the item is picked by this
            // campaign's model name.
            XElement item = XElement.Parse(m_Server.Send($"1039\t{session}\t0\t0").Split('\t')[2]).Elements("Item")
                .Single(i => (string)i.Element("ModelName") == name);
            Assert.Equal(new[] { "2", "1", "1", "1" }, new[] { "NbQstSent", "NbQstReponse", "NbReponse", "NbReponseRefuse" }.Select(n => (string)item.Element(n)));
            // Without its last field, 1039 is refused with 10005.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1039\t{session}\t0"));

            // The 1040 reply's first three fields are OK, 5 and the model name; field 3 holds the
            // XML.
            string[] list = m_Server.Send($"1040\t{session}\t{camp.ModelId}\t{camp.Date}\t0\t0").Split('\t');
            Assert.Equal(new[] { "OK", "5", name }, list.Take(3));
            // Columns AId, ..., RefusStatus (9), ..., EffAddr (17).
            var lines = XElement.Parse(list[3]).Element("Lines").Elements("L").Select(l => l.Elements("Value").Select(v => v.Value).ToArray()).ToList();
            Assert.Contains(lines, l => l[0] == ann.ToString() && l[9] == "0" && l[17] == "ann@north.example.org");
            Assert.Contains(lines, l => l[0] == eve.ToString() && l[9] == "2");
            // Three lines have no answer id.
            Assert.Equal(3, lines.Count(l => l[0] == ""));

            // 1102 returns exactly the stored answer blob, not marked for preview, while 1027
            // marks it for preview.
            Assert.Equal((byte[])m_Server.Sql($"SELECT qans_blob FROM t_qst_reponse_qans WHERE qans_id = {ann}"), Package(m_Server.Send($"1102\t{session}\t{ann}"), out bool preview));
            Assert.False(preview);
            Package(m_Server.Send($"1027\t{session}\t{ann}"), out preview);
            Assert.True(preview);
            // An id that matches no answer is refused with 3001, as it is for 1044 below.
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1027\t{session}\t987654321"));
            // Eve's refused answer still reports status 0 from 1043.
            XElement status = XElement.Parse(m_Server.Send($"1043\t{session}\t{eve}").Substring(3)).Element("Item");
            Assert.Equal(new[] { name, "0" }, new[] { (string)status.Element("ModelName"), (string)status.Element("Status") });

            long q = sent["bob@north.example.org"];
            Assert.Equal((byte[])m_Server.Sql($"SELECT qsnt_blob FROM t_qst_envoye_qsnt WHERE qsnt_id = {q}"), Package(m_Server.Send($"1103\t{session}\t{q}"), out preview));
            Assert.False(preview);
            Package(m_Server.Send($"1044\t{session}\t{q}"), out preview);
            Assert.True(preview);
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1044\t{session}\t987654321"));

            // A viewer (group 4) whose other group on the model may view sent questionnaires only for the entities
            // that its filter table gives its identifier: in 1040's messages, only North's keep that right.
            long viewer = m_Server.NewUser("v" + name, UserPrivilege.VALIDATOR);
            var rights = new Rights();
            rights[GtCommandConsts.BIT_VIEW_QSTENVOYE] = true;
            // No groups are deleted, and one new group with id 0 is inserted. The lambda returns 0
            // only because WithDB expects a function.
            m_Server.WithDB(db => { Group.InsertDeleteUpdateGroups(db, new List<Group>(),
                new List<Group> { new Group(0, "f" + name, rights.ToString(), UserPrivilege.VALIDATOR) }); return 0; });
            long group = Convert.ToInt64(m_Server.Sql($"SELECT grp_id FROM t_group_grp WHERE grp_name = 'f{name}'"));
            m_Server.Sql($"UPDATE t_user_usr SET usr_identifier = 'v{name}' WHERE usr_id = {viewer}");
            // The viewer is linked to the model twice: through group 4 and through the new
            // filtered group.
            m_Server.Sql($"INSERT INTO t_l_mgu (usr_id, mdl_id, grp_id) VALUES ({viewer}, {camp.ModelId}, 4), ({viewer}, {camp.ModelId}, {group})");
            m_Server.Sql($"CREATE TABLE f{name} (who VARCHAR(50), {Models.Entity} VARCHAR(50))");
            m_Server.Sql($"INSERT INTO f{name} VALUES ('v{name}', 'North')");
            // The filter links the viewer's identifier column "who" to the entity axis, so the
            // viewer maps only to North.
            m_Server.Sql($"INSERT INTO t_l_gmf (mdl_id, grp_id, gmf_tablefilter, gmf_axefilteridentifiant, gmf_axesfiltrants) VALUES ({camp.ModelId}, {group}, 'f{name}', 'who', '{Models.Entity}')");
            // Field 1 of the logon reply is the new session.
            string viewerSession = m_Server.Logon(100, "v" + name, ServerFixture.Password).Split('\t')[1];
            var entities = XElement.Parse(m_Server.Send($"1040\t{viewerSession}\t{camp.ModelId}\t{camp.Date}\t0\t0").Split('\t')[3]).Element("Entities").Elements("Entity").ToList();
            Assert.Equal(new[] { "North", "South" }, entities.Select(e => e.Element("Axes").Element("Value").Value).OrderBy(v => v));
            foreach (XElement entity in entities)
            {
                var items = entity.Element("Emails").Elements("Item").ToList();
                Assert.NotEmpty(items);
                // Both entities are listed, but only North's items keep HasQViewRight.
                Assert.All(items, i => Assert.Equal(entity.Element("Axes").Element("Value").Value == "North" ? "1" : "0", (string)i.Element("HasQViewRight")));
            }
        }
    }
}
