/*
 * Drives BraroRa's instance forms on an STA thread through BraroRaUi.Run, then checks the result
 * on disk by loading the written Env.xml with GTEnvConfig. Each test copies the form values it
 * needs into locals inside the Run body and asserts on them only once Run returns, when the main
 * window has closed and its files are written. Each test removes its instance folder in a finally
 * block, so a failed assert still cleans up.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brarora;
using Soldebex.GT;
using Soldebex.GT.Processes;
using Xunit;
using static GT.Tests.BraroRaUi;

namespace GT.Tests
{
    /// <summary>BraroRa's instance jobs: new instance (name, wizard), edit, reload, save and delete.</summary>
    public class BraroRaInstanceTests
    {
        /// <summary>Fills the wizard's repository ("Repo") or client ("Cli") database page with the local PostgreSQL.</summary>
        static void FillDatabasePage(frmInstWiz w, string page, string database)
        {
            // Control names are built from the page, so "Repo" gives cbDBRepoType, tbDBRepoLogin
            // and so on. Single throws if the type combo holds no POSTGRESQL entry, or more than
            // one.
            var type = Field<ComboBox>(w, "cbDB" + page + "Type");
            type.SelectedItem = type.Items.Cast<DBServer>().Single(s => s.Name() == "POSTGRESQL");
            Field<ComboBox>(w, "cbDB" + page + "Server").Text = TestInstance.PgHost;
            Field<TextBox>(w, "tbDB" + page + "Login").Text = TestInstance.PgUser;
            Field<TextBox>(w, "tbDB" + page + "Pwd").Text = TestInstance.PgPassword;
            Field<ComboBox>(w, "cbDB" + page + "Database").Text = database;
        }

        [Fact]
        public void NewInstanceWizardOkWritesEnvXmlThatGTEnvConfigLoads()
        {
            // This free port is written into Env.xml and compared with cfg.ServerPort afterwards.
            int port = TestInstance.FreePort();
            // The defaults are the failing values, so if the Run body stops early, the asserts
            // below fail instead of passing.
            bool backslashRefused = false, companionsFound = false;
            DialogResult named = DialogResult.None, finished = DialogResult.None;
            try
            {
                Run(main =>
                {
                    // File > New instance: the name first, then the wizard filled as tsmiNewInstance_Click does.
                    var name = new frmInstanceName(main.BaseDir, main.InstList);
                    name.Show();
                    // A backslash in the name must disable OK. The valid name is typed next, so
                    // that OK can be clicked.
                    Field<TextBox>(name, "tbInstName").Text = "H12\\W";
                    backslashRefused = !Field<Button>(name, "btnOk").Enabled;
                    Field<TextBox>(name, "tbInstName").Text = "H12W";
                    Click(name, "btnOk_Click");
                    named = name.DialogResult;

                    // The wizard gets the main window's network interfaces and database types.
                    // Without them, FillDatabasePage's Single has no POSTGRESQL to pick, and
                    // SelectedIndex 0 has nothing to select.
                    var w = new frmInstWiz(main, "H12W");
                    foreach (string combo in new[] { "cbNetworkInterface", "cbDBRepoType", "cbDBCliType" })
                        Field<ComboBox>(w, combo).Items.AddRange(Field<ComboBox>(main, combo).Items.Cast<object>().ToArray());
                    Field<ComboBox>(w, "cbNetworkInterface").SelectedIndex = 0;
                    w.Show();
                    companionsFound = Field<Button>(w, "btnNext").Enabled;  // Transpo, QstTools, CalGetMail beside BraroRa.exe
                    Field<NumericUpDown>(w, "nudPortNum").Value = port;
                    Click(w, "btnNext_Click");                         // general -> security
                    Click(w, "btnNext_Click");                         // security -> repository
                    FillDatabasePage(w, "Repo", "gt_h12_wiz");
                    Click(w, "btnNext_Click");                         // -> client database
                    FillDatabasePage(w, "Cli", "gt_h12_cli");
                    Click(w, "btnNext_Click");                         // -> mail
                    Field<TextBox>(w, "tbConsoAddr").Text = "h12@example.com";
                    // What btnSenderConf_Click keeps when the sender dialog says OK.
                    w.GetType().GetField("MailSender", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(w, new GTMailSMTP());
                    Field<TextBox>(w, "tbSenderConf").Text = "SMTP";
                    Click(w, "btnNext_Click");                         // OK
                    finished = w.DialogResult;
                });
                // Comparing a tuple reports both flags in one failure.
                Assert.Equal((true, true), (backslashRefused, companionsFound));
                Assert.Equal(DialogResult.OK, named);
                Assert.Equal(DialogResult.OK, finished);
                // Reads back the file the wizard wrote in the default environment folder for H12W.
                var cfg = new GTEnvConfig(Path.Combine(GTEnvironment.GetDefaultEnvDir("H12W"), "Env.xml"));
                Assert.Equal(port, cfg.ServerPort);
                Assert.Equal("POSTGRESQL", cfg.calDBParams.TypeName);
                Assert.Contains("Database=gt_h12_wiz", cfg.calDBParams.ConnectionString);
                Assert.Contains("Database=gt_h12_cli", cfg.cliDBParams.ConnectionString);
                // Env.xml holds the password encrypted; decrypting it must give the typed
                // password.
                Assert.Equal(TestInstance.PgPassword, EncryptionHelper.Decrypt(cfg.calDBParams.Password));
                Assert.Equal("h12@example.com", cfg.Mails.ConsoAddress);
                Assert.Equal("SMTP", cfg.Mails.Sender.ClassName());
            }
            finally
            {
                // The folder may not exist if the wizard stopped before writing it.
                if (Directory.Exists(GTEnvironment.GetDefaultEnvDir("H12W")))
                    Directory.Delete(GTEnvironment.GetDefaultEnvDir("H12W"), true);
            }
        }

        [Fact]
        public void SaveKeepsBakEnvAndWritesTheChangeThenDeleteRemovesTheInstance()
        {
            // newPort is only written into Env.xml and never bound, so for example 50000 gives
            // 50001.
            int oldPort = TestInstance.FreePort(), newPort = oldPort + 1;
            string file = TestInstance.WriteInstance("H12C", TestInstance.Params("gt_h12_repo"), oldPort);
            string dir = Path.GetDirectoryName(file);
            int loaded = 0, reloaded = 0;
            GTEnvConfig saved = null, backup = null;
            bool listedAfterDelete = true;
            try
            {
                Run(main =>
                {
                    var list = Field<ListView>(main, "lvMain");
                    // Selecting the row and double-clicking it loads H12C's settings into the
                    // detail controls, nudPortNum among them.
                    list.Items.Cast<ListViewItem>().Single(i => i.Text == "H12C").Selected = true;
                    Click(main, "lvMain_DoubleClick");
                    var port = Field<NumericUpDown>(main, "nudPortNum");
                    loaded = (int)port.Value;
                    port.Value = newPort;
                    // Reload must discard the unsaved newPort and show the file's oldPort again.
                    Click(main, "tsmiReloadConf_Click");
                    reloaded = (int)port.Value;
                    // The port is set again because the reload reset it.
                    port.Value = newPort;
                    Click(main, "tsmiSaveConf_Click");
                    saved = new GTEnvConfig(file);
                    // BakEnv.xml must still hold the settings from before the save, so its
                    // ServerPort is oldPort.
                    backup = new GTEnvConfig(Path.Combine(dir, "BakEnv.xml"));
                    Click(main, "tsmiDelConf_Click");                  // its confirmation is answered OK
                    listedAfterDelete = list.Items.Cast<ListViewItem>().Any(i => i.Text == "H12C");
                });
                Assert.Equal(oldPort, loaded);
                Assert.Equal(oldPort, reloaded);
                Assert.Equal(newPort, saved.ServerPort);
                Assert.Equal(TestInstance.PgPassword, EncryptionHelper.Decrypt(saved.calDBParams.Password));
                Assert.Equal(oldPort, backup.ServerPort);
                Assert.False(File.Exists(file));
                Assert.False(listedAfterDelete);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
