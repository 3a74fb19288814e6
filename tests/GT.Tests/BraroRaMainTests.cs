/*
 * Starts BraroRa through BraroRaUi.Run and inspects its main window. The first test writes two
 * instances, then reads the listed names and the state of the details group. The second test
 * clicks the PostgreSQL entry of each script menu and collects the frmViewScript dialogs through
 * Run's dialog callback.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brarora;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>BraroRa's main window: the instance list, the licence gate and the Options menu.</summary>
    public class BraroRaMainTests
    {
        [Fact]
        public void MainWindowListsInstancesAndDisablesLicenceGatedControls()
        {
            // Both instances share one repository's parameters, and each gets its own free port.
            var repo = TestInstance.Params("gt_h12_repo");
            TestInstance.WriteInstance("H12A", repo, TestInstance.FreePort());
            TestInstance.WriteInstance("H12B", repo, TestInstance.FreePort());
            string[] listed = null;
            bool detailsEnabled = true;
            try
            {
                BraroRaUi.Run(main =>
                {
                    listed = BraroRaUi.Field<ListView>(main, "lvMain").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                    detailsEnabled = BraroRaUi.Field<GroupBox>(main, "gbDet").Enabled;
                });
            }
            finally
            {
                // The folders are deleted before the asserts, so they go even when Run throws.
                Directory.Delete(GTEnvironment.GetDefaultEnvDir("H12A"), true);
                Directory.Delete(GTEnvironment.GetDefaultEnvDir("H12B"), true);
            }
            Assert.Contains("H12A", listed);
            Assert.Contains("H12B", listed);
            // Messages[0] is the licence message that Run waits for before starting the body,
            // since no licence is installed.
            Assert.Equal("No licence is installed.", BraroRaUi.Messages[0]);
            Assert.False(detailsEnabled);
        }

        [Fact]
        public void OptionsShowsCreationAndDeletionScriptOfAServerType()
        {
            var shown = new System.Collections.Generic.List<string>();
            BraroRaUi.Run(main =>
            {
                foreach (string menu in new[] { "tsmiShowInitScript", "tsmiShowDeleteScript" })
                    BraroRaUi.Field<ToolStripMenuItem>(main, menu).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "PostgreSQL").PerformClick();
            },
            dialog =>
            {
                // Returning false leaves other forms alone. Returning true makes Run's timer close
                // the dialog, so shown keeps the menu order: creation first, then deletion.
                if (!(dialog is frmViewScript)) return false;
                shown.Add(dialog.Text + "\n" + BraroRaUi.Field<TextBox>(dialog, "tbScript").Text);
                return true;
            });
            Assert.StartsWith("Creation script - PostgreSQL\nCREATE", shown[0]);
            Assert.Contains("CREATE TABLE T_USER_USR", shown[0]);
            Assert.StartsWith("Deletion script - PostgreSQL\n", shown[1]);
            Assert.Contains("DROP TABLE IF EXISTS T_USER_USR", shown[1]);
        }
    }
}
