using System;
using Brarora;
using Microsoft.Win32;
using Xunit;

namespace GT.Tests
{
    /// <summary>BraroRa's Key menu: installing a key (frmKey over frmLicMan) and assigning a licence slot (frmLicense, frmInstSel).</summary>
    [Collection("registry")]
    public class BraroRaLicenceTests : IDisposable
    {
        const string GTKey = @"SOFTWARE\Soldebex\GTServer";
        const int Slot = 14;

        public BraroRaLicenceTests()
        {
            // The GTServer key is the installer's: create it as it would.
            Registry.LocalMachine.CreateSubKey(GTKey).Dispose();
        }

        public void Dispose()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(GTKey + @"\Instances", true))
                k?.DeleteValue("Inst" + Slot, false);
        }

        [Fact]
        public void RefusedKeyEndsInLicenceNotFound()
        {
            // Random bytes in the key's frame (encrypted key, IV, data): decoded, they are no licence.
            var rnd = new Random(14);
            Func<int, string> b64 = n => { var b = new byte[n]; rnd.NextBytes(b); return Convert.ToBase64String(b); };
            string blob = "----- BEGIN GTLIC DATA2 RECV -----\r\n" + b64(32).TrimEnd('=') + b64(32).TrimEnd('=') + b64(96)
                + "\r\n----- END GTLIC DATA2 RECV -----";
            BraroRaUi.RunSta(() =>
            {
                using (var man = new frmLicMan(frmMain.SuiteName))
                using (var key = new frmKey("H14-FINGERPRINT", 0))
                {
                    // frmKey.btnKey_Click's exchange: Next to the key step, the key pasted, then what it decodes.
                    BraroRaUi.Call(man, "frmLicMan_Load", null, EventArgs.Empty);
                    BraroRaUi.Call(man, "btnNext_Click", null, EventArgs.Empty);
                    BraroRaUi.Field<System.Windows.Forms.TextBox>(man, "tbLicMan").Text = blob;
                    string xml = BraroRaUi.Field<string>(man, "sxmlout");
                    Assert.NotNull(xml);
                    Assert.Equal(BraroRaUi.Text("strLicNotFound"), BraroRaUi.Call(key, "ReadLicence", xml));
                    // OK stays off, so frmMain never writes a licence from it.
                    Assert.False(BraroRaUi.Field<System.Windows.Forms.Button>(key, "btnOk").Enabled);
                }
            });
        }

        [Fact]
        public void SlotAssignmentWritesInstanceSlotThroughGTUtils()
        {
            BraroRaUi.EnsureEntryAssembly();
            // What frmLicense.LicAffectInst runs once frmInstSel is OK, then what tsmiLicRemoveInst_Click runs.
            Assert.Equal(0, frmMain.UpdateReg(Slot, "H14A", IntPtr.Zero, out string err));
            Assert.Equal("H14A", SlotValue());
            Assert.Equal(0, frmMain.UpdateReg(Slot, "\\\\", IntPtr.Zero, out err));
            Assert.Null(SlotValue());
        }

        static object SlotValue()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(GTKey + @"\Instances"))
                return k?.GetValue("Inst" + Slot);
        }
    }
}
