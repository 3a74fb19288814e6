// Stand-in for CalGetMail.exe, the Soldebex GT companion program that fetches answer mails.
// Written for this checkout from what its callers need: 001_SoldebexGT/src/Processes/CalGetMail.cs
// (parameter file, out.xml), ExternProcess.RunCalGetMail (command line, exit codes), Polling.cs
// DoCalGetMail (log file) and BraroRa's FrmMailSettings.DoTestRetriever. Mail is retrieved for real
// over POP3 or IMAP with MailKit.
//
// Command line:  CalGetMail.exe -p="PARAMS.xml" [-log="LOG"]
//   PARAMS.xml   written by CalGetMail.SaveToXml:
//                <root><Account><ClassName>POP|IMAP</ClassName><EMailAddr/><Login/><Name/>[<Password/>]
//                (Password encrypted as SoldebexGT's EncryptionHelper writes it: DPAPI, machine scope)
//                <Server Port="" SSL="0..3" TimeOut="seconds">host</Server>[<MailBox/>]<PopDatPath/></Account>
//                <StopOnError>0|1</StopOnError><DeleteMails>0|1</DeleteMails>
//                <SubjectContains/><OutputDir/></root>
//   LOG          "[yyyy-MM-dd HH:mm:ss] message" lines, UTF-8 with BOM; one "Skipped mail n°N" line for each
//                mail whose subject lacks SubjectContains (Polling.cs counts them).
// Writes, for the mails whose subject contains SubjectContains (case ignored; all mails when empty):
//   OutputDir/out.xml  root/Messages/Message with TimeStampUTC ("s" format, UTC), Subject, To, From,
//                      BodyText (each left out when empty) and PJs/PJ FileName="original name" whose
//                      text is the saved file name, relative to OutputDir;
//   OutputDir/NNNN_KK_name  one file per attachment.
// out.xml is written, even with no message, before any mail is deleted on the server; only the mails
// listed in it are deleted (DeleteMails=1), skipped mails stay on the server.
// Exit codes: 0 success; 1 bad command line; 2 unreadable parameter file; 3 account class other than
// POP or IMAP; 4 connection, authentication or mailbox failure; 5 out.xml or an attachment cannot be
// written; 6 a mail could not be read with StopOnError=1 (nothing is deleted); 401 some mails could
// not be read and were left on the server (StopOnError=0); 402 out.xml was written but deleting the
// mails failed. ExternProcess treats 400-419 as warnings, Polling.cs goes on for 400-499. Unix keeps
// only 8 bits of an exit code, so there 401 and 402 are logged and 0 is returned instead.
// PopDatPath is read but not used: out.xml is written before anything is deleted, so no state file
// is needed to recover an interrupted run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using UniqueId = MailKit.UniqueId;

namespace Soldebex.Stubs.CalGetMail
{
    internal sealed class ExitException : Exception
    {
        public readonly int Code;
        public ExitException(int ACode, string AMessage) : base(AMessage) { Code = ACode; }
    }

    internal static class Program
    {
        public const int EXIT_OK = 0;
        public const int EXIT_USAGE = 1;
        public const int EXIT_PARAMS = 2;
        public const int EXIT_CLASS = 3;
        public const int EXIT_CONNECT = 4;
        public const int EXIT_OUTPUT = 5;
        public const int EXIT_MAIL_STOP = 6;
        public const int EXIT_WARN_MAILS_LEFT = 401;
        public const int EXIT_WARN_DELETE = 402;

        private const string OUT_FILENAME = "out.xml";

        private static StreamWriter s_Log;

        private static int Main(string[] args)
        {
            // Dependencies beside this exe may have other versions than the ones it was built with
            // (it is copied beside GTServer.exe and BraroRa.exe, which bring their own): load them
            // by simple name when the normal binding fails.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveBesideExe;
            try { Console.OutputEncoding = Encoding.GetEncoding(1252); } catch { }
            return Run(args);
        }

