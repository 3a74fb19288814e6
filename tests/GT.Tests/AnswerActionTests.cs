/*
 * Tests action types that work on answers and answer rights: removing answer rights (10), closing
 * and opening questionnaires (11), reminders (3), integration (1) and restitution (6). Each test
 * builds its data through the shared fixture, inserts the action with Campaigns.InsertAction and
 * runs it with Campaigns.Run. The test then checks the run's reply fields, with field 1 as the
 * status, field 2 as an error code and field 4 as the message, along with the rows written or the
 * mails caught by the fixture's SMTP server. A tick count taken from the current UTC time keeps
 * table and model names apart from those of other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The action types on answers and answer rights: each inserted by 1033 and run through 1026.</summary>
    [Collection("server")]
    public class AnswerActionTests
    {
        /// <summary>
        /// The fixture is shared by the collection: its database, SMTP catcher and config persist
        /// between the tests.
        /// </summary>
        readonly ServerFixture m_Server;
        public AnswerActionTests(ServerFixture server) { m_Server = server; }

        [Fact]
        public void RemoveAnswerRightsDropsTheReplierLinksOfTheTablesAddresses()
        {
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString(), table = "Rights" + tag;
            long[] models = { Models.InsertXls(m_Server, "Rights" + tag), Models.InsertXls(m_Server, "Rights bis" + tag) };
            // Two repliers of both models and a manager, as a launch and the users' creation leave them.
            string Mail(string who) => who + tag + "@example.org";
            // Three users are created: r1 and r2 as repliers and mgr as a manager, all with tagged
            // addresses.
            long[] users = new[] { "r1", "r2", "mgr" }.Select(who => m_Server.NewUser(who + tag, who == "mgr" ? UserPrivilege.MANAGER : UserPrivilege.REPLIER, Mail(who))).ToArray();
            long replier = m_Server.WithDB(db => User.GrpIdFromPrivilege(db, UserPrivilege.REPLIER));
            // Every user is linked to both models with the replier group, making six links; Linked
            // later checks for exactly one of them.
            foreach (long u in users)
                foreach (long m in models)
                    m_Server.Sql("INSERT INTO T_L_MGU (USR_ID, MDL_ID, GRP_ID) VALUES (@V0, @V1, @V2)", u, m, replier);
            bool Linked(long u, long m) => Convert.ToInt32(m_Server.Sql("SELECT COUNT(*) FROM T_L_MGU WHERE USR_ID = @V0 AND MDL_ID = @V1 AND GRP_ID = @V2", u, m, replier)) == 1;
            // The client table of the addresses whose rights go: a replier, the manager, an address of no user, an empty row.
            m_Server.Sql($"CREATE TABLE \"{table}\" (\"EMail\" VARCHAR(100))");
            // The values go in as parameters @V0 to @V2, followed by a NULL row that has no
            // address at all.
            m_Server.Sql($"INSERT INTO \"{table}\" VALUES (@V0), (@V1), (@V2), (NULL)", Mail("r1"), Mail("mgr"), Mail("nobody"));

            // The config names the client table and the column that holds the e-mail addresses.
            string config = new XElement("Action", new XElement("UserRemoveAnswerRight", new XElement("Table", table), new XElement("EMail", "EMail"))).ToString();
            // EGtActionInvalidConfig: the action's config has no UserRemoveAnswerRight.
            Assert.Equal("ERR\t7001\tInvalid configuration", m_Server.Send($"1033\t{admin}\t10\tNo table {tag}\t\t{models[0]}\t0\t1\t<root><Action/></root>").TrimEnd('\t'));
            // The action is created on the first model only, so links on the second model must
            // survive.
            long action = Campaigns.InsertAction(m_Server, admin, 10, "Rights " + tag, models[0], config);

            string[] run = Campaigns.Run(m_Server, admin, action, "<Root/>");
            // The manager is listed but cannot lose a replier right, so the run only partly
            // succeeds.
            Assert.Equal(((int)Soldebex.GT.Actions.GTAction.Status.PartialyExecuted).ToString(), run[1]);
            // The message names the manager's user id.
            Assert.Equal($"User {users[2]} is not a candidate for answer right removal", run[4].Trim());
            // Only r1's link on the first model goes. Its link on the second model, r2's link (r2
            // is not in the table) and the manager's link all stay.
            Assert.False(Linked(users[0], models[0]));
            Assert.True(Linked(users[0], models[1]) && Linked(users[1], models[0]) && Linked(users[2], models[0]));
        }

        [Fact]
        public void OpenCloseQuestionnaireClosesTheCampaignsThenOpensTheSelectedEntity()
        {
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString();
            var c = Campaigns.Launch(m_Server, admin, "OpenClose" + tag, new DateTime(2026, 3, 31));
            // Maps each recipient's address to the id of their sent questionnaire.
            var sent = Answers.Sent(m_Server, c.CampaignId);
            long answer = Answers.Answer(m_Server, sent[Models.People[0][0]], Models.People[0][0], new Dictionary<string, string> { ["amount"] = "5" });
            // The close and open actions each get their own recipients table (suffix _oc1 or _oc0)
            // and differ only in Close.
            string Action(int close) => $"<Action>{Models.Recipients(m_Server, c.Table + "_oc" + close)}<Close>{close}</Close><PastAndFuture>1</PastAndFuture></Action>";
            long closing = Campaigns.InsertAction(m_Server, admin, 11, "Close " + tag, c.ModelId, Action(1)),
                opening = Campaigns.InsertAction(m_Server, admin, 11, "Open " + tag, c.ModelId, Action(0));
            // Reads a sent questionnaire's refusal flag; 1 means closed.
            int Refused(string mail) => Convert.ToInt32(m_Server.Sql("SELECT QSNT_REFUSREPONSE FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = @V0", sent[mail]));

            // Another statement date has no campaign.
            string[] none = Campaigns.Run(m_Server, admin, closing, "<Root><DateArrete>2026-04-30</DateArrete></Root>");
            // Status 3 with the message telling that no campaign matches the date.
            Assert.Equal("3", none[1]);
            Assert.StartsWith("No campaign for the Model", none[4]);

            // Closing at the campaign's date marks every sent questionnaire refused, and Ann's
            // existing answer gets refusal status 2.
            Assert.Equal("2", Campaigns.Run(m_Server, admin, closing, $"<Root><DateArrete>{c.Date}</DateArrete></Root>")[1]);
            Assert.All(Models.People, p => Assert.Equal(1, Refused(p[0])));
            Assert.Equal(2, Convert.ToInt32(m_Server.Sql("SELECT QANS_REFUSSTATUS FROM T_QST_REPONSE_QANS WHERE QANS_ID = @V0", answer)));

            // Opening the entity North only: the kernel line's values as the sent questionnaire keeps them.
            string north = Encoding.UTF8.GetString((byte[])m_Server.Sql("SELECT QSNT_KV_AXES_VALUES FROM T_QST_ENVOYE_QSNT WHERE QSNT_ID = @V0", sent[Models.People[0][0]]));
            // The stored XML can begin with a byte-order mark, which is trimmed so that the parse
            // starts at the element.
            var vs = XElement.Parse(north.TrimStart('\uFEFF'));
            // The kernel's VS element carries North's axis values, so only that entity is opened.
            Assert.Equal("2", Campaigns.Run(m_Server, admin, opening, $"<Root><DateArrete>{c.Date}</DateArrete><Kernel>{new XElement("VS", vs.Elements())}</Kernel></Root>")[1]);
            // The first two people's questionnaires reopen, while the third person's stays
            // refused.
            Assert.Equal(new[] { 0, 0, 1 }, Models.People.Select(p => Refused(p[0])));
            // Ann's answer loses its refusal status as well.
            Assert.Equal(0, Convert.ToInt32(m_Server.Sql("SELECT QANS_REFUSSTATUS FROM T_QST_REPONSE_QANS WHERE QANS_ID = @V0", answer)));
        }

        [Fact]
        public void ReminderMailsOnlyTheEntitiesWithoutAnswer()
        {
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString();
            var c = Campaigns.Launch(m_Server, admin, "Reminder" + tag, new DateTime(2026, 4, 30));
            var sent = Answers.Sent(m_Server, c.CampaignId);
            // Ann answers for the entity North; South (Eve) has not answered.
            Answers.Answer(m_Server, sent[Models.People[0][0]], Models.People[0][0], new Dictionary<string, string> { ["amount"] = "7" });
            // A type 3 reminder that sends without the questionnaire attached.
            long reminder = Campaigns.InsertAction(m_Server, admin, 3, "Remind " + tag, c.ModelId, "<Action><Params><AttachQst>0</AttachQst></Params></Action>");

            // Automatic selection with no criterion selects nothing (EGtInvalidParams).
            m_Server.Smtp.ClearReceivedEmail();
            string[] nothing = Campaigns.Run(m_Server, admin, reminder, $"<Root><DateArrete>{c.Date}</DateArrete><AutoSelect>1</AutoSelect></Root>");
            // Status 3 with error code 10005.
            Assert.Equal(new[] { "3", "10005" }, nothing.Skip(1).Take(2));
            Assert.Equal("Nothing to select", nothing[4]);

            // The subject carries the entity placeholder, which each mail fills with its own
            // entity.
            string message = Campaigns.Message(5, $"Reminder [[{Models.Entity}]] {tag}", "Please answer");
            // Asking for entities without an answer leaves only South, since North has Ann's
            // answer.
            Assert.Equal("2", Campaigns.Run(m_Server, admin, reminder,
                $"<Root><DateArrete>{c.Date}</DateArrete><AutoSelect>1</AutoSelect><AutoSelectNoAnswers>1</AutoSelectNoAnswers>{message}</Root>")[1]);
            // Exactly one mail is sent, to the third person, with South put into the subject.
            var mail = Assert.Single(m_Server.Smtp.ReceivedEmail);
            Assert.Equal(Models.People[2][0], mail.ToAddresses.Single().Address);
            Assert.Equal($"Reminder South {tag}", mail.Headers["Subject"]);
        }

        [Fact]
        public void IntegrationWritesTheAnswersIntoTheClientTable()
        {
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString(), table = "intg" + tag;
            var c = Campaigns.Launch(m_Server, admin, "Integration" + tag, new DateTime(2026, 5, 31));
            var sent = Answers.Sent(m_Server, c.CampaignId);
            long[] answers = {
                Answers.Answer(m_Server, sent[Models.People[0][0]], Models.People[0][0], new Dictionary<string, string> { ["amount"] = "5", ["comment"] = "north" }),
                Answers.Answer(m_Server, sent[Models.People[2][0]], Models.People[2][0], new Dictionary<string, string> { ["amount"] = "9", ["comment"] = "south" }) };
            // The client table holds North already: its amount is updated, South's line added.
            m_Server.Sql($"CREATE TABLE {table} (entity VARCHAR(50) PRIMARY KEY, amount NUMERIC(10,2), comment VARCHAR(50))");
            m_Server.Sql($"INSERT INTO {table} VALUES ('North', 1, 'old')");
            // The config matches rows on the entity axis and updates only amount.
            // AddDataForNonExistingKeys 1 adds rows for entities that are missing from the table.
            string config = $"<Action><ExportParams><Mode>0</Mode><UseValidationAxes>1</UseValidationAxes><ValidationStatus>0</ValidationStatus></ExportParams>" +
                $"<Compartments><Compartment idx=\"0\" eef=\"0\"><TableName>{table}</TableName><MO/><PB/><TR/><Integration type=\"1\">" +
                $"<KeyAxes><Axis>{Models.Entity}</Axis></KeyAxes><UpdateAxes><Axis>amount</Axis></UpdateAxes><AddDataForNonExistingKeys>1</AddDataForNonExistingKeys>" +
                "</Integration></Compartment></Compartments></Action>";
            long integration = Campaigns.InsertAction(m_Server, admin, 1, "Integrate " + tag, c.ModelId, config);

            // A date with no campaign ends in status 3.
            string[] none = Campaigns.Run(m_Server, admin, integration, "<Root><DateArrete>2026-06-30</DateArrete></Root>");
            Assert.Equal("3", none[1]);

            string[] run = Campaigns.Run(m_Server, admin, integration, $"<Root><DateArrete>{c.Date}</DateArrete></Root>");
            // On failure, every reply field is shown joined by "|".
            Assert.True(run[1] == "2", string.Join("|", run));
            // North's amount goes from 1 to 5. Its comment stays "old" because comment is not an
            // update axis. South's row is new, with amount 9.
            Assert.Equal(5m, Convert.ToDecimal(m_Server.Sql($"SELECT amount FROM {table} WHERE entity = @V0", "North")));
            Assert.Equal("old", m_Server.Sql($"SELECT comment FROM {table} WHERE entity = @V0", "North"));
            Assert.Equal(9m, Convert.ToDecimal(m_Server.Sql($"SELECT amount FROM {table} WHERE entity = @V0", "South")));
            // Both integrated answers get an integration time.
            Assert.All(answers, a => Assert.NotEqual(DBNull.Value, m_Server.Sql("SELECT QANS_INTEGRATIONTIME FROM T_QST_REPONSE_QANS WHERE QANS_ID = @V0", a)));
        }

        [Fact]
        public void RestitutionMailsEachRecipientAWorkbookOfTheirValues()
        {
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString(), table = "rest" + tag;
            long model = Models.InsertQst(m_Server, "Restitution" + tag);
            // The values restituted, one line an entity (as an integration leaves them).
            m_Server.Sql($"CREATE TABLE {table} (entity VARCHAR(50) PRIMARY KEY, amount NUMERIC(10,2))");
            m_Server.Sql($"INSERT INTO {table} VALUES ('North', 5), ('South', 9)");
            // The recipients table is table + "_rcp". The run sends mails and does not zip the
            // files.
            string config = $"<Action>{Models.Recipients(m_Server, table + "_rcp")}<Compartments><Compartment><TableName>{table}</TableName><MO/><PB/><TR/></Compartment></Compartments>" +
                "<Params><DoSendMails>1</DoSendMails><DoZipFiles>0</DoZipFiles></Params></Action>";
            long restitution = Campaigns.InsertAction(m_Server, admin, 6, "Restitute " + tag, model, config);
            // The subject takes the entity and the body takes the person's name, so each mail can
            // be checked against its recipient.
            string message = Campaigns.Message(6, $"Figures [[{Models.Entity}]] {tag}", $"For [[{Models.Name}]]");

            Assert.Equal("3", Campaigns.Run(m_Server, admin, restitution, $"<Root>{message}</Root>")[1]);  // no statement date

            m_Server.Smtp.ClearReceivedEmail();
            // A preview prepares the run (status 4) without sending any mail.
            string[] prepared = Campaigns.Run(m_Server, admin, restitution, $"<Root><DateArrete>2026-06-30</DateArrete><Preview>1</Preview>{message}</Root>");
            Assert.Equal("4", prepared[1]);
            Assert.Empty(m_Server.Smtp.ReceivedEmail);
            // Committing sends one mail per person.
            Assert.Equal("2", Campaigns.Commit(m_Server, admin, long.Parse(prepared[0]), message)[1]);
            var mails = m_Server.Smtp.ReceivedEmail;
            Assert.Equal(Models.People.Length, mails.Length);
            foreach (string[] p in Models.People)
            {
                // Each person must receive exactly one mail, and its subject must carry their own
                // entity.
                var mail = Assert.Single(mails, m => m.ToAddresses[0].Address == p[0]);
                Assert.Equal($"Figures {p[1]} {tag}", mail.Headers["Subject"]);
                // The workbook's row 0 is the header and row 1 is the recipient's line. Columns
                // are found by header name, so their order does not matter. amount is read as text
                // and parsed with the invariant culture.
                var sheet = new NPOI.XSSF.UserModel.XSSFWorkbook(new MemoryStream(Campaigns.Attachment(mail, ".xlsx"))).GetSheetAt(0);
                var header = sheet.GetRow(0).Cells.Select(x => x.StringCellValue).ToList();
                var row = sheet.GetRow(1);
                Assert.Equal(p[1], row.GetCell(header.IndexOf(Models.Entity)).StringCellValue);
                Assert.Equal(p[1] == "North" ? 5m : 9m, decimal.Parse(row.GetCell(header.IndexOf("amount")).StringCellValue, System.Globalization.CultureInfo.InvariantCulture));
            }

            // With mails off, a line without an address is produced too.
            m_Server.Sql($"INSERT INTO {table}_rcp VALUES ('', 'West', 'Nobody')");
            long quiet = Campaigns.InsertAction(m_Server, admin, 6, "Restitute quietly " + tag, model, config.Replace("<DoSendMails>1", "<DoSendMails>0"));
            // The run with mails turned off still ends in status 4, with the address-less line
            // included.
            Assert.Equal("4", Campaigns.Run(m_Server, admin, quiet, $"<Root><DateArrete>2026-07-31</DateArrete><Preview>1</Preview>{message}</Root>")[1]);
        }
    }
}
