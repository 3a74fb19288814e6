using System.Linq;
using System.Windows.Forms;
using Brarora;
using Xunit;
using static GT.Tests.BraroRaUi;

namespace GT.Tests
{
    /// <summary>
    /// The Repository and Client database tabs of BraroRa on H13A, through their buttons: the GUI
    /// fields, the instance lock and the database list (DBServer's init/test/drop/upgrade
    /// themselves are in RepositoryTests).
    /// </summary>
    public class BraroRaDatabaseTests
    {
        [Fact]
        public void RepositoryAndClientTabButtons()
        {
            WriteH13A();
            RunSta(() =>
            {
                using (frmMain f = OpenMain("H13A"))
                using (var mb = new MessageBoxes())
                {
                    Click(f, "btnDBRepoListdatabase_Click");
                    Assert.Contains("gt_h13_cli", Field<ComboBox>(f, "cbDBRepoDatabase").Items.Cast<string>());
                    Click(f, "btnInitRepo_Click");
                    Click(f, "btnRepoTest_Click");
                    Click(f, "btnCliTest_Click");
                    Click(f, "btnDropTables_Click");
                    Assert.Equal(new[] { Text("strInitConf"), Text("strInited"), string.Format(Text("strCOkVerIs"), 31),
                        Text("strCOk"), Text("strDelConf"), Text("strRepoDeleted") }, mb.Texts);
                }
            });
            Assert.Equal(0L, TestInstance.Scalar("gt_h13_repo", "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'public'"));
        }
    }
}
