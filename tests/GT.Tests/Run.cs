using System;
using System.Diagnostics;
using System.IO;

// The tests share the registry, the instance folder and GTEnvironment: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GT.Tests
{
    /// <summary>Runs a program of the product the way the user does: under Mono, with MONO_IOMAP=all.</summary>
    static class Run
    {
        public static string BinDir => AppDomain.CurrentDomain.BaseDirectory;

        public static int Mono(string exe, string args, out string output, int timeoutMs = 120000)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = BinDir
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                output += err.Result;
                return p.ExitCode;
            }
        }
    }
}