        private static Assembly ResolveBesideExe(object ASender, ResolveEventArgs AArgs)
        {
            string name = new AssemblyName(AArgs.Name).Name;
            // ExternProcess starts "DIR\CalGetMail.exe": under Mono on Unix the runtime then takes
            // the folder above DIR as application base, so the folder is taken from the exe path.
            string exe = Options.LocalPath(Assembly.GetEntryAssembly().Location);
            string file = Path.Combine(Path.GetDirectoryName(exe), name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }

        // Kept out of Main so that MailKit is only loaded once the resolve handler is in place.
        private static int Run(string[] args)
        {
            string paramFile = null, logFile = null;
            foreach (string arg in args)
            {
                string value;
                if (Options.TryGet(arg, "p", out value)) paramFile = value;
                else if (Options.TryGet(arg, "log", out value)) logFile = value;
                else if (arg.Trim().Length > 0) Console.WriteLine("Ignored argument: " + arg);
            }
            try
            {
                if (!string.IsNullOrEmpty(logFile))
                    s_Log = new StreamWriter(Options.LocalPath(logFile), false, new UTF8Encoding(true)) { AutoFlush = true };
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot create log file {0}: {1}", logFile, e.Message);
            }
            try
            {
                if (string.IsNullOrEmpty(paramFile))
                    throw new ExitException(EXIT_USAGE, "Usage: CalGetMail.exe -p=\"parameters.xml\" [-log=\"log file\"]");
                Params prm = Params.Load(Options.LocalPath(paramFile));
                int code = new Retriever(prm).Run();
                if (code > 255 && Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Unix keeps only the low 8 bits of an exit code: 401 would reach the server as
                    // 145, a stopping error, after the mails were deleted. Warnings become 0 there.
                    Log("Warning {0} reported as exit code 0 (exit codes above 255 are cut on this system)", code);
                    code = EXIT_OK;
                }
                Log("End, exit code {0}", code);
                return code;
            }
            catch (ExitException e)
            {
                Log("Error: {0}", e.Message);
                Log("End, exit code {0}", e.Code);
                return e.Code;
            }
            catch (Exception e)
            {
                Log("Error: {0}", e);
                Log("End, exit code {0}", EXIT_CONNECT);
                return EXIT_CONNECT;
            }
            finally
            {
                if (s_Log != null) s_Log.Dispose();
            }
        }

        public static void Log(string AFormat, params object[] AArgs)
        {
            string msg = AArgs.Length == 0 ? AFormat : string.Format(CultureInfo.InvariantCulture, AFormat, AArgs);
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, msg);
            Console.WriteLine(line);
            if (s_Log != null)
            {
                try { s_Log.WriteLine(line); } catch { }
            }
        }
    }

    /// <summary>Command line helpers shared by the way ExternProcess writes arguments: -name="value".</summary>
    internal static class Options
    {
        public static bool TryGet(string AArg, string AName, out string AValue)
        {
            AValue = null;
            string prefix = "-" + AName + "=";
            if (!AArg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            AValue = AArg.Substring(prefix.Length).Trim().Trim('"');
            return true;
        }

        /// <summary>The callers build paths with backslashes; on Mono under Unix they are turned into slashes.</summary>
        public static string LocalPath(string APath)
        {
            if (APath == null || Path.DirectorySeparatorChar == '\\') return APath;
            return APath.Replace('\\', '/');
        }
    }

    internal sealed class Params
    {
        public string ClassName, EMailAddr, Login, Password, Server, MailBox, PopDatPath;
        public int Port, SSLMode, TimeOut;
        public bool StopOnError, DeleteMails;
        public string SubjectContains, OutputDir;

        public static Params Load(string AFile)
        {
            XElement root;
            try
            {
                root = XElement.Load(AFile);
            }
            catch (Exception e)
            {
                throw new ExitException(Program.EXIT_PARAMS, string.Format("Cannot read parameter file {0}: {1}", AFile, e.Message));
            }
            XElement account = root.Element("Account");
            if (account == null)
                throw new ExitException(Program.EXIT_PARAMS, "No Account element in " + AFile);
            var p = new Params();
            p.ClassName = Str(account, "ClassName");
            p.EMailAddr = Str(account, "EMailAddr");
            p.Login = Str(account, "Login");
            p.Password = Decrypt(Str(account, "Password"));
            p.MailBox = Str(account, "MailBox");
            p.PopDatPath = Str(account, "PopDatPath");
            XElement server = account.Element("Server");
            if (server != null)
            {
                p.Server = server.Value.Trim();
                p.Port = Int(server.Attribute("Port"), 0);
                p.SSLMode = Int(server.Attribute("SSL"), 0);
                p.TimeOut = Int(server.Attribute("TimeOut"), 10);
            }
            p.StopOnError = Bool(Str(root, "StopOnError"), true);
            p.DeleteMails = Bool(Str(root, "DeleteMails"), true);
            p.SubjectContains = Str(root, "SubjectContains") ?? "";
            p.OutputDir = Options.LocalPath(Str(root, "OutputDir"));
            if (string.IsNullOrEmpty(p.OutputDir))
                throw new ExitException(Program.EXIT_PARAMS, "No OutputDir in " + AFile);
            return p;
        }

        private static string Str(XElement AParent, string AName)
        {
            XElement e = AParent.Element(AName);
            return e == null ? null : e.Value;
        }

