/*
 * Runs helper executables (Transpo, QstTools, CalGetMail) from one executable directory as child
 * processes. It captures their standard output, enforces a timeout and turns exit codes into
 * exceptions. Each static Run* method builds a command line, creates an ExternProcess with its
 * process code, calls RunProcess, and then reads the captured output from that instance. Exit
 * codes listed as tolerated are returned without logging, and other non-zero codes are logged and,
 * if requested, thrown as EGtProcessError numbered processCode*1000 + exitCode. CalGetMail runs
 * are serialized by a static lock.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;

namespace Soldebex.GT.Processes
{
	public class ExternProcess
	{
      private const int DEFAULT_MAX_WAIT_SECS = 1800;  // On peut dépasser DEFAULT_MAX_WAIT_SECS s'il s'agit d'envois de masse. La bonne stratégie est d'avoir des processes courts. 
      private const int DEFAULT_MAIL_WAITS_SECS = 5400; // au niveau du gestionnaire d'attente de mails GET,SEND il faut être plus tolérant...

	   /// <summary>
	   /// Process codes feed into the error number. For example, Transpo (2) exiting with 7 raises
	   /// EGtProcessError 2007.
	   /// </summary>
	   private const int PROCESS_CODE_QSTTOOLS = 1;
      private const int PROCESS_CODE_TRANSPO = 2;
      private const int PROCESS_CODE_SENDMAIL = 3;
      private const int PROCESS_CODE_GETMAIL = 4;
      public const string TRANPO_NAME = @"Transpo.exe";
      public const string CALGETMAIL_NAME = @"CalGetMail.exe";
      public const string QSTTOOLS_NAME = @"QstTools.exe";
      /// <summary>
      /// Shared by every run and filled lazily on first use. Setting it beforehand overrides the
      /// default directory.
      /// </summary>
      public static string ExeDirectory = null;

      public const int RUN_SUCCESS = 0;
      /// <summary>
      /// The QstTools perso run treats this exit code as tolerated rather than as a failure.
      /// </summary>
      public const int RUN_WARNING_PERSO_ERRORS = 500;
      public const int RUN_SEND_ERR = 202;
      public const int RUN_PJ_ERR = 203;
      public const int RUN_DIAGANONDATEARRETE = 1000;
      public const int RUN_DIAGANONDATEARRETECOLLISIONMULT = 1;
      public const int RUN_DIAGANONDATEARRETEBELOW28MULT = 2;
      /// <summary>
      /// RunTranspoDiagAnonDA tolerates each of these two codes and also their sum, 3000.
      /// </summary>
      private const int RUN_DIAGANONDATEARRETECOLLISION = 1000;
      private const int RUN_DIAGANONDATEARRETEBELOW28 = 2000;

      public class QstToolsParams
      {
         public string QstInPath = "";
         public string QstOutPath = "";
         public string XmlPath = "";
         public bool DoXLSX = false;
      }

      public enum QstToolsAction
      {
         taNone,
         taUpgrade,
         taPerso
      };

      private int m_ProcessCode;
      /// <summary>
      /// Recreated at the start of each RunProcess and filled by CollectOutputHandler from the
      /// output events.
      /// </summary>
      private StringBuilder m_ProcExecOutput;
      /// <summary>
      /// Holds the captured output after the process exits. The static Run* methods read it back as
      /// ErrMsg or scan it for warnings.
      /// </summary>
      private string m_ExecErrMsg;

      /// <summary>
      /// The name is joined to the directory with a backslash, for example "C:\bin" + "Transpo.exe"
      /// gives "C:\bin\Transpo.exe".
      /// </summary>
      private static string BuildCommandExe(string ExeName)
      {
         if (string.IsNullOrEmpty(ExeDirectory))
         {
            ExeDirectory = GTEnvironment.GetDefaultExeDir();
         }
         return string.Format(@"{0}\{1}", ExeDirectory, ExeName);
      }

      public ExternProcess(int AProcessCode)
		{
			m_ProcessCode = AProcessCode;
		}

      /// <summary>
      /// Empty lines are dropped. Every kept line ends with a newline, so the captured lines stay
      /// separated in m_ProcExecOutput.
      /// </summary>
      private void CollectOutputHandler(Object sendingProcess,
                                     DataReceivedEventArgs outLine)
      {
         // Collect the sort command output.
         if (!string.IsNullOrEmpty(outLine.Data))
         {
            string stmp = outLine.Data;
            if (!stmp.EndsWith("\n"))
               stmp += Environment.NewLine;
            m_ProcExecOutput.Append(stmp);
         }
      }

      /// <summary>
      /// WaitSecs is the timeout. RetCodeException lists non-zero exit codes that are accepted
      /// silently. ThrowException decides whether any other non-zero exit throws or is only logged
      /// and returned. A missing executable, a timeout or a failed start always throws.
      /// </summary>
      private int RunProcess(string Command,
                               string Params,
                               int WaitSecs,
                               int[] RetCodeException,
                               bool ThrowException)
      {
         Process proc = null;
         m_ExecErrMsg = "";
         PerfCounter tc = new PerfCounter();
         tc.Point();
         try
         {
            if (!File.Exists(Command))
               throw new EGtProcessCantFileExe(string.Format("File {0} does not exists", Command));
            
            m_ProcExecOutput = new StringBuilder("");
            // Start the calcul process.
            ProcessStartInfo psi = new ProcessStartInfo(Command, Params);
            proc = new Process();
            psi.WindowStyle = ProcessWindowStyle.Minimized;
            psi.CreateNoWindow = true; 
            // Output is decoded as Windows-1252.
            psi.StandardOutputEncoding = Encoding.GetEncoding(1252);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = false;
            // UseShellExecute must be false for standard output to be redirected.
            psi.UseShellExecute = false;
            proc.StartInfo = psi;
            proc.OutputDataReceived += new DataReceivedEventHandler(CollectOutputHandler);
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Cmd, "Starting {0} {1}", Path.GetFileName(Command), Params);
            proc.Start();
            proc.BeginOutputReadLine(); // at least one line asynchroneously
            // After a timed wait succeeds, the parameterless WaitForExit also waits for the
            // asynchronous output events to finish, so m_ProcExecOutput is complete before it is
            // read.
            if (proc.WaitForExit(WaitSecs * 1000))
               proc.WaitForExit();

            // HasExited is false only when the timed wait ran out.
            if (proc.HasExited)
            {
               // Adds a leading newline and trims one trailing newline. For example, output
               // "a\r\nb\r\n" becomes "\r\na\r\nb".
               m_ExecErrMsg = Environment.NewLine + m_ProcExecOutput.ToString();
               if (m_ExecErrMsg.EndsWith(Environment.NewLine))
                  m_ExecErrMsg = m_ExecErrMsg.Substring(0, m_ExecErrMsg.Length - Environment.NewLine.Length);
               if (proc.ExitCode != 0)
               {
                  // A code in RetCodeException skips both the log entry and the exception, and is
                  // returned to the caller.
                  if ((RetCodeException == null) || !RetCodeException.Contains(proc.ExitCode))
                  {
                     GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, "Process {0} {1} returned {2}: \n{3}", Path.GetFileName(Command), Params, proc.ExitCode, m_ExecErrMsg);
                     if (ThrowException)
                        throw new EGtProcessError(m_ProcessCode * 1000 + proc.ExitCode, m_ExecErrMsg);
                  }
               }
               return proc.ExitCode;
            }
            else
            {
               try
               {
                  // A failed kill is reported as EGtProcessKillException. Otherwise the timeout is
                  // reported as EGtProcessTimeout, with WaitSecs/60 minutes in the log (1800 s
                  // gives 30).
                  proc.Kill();
                  GTEnvironment.Instance.AddToLog(Logs.LogLevel.Error, "Process {0} {1} killed after {2} minutes", Path.GetFileName(Command), Params, WaitSecs/60);
               }
               catch (Exception EE)
               {
                  throw new EGtProcessKillException(EE.Message);
               }
               throw new EGtProcessTimeout();
            }
         }
         catch (Exception E) //-V3115
         {
            // Exceptions that are already EGtProcess types pass through unchanged. Any other
            // error, such as a failed Start, becomes EGtProcessExecException.
            if (!(E is EGtProcess))
               throw new EGtProcessExecException(E.Message);
            else
               throw E;
         }
         finally
         {
            // Runs whatever the outcome, so the timing is always logged and the Process handle is
            // released.
            tc.Point();
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Timings, "{0} took {1:0.00} ms.", Path.GetFileName(Command), tc.GetMSec());
            if (proc != null)
            {
               proc.Close();
               proc.Dispose();
            }
         }
      }

      /// <summary>
      /// Splits on '\r' and turns the remaining '\n' into spaces. For example, "x\r\nWARNING: y"
      /// gives a single entry " WARNING: y".
      /// </summary>
      private static System.Collections.Generic.List<string> ExtractTranspoWarnings(string ASrc)
      {
         string[] lines = ASrc.Split(new char[] { '\r' });
         System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
         foreach (string l1 in lines)
         {
            string l2 = l1.Replace('\n', ' ');
            if (l2.IndexOf("WARNING: ") >= 0)
               ret.Add(l2);
         }
         return ret;
      }

      /// <summary>
      /// The Transposition's own command line comes first, followed by the input and output CSV
      /// paths. Every non-zero exit throws, so warnings are scanned only after a successful run.
      /// </summary>
      public static int RunTranspo(Transposition ATranspo,
                                   string ACsvIn,
                                   string ACsvOut,
                                   string ATrCsvQst,
                                   bool AIsCompDet)
      {
         string command = BuildCommandExe(ExternProcess.TRANPO_NAME);
         string pars = ATranspo.CmdLine;
         pars += string.Format(@" -trCsvIn""{0}"" -trCsvOut""{1}""", ACsvIn, ACsvOut);
         if (!string.IsNullOrEmpty(ATrCsvQst))
            pars += string.Format(@" -trCsvQst""{0}""", ATrCsvQst);
         if (AIsCompDet)
            pars += " -trComponentDetermination";
         ExternProcess process = new ExternProcess(PROCESS_CODE_TRANSPO);
         int ret = process.RunProcess(command, pars, DEFAULT_MAX_WAIT_SECS, null, true);
         if (ret == RUN_SUCCESS)
         {
            System.Collections.Generic.List<string> warns = ExtractTranspoWarnings(process.m_ExecErrMsg);
            System.Text.StringBuilder sb = new System.Text.StringBuilder("Transpo warnings: \n");
            if (warns.Count > 0)
            {
               // Every warning except the last gets a line break, so the log entry has no trailing
               // newline.
               for (int i = 0; i < warns.Count; i ++)
               {
                  if (i != warns.Count - 1)
                     sb.AppendLine(warns[i]);
                  else
                     sb.Append(warns[i]);
               }
               GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, sb.ToString());
            }
         }
         return ret;
      }

      /// <summary>
      /// Runs the diagnostic mode. Exit codes 1000, 2000 and 3000 are returned to the caller
      /// instead of thrown, and ErrMsg holds the tool's output.
      /// </summary>
      public static int RunTranspoDiagAnonDA(Transposition ATranspo, string ACsvIn, out string ErrMsg)
      {
         string command = BuildCommandExe(ExternProcess.TRANPO_NAME);
         string pars = ATranspo.CmdLine;
         pars += string.Format(@" -trCsvIn""{0}"" -trDiagAnonDateArrete", ACsvIn);
         ExternProcess process = new ExternProcess(PROCESS_CODE_TRANSPO);
         int ret = process.RunProcess(command, pars, DEFAULT_MAX_WAIT_SECS, new int[] { RUN_DIAGANONDATEARRETECOLLISION, RUN_DIAGANONDATEARRETEBELOW28, RUN_DIAGANONDATEARRETECOLLISION + RUN_DIAGANONDATEARRETEBELOW28}, true);
         ErrMsg = process.m_ExecErrMsg;
         return ret;
      }

      /// <summary>
      /// taNone adds no action switch. Only taPerso tolerates a code (500); for the other actions
      /// the tolerated list holds just 0, which is never checked, so every non-zero exit throws.
      /// </summary>
      public static int RunQstTools(QstToolsAction AAction, QstToolsParams AParams, out string ErrMsg)
      {
         string command = BuildCommandExe(ExternProcess.QSTTOOLS_NAME);
         string pars = string.Format(@"-i=""{0}"" -o=""{1}"" ", AParams.QstInPath, AParams.QstOutPath);
         int warningErr = RUN_SUCCESS;
         switch (AAction)
         {
            case QstToolsAction.taUpgrade:
               pars += "-upgrade";
               break;
            case QstToolsAction.taPerso:
               pars += "-perso " +
                        string.Format(@"-c=""{0}""", AParams.XmlPath);
               warningErr = RUN_WARNING_PERSO_ERRORS;
               break;
         }
         if (AParams.DoXLSX)
         {
            pars += " -xlsx";
         }
         ExternProcess process = new ExternProcess(PROCESS_CODE_QSTTOOLS);
         int ret = process.RunProcess(command, pars, DEFAULT_MAX_WAIT_SECS, new int[] { warningErr }, true);
         ErrMsg = process.m_ExecErrMsg;
         return ret;
      }

      /// <summary>
      /// Shared across all instances, so at most one CalGetMail runs at a time within this process.
      /// </summary>
      private static readonly object lockThis = new object();

      /// <summary>
      /// ThrowException is false here, so exit codes 400–419 are returned silently and other
      /// non-zero codes are logged and returned. A timeout or a missing executable still throws.
      /// </summary>
      public static int RunCalGetMail(string AXmlIn, string ALog)
      {
         lock (lockThis)
         {
            System.Collections.Generic.List<int> retCodes = new System.Collections.Generic.List<int>();
            //codes à avertissement spécifiques, on arrête pas
            for (int i = 400; i < 420; i++) retCodes.Add(i);
            
            string command = BuildCommandExe(ExternProcess.CALGETMAIL_NAME);
            string pars = string.Format(@"-p=""{0}"" ", AXmlIn);
            if (!string.IsNullOrEmpty(ALog))
			{
				// Any previous log file is deleted so the new run's log does not mix with old
				// content.
				IOUtils.DeleteFile(ALog); 
				pars += string.Format(@"-log=""{0}"" ", ALog);
			}

            ExternProcess process = new ExternProcess(PROCESS_CODE_GETMAIL);
            return process.RunProcess(command, pars, DEFAULT_MAIL_WAITS_SECS, retCodes.ToArray(), false);
         }
      }



	}
}
