/*
 * Drives the server's history commands through the shared ServerFixture, whose requests are
 * tab-separated with the command number first and whose replies start with OK, or with ERR and a
 * code. One test inserts action status rows directly with chosen statuses and checks which of them
 * 1075 and 11 delete. The other logs on a replier, then checks the session log listing and purge
 * and who may use them. Each outcome is checked by counting rows in SQL, not by trusting the reply
 * alone.
 */
using System;
using System.IO;
using System.Linq;
using Soldebex.GT;
using Soldebex.GT.Database;
using Xunit;

namespace GT.Tests
{
    /// <summary>The server's history jobs: action history (1075, 11) and session history (1080, 1081).</summary>
    [Collection("server")]
    public class HistoryTests
    {
        readonly ServerFixture m_Server;
        public HistoryTests(ServerFixture server) { m_Server = server; }

        /// <summary>
        /// Inserts an action status row through its sequence and gives its ACS_ID; in these tests
        /// statuses 2 and 3 can be deleted by 1075, and 0 is refused as pending.
        /// </summary>
        long History(int AStatus, string ATmpLocation) => m_Server.Row(GTDBConsts.GTTable.ActionStatus, GTDBConsts.GTSequence.ActionStatus, "ACS_ID",
            ("ACS_STATUS", AStatus), ("MDL_ID", 0L), ("ACT_NAME", "I history"), ("ACS_TMPLOCATION", ATmpLocation));

        /// <summary>
        /// The table and condition are pasted into the SQL text, so callers pass only literal names
        /// and ids; COUNT is converted to long for the asserts.
        /// </summary>
        long Count(string ATable, string AWhere) => Convert.ToInt64(m_Server.Sql($"SELECT COUNT(*) FROM {ATable} WHERE {AWhere}"));

        [Fact]
        public void DeleteHistoryRemovesEndedLinesAndFoldersForceDeleteAlsoPending()
        {
            string session = m_Server.AdminSession();
            string folder = Path.Combine(Path.GetTempPath(), "gt-i-acs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only the ended line gets a real folder, so the folder check below shows the deletion
            // of its ACS_TMPLOCATION; the others carry an empty location.
            long done = History(2, folder), failed = History(3, ""), pending = History(0, ""), kept = History(2, "");

            // A non-number item is skipped, the others deleted with the folder of their action.
            Assert.Equal("OK", m_Server.Send($"1075\t{session}\t<List><Item>{done}</Item><Item>x{kept}</Item><Item>{failed}</Item></List>"));
            Assert.Equal(0, Count("T_ACTIONSTATUS_ACS", $"ACS_ID IN ({done},{failed})"));
            Assert.False(Directory.Exists(folder));
            // A pending action's line is refused (EGtCalDataCannotDeleteHistoPendingOrInProgress, 3022) and nothing of the list deleted.
            Assert.StartsWith("ERR\t3022\t", m_Server.Send($"1075\t{session}\t<List><Item>{kept}</Item><Item>{pending}</Item></List>"));
            // Both lines remain: kept survives the earlier "x"-prefixed item, and although listed
            // before the refused pending line it is not deleted either.
            Assert.Equal(2, Count("T_ACTIONSTATUS_ACS", $"ACS_ID IN ({kept},{pending})"));

            // 11 takes no session and deletes whatever the status.
            Assert.Equal("OK", m_Server.Send($"11\t<List><Item>{pending}</Item><Item>{kept}</Item></List>"));
            Assert.Equal(0, Count("T_ACTIONSTATUS_ACS", $"ACS_ID IN ({kept},{pending})"));
        }

        [Fact]
        public void SessionHistoryListsLogonsAndPurgeEmptiesIt()
        {
            // Eight GUID hex characters make the login unique, since the database is shared across
            // tests and runs.
            string login = "i_replier_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            m_Server.NewUser(login, UserPrivilege.REPLIER);
            // The logon reply is OK, then the session id as its second tab field.
            string replier = m_Server.Logon(100, login, ServerFixture.Password).Split('\t')[1];
            string admin = m_Server.AdminSession();

            // Reply fields are status, total row count and the XML list; offset and count 0 still
            // list both logons below.
            string[] list = m_Server.Send($"1080\t{admin}\t0\t0").Split('\t');
            Assert.Equal("OK", list[0]);
            // The total is the whole session log table, not just this test's rows.
            Assert.Equal(Count("T_SESSIONLOG_SEL", "1=1"), long.Parse(list[1]));
            Assert.Contains($"<Id>{replier}</Id><Login>{login}</Login>", list[2]);
            Assert.Contains($"<Id>{admin}</Id><Login>{ServerFixture.Login}</Login>", list[2]);
            // Offset and count both needed (EGtInvalidParams, 10005); a replier may neither list nor purge (EGtCommandInsufficientRights, 10008).
            Assert.StartsWith("ERR\t10005\t", m_Server.Send($"1080\t{admin}\t0"));
            Assert.StartsWith("ERR\t10008\t", m_Server.Send($"1080\t{replier}\t0\t0"));
            Assert.StartsWith("ERR\t10008\t", m_Server.Send($"1081\t{replier}"));
            // The refused purge left the rows in place.
            Assert.NotEqual(0, Count("T_SESSIONLOG_SEL", "1=1"));

            Assert.Equal("OK", m_Server.Send($"1081\t{admin}"));
            // The purge empties the whole session log, other tests' logons included.
            Assert.Equal(0, Count("T_SESSIONLOG_SEL", "1=1"));
        }
    }
}
