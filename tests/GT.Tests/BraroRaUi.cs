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
using Soldebex.GT;

namespace GT.Tests
{
    /// <summary>Drives BraroRa's forms from a test: STA thread, private handlers, Mono's message boxes.</summary>
    static class BraroRaUi
    {
        /// <summary>Texts of the message boxes shown during the last Run, in order.</summary>
        public static readonly List<string> Messages = new List<string>();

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
                return AObj.GetType().GetMethod(AMethod, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(AObj, AArgs);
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
            => (T)AObj.GetType().GetField(AName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(AObj);

        /// <summary>BraroRa's output folder, where the build puts BraroRa.exe, GTUtils.exe and GTServer.exe.</summary>
        public static string BinDir => Path.GetFullPath(Path.Combine(GT.Tests.Run.BinDir, "../../../../006_Brarora/bin", Path.GetFileName(GT.Tests.Run.BinDir.TrimEnd('/'))));

        /// <summary>
        /// BraroRa looks for GTUtils.exe and GTServer.exe beside its entry assembly, which the test host
        /// has none of. GTUtils.exe with no argument exits 1 at once: run in this domain from BraroRa's
        /// folder, it becomes the entry assembly there, beside BraroRa.exe.
        /// </summary>
        public static void EnsureEntryAssembly()
        {
            if (Assembly.GetEntryAssembly() != null) return;
            var t = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(BinDir, "GTUtils.exe"), new string[0]));
            t.Start();
            t.Join();
        }

        /// <summary>
        /// When AForm is one of Mono's message boxes on screen: keeps its text (Mono paints it from a
        /// field) and presses OK, so OK/Cancel questions are accepted.
        /// </summary>
        public static bool AnswerMessageBox(Form AForm, List<string> ATexts)
        {
            if (AForm.GetType().Name != "MessageBoxForm" || !AForm.Visible)
                return false;
            ATexts.Add(Field<string>(AForm, "msgbox_text"));
            Call(AForm, "OkClick", AForm, EventArgs.Empty);
            return true;
        }

        /// <summary>BraroRa's message text (in the culture of the test).</summary>
        public static string Text(string AKey) => new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly).GetString(AKey);

        /// <summary>Instance H13A: Env.xml with the repository on gt_h13_repo, the client database on gt_h13_cli (both empty).</summary>
        public static string WriteH13A()
        {
            Npgsql.NpgsqlConnection.ClearAllPools(); // pooled connections of an earlier test would stop the drop
            TestInstance.CreateDatabase("gt_h13_repo");
            TestInstance.CreateDatabase("gt_h13_cli");
            string file = TestInstance.WriteInstance("H13A", TestInstance.Params("gt_h13_repo"), TestInstance.FreePort());
            var cfg = new GTEnvConfig(file);
            TestInstance.Params("gt_h13_cli").CopyTo(cfg.cliDBParams);
            cfg.SaveToXml(file);
            return file;
        }

        /// <summary>
        /// Runs BraroRa's Program.Main on an STA thread, answers its message boxes with OK and hands
        /// other dialogs to the caller from a timer, then runs the test's body on the main window once
        /// the licence check is done and closes it.
        /// </summary>
        public static void Run(Action<frmMain> body, Func<Form, bool> dialog = null)
        {
            EnsureEntryAssembly();
            Exception failure = null;
            int exit = -1;
            Messages.Clear();
            var t = new Thread(() =>
            {
                // Two timers: Mono does not fire a timer again while its Tick runs, and the body's
                // dialogs are answered while the body's own Tick is still running.
                var dialogs = new System.Windows.Forms.Timer { Interval = 200 };
                var start = new System.Windows.Forms.Timer { Interval = 300 };
                dialogs.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (AnswerMessageBox(f, Messages))
                            continue;
                        if (dialog != null && f.Visible && !(f is frmMain) && dialog(f))
                            f.Close();
                    }
                };
                start.Tick += (s, e) =>
                {
                    var main = Application.OpenForms.OfType<frmMain>().FirstOrDefault();
                    // frmMain_Shown ends with the licence message (none is installed here); the
                    // splash it fades out is gone then.
                    if (main == null || !main.Visible || Messages.Count == 0 || Application.OpenForms.OfType<frmSplash>().Any()) return;
                    start.Stop();
                    try { body(main); }
                    catch (Exception ex) { failure = ex is TargetInvocationException ? ex.InnerException : ex; }
                    main.Close();
                };
                dialogs.Start();
                start.Start();
                try { exit = (int)typeof(frmMain).Assembly.GetType("Brarora.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null); }
                catch (Exception ex) { failure = failure ?? ex; }
                dialogs.Dispose();
                start.Dispose();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            if (!t.Join(TimeSpan.FromSeconds(90)))
                throw new TimeoutException("BraroRa did not close; messages: " + string.Join(" | ", Messages));
            if (failure != null) throw new Exception("BraroRa: " + failure.Message, failure);
            Xunit.Assert.Equal(0, exit);
        }

        /// <summary>
        /// frmMain with only AInstance listed and loaded, as RefreshEnvList and a click in the list
        /// do (without the other instances of the machine).
        /// </summary>
        public static frmMain OpenMain(string AInstance)
        {
            EnsureEntryAssembly();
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
                    BraroRaUi.AnswerMessageBox(f, Texts);
            };
            m_Timer.Start();
        }

        public string Last => Texts.LastOrDefault();

        public void Dispose() => m_Timer.Dispose();
    }
}
