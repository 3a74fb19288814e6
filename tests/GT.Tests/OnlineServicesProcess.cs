using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Soldebex.GT;

namespace GT.Tests
{
    /// <summary>
    /// The HTTP stand-in stubs/OnlineServices (identity provider's userinfo, GT Online) started in its own
    /// process on a free port of 127.0.0.1, answering for the given users ("TOKEN\tE-MAIL\tLOGIN\tFIRST\tLAST"),
    /// and the instance's config pointed at it (OAUTH with its userinfo URL, GT Online of organisation
    /// "org-test") until Dispose stops it and puts the config back.
    /// </summary>
    sealed class OnlineServicesProcess : IDisposable
    {
        public const string Organization = "org-test";
        readonly Process m_Process;
        readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();
        readonly string m_Tokens = Path.GetTempFileName();
        readonly GTEnvConfig.CAuthentication.AuthType m_AuthType = GTEnvironment.Instance.Config.Auth.Type;
        readonly string m_ProfileUrl = GTEnvironment.Instance.Config.Auth.OidcProfileUrl;
        readonly string m_GtOnlineUrl = GTEnvironment.Instance.Config.GtOnline.gtOnlineUrl, m_Organization = GTEnvironment.Instance.Config.GtOnline.organizationId;

        public OnlineServicesProcess(params string[] users)
        {
            File.WriteAllLines(m_Tokens, users);
            int port = TestInstance.FreePort();
            string exe = Path.GetFullPath(Path.Combine(Run.BinDir, "../../../../stubs/OnlineServices/bin", Path.GetFileName(Run.BinDir.TrimEnd('/')), "OnlineServices.exe"));
            m_Process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{m_Tokens}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            m_Process.OutputDataReceived += (s, e) => { if (e.Data != null) m_Lines.Add(e.Data); };
            m_Process.BeginOutputReadLine();
            if (NextLine(30000)?.StartsWith("Listening on ") != true)
            {
                Dispose();
                throw new Exception("OnlineServices stand-in did not start");
            }
            var config = GTEnvironment.Instance.Config;
            config.Auth.Type = GTEnvConfig.CAuthentication.AuthType.OAUTH;
            config.Auth.OidcProfileUrl = $"http://127.0.0.1:{port}/oidc/userinfo";
            config.GtOnline.gtOnlineUrl = $"http://127.0.0.1:{port}";
            config.GtOnline.organizationId = Organization;
        }

        /// <summary>The next line of the stand-in's output ("MIGRATION ORG JSON" for a migration request), or null after the wait.</summary>
        public string NextLine(int AWaitMs = 5000) => m_Lines.TryTake(out string line, AWaitMs) ? line : null;

        public void Dispose()
        {
            var config = GTEnvironment.Instance.Config;
            (config.Auth.Type, config.Auth.OidcProfileUrl) = (m_AuthType, m_ProfileUrl);
            (config.GtOnline.gtOnlineUrl, config.GtOnline.organizationId) = (m_GtOnlineUrl, m_Organization);
            if (!m_Process.HasExited) m_Process.Kill();
            m_Process.Dispose();
            File.Delete(m_Tokens);
        }
    }
}
