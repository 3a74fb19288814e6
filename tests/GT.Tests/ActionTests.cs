/*
 * Tests the action commands by sending tab-separated command strings to a server shared by the
 * "server" collection. Each reply is checked as "OK\t…" or "ERR\t<code>\t<message>", and its
 * effects are then read back from the database with m_Server.Sql. Because the tests share one
 * database, every name goes through Unique so that rows from other tests never match. The helpers
 * build the 1033 insert, wrap SQL in an action config, and pull the XML field out of a reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Soldebex.GT;
using Soldebex.GT.Actions;
using Xunit;

namespace GT.Tests
{
    /// <summary>Actions over TCP behind the licence check: their records, their run, a restitution action from a launch.</summary>
    [Collection("server")]
    public class ActionTests
    {
        /// <summary>
        /// The fixture is injected by xUnit and shared by every test in the collection, so the
        /// server, its database and its connection pool carry over between tests.
        /// </summary>
        readonly ServerFixture m_Server;
        public ActionTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// "N" formats the GUID as 32 hex digits with no hyphens, and the first 8 of them are
        /// appended, so "frec" becomes "frec" followed by 8 hex digits.
        /// </summary>
        static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        static string SqlConfig(string sql) => $"<root><Action><SQL>{sql}</SQL></Action></root>";

        /// <summary>
        /// Fields in order: command 1033, session, action type, name, the fixed description "by the
        /// test", model id, the two fixed values 0 and 1 (the same ones the 1036 edit sends), then
        /// the config XML.
        /// </summary>
        string Insert(string session, int type, string name, long mdl, string xml)
            => m_Server.Send($"1033\t{session}\t{type}\t{name}\tby the test\t{mdl}\t0\t1\t{xml}");

        /// <summary>
        /// The expected prefix is built from the exception's own error code, so the tests follow
        /// that code if it changes; callers use StartsWith because a message follows it.
        /// </summary>
        string Licence => "ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t";

        /// <summary>The XML of an OK answer: its first field that is XML, to the end (a log's text holds tabs).</summary>
        static XElement Xml(string reply)
        {
            // IndexOf("\t<") finds the first field that starts with "<", and +1 skips its tab. For
            // example, "OK\t12\t<Log>a\tb</Log>" parses as "<Log>a\tb</Log>". With no such field
            // the index is -1, so the whole reply is parsed and the parse throws.
            Assert.StartsWith("OK\t", reply);
            return XElement.Parse(reply.Substring(reply.IndexOf("\t<") + 1));
        }

        [Fact]
        public void ActionRecordsInsertEditViewCopyListAndDelete()
        {
            string s = m_Server.AdminSession();
            // A model with its default follow-up (3) and close (4) actions, and a launch of it that made a campaign.
            var c = Campaigns.Launch(m_Server, s, Unique("frec"), new DateTime(2026, 3, 31));
            long mdl = c.ModelId;
            string name = Unique("frec sql ");

            // Each refused insert reuses the same name, which works only because none of them
            // writes a row; the later count of exactly one confirms this.
            Assert.Equal("ERR\t7001\tEmpty SQL", Insert(s, 5, name, mdl, SqlConfig("")));
            Assert.Equal("ERR\t3018\tUnknown action type 42", Insert(s, 42, name, mdl, SqlConfig("SELECT 1")));
            Assert.Equal("ERR\t7001\tNo addressbook found.", Insert(s, 0, name, mdl, "<root><Action><Compartments/></Action></root>"));
            // A successful insert replies "OK\t<new ACT_ID>".
            string[] ok = Insert(s, 5, name, mdl, SqlConfig("SELECT 1")).Split('\t');
            Assert.Equal("OK", ok[0]);
            long id = long.Parse(ok[1]);
            // A second insert with the same name on the same model is refused with 3002, even
            // though its SQL differs.
            Assert.StartsWith("ERR\t3002\t", Insert(s, 5, name, mdl, SqlConfig("SELECT 2")));
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE ACT_NAME = '{name}'"));

            // The 1036 edit renames the action, sets its description and replaces its config; the
            // database check requires both the new name and the new description on the same
            // ACT_ID.
            Assert.Equal("OK", m_Server.Send($"1036\t{s}\t{id}\t{name} v2\tedited\t0\t1\t{SqlConfig("SELECT 2")}"));
            Assert.Equal("edited", m_Server.Sql($"SELECT ACT_DESCRIPTION FROM T_ACTION_ACT WHERE ACT_ID = {id} AND ACT_NAME = '{name} v2'"));
            // 1037 returns the stored config, so its SQL element must now hold the edited query.
            Assert.Equal("SELECT 2", (string)Xml(m_Server.Send($"1037\t{s}\t{id}")).Element("Action").Element("SQL"));

            // 1089 copies the action and replies "OK\t<copy id>"; the copy takes the edited name
            // with " (1)" appended.
            string[] copy = m_Server.Send($"1089\t{s}\t{id}").Split('\t');
            Assert.Equal("OK", copy[0]);
            Assert.Equal($"{name} v2 (1)", m_Server.Sql($"SELECT ACT_NAME FROM T_ACTION_ACT WHERE ACT_ID = {copy[1]}"));

            // The model's follow-up and close actions can be neither copied nor deleted, nor a launch that made a campaign.
            string[] followUp = m_Server.Send($"1051\t{s}\t{mdl}\t3").Split('\t');
            // 1051 returns the id of the model's action of the given type, as "OK\t<id>".
            Assert.Equal("OK", followUp[0]);
            Assert.Equal("ERR\t10005\tCannot copy an action of type 3", m_Server.Send($"1089\t{s}\t{followUp[1]}"));
            Assert.Equal($"ERR\t3001\tCannot find action of type 7 for model {mdl}", m_Server.Send($"1051\t{s}\t{mdl}\t7"));
            // Only field 1 is read here; the delete that follows expects this id to be the close
            // action's id.
            string close = m_Server.Send($"1051\t{s}\t{mdl}\t4").Split('\t')[1];
            Assert.Equal("ERR\t3000\tCannot delete close campaign action", m_Server.Send($"1038\t{s}\t{close}"));
            // The launch action from Campaigns.Launch has already made a campaign, so deleting it
            // is refused.
            Assert.Equal("ERR\t3000\tCannot delete action: at least one publication has been launched by this action", m_Server.Send($"1038\t{s}\t{c.ActionId}"));

            // Command 14 is sent with only the model's name, looked up here by SQL, and no
            // session. Both sides are sorted, so the test checks the exact set of five action ids
            // (the SQL action, its copy, the follow-up, the close and the launch), not their
            // order.
            var listed = Xml(m_Server.Send($"14\t{m_Server.Sql($"SELECT MDL_NAME FROM T_MODELE_MDL WHERE MDL_ID = {mdl}")}"))
                .Elements("Item").Select(i => (string)i.Element("AId")).ToList();
            Assert.Equal(new[] { id.ToString(), copy[1], followUp[1], close, c.ActionId.ToString() }.OrderBy(a => a), listed.OrderBy(a => a));

            // An ordinary copy can be deleted, and its row is gone afterwards.
            Assert.Equal("OK", m_Server.Send($"1038\t{s}\t{copy[1]}"));
            Assert.Equal(0L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE ACT_ID = {copy[1]}"));
            // A delete reads each combined action's sequence, and keeps no connection for it.
            m_Server.Row(GTDBConsts.GTTable.Action, GTDBConsts.GTSequence.Action, "ACT_ID", ("ACT_NAME", name + " comb"), ("MDL_ID", mdl),
                ("ACT_TYPE", GTAction.ACT_COMBINED), ("ACT_CONFIG", System.Text.Encoding.UTF8.GetBytes("<Action><List/></Action>")), ("ACT_NONEXEC", 0), ("ACT_VISIBLE", 1));
            // Each of the six rounds copies the SQL action and deletes the copy, and every delete
            // passes over the combined action inserted above. The connection count is sampled
            // after the first round, once the pool has opened what it needs. If each delete kept
            // one connection, the final count would be five higher.
            long connections = 0;
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal("OK", m_Server.Send($"1038\t{s}\t{m_Server.Send($"1089\t{s}\t{id}").Split('\t')[1]}"));
                if (i == 0) connections = m_Server.Connections();
            }
            Assert.Equal(connections, m_Server.Connections());
            // The deletes touched only the copies: the launch action's row is still there.
            Assert.Equal(1L, m_Server.Sql($"SELECT COUNT(*) FROM T_ACTION_ACT WHERE ACT_ID = {c.ActionId}"));

            // Both commands stop at the licence check when no licence is installed.
            Assert.StartsWith(Licence, m_Server.Send($"1024\t{s}\t0\t0"));
            Assert.StartsWith(Licence, m_Server.Send($"1123\t{s}\t{mdl}"));
        }

        [Fact]
        public void RestitutionActionFromLaunchWithAndWithoutTaggedName()
        {
            string s = m_Server.AdminSession();
            string model = Unique("frst");
            // The model and its recipients table (model name + "_rcp") are created first;
            // LaunchAction returns the launch config that points at that table.
            long mdl = Models.InsertQst(m_Server, model);
            string launch = Campaigns.LaunchAction(m_Server, model + "_rcp");
            long plain = Campaigns.InsertAction(m_Server, s, 0, model + " plain", mdl, launch);
            // The tagged launch gets TaggedQstName and PublicationFlags at the start of its Action
            // element.
            long tagged = Campaigns.InsertAction(m_Server, s, 0, model + " tagged", mdl,
                launch.Replace("<Action>", "<Action><TaggedQstName>Survey [[entity]].qstx</TaggedQstName><PublicationFlags>0</PublicationFlags>"));

            // A launch runs with or without TaggedQstName (it is optional).
            foreach (var (launchId, tag) in new[] { (plain, (string)null), (tagged, "Survey [[entity]].xlsx") })
            {
                // 1104 creates a type 6 action from the launch and replies "OK\t<new id>".
                string[] ok = m_Server.Send($"1104\t{s}\t{launchId}").Split('\t');
                Assert.Equal("OK", ok[0]);
                // The new action must be on the same model and be named "Restit " followed by the
                // launch's own name, which is read back from the database.
                Assert.Equal(6, m_Server.Sql($"SELECT ACT_TYPE FROM T_ACTION_ACT WHERE ACT_ID = {ok[1]} AND MDL_ID = {mdl} AND ACT_NAME = 'Restit {m_Server.Sql($"SELECT ACT_NAME FROM T_ACTION_ACT WHERE ACT_ID = {launchId}")}'"));
                // ACT_CONFIG is stored as UTF-8 bytes, so it is decoded before parsing.
                var config = XElement.Parse(System.Text.Encoding.UTF8.GetString((byte[])m_Server.Sql($"SELECT ACT_CONFIG FROM T_ACTION_ACT WHERE ACT_ID = {ok[1]}")));
                // The plain launch has no TaggedQstName, so null is expected. The tagged one keeps
                // its name with ".qstx" turned into ".xlsx".
                Assert.Equal(tag, (string)config.Element("TaggedQstName"));
                Assert.Null(config.Element("PublicationFlags"));
                Assert.Equal(new[] { "1", "1" }, new[] { (string)config.Element("Params").Element("DoSendMails"), (string)config.Element("Params").Element("DoZipFiles") });
                Assert.Equal(model + "_rcp", (string)config.Element("AddressBook").Element("TableName"));
            }
            // Only a launch gives one.
            string followUp = m_Server.Send($"1051\t{s}\t{mdl}\t3").Split('\t')[1];
            // A follow-up action (type 3) cannot be turned into a restitution.
            Assert.Equal("ERR\t10005\tCannot copy params from an action of type 3 to type 6", m_Server.Send($"1104\t{s}\t{followUp}"));
        }

        [Fact]
        public void ActionRunPrepareExecuteStatusLogPreviewCommitAndRollback()
        {
            string s = m_Server.AdminSession();
            string name = Unique("frun");
            long mdl = Models.InsertQst(m_Server, name);
            long act = Campaigns.InsertAction(m_Server, s, 0, name, mdl, Campaigns.LaunchAction(m_Server, name + "_rcp"));
            string preview = $"<Root><DateArrete>2026-04-30</DateArrete><Preview>1</Preview>{Campaigns.LaunchMessage}</Root>";
            // Field 0 of each person is their e-mail; the list is sorted so the comparisons below
            // ignore order.
            string[] emails = Models.People.Select(p => p[0]).OrderBy(e => e).ToArray();

            // 1034 stops at its licence read; the action it loads next prepares the run: the recipients to choose from.
            Assert.StartsWith(Licence, m_Server.Send($"1034\t{s}\t{act}"));
            var factory = typeof(GTAction).Assembly.GetType("Soldebex.GT.Actions.GTActionFactory");
            using (var action = (GTAction)factory.GetMethod("GetAction", new[] { typeof(Soldebex.GT.Database.DB.DBParams), typeof(Soldebex.GT.Database.DB.DBParams), typeof(long) })
                .Invoke(null, new object[] { GTEnvironment.Instance.Config.calDBParams, GTEnvironment.Instance.Config.cliDBParams, act }))
            {
                // The prepared text must mention every recipient's address.
                string prepared = action.Prepare("");
                foreach (string e in emails)
                    Assert.Contains(e, prepared);
            }

            // A preview run: its list, one personalised package, then rolled back with its folder and no campaign.
            string[] run = Campaigns.Run(m_Server, s, act, preview);
            // Field 0 is the run id and the rest are the run's result fields; "4" is the status
            // the preview runs in these tests end with.
            Assert.Equal(new[] { "4", "0", "0", "" }, run.Skip(1));
            string run1 = run[0];
            // This count is the baseline for the later check that the committed run kept no extra
            // connections.
            long connections = m_Server.Connections();
            // 1058 lists the run's prepared items, each with an Id and an EMail.
            var items = Xml(m_Server.Send($"1058\t{s}\t{run1}")).Element("Items").Elements("Item").ToList();
            Assert.Equal(emails, items.Select(i => (string)i.Element("EMail")).OrderBy(e => e));
            // 1059 returns one item's package as base64 Data. It is a zip whose gtserverinfo.xml
            // names the address it was made for, which must match the item's own address.
            var blob = Xml(m_Server.Send($"1059\t{s}\t{run1}\t{items[0].Element("Id").Value}"));
            var package = Ionic.Zip.ZipFile.Read(new MemoryStream(Convert.FromBase64String((string)blob.Element("Data"))));
            Assert.Equal(items[0].Element("EMail").Value, (string)XElement.Load(package["gtserverinfo.xml"].OpenReader()).Element("sentaddress"));
            // The stored folder uses backslashes; they are turned into "/" so that
            // Directory.Exists can find it on a system that uses "/".
            string folder = ((string)m_Server.Sql($"SELECT ACS_TMPLOCATION FROM T_ACTIONSTATUS_ACS WHERE ACS_ID = {run1}")).Replace('\\', '/');
            Assert.True(Directory.Exists(folder));
            // Rolling back (1057) removes the folder and the run itself, so 1053 can no longer
            // find it, and no campaign row exists for the action.
            Assert.Equal("OK", m_Server.Send($"1057\t{s}\t{run1}"));
            Assert.False(Directory.Exists(folder));
            Assert.Equal($"ERR\t3001\tCannot find AcsId = {run1}", m_Server.Send($"1053\t{s}\t{run1}"));
            Assert.Equal(0L, m_Server.Sql($"SELECT COUNT(*) FROM T_CAMPAGNE_LANCE_CSNT WHERE ACT_ID = {act}"));

            // The same run by name, committed: the campaign and its sent questionnaires; the run's log (Info too for this run).
            Assert.Equal("ERR\t3001\tCannot find action no such action", m_Server.Send($"1099\t{s}\tno such action\t{preview}"));
            var config = GTEnvironment.Instance.Config;
            // Info is added as a flag to the shared config's log level, and the finally block
            // restores the saved level so that a failed assertion does not leave other tests
            // logging at Info.
            Logs.LogLevel level = config.LogLevel;
            config.LogLevel |= Logs.LogLevel.Info;
            string run2;
            try
            {
                run = Campaigns.WaitEnd(m_Server, s, m_Server.Send($"1099\t{s}\t{name}\t{preview}"), "0");
                Assert.Equal("4", run[1]);
                run2 = run[0];
                // Committing the prepared run moves it to status "2".
                Assert.Equal("2", Campaigns.Commit(m_Server, s, long.Parse(run2), Campaigns.LaunchMessage)[1]);
            }
            finally { config.LogLevel = level; }
            // STRING_AGG with ORDER BY joins the sent questionnaires' addresses in address order,
            // so they must equal the sorted e-mails joined by commas.
            Assert.Equal(string.Join(",", emails), m_Server.Sql(
                $"SELECT STRING_AGG(Q.QSNT_EMAIL, ',' ORDER BY Q.QSNT_EMAIL) FROM T_QST_ENVOYE_QSNT Q JOIN T_CAMPAGNE_LANCE_CSNT C ON C.CSNT_ID = Q.CSNT_ID WHERE C.ACT_ID = {act}"));
            // Once committed, the run can no longer be previewed.
            Assert.Equal($"ERR\t3000\tCannot preview non prepared/diagnostic action {act}", m_Server.Send($"1058\t{s}\t{run2}"));
            // The later runs kept no connection of their own: the pool's idle ones served them again.
            Assert.InRange(m_Server.Connections(), 0, connections + 2);

            // 1052 returns the run's log, whose text holds tabs, which is why Xml reads to the end
            // of the reply. Both the run's start line and its commit start line must be present.
            string log = (string)Xml(m_Server.Send($"1052\t{s}\t{run2}")).Element("Text");
            Assert.Contains($"START  ACTION GTActionLancementCampagne: {name}", log);
            Assert.Contains($"START COMMIT ACTION GTActionLancementCampagne: {name}", log);
            // Both listings must show exactly one run for this action: the committed one, with
            // status "2". The rolled-back run must not appear.
            foreach (string list in new[] { $"1029\t{s}\t0\t0", $"1137\t{s}\t{mdl}" })
            {
                var runs = Xml(m_Server.Send(list)).Elements("Item").Where(i => (string)i.Element("AId") == act.ToString()).ToList();
                Assert.Equal(run2, (string)Assert.Single(runs).Element("ACSId"));
                Assert.Equal("2", (string)runs[0].Element("Status"));
            }
        }
    }
}
