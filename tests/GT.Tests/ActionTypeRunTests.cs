/*
 * Integration tests that run each action type against the shared server fixture and check the
 * results in database rows, in the mail held by the fixture's SMTP capture and in the attached
 * files. Each test makes its own model, table and action names with Unique, so tests can share one
 * database without clashing. Tests that count mail clear the capture first, so only mail from the
 * step under test is counted. Runs are started through Campaigns.Run, and each test reads its
 * outcome from the string fields that call returns. The launch and restitution tests share
 * AssertMailedPackages, which matches each person in Models.People to one sent-questionnaire row
 * and one mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>
    /// Action types run through 1026 (and 1056 where they preview) behind the licence check
    /// (launch, Excel calculation, close campaign, SQL, restitution launch, combined, mass users).
    /// </summary>
    [Collection("server")]
    public class ActionTypeRunTests
    {
        /// <summary>
        /// Shared through the "server" collection, so these tests run one at a time against the
        /// same server, and rows one test leaves behind stay visible to the others.
        /// </summary>
        readonly ServerFixture m_Server;
        public ActionTypeRunTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// The "N" format has no dashes, so the result can go into the table names built below; ten
        /// hex digits keep names distinct across tests and repeated runs.
        /// </summary>
        static string Unique(string APrefix) => APrefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        [Fact]
        public void LaunchSendsOnePersonalisedQuestionnairePerRecipient()
        {
            string session = m_Server.AdminSession();
            // Without a statement date the run ends in error.
            string name = Unique("launch");
            // The third argument is the action type number; elsewhere in this class, 2 goes with
            // Excel configs, 4 with close, 5 with SQL, 8 with combined and 9 with user creation.
            long act = Campaigns.InsertAction(m_Server, session, 0, name, Models.InsertQst(m_Server, name), Campaigns.LaunchAction(m_Server, name));
            // "<Root/>" carries no DateArrete, so this run has no date to launch with.
            string[] run = Campaigns.Run(m_Server, session, act, "<Root/>");
            // Field 1 is the run state, which these tests expect to be "3" on error and "2" on
            // success; field 4 holds the message.
            Assert.Equal(new[] { "3", "Missing or invalid statement date" }, new[] { run[1], run[4] });

            // Cleared after the failed run so that the exact count in AssertMailedPackages covers
            // only this launch.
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
            // Assert.Equal compares this as an object, so the column must come back as a boolean
            // equal to ARestitution, not as 0 or 1.
            Assert.Equal(ARestitution, m_Server.Sql($"SELECT csnt_restitution FROM t_campagne_lance_csnt WHERE csnt_id = {c.CampaignId} AND mdl_id = {c.ModelId} AND csnt_datearrete = '{c.Date}'"));
            var mails = m_Server.Smtp.ReceivedEmail;
            // An exact count, so an extra mail to anyone fails the test as surely as a missing
            // one.
            Assert.Equal(Models.People.Length, mails.Length);
            foreach (string[] p in Models.People)
            {
                // The row's id is checked against the package's qsntId below, which ties each mail
                // to its own questionnaire row.
                long qsnt = Convert.ToInt64(m_Server.Sql($"SELECT qsnt_id FROM t_qst_envoye_qsnt WHERE csnt_id = {c.CampaignId} AND qsnt_email = '{p[0]}'"));
                var mail = Assert.Single(mails, m => m.ToAddresses[0].Address == p[0]);
                Assert.Equal("Survey " + p[1], mail.Headers["Subject"]);
                Assert.Contains("Hello " + p[2], mail.MessageParts[0].BodyData);
                var package = Ionic.Zip.ZipFile.Read(new System.IO.MemoryStream(Campaigns.Attachment(mail, ".qstx")));
                var info = System.Xml.Linq.XElement.Load(package["gtserverinfo.xml"].OpenReader());
                Assert.Equal(p[0], (string)info.Element("sentaddress"));
                // The id is written as uppercase hex, so 255 must appear as "FF".
                Assert.Equal(qsnt.ToString("X"), (string)info.Attribute("qsntId"));
                // Only a restitution's package is expected to open as a preview.
                Assert.Equal(ARestitution ? "1" : "0", (string)info.Attribute("ForcePreview"));
            }
        }

        [Fact]
        public void ExcelCalculationMailsOneRecomputedWorkbookPerEntity()
        {
            string session = m_Server.AdminSession(), name = Unique("xlcal"), figures = name + "_fig";
            // The template: sheet Data filled with the rows, sheet Calc summing their amounts (column D, after the recipients' three).
            var template = new XSSFWorkbook();
            template.CreateSheet("Data");
            // The sum covers Data rows 2 to 50, so the check below holds only while the figure
            // rows fit in that range.
            template.CreateSheet("Calc").CreateRow(0).CreateCell(0).SetCellFormula("SUM(Data!D2:D50)");
            var ms = new MemoryStream();
            template.Write(ms, true);
            long model = Models.Insert(m_Server, Models.ModelXml(name, name + ".xlsx", ms.ToArray()));
            m_Server.Sql($"CREATE TABLE {figures} (entity VARCHAR(50), amount INT)");
            // North has two amounts (10 and 20) and South has one (5); each recipient's workbook
            // should get only its own entity's rows.
            m_Server.Sql($"INSERT INTO {figures} VALUES ('North', 10), ('North', 20), ('South', 5)");
            string config = Models.Recipients(m_Server, name + "_rcp") + $"<Tables><Table><Name>{figures}</Name><SheetName>Data</SheetName></Table></Tables>";
            // The cutting axes of the files' path must be diffusion axes.
            Assert.Contains("Invalid cutting axes", m_Server.Send($"1033\t{session}\t2\t{name}\t\t{model}\t0\t1\t<Root><Action>{config}<Params><FullGeneratedFilesPath>r_[[name]].xlsx</FullGeneratedFilesPath></Params></Action></Root>"));

            // The file name is cut on [[entity]], so each recipient's attachment is named r_
            // followed by their entity.
            long act = Campaigns.InsertAction(m_Server, session, 2, name, model, $"<Action>{config}<Params><FullGeneratedFilesPath>r_[[entity]].xlsx</FullGeneratedFilesPath><DoZipFiles>0</DoZipFiles></Params></Action>");
            m_Server.Smtp.ClearReceivedEmail();
            // With Preview set, the run stops in state "4" and sends nothing; the mails go out
            // only when Commit is called with the run id from field 0.
            string[] run = Campaigns.Run(m_Server, session, act, "<Root><Preview>1</Preview>" + Campaigns.Message(6, "Figures [[entity]]", "For [[name]]") + "</Root>");
            Assert.Equal("4", run[1]);
            Assert.Empty(m_Server.Smtp.ReceivedEmail);
            Assert.Equal("2", Campaigns.Commit(m_Server, session, long.Parse(run[0]), "<Root/>")[1]);

            var mails = m_Server.Smtp.ReceivedEmail;
            Assert.Equal(Models.People.Length, mails.Length);
            foreach (string[] p in Models.People)
            {
                var mail = Assert.Single(mails, m => m.ToAddresses[0].Address == p[0]);
                Assert.Equal("Figures " + p[1], mail.Headers["Subject"]);
                var book = new XSSFWorkbook(new MemoryStream(Campaigns.Attachment(mail, $"r_{p[1]}.xlsx")));
                ISheet data = book.GetSheet("Data");
                var amounts = new List<double>();
                // Row 0 is the header row; cell 1 holds the entity and cell 3 (column D) the
                // amount, after the recipients' three columns.
                for (int r = 1; r <= data.LastRowNum; r++)
                {
                    Assert.Equal(p[1], data.GetRow(r).GetCell(1).StringCellValue);
                    amounts.Add(data.GetRow(r).GetCell(3).NumericCellValue);
                }
                // Distinct values are compared, so a figure row repeated in the sheet still
                // passes.
                Assert.Equal(p[1] == "North" ? new[] { 10.0, 20.0 } : new[] { 5.0 }, amounts.Distinct().OrderBy(a => a));
                // The formula cell must hold a recomputed value; with North's rows written once
                // each, that is 30.
                Assert.Equal(amounts.Sum(), book.GetSheet("Calc").GetRow(0).GetCell(0).NumericCellValue);
            }
        }

        [Fact]
        public void CloseCampaignClosesNotifiesAndMailsTheRecipients()
        {
            string session = m_Server.AdminSession(), name = Unique("close");
            var c = Campaigns.Launch(m_Server, session, name, new DateTime(2026, 5, 31));
            // A viewer of the model (group 4, Visualiseur), given by the test's own row.
            long viewer = m_Server.NewUser(Unique("viewer"), UserPrivilege.VALIDATOR);
            // The model link is written directly, so this viewer is the one who should get the
            // close notification.
            m_Server.Sql($"INSERT INTO t_l_mgu (usr_id, mdl_id, grp_id) VALUES ({viewer}, {c.ModelId}, 4)");
            // The close action the model was inserted with.
            long act = Convert.ToInt64(m_Server.Sql($"SELECT act_id FROM t_action_act WHERE mdl_id = {c.ModelId} AND act_type = 4"));
            // This run string is reused below for the second close, so both runs target the same
            // campaign date.
            string run = $"<Root><DateArrete>{c.Date}</DateArrete>{Campaigns.Message(4, "Closed [[entity]]", "Thanks [[name]]")}</Root>";
            m_Server.Smtp.ClearReceivedEmail();
            Assert.Equal("2", Campaigns.Run(m_Server, session, act, run)[1]);

            // The closedtime filter means the status check also requires a close time to be set.
            Assert.Equal((long)CampaignStatus.Closed, Convert.ToInt64(m_Server.Sql($"SELECT csnt_status FROM t_campagne_lance_csnt WHERE csnt_id = {c.CampaignId} AND csnt_closedtime IS NOT NULL")));
            Assert.Equal(1L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM t_notification_ntf WHERE ntf_cid = {c.CampaignId} AND usr_id_to = {viewer} AND ntf_type = {(int)NotificationType.CLOSED_PUBLICATION}")));
            var mails = m_Server.Smtp.ReceivedEmail;
            Assert.Equal(Models.People.Length, mails.Length);
            foreach (string[] p in Models.People)
                Assert.Equal("Closed " + p[1], Assert.Single(mails, m => m.ToAddresses[0].Address == p[0]).Headers["Subject"]);

            // Closing it again is refused in the run's log, and sends nothing.
            m_Server.Smtp.ClearReceivedEmail();
            // The second run's log is looked up through its id in field 0.
            string[] again = Campaigns.Run(m_Server, session, act, run);
            Assert.Contains("already closed", (string)m_Server.Sql($"SELECT acs_fulllog FROM t_actionstatus_acs WHERE acs_id = {again[0]}"));
            Assert.Empty(m_Server.Smtp.ReceivedEmail);
        }

        [Fact]
        public void CombinedActionAnswersTheLicenceError()
        {
            // The expected code comes from the exception type itself, so the test follows its
            // value.
            string session = m_Server.AdminSession(), licence = new EGtNoLicenceInstalled().ErrCode().ToString();
            long model = Models.InsertQst(m_Server, Unique("mdl"));
            // Insert command 1033 with type 8 is refused before any row is written, and the answer
            // begins with ERR and the licence code.
            Assert.StartsWith($"ERR\t{licence}\t", m_Server.Send($"1033\t{session}\t8\t{Unique("comb")}\t\t{model}\t0\t1\t<Root><Action><List/></Action></Root>"));
            // A combined action's row written by the test (its insert is licence-gated): its run ends in the licence error.
            long act = m_Server.Row(GTDBConsts.GTTable.Action, GTDBConsts.GTSequence.Action, "ACT_ID", ("ACT_NAME", Unique("comb")), ("MDL_ID", model),
                ("ACT_TYPE", 8), ("ACT_CONFIG", Encoding.UTF8.GetBytes("<Action><List/></Action>")), ("ACT_NONEXEC", 0), ("ACT_VISIBLE", 1));
            // The action row written by hand lets the run reach the licence check, whose code is
            // expected in field 2.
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
            // A statement that fails on an unknown table ends the run in error, and what it did before is rolled back.
            long act = Campaigns.InsertAction(m_Server, session, 5, Unique("sql"), model,
                $"<Action><SQL>INSERT INTO {table} VALUES (0, 'zero'); INSERT INTO {table}_none VALUES (0)</SQL></Action>");
            Assert.Equal("3", Campaigns.Run(m_Server, session, act, "<Root/>")[1]);
            // A count of 0 shows that the first insert was undone when the second failed.
            Assert.Equal(0L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM {table}")));

            act = Campaigns.InsertAction(m_Server, session, 5, Unique("sql"), model,
                $"<Action><SQL>INSERT INTO {table} VALUES (1, 'one'), (2, 'two')</SQL></Action>");
            Assert.Equal("2", Campaigns.Run(m_Server, session, act, "<Root/>")[1]);
            // Only exact id and label pairs are counted, so 2 means both rows were written as
            // given.
            Assert.Equal(2L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM {table} WHERE (id = 1 AND label = 'one') OR (id = 2 AND label = 'two')")));
        }

        [Fact]
        public void MassUserActionCreatesUsersAndMailsThem()
        {
            string session = m_Server.AdminSession();
            long model = Models.InsertQst(m_Server, Unique("mdl"));
            string table = Unique("massusers"), tag = Unique("u");
            m_Server.Sql($"CREATE TABLE {table} (login VARCHAR(40), email VARCHAR(60), first VARCHAR(20), last VARCHAR(20))");
            // The third row's address is not valid, so only two users are expected.
            m_Server.Sql($"INSERT INTO {table} VALUES ('{tag}a', '{tag}a@example.org', 'Ann', 'Able'), ('{tag}b', '{tag}b@example.org', 'Bob', 'Baker'), ('{tag}c', 'not an address', 'Cy', 'Cole')");
            string message = Campaigns.Message(0, "Account [[USER_LOGIN]]", "Password [[USER_PASSWORD]]");
            long act = Campaigns.InsertAction(m_Server, session, 9, Unique("mass"), model,
                $"<Action><UserCreation><Table>{table}</Table><Login>login</Login><EMail>email</EMail><Firstname>first</Firstname><Lastname>last</Lastname>{message}</UserCreation></Action>");
            m_Server.Smtp.ClearReceivedEmail();
            string[] run = Campaigns.Run(m_Server, session, act, "<Root/>");

            // Two users with their names and mails; the bad address skipped with a warning.
            Assert.Equal(new[] { "2", "0", "1" }, new[] { run[1], run[2], run[3] });
            Assert.Equal("Ann Able", m_Server.Sql($"SELECT usr_firstname || ' ' || usr_lastname FROM t_user_usr WHERE usr_login = '{tag}a' AND usr_email = '{tag}a@example.org'"));
            // The row with the bad address must not create a user.
            Assert.Equal(0L, Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM t_user_usr WHERE usr_login = '{tag}c'")));
            Assert.Contains("invalid email not an address", (string)m_Server.Sql($"SELECT acs_fulllog FROM t_actionstatus_acs WHERE acs_id = {run[0]}"));
            var mails = m_Server.Smtp.ReceivedEmail;
            Assert.Equal(2, mails.Length);
            Assert.Contains(mails, m => m.ToAddresses[0].Address == $"{tag}b@example.org" && m.Headers["Subject"] == $"Account {tag}b");

            // With no login column the login is the e-mail.
            m_Server.Sql($"UPDATE {table} SET email = '{tag}d@example.org' WHERE login = '{tag}c'");
            // An empty Login element makes the login the e-mail address.
            act = Campaigns.InsertAction(m_Server, session, 9, Unique("mass"), model,
                $"<Action><UserCreation><Table>{table}</Table><Login></Login><EMail>email</EMail><Firstname>first</Firstname><Lastname>last</Lastname>{message}</UserCreation></Action>");
            m_Server.Smtp.ClearReceivedEmail();
            // Row c now has a valid address, so it should create a user whose login is that
            // address.
            Assert.Equal("2", Campaigns.Run(m_Server, session, act, "<Root/>")[1]);
            Assert.Equal("Cy Cole", m_Server.Sql($"SELECT usr_firstname || ' ' || usr_lastname FROM t_user_usr WHERE usr_login = '{tag}d@example.org'"));
            // The test expects only one mail in this run, for row c.
            Assert.Equal($"Account {tag}d@example.org", Assert.Single(m_Server.Smtp.ReceivedEmail).Headers["Subject"]);
        }
    }
}
