/*
 * Sets up its own project with two sibling models and an unrelated one, gives each a launch action
 * over the same recipients, and writes the triggers as raw rows through the fixture's Row helper,
 * so setup needs none of the licence-gated write jobs. The admin session is taken only after all
 * setup. TCP replies are split on tabs and their XML parsed, while direct SQL reads confirm that
 * the refused writes left the rows as they were. The random suffix keeps names apart from rows
 * other tests leave in the shared database.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// The trigger jobs over TCP: 1150 list by model, 1143 view, 1148 edit info; 1145 insert, 1146 edit,
    /// 1144 delete and 1147 activate answer the licence error (the rows they would change are the test's own);
    /// 1145 and 1146 close both connections they open.
    /// </summary>
    [Collection("server")]
    public class TriggerTests
    {
        readonly ServerFixture m_Server;
        public TriggerTests(ServerFixture server) { m_Server = server; }

        /// <summary>A launch action row (type 0) whose configuration holds the recipients' address book and affectation rule table.</summary>
        long Launch(long AModel, string ARecipients) => m_Server.Row(GTDBConsts.GTTable.Action, GTDBConsts.GTSequence.Action, "ACT_ID",
            ("MDL_ID", AModel), ("ACT_NAME", "I launch " + Guid.NewGuid().ToString("N")), ("ACT_TYPE", 0), ("ACT_CONFIG", Encoding.UTF8.GetBytes("<Action>" + ARecipients + "</Action>")));

        /// <summary>A trigger's configuration as TriggerConfig writes it: source action and the diffusion axis entity.</summary>
        static string Config(long ASourceAction)
        {
            // The builder is read only after the using block ends, because disposing the XmlWriter
            // flushes its buffered output into it.
            var sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("Trigger");
                // An empty FilteringValuesTable and one diffusion axis, the model's entity, are
                // what the 1143 view later reads back under Source.
                var config = new TriggerConfig { SourceActionId = ASourceAction, FilteringValuesTable = "" };
                config.SelectedDiffusionAxis.Add(Models.Entity);
                config.ToXml(w);
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the trigger row directly, so the licence-gated 1145 is not needed; USR_ID_CREATE
        /// is fixed to 1, and activation is set per call, so one active and one inactive trigger
        /// can share one configuration.
        /// </summary>
        long Trigger(long AModel, string AName, TriggerType AType, bool AActivated, string AConfig) => m_Server.Row(GTDBConsts.GTTable.Trigger, GTDBConsts.GTSequence.Trigger, "TGG_ID",
            ("MDL_ID", AModel), ("TGG_NAME", AName), ("TGG_TYPE", (int)AType), ("TGG_DESCRIPTION", "I trigger"), ("TGG_ACTIVATED", AActivated),
            ("TGG_CONFIG", Encoding.UTF8.GetBytes(AConfig)), ("TGG_CREATE_TIME", DateTime.UtcNow), ("USR_ID_CREATE", 1L));

        /// <summary>
        /// Convert.ToString turns the scalar into text, so a count reads as "2" and a boolean as
        /// "False" in the checks below.
        /// </summary>
        string Sql(string ASql) => Convert.ToString(m_Server.Sql(ASql));

        [Fact]
        public void TriggersOfAModelListViewEditInfoAndLicenceRefusals()
        {
            string u = Guid.NewGuid().ToString("N").Substring(0, 8);
            long project = Models.Project(m_Server, "I triggers " + u);
            // model and sibling share the project, so both their launch actions count as the
            // project's diffusion axes; other lies outside it, and its action and trigger must not
            // appear.
            long model = Models.InsertQst(m_Server, "i_trg_" + u, project), sibling = Models.InsertQst(m_Server, "i_trs_" + u, project);
            long other = Models.InsertQst(m_Server, "i_tro_" + u);
            string recipients = Models.Recipients(m_Server, "i_trg_" + u);
            long launch = Launch(model, recipients), launch2 = Launch(sibling, recipients);
            Launch(other, recipients);
            string config = Config(launch);
            long onAnswer = Trigger(model, "I answer " + u, TriggerType.ON_ANSWER, true, config);
            long onValidation = Trigger(model, "I validation " + u, TriggerType.ON_VALIDATION, false, config);
            Trigger(other, "I other " + u, TriggerType.ON_ANSWER, true, config);
            string session = m_Server.AdminSession(); // after Models.Project's logon, which ends the earlier session

            string[] list = m_Server.Send($"1150\t{session}\t{model}").Split('\t');
            // The count is 2 because the trigger on other is not listed.
            Assert.Equal(new[] { "OK", "2" }, list.Take(2));
            var items = XElement.Parse(list[2]).Elements("Item").ToList();
            // Both sides are sorted, so the check does not depend on the reply's order.
            Assert.Equal(new[] { onValidation, onAnswer }.OrderBy(i => i), items.Select(i => (long)i.Element("TId")).OrderBy(i => i));
            Assert.Equal("I answer " + u, (string)items.Single(i => (long)i.Element("TId") == onAnswer).Element("Name"));
            // One extra field is refused as invalid parameters.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1150\t{session}\t{model}\t0"));

            // The view gives the trigger's configuration and the diffusion axes of the launch actions of its model's project.
            string[] view = m_Server.Send($"1143\t{session}\t{onAnswer}").Split('\t');
            Assert.Equal("OK", view[0]);
            XElement root = XElement.Parse(view[1]);
            Assert.Equal(launch, (long)root.Element("Source").Element("AId"));
            Assert.Equal(Models.Entity, (string)root.Element("Source").Element("DiffusionAxis").Element("Item"));
            var axes = root.Element("DiffusionAxis").Elements("Item").ToList();
            Assert.Equal(new[] { launch, launch2 }, axes.Select(a => (long)a.Element("AId")).OrderBy(i => i));
            Assert.All(axes, a => Assert.Equal(Models.Entity, (string)a.Element("DiffusionAxis").Element("Item")));
            // A negative id matches no trigger and gets error 3001.
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1143\t{session}\t-5"));

            // 1148 hands its id to GetActionDiffusionAxes as the project's; its users are the administrators.
            string[] info = m_Server.Send($"1148\t{session}\t{project}").Split('\t');
            Assert.Equal("OK", info[0]);
            root = XElement.Parse(info[1]);
            // The project id gives the same two launch actions as the view.
            Assert.Equal(new[] { launch, launch2 }, root.Element("DiffusionAxis").Elements("Item").Select(a => (long)a.Element("AId")).OrderBy(i => i));
            Assert.Contains(root.Element("Users").Elements("Item"), i => (string)i.Element("Login") == ServerFixture.Login && (string)i.Element("Default") == "1");
            // A non-numeric id is refused as invalid parameters.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1148\t{session}\tx"));

            // Writes read the licence before they change anything.
            string licence = "ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t";
            // With one field fewer than the request at 527, the parameter check fails before the
            // licence is read, so 10005 comes back instead of the licence error.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1145\t{session}\tI new {u}\t\t0\t1\t{config}"));
            // The count is taken after the first round, once any connection the jobs keep already
            // exists; it must not grow over the three rounds that follow.
            long connections = 0;
            for (int i = 0; i < 4; i++)
            {
                Assert.StartsWith(licence, m_Server.Send($"1145\t{session}\tI new {u}\tdesc\t0\t1\t{model}\t{config}"));
                Assert.StartsWith(licence, m_Server.Send($"1146\t{session}\t{onAnswer}\tI renamed {u}\tdesc\t0\t1\t{config}"));
                if (i == 0) connections = m_Server.Connections();
            }
            Assert.Equal(connections, m_Server.Connections());
            Assert.StartsWith(licence, m_Server.Send($"1144\t{session}\t{onAnswer}"));
            Assert.StartsWith(licence, m_Server.Send($"1147\t{session}\t{onValidation}\t1"));
            // After the refusals there are still two triggers, the old name, and the second
            // trigger still inactive.
            Assert.Equal("2", Sql($"SELECT COUNT(*) FROM T_TRIGGER_TGG WHERE MDL_ID = {model}"));
            Assert.Equal("I answer " + u, Sql($"SELECT TGG_NAME FROM T_TRIGGER_TGG WHERE TGG_ID = {onAnswer}"));
            Assert.Equal("False", Sql($"SELECT TGG_ACTIVATED FROM T_TRIGGER_TGG WHERE TGG_ID = {onValidation}"));
        }
    }
}
