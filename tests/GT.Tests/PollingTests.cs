using System;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The poller's jobs over TCP: status (5, 16), log list (1077), view (1079) and delete (1078).</summary>
    [Collection("server")]
    public class PollingTests
    {
        readonly ServerFixture m_Server;
        public PollingTests(ServerFixture server) { m_Server = server; }

        long Poll(int AStatus, string AText) => HistoryTests.Row(m_Server, GTDBConsts.GTTable.Poller, GTDBConsts.GTSequence.Poller, "POL_ID",
            ("POL_START", (object)DateTime.UtcNow), ("POL_END", DateTime.UtcNow), ("POL_STATUS", AStatus), ("POL_TEXT", AText));

        long Count(string AWhere) => Convert.ToInt64(m_Server.Sql("SELECT COUNT(*) FROM T_POLLER_POL WHERE " + AWhere));

        [Fact]
        public void PollerLogsListViewStatusAndDelete()
        {
            string session = m_Server.AdminSession();
            long warned = Poll(3, "I poll <warned>"), failed = Poll(2, "I poll failed");

            Assert.Equal("OK\t0", m_Server.Send("5"));
            Assert.Equal("OK\t3", m_Server.Send("16\t" + warned));
            Assert.Equal("OK\t2", m_Server.Send("16\t" + failed));
            // EGtInvalidParams (10005) for a non-number, EGtCalDataNotFound (3001) for an unknown poll.
            Assert.StartsWith("ERR\t10005\t", m_Server.Send("16\tx"));
            Assert.StartsWith("ERR\t3001\t", m_Server.Send("16\t-5"));

            string[] list = m_Server.Send($"1077\t{session}\t0\t0").Split('\t');
            Assert.Equal("OK", list[0]);
            Assert.Equal(Count("1=1"), long.Parse(list[1]));
            Assert.Contains($"<Id>{warned}</Id>", list[2]);
            Assert.Contains($"<Id>{failed}</Id>", list[2]);

            Assert.Equal("OK\t<root><Text>I poll &lt;warned&gt;</Text></root>", m_Server.Send($"1079\t{session}\t{warned}").Replace("\r\n", "").Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", ""));
            Assert.StartsWith("ERR\t3001\t", m_Server.Send($"1079\t{session}\t-5"));

            Assert.Equal("OK", m_Server.Send($"1078\t{session}\t{warned}"));
            Assert.Equal(0, Count("POL_ID = " + warned));
            Assert.Equal(1, Count("POL_ID = " + failed));
            Assert.Equal("OK", m_Server.Send($"1078\t{session}\t0"));
            Assert.Equal(0, Count("1=1"));
        }
    }
}
