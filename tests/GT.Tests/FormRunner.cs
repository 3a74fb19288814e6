using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using Brarora;

namespace GT.Tests
{
    /// <summary>Runs BraroRa's forms in the test process: on an STA thread, handlers called by reflection.</summary>
    static class FormRunner
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static void Sta(Action action)
        {
            Exception error = null;
            var t = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null) throw new Exception(error.Message, error);
        }

        public static object Call(object target, string method, params object[] args)
        {
            try { return target.GetType().GetMethod(method, Any).Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Any).GetValue(target);

        public static string Text(string key) => new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly).GetString(key);

        /// <summary>BraroRa's output folder, where the build puts BraroRa.exe, GTUtils.exe and GTServer.exe.</summary>
        public static string BinDir => Path.GetFullPath(Path.Combine(Run.BinDir, "../../../../006_Brarora/bin", Path.GetFileName(Run.BinDir.TrimEnd('/'))));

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
    }
}
