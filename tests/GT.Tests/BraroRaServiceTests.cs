using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Brarora;
using Soldebex.GT;
using Xunit;

namespace GT.Tests
{
    /// <summary>The instance H14A on its own repository, for BraroRa's instance list.</summary>
    public class H14Instance : IDisposable
    {
        public const string Name = "H14A", Database = "gt_h14_a";
        public readonly int Port = TestInstance.FreePort();
        public H14Instance()
        {
            TestInstance.WriteInstance(Name, TestInstance.CreateRepository(Database), Port);
        }

        public void Dispose()
        {
            Directory.Delete(GTEnvironment.GetDefaultEnvDir(Name).Replace('\\', '/'), true);
            Npgsql.NpgsqlConnection.ClearAllPools();
            TestInstance.Scalar("postgres", $"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
        }
    }

    /// <summary>BraroRa's instance context menu (services, console start) and the state icon that GTServer's UDP notices set.</summary>
    public class BraroRaServiceTests : IClassFixture<H14Instance>
    {
        readonly H14Instance m_Inst;
        public BraroRaServiceTests(H14Instance inst) { m_Inst = inst; }

        /// <summary>frmMain loaded as frmMain_Load does it (instances listed, UDP listeners started), with H14A's row.</summary>
        static void WithMain(Action<frmMain, ListViewItem> action)
        {
            BraroRaUi.EnsureEntryAssembly();
            BraroRaUi.RunSta(() =>
            {
                var f = new frmMain();
                try
                {
                    // Handles as once shown: UDPListener invokes on the form, the list selects on its own.
                    Assert.NotEqual(IntPtr.Zero, f.Handle);
                    BraroRaUi.Call(f, "frmMain_Load", null, EventArgs.Empty);
                    var lv = BraroRaUi.Field<ListView>(f, "lvMain");
                    var item = lv.Items.Cast<ListViewItem>().Single(i => i.Text == H14Instance.Name);
                    Assert.NotEqual(IntPtr.Zero, lv.Handle);
                    lv.SelectedItems.Clear();   // frmMain_Load selected the first row
                    item.Selected = true;
                    action(f, item);
                }
                finally
                {
                    BraroRaUi.Call(f, "frmMain_FormClosed", null, null);
                    BraroRaUi.Field<Form>(f, "afrmSplash").Dispose();
                    f.Dispose();
                }
            });
        }

        [Fact]
        public void ServiceActionsEndInGTServerErrors()
        {
            string logDir = GTEnvironment.GetDefaultLogDir(H14Instance.Name).Replace('\\', '/');
            if (Directory.Exists(logDir)) Directory.Delete(logDir, true);
            WithMain((f, item) =>
            {
                // No service is installed (service manager stand-in): remove runs GTServer.exe -u, which cannot reach one.
                Assert.Equal(12, BraroRaUi.Call(f, "RemoveService", H14Instance.Name, null));
                // Console start: GTServer.exe -c H14A, not waited on; with no licence it stops at the licence check.
                BraroRaUi.Call(f, "tsmiConsoleStart_Click", null, EventArgs.Empty);
            });
            string log = "";
            for (var sw = Stopwatch.StartNew(); !log.Contains("Invalid instance License Key") && sw.Elapsed.TotalSeconds < 60; Thread.Sleep(500))
                log = Directory.Exists(logDir) ? string.Concat(Directory.GetFiles(logDir, "*.log").Select(File.ReadAllText)) : "";
            Assert.Contains("Invalid instance License Key: No licence installed.", log);
        }

        [Fact]
        public void UdpStartingNoticeSetsStateIcon()
        {
            WithMain((f, item) =>
            {
                Assert.Equal(0, item.ImageIndex);
                // As GTEnvironment.Start sends it.
                using (var client = new UdpClient())
                {
                    client.Connect(IPAddress.Loopback, m_Inst.Port);
                    byte[] message = Encoding.UTF8.GetBytes("Starting 0" + "\t" + H14Instance.Name);
                    client.Send(message, message.Length);
                }
                for (var sw = Stopwatch.StartNew(); item.ImageIndex == 0 && sw.Elapsed.TotalSeconds < 10; Thread.Sleep(20))
                    Application.DoEvents();
                // Started outside any service (none is installed): the instance is shown as held by another process.
                Assert.Equal(2, item.ImageIndex);
            });
        }
    }
}
