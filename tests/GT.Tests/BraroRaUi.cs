using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Resources;
using System.Windows.Forms;
using Brarora;
using Npgsql;
using Soldebex.GT;

namespace GT.Tests
{
    /// <summary>Drives BraroRa's forms from a test: STA thread, private handlers, Mono's message boxes.</summary>
    static class BraroRaUi
    {
        public static void RunSta(Action AAction)
        {
            Exception error = null;
            var t = new Thread(() => { try { AAction(); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!t.Join(180000)) throw new TimeoutException("UI thread");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static object Call(object AObj, string AMethod, params object[] AArgs)
        {
            try
            {
                return AObj.GetType().GetMethod(AMethod, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(AObj, AArgs);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Clicks a button through its Click handler, as the user does.</summary>
        public static void Click(object AForm, string AHandler) => Call(AForm, AHandler, null, EventArgs.Empty);

        public static T Field<T>(object AObj, string AName)
            => (T)AObj.GetType().GetField(AName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(AObj);

        /// <summary>BraroRa's message text (in the culture of the test).</summary>
        public static string Text(string AKey) => new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly).GetString(AKey);

        public static object Scalar(string ADatabase, string ASql)
        {
            using (var conn = new NpgsqlConnection($"Host=127.0.0.1;Username=postgres;Password=postgres;Database={ADatabase}"))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(ASql, conn)) return cmd.ExecuteScalar();
            }
        }

        /// <summary>Instance H13A: Env.xml with the repository on gt_h13_repo, the client database on gt_h13_cli (both empty).</summary>
        public static string WriteH13A()
        {
            NpgsqlConnection.ClearAllPools(); // pooled connections of an earlier test would stop the drop
            TestInstance.CreateDatabase("gt_h13_repo");
            TestInstance.CreateDatabase("gt_h13_cli");
            string file = TestInstance.WriteInstance("H13A", TestInstance.Params("gt_h13_repo"), TestInstance.FreePort());
            var cfg = new GTEnvConfig(file);
            TestInstance.Params("gt_h13_cli").CopyTo(cfg.cliDBParams);
            cfg.SaveToXml(file);
            return file;
        }

        /// <summary>
        /// frmMain with only AInstance listed and loaded, as RefreshEnvList and a click in the list
        /// do (without the other instances of the machine).
        /// </summary>
        public static frmMain OpenMain(string AInstance)
        {
            FormRunner.EnsureEntryAssembly();
            var f = new frmMain();
            Field<Form>(f, "afrmSplash").Close();
            Call(f, "InitDBServer");
            f.BaseDir = GTEnvironment.GetDefaultDir();
            string env = Path.Combine(GTEnvironment.GetDefaultEnvDir(AInstance), "Env.xml");
            f.InstList.Add(new Instance(AInstance, new GTEnvConfig(env)));
            Field<ListView>(f, "lvMain").Items.Add(new ListViewItem(new[] { AInstance, File.ReadAllText(env) }));
            Call(f, "LoadInstance", 0);
            return f;
        }
    }

    /// <summary>
    /// Answers Mono's message boxes while a handler runs on this thread: keeps their text and
    /// presses OK (so OK/Cancel questions are accepted).
    /// </summary>
    sealed class MessageBoxes : IDisposable
    {
        public readonly List<string> Texts = new List<string>();
        readonly System.Windows.Forms.Timer m_Timer = new System.Windows.Forms.Timer { Interval = 100 };

        public MessageBoxes()
        {
            m_Timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (f.GetType().Name != "MessageBoxForm" || !f.Visible) continue;
                    Texts.Add(BraroRaUi.Field<string>(f, "msgbox_text"));
                    BraroRaUi.Call(f, "OkClick", f, EventArgs.Empty);
                }
            };
            m_Timer.Start();
        }

        public string Last => Texts.LastOrDefault();

        public void Dispose() => m_Timer.Dispose();
    }
}
