using System;
using System.Text;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// Action types run through 1026 (and 1056 where they preview) behind the licence check
    /// (issue 15 job 3: launch, Excel calculation, close campaign, SQL, restitution launch, combined, mass users).
    /// </summary>
    [Collection("server")]
    public class ActionTypeRunTests
    {
        readonly ServerFixture m_Server;
        public ActionTypeRunTests(ServerFixture server) { m_Server = server; }

        static string Unique(string APrefix) => APrefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        [Fact]
        public void LaunchSendsOnePersonalisedQuestionnairePerRecipient()
        {
            string session = m_Server.AdminSession();
            // Without a statement date the run ends in error.
            string name = Unique("launch");
            long act = Campaigns.InsertAction(m_Server, session, 0, name, Models.InsertQst(m_Server, name), Campaigns.LaunchAction(m_Server, name));
            string[] run = Campaigns.Run(m_Server, session, act, "<Root/>");
            Assert.Equal(new[] { "3", "Missing or invalid statement date" }, new[] { run[1], run[4] });

            m_Server.Smtp.ClearReceivedEmail();
            var c = Campaigns.Launch(m_Server, session, Unique("launch"), new DateTime(2026, 6, 30));
            AssertMailedPackages(c, false);
        }

        [Fact]
        public void RestitutionLaunchMailsPreviewPackages()
        {
            m_Server.Smtp.ClearReceivedEmail();
            var c = Campaigns.Launch(m_Server, m_Server.AdminSession(), Unique("restit"), new DateTime(2026, 6, 30), 1, 7);
            AssertMailedPackages(c, true);
        }

        /// <summary>The campaign row (a restitution's or not), then one sent questionnaire and one mail per recipient,
        /// with the package personalised for both (a restitution's opens as a preview).</summary>
        void AssertMailedPackages(Campaigns.Campaign c, bool ARestitution)
        {
            Assert.Equal(ARestitution, m_Server.Sql($"SELECT csnt_restitution FROM t_campagne_lance_csnt WHERE csnt_id = {c.CampaignId} AND mdl_id = {c.ModelId} AND csnt_datearrete = '{c.Date}'"));
            var mails = m_Server.Smtp.ReceivedEmail;
            Assert.Equal(Models.People.Length, mails.Length);
            foreach (string[] p in Models.People)
            {
                long qsnt = Convert.ToInt64(m_Server.Sql($"SELECT qsnt_id FROM t_qst_envoye_qsnt WHERE csnt_id = {c.CampaignId} AND qsnt_email = '{p[0]}'"));
                var mail = Assert.Single(mails, m => m.ToAddresses[0].Address == p[0]);
                Assert.Equal("Survey " + p[1], mail.Headers["Subject"]);
                Assert.Contains("Hello " + p[2], mail.MessageParts[0].BodyData);
                var package = Ionic.Zip.ZipFile.Read(new System.IO.MemoryStream(Campaigns.Attachment(mail, ".qstx")));
                var info = System.Xml.Linq.XElement.Load(package["gtserverinfo.xml"].OpenReader());
                Assert.Equal(p[0], (string)info.Element("sentaddress"));
                Assert.Equal(qsnt.ToString("X"), (string)info.Attribute("qsntId"));
                Assert.Equal(ARestitution ? "1" : "0", (string)info.Attribute("ForcePreview"));
            }
        }

        [Fact]
        public void CombinedActionAnswersTheLicenceError()
        {
            string session = m_Server.AdminSession(), licence = new EGtNoLicenceInstalled().ErrCode().ToString();
            long model = Models.InsertQst(m_Server, Unique("mdl"));
            Assert.StartsWith($"ERR\t{licence}\t", m_Server.Send($"1033\t{session}\t8\t{Unique("comb")}\t\t{model}\t0\t1\t<Root><Action><List/></Action></Root>"));
            // A combined action's row written by the test (its insert is licence-gated): its run ends in the licence error.
            long act = m_Server.WithDB(db =>
            {
                long id = db.GetNextSequenceVal(GTDBConsts.GTSequence.Action);
                using (var cmd = db.CreateInsertCommand(GTDBConsts.GTTable.Action, "ACT_ID", "ACT_NAME", "MDL_ID", "ACT_TYPE", "ACT_CONFIG", "ACT_NONEXEC", "ACT_VISIBLE"))
                {
                    object[] values = { id, Unique("comb"), model, 8, Encoding.UTF8.GetBytes("<Action><List/></Action>"), 0, 1 };
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters[i].Value = values[i];
                    cmd.ExecuteNonQuery();
                }
                return id;
            });
            string[] run = Campaigns.Run(m_Server, session, act, "<Root><DateArrete>2026-06-30</DateArrete></Root>");
            Assert.Equal(new[] { "3", licence }, new[] { run[1], run[2] });
        }

        [Fact]
        public void SqlActionRunsItsStatement()
        {
            string session = m_Server.AdminSession();
            long model = Models.InsertQst(m_Server, Unique("mdl"));
            string table = Unique("sqlrows");
            m_Server.Sql($"CREATE TABLE {table} (id INT, label VARCHAR(20))");
            // The config check of the SQL action: an empty statement is refused at insert.
            Assert.StartsWith("ERR\t", m_Server.Send($"1033\t{session}\t5\t{Unique("sql")}\t\t{model}\t0\t1\t<Root><Action><SQL></SQL></Action></Root>"));

            long act = Campaigns.InsertAction(m_Server, session, 5, Unique("sql"), model,
                $"<Action><SQL>INSERT INTO {table} VALUES (1, 'one'), (2, 'two')</SQL></Action>");
            string[] run = Campaigns.Run(m_Server, session, act, "<Root/>");
            Assert.Equal("2", run[1]);
            Assert.Equal(2L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM {table} WHERE (id = 1 AND label = 'one') OR (id = 2 AND label = 'two')")));
        }

        [Fact]
        public void MassUserActionCreatesUsersAndMailsThem()
        {
            string session = m_Server.AdminSession();
            long model = Models.InsertQst(m_Server, Unique("mdl"));
            string table = Unique("massusers"), tag = Unique("u");
            m_Server.Sql($"CREATE TABLE {table} (login VARCHAR(40), email VARCHAR(60), first VARCHAR(20), last VARCHAR(20))");
            m_Server.Sql($"INSERT INTO {table} VALUES ('{tag}a', '{tag}a@example.org', 'Ann', 'Able'), ('{tag}b', '{tag}b@example.org', 'Bob', 'Baker'), ('{tag}c', 'not an address', 'Cy', 'Cole')");
            string message = Campaigns.Message(0, "Account [[USER_LOGIN]]", "Password [[USER_PASSWORD]]");
            long act = Campaigns.InsertAction(m_Server, session, 9, Unique("mass"), model,
                $"<Action><UserCreation><Table>{table}</Table><Login>login</Login><EMail>email</EMail><Firstname>first</Firstname><Lastname>last</Lastname>{message}</UserCreation></Action>");
            m_Server.Smtp.ClearReceivedEmail();
            string[] run = Campaigns.Run(m_Server, session, act, "<Root/>");

            // Two users with their names and mails; the bad address skipped with a warning.
            Assert.Equal(new[] { "2", "0", "1" }, new[] { run[1], run[2], run[3] });
            Assert.Equal("Ann Able", m_Server.Sql($"SELECT usr_firstname || ' ' || usr_lastname FROM t_user_usr WHERE usr_login = '{tag}a' AND usr_email = '{tag}a@example.org'"));
            Assert.Equal(0L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM t_user_usr WHERE usr_login = '{tag}c'")));
            Assert.Contains("invalid email not an address", (string)m_Server.Sql($"SELECT acs_fulllog FROM t_actionstatus_acs WHERE acs_id = {run[0]}"));
            var mails = m_Server.Smtp.ReceivedEmail;
            Assert.Equal(2, mails.Length);
            Assert.Contains(mails, m => m.ToAddresses[0].Address == $"{tag}b@example.org" && m.Headers["Subject"] == $"Account {tag}b");

            // Issue 12 item 7: with no login column the login is the e-mail.
            m_Server.Sql($"UPDATE {table} SET email = '{tag}d@example.org' WHERE login = '{tag}c'");
            act = Campaigns.InsertAction(m_Server, session, 9, Unique("mass"), model,
                $"<Action><UserCreation><Table>{table}</Table><Login></Login><EMail>email</EMail><Firstname>first</Firstname><Lastname>last</Lastname>{message}</UserCreation></Action>");
            m_Server.Smtp.ClearReceivedEmail();
            Assert.Equal("2", Campaigns.Run(m_Server, session, act, "<Root/>")[1]);
            Assert.Equal("Cy Cole", m_Server.Sql($"SELECT usr_firstname || ' ' || usr_lastname FROM t_user_usr WHERE usr_login = '{tag}d@example.org'"));
            Assert.Equal($"Account {tag}d@example.org", Assert.Single(m_Server.Smtp.ReceivedEmail).Headers["Subject"]);
        }
    }
}
