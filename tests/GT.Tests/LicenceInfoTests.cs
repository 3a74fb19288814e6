/*
 * Sends 1149 on an administrator session and expects the no-licence error, the code taken from
 * EGtNoLicenceInstalled itself so no literal number is needed.
 */
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>1149 licence info, which reads the instance's licence.</summary>
    [Collection("server")]
    public class LicenceInfoTests
    {
        readonly ServerFixture m_Server;
        public LicenceInfoTests(ServerFixture server) { m_Server = server; }

        [Fact]
        public void LicenceInfoAnswersTheLicenceError()
        {
            Assert.StartsWith("ERR\t" + new EGtNoLicenceInstalled().ErrCode() + "\t", m_Server.Send("1149\t" + m_Server.AdminSession()));
        }
    }
}