        /// <summary>The reverse of SoldebexGT's EncryptionHelper.Encrypt (UTF-16 text, DPAPI machine scope).</summary>
        private static string Decrypt(string AValue)
        {
            if (string.IsNullOrEmpty(AValue)) return AValue;
            try
            {
                return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(AValue), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception e)
            {
                throw new ExitException(Program.EXIT_PARAMS, "Cannot decrypt the account password: " + e.Message);
            }
        }

        private static int Int(XAttribute AAttr, int ADefault)
        {
            int v;
            return AAttr != null && int.TryParse(AAttr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : ADefault;
        }

        private static bool Bool(string AValue, bool ADefault)
        {
            int v;
            return int.TryParse(AValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v != 0 : ADefault;
        }
    }

    /// <summary>One mail kept for out.xml, and the attachments saved for it.</summary>
    internal sealed class OutItem
    {
        public DateTime TimeStampUTC;
        public string Subject, To, From, BodyText;
        public readonly List<KeyValuePair<string, string>> PJs = new List<KeyValuePair<string, string>>(); // original name, saved name
    }

    internal sealed class Retriever
    {
        private readonly Params m_Params;
        private readonly List<OutItem> m_Items = new List<OutItem>();
        private int m_Failed;

        public Retriever(Params AParams)
        {
            m_Params = AParams;
        }

        public int Run()
        {
            string cls = (m_Params.ClassName ?? "").Trim().ToUpperInvariant();
            if (cls != "POP" && cls != "IMAP")
                throw new ExitException(Program.EXIT_CLASS, string.Format("Mail class {0} is not supported by this CalGetMail (POP and IMAP only)", m_Params.ClassName));
            if (string.IsNullOrEmpty(m_Params.Server))
                throw new ExitException(Program.EXIT_PARAMS, "No mail server in the parameter file");
            try
            {
                Directory.CreateDirectory(m_Params.OutputDir);
            }
            catch (Exception e)
            {
                throw new ExitException(Program.EXIT_OUTPUT, string.Format("Cannot create {0}: {1}", m_Params.OutputDir, e.Message));
            }
            Program.Log("{0} {1}:{2} user {3}, subject filter \"{4}\", delete {5}, output {6}", cls, m_Params.Server, Port(cls),
                        UserName(), m_Params.SubjectContains, m_Params.DeleteMails ? 1 : 0, m_Params.OutputDir);
            bool deleted = cls == "POP" ? RunPop() : RunImap();
            Program.Log("{0} mail(s) retrieved, {1} could not be read", m_Items.Count, m_Failed);
            if (!deleted) return Program.EXIT_WARN_DELETE;
            return m_Failed > 0 ? Program.EXIT_WARN_MAILS_LEFT : Program.EXIT_OK;
        }

        private int Port(string ACls)
        {
            if (m_Params.Port > 0) return m_Params.Port;
            bool ssl = m_Params.SSLMode == 1;
            return ACls == "POP" ? (ssl ? 995 : 110) : (ssl ? 993 : 143);
        }

        private string UserName()
        {
            return string.IsNullOrEmpty(m_Params.Login) ? m_Params.EMailAddr : m_Params.Login;
        }

        private SecureSocketOptions Security()
        {
            switch (m_Params.SSLMode)
            {
                case 1: return SecureSocketOptions.SslOnConnect;
                case 2: return SecureSocketOptions.StartTls;
                case 3: return SecureSocketOptions.Auto;
                default: return SecureSocketOptions.None;
            }
        }

        private void Connect(MailService AClient, string ACls)
        {
            if (m_Params.TimeOut > 0) AClient.Timeout = m_Params.TimeOut * 1000;
            try
            {
                AClient.Connect(m_Params.Server, Port(ACls), Security());
                AClient.Authenticate(UserName(), m_Params.Password ?? "");
            }
            catch (Exception e)
            {
                throw new ExitException(Program.EXIT_CONNECT, string.Format("Cannot connect to {0}:{1} as {2}: {3}", m_Params.Server, Port(ACls), UserName(), e.Message));
            }
        }

        private bool Wanted(string ASubject)
        {
            return string.IsNullOrEmpty(m_Params.SubjectContains)
                || (ASubject ?? "").IndexOf(m_Params.SubjectContains, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <returns>false when deleting the retrieved mails failed</returns>
        private bool RunPop()
        {
            using (var client = new Pop3Client())
            {
                Connect(client, "POP");
                int count = client.Count;
                Program.Log("{0} mail(s) in the mailbox", count);
                bool top = (client.Capabilities & Pop3Capabilities.Top) != 0;
                var done = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    MimeMessage message = null;
                    try
                    {
                        string subject;
                        if (top)
                        {
                            subject = client.GetMessageHeaders(i)[HeaderId.Subject];
                        }
                        else
                        {
                            message = client.GetMessage(i);
                            subject = message.Subject;
                        }
                        if (!Wanted(subject))
                        {
                            Program.Log("Skipped mail n°{0}: {1}", i + 1, subject);
                            continue;
                        }
                        if (message == null) message = client.GetMessage(i);
                        m_Items.Add(Save(message, i + 1, null));
                        done.Add(i);
                    }
                    catch (Exception e)
                    {
                        MailFailed(i + 1, e);
                    }
                }
                WriteOut();
                if (!m_Params.DeleteMails || done.Count == 0)
                {
                    try { client.Disconnect(true); } catch { }
                    return true;
                }
                try
                {
                    client.DeleteMessages(done);
                    client.Disconnect(true); // QUIT commits the deletions
                    Program.Log("{0} mail(s) deleted", done.Count);
                    return true;
                }
                catch (Exception e)
                {
                    Program.Log("Error: cannot delete the retrieved mails: {0}", e.Message);
                    return false;
                }
            }
        }

        /// <returns>false when deleting the retrieved mails failed</returns>
        private bool RunImap()
        {
            using (var client = new ImapClient())
            {
                Connect(client, "IMAP");
                IMailFolder folder;
                IList<IMessageSummary> summaries;
                try
                {
                    folder = string.IsNullOrEmpty(m_Params.MailBox) || string.Equals(m_Params.MailBox, "INBOX", StringComparison.OrdinalIgnoreCase)
                        ? client.Inbox : client.GetFolder(m_Params.MailBox);
                    folder.Open(m_Params.DeleteMails ? FolderAccess.ReadWrite : FolderAccess.ReadOnly);
                    summaries = folder.Fetch(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate);
                }
                catch (Exception e)
                {
                    throw new ExitException(Program.EXIT_CONNECT, string.Format("Cannot open mailbox {0}: {1}", m_Params.MailBox, e.Message));
                }
                Program.Log("{0} mail(s) in {1}", summaries.Count, folder.FullName);
                var done = new List<UniqueId>();
                foreach (IMessageSummary summary in summaries)
                {
                    int number = summary.Index + 1;
                    try
                    {
                        string subject = summary.Envelope != null ? summary.Envelope.Subject : null;
                        if (!Wanted(subject))
                        {
                            Program.Log("Skipped mail n°{0}: {1}", number, subject);
                            continue;
                        }
                        MimeMessage message = folder.GetMessage(summary.UniqueId);
                        m_Items.Add(Save(message, number, summary.InternalDate));
                        done.Add(summary.UniqueId);
                    }
                    catch (Exception e)
                    {
                        MailFailed(number, e);
                    }
                }
                WriteOut();
                bool ok = true;
                if (m_Params.DeleteMails && done.Count > 0)
                {
                    try
                    {
                        folder.AddFlags(done, MessageFlags.Deleted, true);
                        if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                            folder.Expunge(done);
                        else
                            folder.Expunge();
                        Program.Log("{0} mail(s) deleted", done.Count);
                    }
                    catch (Exception e)
                    {
                        Program.Log("Error: cannot delete the retrieved mails: {0}", e.Message);
                        ok = false;
                    }
                }
                try { client.Disconnect(true); } catch { }
                return ok;
            }
        }

        private void MailFailed(int ANumber, Exception AError)
        {
            if (AError is ExitException) throw AError;
            Program.Log("Error on mail n°{0}: {1}", ANumber, AError.Message);
            if (m_Params.StopOnError)
                throw new ExitException(Program.EXIT_MAIL_STOP, "Stopped on error, nothing deleted");
            m_Failed++;
        }

        private OutItem Save(MimeMessage AMessage, int ANumber, DateTimeOffset? AInternalDate)
        {
            var item = new OutItem();
            DateTimeOffset date = AMessage.Date;
            if (date == DateTimeOffset.MinValue) date = AInternalDate ?? DateTimeOffset.UtcNow;
            item.TimeStampUTC = date.UtcDateTime;
            item.Subject = AMessage.Subject;
            item.To = string.Join(",", AMessage.To.Mailboxes.Select(m => m.Address));
            item.From = string.Join(",", AMessage.From.Mailboxes.Select(m => m.Address));
            item.BodyText = AMessage.TextBody ?? AMessage.HtmlBody;
            int k = 0;
            foreach (MimeEntity entity in AMessage.BodyParts)
            {
                var part = entity as MimePart;
                var msgPart = entity as MessagePart;
                string origName;
                if (part != null)
                {
                    if (!part.IsAttachment && string.IsNullOrEmpty(part.FileName)) continue;
                    origName = part.FileName;
                }
                else if (msgPart != null && msgPart.IsAttachment)
                {
                    origName = msgPart.ContentDisposition != null ? msgPart.ContentDisposition.FileName : null;
                    if (string.IsNullOrEmpty(origName)) origName = "message" + (k + 1) + ".eml";
                }
                else continue;
                k++;
                if (string.IsNullOrEmpty(origName)) origName = "attachment" + k + ".bin";
                string saved = UniqueName(string.Format(CultureInfo.InvariantCulture, "{0:D4}_{1:D2}_{2}", ANumber, k, SafeName(origName)));
                try
                {
                    using (FileStream fs = File.Create(Path.Combine(m_Params.OutputDir, saved)))
                    {
                        if (part != null)
                        {
                            if (part.Content != null) part.Content.DecodeTo(fs);
                        }
                        else
                        {
                            msgPart.Message.WriteTo(fs);
                        }
                    }
                }
                catch (IOException e)
                {
                    throw new ExitException(Program.EXIT_OUTPUT, string.Format("Cannot save attachment {0}: {1}", saved, e.Message));
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new ExitException(Program.EXIT_OUTPUT, string.Format("Cannot save attachment {0}: {1}", saved, e.Message));
                }
                item.PJs.Add(new KeyValuePair<string, string>(origName, saved));
            }
            Program.Log("Mail n°{0} retrieved: {1} ({2} attachment(s))", ANumber, item.Subject, item.PJs.Count);
            return item;
        }

        private static string SafeName(string AName)
        {
            var sb = new StringBuilder();
            foreach (char c in AName)
                sb.Append(c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim().TrimEnd('.');
            if (s.Length == 0) s = "attachment";
            return s.Length > 80 ? s.Substring(s.Length - 80) : s;
        }

        private string UniqueName(string AName)
        {
            string name = AName;
            for (int n = 1; File.Exists(Path.Combine(m_Params.OutputDir, name)); n++)
                name = Path.GetFileNameWithoutExtension(AName) + "_" + n + Path.GetExtension(AName);
            return name;
        }

        /// <summary>Same layout as CalGetMail.SaveResults in SoldebexGT: UTF-8 without BOM, no indentation.</summary>
        private void WriteOut()
        {
            string file = Path.Combine(m_Params.OutputDir, "out.xml");
            string tmp = file + ".tmp";
            try
            {
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
                using (XmlWriter w = XmlWriter.Create(tmp, settings))
                {
                    w.WriteStartElement("root");
                    w.WriteStartElement("Messages");
                    foreach (OutItem item in m_Items)
                    {
                        w.WriteStartElement("Message");
                        Elt(w, "TimeStampUTC", item.TimeStampUTC.ToString("s", CultureInfo.InvariantCulture));
                        Elt(w, "Subject", item.Subject);
                        Elt(w, "To", item.To);
                        Elt(w, "From", item.From);
                        Elt(w, "BodyText", item.BodyText);
                        w.WriteStartElement("PJs");
                        foreach (var pj in item.PJs)
                        {
                            w.WriteStartElement("PJ");
                            w.WriteAttributeString("FileName", XmlText(pj.Key));
                            w.WriteString(XmlText(pj.Value));
                            w.WriteFullEndElement();
                        }
                        w.WriteFullEndElement();
                        w.WriteFullEndElement();
                    }
                    w.WriteFullEndElement();
                    w.WriteFullEndElement();
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch (Exception e)
            {
                throw new ExitException(Program.EXIT_OUTPUT, string.Format("Cannot write {0}: {1}", file, e.Message));
            }
            Program.Log("{0} written with {1} mail(s)", file, m_Items.Count);
        }

        private static void Elt(XmlWriter AWriter, string AName, string AValue)
        {
            if (string.IsNullOrEmpty(AValue)) return;
            AWriter.WriteStartElement(AName);
            AWriter.WriteString(XmlText(AValue));
            AWriter.WriteFullEndElement();
        }

        /// <summary>Drops the characters XML 1.0 cannot hold, which the reader would refuse.</summary>
        private static string XmlText(string AValue)
        {
            if (AValue == null) return "";
            var sb = new StringBuilder(AValue.Length);
            for (int i = 0; i < AValue.Length; i++)
            {
                char c = AValue[i];
                if (char.IsHighSurrogate(c) && i + 1 < AValue.Length && char.IsLowSurrogate(AValue[i + 1]))
                {
                    sb.Append(c).Append(AValue[++i]);
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
