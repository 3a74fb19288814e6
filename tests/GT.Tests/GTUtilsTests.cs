/*
 * Checks GTUtils.exe, run under Mono, by what it leaves under the GTServer key of the local
 * machine registry: the LicRight value, and InstN values under an Instances subkey. The
 * constructor creates the key before each test, and Dispose deletes LicRight and the Instances
 * tree after it, so every test starts without them. Tests of the registry collection run one at a
 * time because they share this key. Exit code 0 means success and 1 an error.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GT.Tests
{
    [Collection("registry")]
    public class GTUtilsTests : System.IDisposable
    {
        const string GTKey = @"SOFTWARE\Soldebex\GTServer";

        public GTUtilsTests()
        {
            // The GTServer key is the installer's: create it as it would.
            Registry.LocalMachine.CreateSubKey(GTKey).Dispose();
        }

        public void Dispose()
        {
            // Opened writable so the deletions below are allowed; passing false makes each
            // deletion do nothing when the value or subkey is absent.
            using (var k = Registry.LocalMachine.OpenSubKey(GTKey, true))
            {
                k.DeleteValue("LicRight", false);
                k.DeleteSubKeyTree("Instances", false);
            }
        }

        static object Value(string sub, string name)
        {
            // A null sub reads the GTServer key itself; a missing subkey gives null through k?, so
            // a deleted Instances tree reads as no value.
            using (var k = Registry.LocalMachine.OpenSubKey(sub == null ? GTKey : GTKey + "\\" + sub))
                return k?.GetValue(name);
        }

        [Fact]
        public void KeyFileSetsLicRight()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "12", "ABCDEFGHIJKL", "1" });
            Assert.Equal(0, Run.Mono("GTUtils.exe", "\"" + file + "\"", out _));
            Assert.Equal("ABCDEFGHIJKL", Value(null, "LicRight"));
        }

        [Fact]
        public void KeyWithRights2ClearsInstances()
        {
            Assert.Equal(0, Run.Mono("GTUtils.exe", "5 MYINST", out _));
            Assert.Equal("MYINST", Value("Instances", "Inst5"));
            Assert.Equal(0, Run.Mono("GTUtils.exe", "KEY12 5 2", out _));
            Assert.Equal("KEY12", Value(null, "LicRight"));
            Assert.Null(Value("Instances", "Inst5"));
        }

        [Fact]
        public void SlotIsSetThenRemoved()
        {
            Assert.Equal(0, Run.Mono("GTUtils.exe", "3 MYINST", out _));
            Assert.Equal("MYINST", Value("Instances", "Inst3"));
            // A value made only of backslashes removes the slot instead of being stored.
            Assert.Equal(0, Run.Mono("GTUtils.exe", "3 \\\\\\\\", out _));
            Assert.Null(Value("Instances", "Inst3"));
        }

        [Theory]
        [InlineData("KEY12 4 1")]   // the key's length is not the given length
        [InlineData("64 MYINST")]   // instance numbers stop at 63
        public void ErrorsExitOne(string args)
        {
            Assert.Equal(1, Run.Mono("GTUtils.exe", args, out _));
        }
    }
}
