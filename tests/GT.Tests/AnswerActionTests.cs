using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>Issue 15 job 3, the action types on answers and answer rights: each inserted by 1033 and run through 1026.</summary>
    [Collection("server")]
    public class AnswerActionTests
    {
        readonly ServerFixture m_Server;
        public AnswerActionTests(ServerFixture server) { m_Server = server; }

        /// <summary>1026 answers ACK with the run's status row and runs the action in the background: its end status, error text.</summary>
        (int status, string error) Run(string session, long action, string parameters)
        {
            string[] ack = m_Server.Send($"1026\t{session}\t{action}\t{parameters}").Split('\t');
            Assert.Equal("ACK", ack[0]);
            var watch = Stopwatch.StartNew();
            while (true)
            {
                int status = Convert.ToInt32(m_Server.Sql("SELECT ACS_STATUS FROM T_ACTIONSTATUS_ACS WHERE ACS_ID = @V0", long.Parse(ack[1])));
                if (status > 1 || watch.Elapsed.TotalSeconds > 60)
                    return (status, Convert.ToString(m_Server.Sql("SELECT ACS_ERRORTEXT FROM T_ACTIONSTATUS_ACS WHERE ACS_ID = @V0", long.Parse(ack[1]))));
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void RemoveAnswerRightsDropsTheReplierLinksOfTheTablesAddresses()
        {
            string admin = m_Server.AdminSession(), tag = DateTime.UtcNow.Ticks.ToString(), table = "Rights" + tag;
            long[] models = { Models.InsertXls(m_Server, "Rights" + tag), Models.InsertXls(m_Server, "Rights bis" + tag) };
            // Two repliers of both models and a manager, as a launch and the users' creation leave them.
            string Mail(string who) => who + tag + "@example.org";
            long[] users = m_Server.WithDB(db => new[] { "r1", "r2", "mgr" }.Select(who => User.InsertDB(db, who + tag, ServerFixture.Password,
                who == "mgr" ? UserPrivilege.MANAGER : UserPrivilege.REPLIER, "", "", Mail(who), false, who, "Rights", GTEnvironment.Instance.Config.PasswordPolicy)).ToArray());
            long replier = m_Server.WithDB(db => User.GrpIdFromPrivilege(db, UserPrivilege.REPLIER));
            foreach (long u in users)
                foreach (long m in models)
                    m_Server.Sql("INSERT INTO T_L_MGU (USR_ID, MDL_ID, GRP_ID) VALUES (@V0, @V1, @V2)", u, m, replier);
            bool Linked(long u, long m) => Convert.ToInt32(m_Server.Sql("SELECT COUNT(*) FROM T_L_MGU WHERE USR_ID = @V0 AND MDL_ID = @V1 AND GRP_ID = @V2", u, m, replier)) == 1;
            // The client table of the addresses whose rights go: a replier, the manager, an address of no user, an empty row.
            m_Server.Sql($"CREATE TABLE \"{table}\" (\"EMail\" VARCHAR(100))");
            m_Server.Sql($"INSERT INTO \"{table}\" VALUES (@V0), (@V1), (@V2), (NULL)", Mail("r1"), Mail("mgr"), Mail("nobody"));

            string config = new XElement("root", new XElement("Action", new XElement("UserRemoveAnswerRight", new XElement("Table", table), new XElement("EMail", "EMail")))).ToString();
            // EGtActionInvalidConfig: the action's config has no UserRemoveAnswerRight.
            Assert.Equal("ERR\t7001\tInvalid configuration", m_Server.Send($"1033\t{admin}\t10\tNo table {tag}\t\t{models[0]}\t0\t1\t<root><Action/></root>").TrimEnd('\t'));
            string[] inserted = m_Server.Send($"1033\t{admin}\t10\tRights {tag}\t\t{models[0]}\t0\t1\t{config}").Split('\t');
            Assert.Equal("OK", inserted[0]);

            var (status, error) = Run(admin, long.Parse(inserted[1]), "<root/>");
            Assert.Equal((int)Soldebex.GT.Actions.GTAction.Status.PartialyExecuted, status);
            Assert.Equal($"User {users[2]} is not a candidate for answer right removal", error.Trim());
            Assert.False(Linked(users[0], models[0]));
            Assert.True(Linked(users[0], models[1]) && Linked(users[1], models[0]) && Linked(users[2], models[0]));
        }
    }
}
