/*
 * Writes timestamped, level-tagged lines to a set of rotating log files, and can also copy them to
 * the console and to per-thread capture buffers. Each AddToLog call picks its file through
 * GetNextLogFileName. That method keeps using the current index until the file reaches the size
 * limit; otherwise it resumes from the most recently written file, moving to the next index
 * (wrapping to 1) and deleting that file when the newest is full. A thread registers a
 * LogStringBuilder with StartLogLogging, and lines it logs are copied there until EndLogLogging.
 * LogLevel is a bit set that GetLevelStr and FromString convert to and from comma-separated short
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace Soldebex.GT
{
    public class Logs
    {
        /// <summary>
        /// Snapshot of one existing numbered log file, used only to find the most recently written
        /// one.
        /// </summary>
        private class LogIndexInfo
        {
            public int Idx;
            public string FileName;
            public bool FileFull;
            public DateTime LastModif = DateTime.MinValue;
        }

        /// <summary>
        /// Capture buffer keyed by ThreadId. AddToLog only ever sets HasWarning to true and never
        /// resets it.
        /// </summary>
        public class LogStringBuilder
        {
            public LogStringBuilder(int AThreadId)
            {
                ThreadId = AThreadId;
            }

            public readonly StringBuilder Builder = new StringBuilder();
            public bool HasWarning = false;
            public int ThreadId = 0;
        }


        /// <summary>
        /// Each value is a distinct bit so levels can be combined. Diag is not part of
        /// LOGLEVEL_ALL.
        /// </summary>
        [Flags]
        public enum LogLevel : int
        {
            None = 0,
            Error = 0x01,
            Warning = 0x02,
            Info = 0x04,
            Cmd = 0x08,
            SQL = 0x10,
            Timings = 0x20,
            Tcp = 0x40,
            Debug = 0x1000,
            Diag = 0x8000
        }

        public const LogLevel LOGLEVEL_ALL = LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Cmd | LogLevel.SQL | LogLevel.Timings | LogLevel.Tcp | LogLevel.Debug;
        public const LogLevel LOGLEVEL_ERRANDWARN = LogLevel.Error | LogLevel.Warning;
        public const LogLevel LOGLEVEL_WARNDIAG = LogLevel.Warning | LogLevel.Diag;


        private const string LL_ERROR = "ERR";
        private const string LL_WARNING = "WARN";
        private const string LL_INFO = "INFO";
        private const string LL_CMD = "CMD";
        private const string LL_SQL = "SQL";
        private const string LL_DEBUG = "DBG";
        private const string LL_TIMINGS = "TIME";
        private const string LL_TCP = "TCP";
        private const string LL_DIAG = "DIAG";
        private const string LL_ALL = "ALL";

        /// <summary>
        /// Index of the file being written, 0 until the first lookup. It is kept between calls so
        /// the common case avoids scanning every file.
        /// </summary>
        private int m_CurrentIdx;
        private int m_MaxFiles;
        /// <summary>
        /// Per-file size limit in kilobytes; file lengths are compared against 1024 times this
        /// value in bytes.
        /// </summary>
        private int m_FileSizesKo;
        private string m_BaseFileName;
        private bool m_EchoToConsole;

        private readonly Dictionary<int, LogStringBuilder> m_ThreadBuilderDic = new Dictionary<int, LogStringBuilder>();

        /// <summary>
        /// For example, directory C:\log, base app, index 2 and extension .txt give
        /// C:\log\app_2.txt.
        /// </summary>
        private string BuildLogName(string ADir, string ABase, int AIdx, string AExt)
        {
            return ADir + '\\' + ABase + "_" + AIdx.ToString() + AExt;
        }

        private string GetNextLogFileName()
        {
            string Dir = IOUtils.GetDirectory(m_BaseFileName);
            string Base = Path.GetFileNameWithoutExtension(m_BaseFileName);
            string Ext = Path.GetExtension(m_BaseFileName);

            // Fast path: reuse the current index while its file is absent or still under the
            // limit.
            if ((m_CurrentIdx > 0) && (m_CurrentIdx <= m_MaxFiles))
            {
                string FullName = BuildLogName(Dir, Base, m_CurrentIdx, Ext);
                if (File.Exists(FullName))
                {
                    FileInfo Info = new FileInfo(FullName);
                    if (Info.Length < (1024 * m_FileSizesKo))
                        return FullName;
                }
                else
                    return FullName;
            }

            // We must search log file by date
            List<LogIndexInfo> FileList = new List<LogIndexInfo>();
            // Collects the indexes 1 to m_MaxFiles whose files exist, with each one's last write
            // time and whether it reached the limit.
            for (int Idx = 1; Idx <= m_MaxFiles; Idx++)
            {
                LogIndexInfo Info = new LogIndexInfo();
                Info.FileName = BuildLogName(Dir, Base, Idx, Ext);
                Info.Idx = Idx;
                if (File.Exists(Info.FileName))
                {
                    FileInfo LogInfo = new FileInfo(Info.FileName);
                    Info.FileFull = LogInfo.Length >= (m_FileSizesKo * 1024);
                    Info.LastModif = LogInfo.LastWriteTimeUtc;
                    FileList.Add(Info);
                }
            }

            // Sorts newest first, so FileList[0] is the file written last.
            FileList.Sort(delegate (LogIndexInfo c1, LogIndexInfo c2) 
            {
                return DateTime.Compare(c2.LastModif, c1.LastModif);
            });

            if (FileList.Count == 0)
            {
                // No log file exists yet, so writing starts at index 1.
                m_CurrentIdx = 1;
                return BuildLogName(Dir, Base, m_CurrentIdx, Ext);
            }
            else
            {
                LogIndexInfo LogInfo = FileList[0];
                m_CurrentIdx = LogInfo.Idx;
                string FullName = BuildLogName(Dir, Base, m_CurrentIdx, Ext);
                // Worked case with 3 files of 100 Ko: if app_2 is newest and holds 102400 bytes or
                // more, the index moves to 3 and app_3 is deleted so writing starts fresh. From
                // index 3 it wraps back to 1.
                if (LogInfo.FileFull)
                {
                    m_CurrentIdx += 1;
                    if (m_CurrentIdx > m_MaxFiles)
                        m_CurrentIdx = 1;
                    FullName = BuildLogName(Dir, Base, m_CurrentIdx, Ext);
                    IOUtils.DeleteFile(FullName);
                }
                return FullName;
            }
        }


        /// <summary>
        /// Static, so it serialises logging and capture registration and removal across every Logs
        /// instance.
        /// </summary>
        private static readonly object lockThis = new object();
        private static readonly Dictionary<LogLevel, string> m_LevelStrDic = new Dictionary<LogLevel, string>();
        /// <summary>
        /// Fills the level-to-name table on first use; later calls see a non-empty dictionary and
        /// skip it.
        /// </summary>
        private static void InitDicLevels()
        {
            if (m_LevelStrDic.Count == 0)
            {
                m_LevelStrDic.Add(LogLevel.None, "");
                m_LevelStrDic.Add(LogLevel.Error, Logs.LL_ERROR);
                m_LevelStrDic.Add(LogLevel.Warning, Logs.LL_WARNING);
                m_LevelStrDic.Add(LogLevel.Info, Logs.LL_INFO);
                m_LevelStrDic.Add(LogLevel.Cmd, Logs.LL_CMD);
                m_LevelStrDic.Add(LogLevel.SQL, Logs.LL_SQL);
                m_LevelStrDic.Add(LogLevel.Timings, Logs.LL_TIMINGS);
                m_LevelStrDic.Add(LogLevel.Tcp, Logs.LL_TCP);
                m_LevelStrDic.Add(LogLevel.Debug, Logs.LL_DEBUG);
                m_LevelStrDic.Add(LogLevel.Diag, Logs.LL_DIAG);
            }
        }

        /// <summary>
        /// Registers a capture buffer under its ThreadId. If that thread already has one, the
        /// existing buffer is kept and the new one is ignored. The dictionary is updated under
        /// lockThis, the same lock AddToLog reads it under.
        /// </summary>
        public void StartLogLogging(LogStringBuilder ABuilder)
        {
            lock (lockThis)
            {
                LogStringBuilder lb;
                if (m_ThreadBuilderDic.TryGetValue(ABuilder.ThreadId, out lb))
                    return;
                m_ThreadBuilderDic.Add(ABuilder.ThreadId, ABuilder);
            }
        }

        /// <summary>
        /// Removing a thread id that was never registered does nothing.
        /// </summary>
        public void EndLogLogging(int AThreadId)
        {
            lock (lockThis)
            {
                if (m_ThreadBuilderDic.ContainsKey(AThreadId))
                    m_ThreadBuilderDic.Remove(AThreadId);
            }
        }

        public Logs(int AMaxFiles, int AFileSizesKo, string ABaseFileName, bool AEchoToConsole)
        {
            m_BaseFileName = ABaseFileName;
            m_MaxFiles = AMaxFiles;
            m_FileSizesKo = AFileSizesKo;
            m_EchoToConsole = AEchoToConsole;
            m_CurrentIdx = 0;
        }

        public static string GetLevelStr(LogLevel ALevel, bool ABracket)
        {
            InitDicLevels();
            // Si une seule valeur
            if ((ALevel & (ALevel - 1)) == 0)
            {
                if (ABracket)
                    return $"[{m_LevelStrDic[ALevel]}]";
                else
                    return m_LevelStrDic[ALevel];
            }
            else
            {
                StringBuilder Str;
                if (ABracket)
                    Str = new StringBuilder("[");
                else
                    Str = new StringBuilder();
                // Enum.GetValues returns values in ascending numeric order, so Warning|Error gives
                // ERR,WARN, or [ERR,WARN] with brackets. None matches no bit and is skipped.
                IEnumerable<LogLevel> LevelEnum = Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>();
                bool First = true;
                foreach (LogLevel aLevel in LevelEnum)
                {
                    if ((ALevel & aLevel) != LogLevel.None)
                    {
                        if (!First)
                            Str.Append(',');
                        First = false;
                        Str.Append(m_LevelStrDic[aLevel]);
                    }
                }
                if (ABracket)
                    Str.Append(']');
                return Str.ToString();
            }
        }

        /// <summary>
        /// Upper-cases the input and splits it on commas without trimming: err,sql gives Error|SQL,
        /// while "ERR, SQL" gives only Error. Unknown names are ignored, and ALL anywhere returns
        /// LOGLEVEL_ALL at once. A null string throws.
        /// </summary>
        public static LogLevel FromString(string AString)
        {
            LogLevel lvl = LogLevel.None;
            string str = AString.ToUpperInvariant();
            string[] arr = str.Split(',');
            foreach (string s in arr)
            {
                switch (s)
                {
                    case LL_ERROR:
                        lvl = lvl | LogLevel.Error;
                        break;
                    case LL_WARNING:
                        lvl = lvl | LogLevel.Warning;
                        break;
                    case LL_INFO:
                        lvl = lvl | LogLevel.Info;
                        break;
                    case LL_CMD:
                        lvl = lvl | LogLevel.Cmd;
                        break;
                    case LL_SQL:
                        lvl = lvl | LogLevel.SQL;
                        break;
                    case LL_TIMINGS:
                        lvl = lvl | LogLevel.Timings;
                        break;
                    case LL_TCP:
                        lvl = lvl | LogLevel.Tcp;
                        break;
                    case LL_DEBUG:
                        lvl = lvl | LogLevel.Debug;
                        break;
                    case LL_ALL:
                        return Logs.LOGLEVEL_ALL;
                }
            }
            return lvl;
        }

        /// <summary>
        /// Returns false with the exception type and message in ErrMsg instead of throwing. The
        /// whole call runs under the static lock, and the file is reopened in append mode on every
        /// call and closed in finally.
        /// </summary>
        public bool AddToLog(LogLevel ALevel, string ALine, out string ErrMsg)
        {
            lock (lockThis)
            {
                ErrMsg = "";
                StreamWriter LogFile = null;
                try
                {
                    LogStringBuilder lb;
                    // Capture applies only when the calling thread has registered a builder.
                    if (!m_ThreadBuilderDic.TryGetValue(Thread.CurrentThread.ManagedThreadId, out lb))
                        lb = null;

                    string FilePath = GetNextLogFileName();
                    string Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Carriage returns are removed and trailing whitespace trimmed before
                    // splitting on '\n', so "a\r\nb\r\n" becomes the two lines a and b.
                    string[] Lines = ALine.Replace("\r", "").TrimEnd().Split('\n');
                    if (lb != null)
                        lb.HasWarning = lb.HasWarning || ((ALevel & (LogLevel.Warning | LogLevel.Diag)) != LogLevel.None);
                    LogFile = new StreamWriter(FilePath, true, Encoding.UTF8);
                    for (int Idx = 0; Idx < Lines.Length; Idx++)
                    {
                        string Line = Lines[Idx];
                        if (!String.IsNullOrEmpty(Line))
                        {
                            // Control characters become '_' and tabs are kept. The first line is
                            // prefixed with the bracketed date, a tab, the bracketed level and a
                            // tab. Later lines get the bracketed date and two tabs, so they line
                            // up under the message column.
                            Line = StringUtils.ReplaceControlChars(Line, '_', true);
                            if (Idx == 0)
                                Line = String.Format("[{0}]\t[{1}]\t{2}", Date, GetLevelStr(ALevel, false), Line);
                            else
                                Line = String.Format("[{0}]\t\t{1}", Date, Line);
                            LogFile.WriteLine(Line);
                        }
                        // The console and the capture buffer receive the same formatted text as
                        // the file.
                        if (m_EchoToConsole)
                            System.Console.WriteLine(Line);
                        if (lb != null)
                        {
                            lb.Builder.Append(Line);
                            lb.Builder.Append(Environment.NewLine);
                        }
                    }
                    LogFile.Flush();
                    return true;
                }
                catch (Exception E)
                {
                    ErrMsg = String.Format("{0}: {1}", E.GetType(), E.Message);
                    if (m_EchoToConsole)
                        System.Console.WriteLine(ErrMsg);
                    return false;
                }
                finally
                {
                    if (LogFile != null)
                    {
                        LogFile.Close();
                        LogFile.Dispose();
                    }
                }
            }
        }

        public LogStringBuilder GetLogStringBuilder(int AThreadId)
        {
            LogStringBuilder lb;
            // Returns null when no builder is registered for that thread id.
            return m_ThreadBuilderDic.TryGetValue(AThreadId, out lb)?lb:null;
        }

        public bool EchoToConsole
        {
            get { return m_EchoToConsole; }
        }
    }
}
