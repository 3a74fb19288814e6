using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace GT.Tests
{
    /// <summary>Commands 6 and 7: the questionnaire client's installer SetupAnswer.exe that lies beside the server's exe.</summary>
    [Collection("server")]
    public class AnswerSetupTests
    {
        readonly ServerFixture m_Server;
        public AnswerSetupTests(ServerFixture server) { m_Server = server; }

        [Fact]
        public void AnswerVersionAndSetupAreThoseOfTheFileBesideTheExe()
        {
            // The server's folder is its entry assembly's: BraroRa's, where GTServer.exe and SetupAnswer.exe lie too.
            BraroRaUi.EnsureEntryAssembly();
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SetupAnswer.exe");
            var version = FileVersionInfo.GetVersionInfo(file);
            // Built with the common version, the server's.
            Assert.Equal(FileVersionInfo.GetVersionInfo(Path.Combine(BraroRaUi.BinDir, "GTServer.exe")).ProductVersion, version.ProductVersion);
            Assert.Equal($"OK\tVersion {version.ProductMajorPart}.{version.ProductMinorPart}.{version.ProductBuildPart}b{version.ProductPrivatePart}", m_Server.Send("6"));

            string[] setup = m_Server.Send("7").Split('\t');
            Assert.Equal("OK", setup[0]);
            XElement root = XElement.Parse(setup[1]);
            Assert.Equal("SetupAnswer.exe", (string)root.Element("BlobName"));
            Assert.Equal(File.ReadAllBytes(file), Convert.FromBase64String((string)root.Element("Data")));
        }
    }
}
