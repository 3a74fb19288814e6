using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Brarora;

namespace GT.Tests
{
    /// <summary>
    /// Runs BraroRa's Program.Main on an STA thread (it is the entry assembly then, as when the user
    /// starts it), answers its message boxes with OK and hands other dialogs to the caller from a
    /// timer, then runs the test's body on the main window once the licence check is done and closes it.
    /// </summary>
    static class BraroRaUi
    {
        /// <summary>Texts of the message boxes shown during the last Run, in order.</summary>
        public static readonly List<string> Messages = new List<string>();

        public static T Field<T>(object o, string name)
            => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        public static object Call(object o, string name, params object[] args)
            => o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        /// <summary>Calls a form's event handler as a click does.</summary>
        public static void Click(object form, string handler) => Call(form, handler, form, EventArgs.Empty);

        public static void Run(Action<frmMain> body, Func<Form, bool> dialog = null)
        {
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
                        if (f.GetType().Name.Contains("MessageBox"))
                        {
                            // Mono's message box paints its text, kept in a field; it is answered OK.
                            Messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
                            f.DialogResult = DialogResult.OK;
                        }
                        else if (dialog != null && f.Visible && !(f is frmMain) && dialog(f))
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
                try { exit = AppDomain.CurrentDomain.ExecuteAssemblyByName("BraroRa"); }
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
    }
}
