/*
 * Holds one shared server environment per process. LoadConfig reads Env.xml for a named
 * environment, fills default directories, creates the log, and checks the database version,
 * companion executables and PDF export before marking itself initialized. Start and Stop then
 * create and tear down the polling manager and TCP server, sending UDP notices to the server port
 * on loopback around each phase. AddToLog sends messages to the file log and, outside console
 * mode, to the Windows event log, each with its own level mask. Most properties read m_Config, so
 * they need LoadConfig to have succeeded.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Globalization;
using Soldebex.GT.Database;
using Soldebex.GT.Polling;
using Soldebex.GT.TcpServer;
using Soldebex.GT.XLCal;

namespace Soldebex.GT
{
	#region Environment
	public sealed class GTEnvironment
	{
#pragma warning disable IDE1006 // Styles d'affectation de noms
		public const string GT_SERVER = "GTServer";

		public const string SETUPANSWER = "SetupAnswer.exe";
		public const string PUBLICATION_DIFFUSION_DIR = "pubdiff";
		public const string PUBLICATION_SETUP_DIR = "Answer";

		public const int INST_MAX = 16;

		public const string GT_EVENTLOG_LOGPREFIX = "GT ";
#pragma warning restore IDE1006 // Styles d'affectation de noms

		private static readonly GTEnvironment m_Instance = new GTEnvironment();
		/// <summary>
		/// A P-256 key pair is created with the instance, with an export policy that allows
		/// plaintext export; EcdhPrivateKey returns this same key for the life of the instance.
		/// </summary>
		private readonly CngKey m_EcdhPrivateKey = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null, new CngKeyCreationParameters() { ExportPolicy = CngExportPolicies.AllowPlaintextExport });

		public const string SOLDEBEX_DIRNAME = "Soldebex";
		private const string DEFENV_DIR = GT_SERVER;
		private const string DEFLOG_DIR = "Log";
		private const string DEFTMP_DIR = "Tmp";
		private const string DEFRESTIT_DIR = "Restit";
		private const string DEFPJ_DIR = "PJ";

		private const string HOST_ALLOW = "host.allow";

		private string m_EnvName;
		private string m_EnvDir;
		private string m_CommonAppDataSoldebex;
		/// <summary>
		/// The log file is named after the environment inside the configured log directory, so
		/// environment PROD gives LogDir\PROD.log; this needs m_Config loaded.
		/// </summary>
		private string GetLogPath()
			{ return string.Format("{0}\\{1}.log", m_Config.Dirs.LogDir, m_EnvName); }

		private GTEnvConfig m_Config;
		private PollingManager m_PollingManager;
		private GtTcpServer m_TcpServer;

		/// <summary>
		/// Set only at the end of a fully successful LoadConfig. A second LoadConfig after that
		/// throws, while a failed one can be retried.
		/// </summary>
		private bool m_Initialized = false;

		private static readonly CultureInfo m_IOCultureInfo = LocaleUtils.GetFRCulture();
		private EventLog m_ServiceEventLog;
		private Logs m_Log;

		private bool m_XLStoPDFAvailable;

		#region Executables
		private class GTVersion
		{
			#region Fields
			public readonly int Major;
			public readonly int Minor;
			public readonly int Minor2;
			public readonly int Build;
			#endregion Fields

			#region Constructors
			/// <summary>
			/// Reads the four file version parts of the given file.
			/// </summary>
			public GTVersion(string AFilePath)
			{
				FileVersionInfo version = FileVersionInfo.GetVersionInfo(AFilePath);
				Major = version.FileMajorPart;
				Minor = version.FileMinorPart;
				Minor2 = version.FileBuildPart;
				Build = version.FilePrivatePart;
			}
			#endregion Constructors

			#region Methods
			public override bool Equals(object obj)
			{
				if(obj == null)
					return false;

				if(!(obj is GTVersion))
					return false;

				GTVersion other = (GTVersion)obj;
				return other.Major == Major && other.Minor == Minor && other.Minor2 == Minor2;
			}

			public override int GetHashCode()
			{ 
				return base.GetHashCode();
			}
	
			public override string ToString()
			{
				return string.Format("{0}.{1}.{2}.{3}",
					Major, Minor, Minor2, Build);
			}
			#endregion Methods
		}
		private static readonly string[] m_ExeList = {"Transpo.exe", "CalGetMail.exe", "QstTools.exe"};

		/// <summary>
		/// Each listed executable in the entry assembly's folder is compared with the entry
		/// assembly's own version. Every missing or mismatched file is logged rather than stopping
		/// at the first, and the result is false if any one failed.
		/// </summary>
		private bool CheckExecutables()
		{
			string defaultExeDir = GetDefaultExeDir();
			string thisFile = Assembly.GetEntryAssembly().Location;
			var thisVer = new GTVersion(thisFile);

			AddToLog(Logs.LogLevel.Info, "{0} version {1}", Path.GetFileNameWithoutExtension(thisFile), thisVer.ToString());
			bool result = true;
			foreach(string exeName in m_ExeList)
			{
				string exePath = defaultExeDir + "\\" + exeName;
				if(!File.Exists(exePath))
				{
					AddToLog(Logs.LogLevel.Error, "Missing Soldebex executable: {0}", exePath);
					result = false;
				}
				else
				{
					var exeVer = new GTVersion(exePath);
					if(!exeVer.Equals(thisVer))
					{
						AddToLog(Logs.LogLevel.Error, "Invalid Soldebex executable {0} version {1}", Path.GetFileName(exePath), exeVer.ToString());
						result = false;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Paths are built under CommonApplicationData as Soldebex\GTServer, then the environment
		/// name, then a subfolder, so GetDefaultTmpDir("PROD") ends in GTServer\PROD\Tmp.
		/// </summary>
		public static string GetDefaultDir()
		{
			string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			return baseDir + "\\" + SOLDEBEX_DIRNAME + "\\" + DEFENV_DIR;
		}

		public static string GetDefaultEnvDir(string AEnvName)
		{
			return GetDefaultDir()+ "\\" + AEnvName;
		}

		public static string GetDefaultTmpDir(string AEnvName)
		{
			return GetDefaultEnvDir(AEnvName) + "\\" + DEFTMP_DIR;
		}

		public static string GetDefaultLogDir(string AEnvName)
		{
			return GetDefaultEnvDir(AEnvName) + "\\" + DEFLOG_DIR;
		}

		public static string GetDefaultExeDir()
		{
			return IOUtils.GetDirectory(Assembly.GetEntryAssembly().Location);
		}

		public static string GetDefaultRestitDir(string AEnvName)
		{
			return GetDefaultEnvDir(AEnvName) + "\\" + DEFRESTIT_DIR;
		}
		#endregion Executables

		#region Database
		/// <summary>
		/// Rows are sorted descending, so the scalar read is the highest version, and it must equal
		/// GTDBConsts.I_DB_VERSION. A database null, a mismatch or a failed connection throws,
		/// which LoadConfig turns into a false result.
		/// </summary>
		private void CheckDBVersion()
		{
			string errMsg;
			DB db = DB.CreateAndConnectDB(Config.calDBParams, true, out errMsg);
			if (db != null)
			{
#pragma warning disable CA1416
				using(DBCommand command = db.CreateCommand(
					string.Format("SELECT VER_VERSION FROM {0} ORDER BY VER_VERSION DESC",
						db.GTTableName(GTDBConsts.GTTable.Version))))
				{
					object version = command.ExecuteScalar();
#pragma warning restore CA1416
					if (Convert.IsDBNull(version))
						throw new EGtInvalidGTDBVersion("");

					int gtVersion = Convert.ToInt32(version);
					if(gtVersion != GTDBConsts.I_DB_VERSION)
						throw new EGtInvalidGTDBVersion(gtVersion.ToString());
				}
			}
			else
				throw new EGtException("Cannot connect to GT database");
		}
		#endregion Database

		/// <summary>
		/// The repository GUID, both ids and a fixed 1 are joined by tabs and encrypted. Then '+',
		/// '/' and '=' are swapped for '-', '_' and space so the text fits the p parameter, and
		/// GetURLPublishQstId undoes the swaps before decrypting. The environment name and display
		/// name are escaped as data, and a trailing '/' is trimmed from PublishURL before the join.
		/// </summary>
		internal string NewGetPublishQstUrl(string displayName, string ARepoGUID, long ACId, long AQId)
		{
			string sQry = AES.cypher(string.Format("{0}\t{1}\t{2}\t{3}", 
				ARepoGUID, ACId, AQId, 1), "<publish-qst-key>");
			sQry = sQry.Replace('+','-');
			sQry = sQry.Replace('/','_');
			sQry = sQry.Replace('=',' ');
			string sQueryStr = string.Format("index.php?alias={0}&p={1}&n={2}", Uri.EscapeDataString(m_EnvName), 
				Uri.EscapeUriString(sQry), Uri.EscapeDataString(displayName));
			return string.Format("{0}/{1}",StringUtils.RemoveLastChar(m_Config.Publishs.PublishURL, '/'), sQueryStr);
		}

		internal string GetURLPublishQstId(string cyperhedId)
		{
			return AES.decypher(cyperhedId.
				Replace('-', '+').
				Replace('_', '/').
				Replace(' ', '='),"<publish-qst-key>"); 
		}

		#region Config
		/// <summary>
		/// The order matters. Env.xml must load before directory defaults can be filled. The Log
		/// directory must exist before Logs is created, and Logs must exist so later failures reach
		/// the log file. ErrMsg is set only when the config or the database check fails; executable
		/// failures are logged instead.
		/// </summary>
		public bool LoadConfig(string AEnvName, EventLog ALog, bool AConsoleMode, bool ACheckExes, ref string ErrMsg)
		{
			if(m_Initialized)
				throw new EGtException("Not handled");

			// Cleared so AddToLog writes nothing to a file until the new log is created.
			m_Log = null;
			m_ServiceEventLog = ALog;

			m_EnvName = AEnvName;
			m_CommonAppDataSoldebex = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
				+ @"\" + SOLDEBEX_DIRNAME;
			m_EnvDir = m_CommonAppDataSoldebex + "\\"+ DEFENV_DIR + "\\" + AEnvName;

			DebugLog.AddToLog("Reading env.xml...");
			try
			{
				m_Config = new GTEnvConfig(m_EnvDir + "\\Env.xml");
			}
			catch(Exception e)
			{
				try
				{
					ErrMsg = string.Format("Cannot load environment: {0}", e.Message);
					DebugLog.AddToLog(ErrMsg);
					m_ServiceEventLog?.WriteEntry(ErrMsg, EventLogEntryType.Error);
				}
				catch{}

				return false;
			}
			DebugLog.AddToLog("Reading env.xml DONE.");

			// Empty directory settings fall back to subfolders of the environment directory; only
			// Log and Tmp are created here.
			if(string.IsNullOrEmpty(m_Config.Dirs.TmpDir))
				m_Config.Dirs.TmpDir = m_EnvDir + "\\" + DEFTMP_DIR;

			if(string.IsNullOrEmpty(m_Config.Dirs.LogDir))
				m_Config.Dirs.LogDir = m_EnvDir + "\\" + DEFLOG_DIR;

			if(string.IsNullOrEmpty(m_Config.Dirs.DefRestitDir))
				m_Config.Dirs.DefRestitDir = m_EnvDir + "\\" + DEFRESTIT_DIR;

			DebugLog.AddToLog("Creating directories...");
			IOUtils.CreateDirectory(m_Config.Dirs.LogDir, false);
			IOUtils.CreateDirectory(m_Config.Dirs.TmpDir, false);
			DebugLog.AddToLog("Creating directories DONE.");

			DebugLog.AddToLog("Creating logs...");
			m_Log = new Logs(Config.LogsMaxFiles, Config.LogsMaxSizeKo, GetLogPath(), AConsoleMode);
			DebugLog.AddToLog("Creating logs DONE.");

			DebugLog.AddToLog("Check DB Version...");
			try
			{
				CheckDBVersion();
			}
			catch(Exception e)
			{
				ErrMsg = string.Format("Cannot check GT database version: {0}", e.Message);
				DebugLog.AddToLog(ErrMsg);
				AddToLog(Logs.LogLevel.Error, ErrMsg);
				return false;
			}
			DebugLog.AddToLog("DB Version Checked");

			DebugLog.AddToLog("Checking Executables...");
			if(ACheckExes && !CheckExecutables())
			{
				AddToLog(Logs.LogLevel.Error, "Aborted.");
				DebugLog.AddToLog("Aborted !");
				return false;
			}
			DebugLog.AddToLog("Checking DONE.");

			// host.allow is optional and is loaded only when present in the environment directory.
			if(File.Exists(m_EnvDir + "\\" + HOST_ALLOW))
				HostAllow.LoadFromFile(m_EnvDir + "\\" + HOST_ALLOW);

			DebugLog.AddToLog("Checking Excel version...");
			m_XLStoPDFAvailable = XlsProducer.IsPDFAvailable();
			if (m_XLStoPDFAvailable)
				AddToLog(Logs.LogLevel.Info, "Excel->PDF: OK.");
			else
				AddToLog(Logs.LogLevel.Info, "Excel->PDF: NOT AVAILABLE.");
			DebugLog.AddToLog("Checking Excel version DONE.");

			m_Initialized = true;
			return true;
		}
		#endregion Config

		#region Start / Stop
		/// <summary>
		/// Before and after the services start, a UDP notice is sent to the server port on
		/// loopback: "Starting 0" or "Starting 2", a tab, then the environment name. Send failures
		/// are ignored so startup goes on. The polling manager is created before the TCP server is
		/// started.
		/// </summary>
		public void Start()
		{
			using(System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient())
			{
				DebugLog.AddToLog("UDP connection 1 for BraroRa...");
				try
				{
					client.Connect(IPAddress.Loopback, m_Config.ServerPort);
					byte[] message = Encoding.UTF8.GetBytes("Starting 0"+"\t"+m_EnvName);
					client.Send(message, message.Length);
				}catch{}
				DebugLog.AddToLog("UDP connection 1 for BraroRa DONE.");

				DebugLog.AddToLog("Starting poller...");
				m_PollingManager = new PollingManager(Config.Mails.PollingInterval);
				DebugLog.AddToLog("Starting poller DONE.");

				DebugLog.AddToLog("Starting TcpServer...");
				m_TcpServer = new GtTcpServer(m_Config.ServerInterface, m_Config.ServerPort, 
					m_Config.SslProtocol, m_Config.CertFile, m_Config.CertPwd, m_Config.SslVerify); 
				m_TcpServer.Start();
				DebugLog.AddToLog("Starting TcpServer DONE.");

				DebugLog.AddToLog("UDP connection 2 for BraroRa...");
				try
				{
					client.Connect(IPAddress.Loopback, m_Config.ServerPort);
					byte[] message = Encoding.UTF8.GetBytes("Starting 2"+"\t"+m_EnvName);
					client.Send(message, message.Length);
				}catch{}
				DebugLog.AddToLog("UDP connection 2 for BraroRa DONE.");
			}
		}

		/// <summary>
		/// Mirrors Start, with notices before and after. The TCP server is stopped before the
		/// polling manager, and both fields are cleared so a repeated Stop skips them.
		/// </summary>
		public void Stop()
		{
			using(System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient())
			{
				try
				{
					client.Connect(IPAddress.Loopback, m_Config.ServerPort);
					byte[] message = Encoding.UTF8.GetBytes("Stopping 0"+"\t"+m_EnvName);
					client.Send(message, message.Length);
				}catch{}

				if(m_TcpServer != null)
				{
					m_TcpServer.Stop();
					m_TcpServer = null;
				}

				if(m_PollingManager != null)
				{
					m_PollingManager.Stop();
					m_PollingManager = null;
				}

				try
				{
					client.Connect(IPAddress.Loopback, m_Config.ServerPort);
					byte[] message = Encoding.UTF8.GetBytes("Stopping 2"+"\t"+m_EnvName);
					client.Send(message, message.Length);
				}catch{}
			}
		}
		#endregion Start / Stop

		#region Logs
		/// <summary>
		/// The capture is keyed by the calling thread's managed id, so EndLogLogging must run on
		/// the same thread to end it.
		/// </summary>
		public Logs.LogStringBuilder StartLogLogging()
		{
			Logs.LogStringBuilder builder = new Logs.LogStringBuilder(Thread.CurrentThread.ManagedThreadId);
			m_Log.StartLogLogging(builder);
			return builder;
		}

		public void EndLogLogging()
		{
			m_Log.EndLogLogging(Thread.CurrentThread.ManagedThreadId);
		}

		public Logs.LogStringBuilder CurrentLogStringBuilder()
		{
			return m_Log.GetLogStringBuilder(Thread.CurrentThread.ManagedThreadId);
		}

		public void SetCurrentLogStringBuilder(Logs.LogStringBuilder ABuilder)
		{
			m_Log.StartLogLogging(ABuilder);
		}

		/// <summary>
		/// Nothing is logged before the config loads. The file log takes Diag regardless of its
		/// mask and other levels only when their bit is in LogLevel; under a mask of Error|Warning,
		/// an Info message is skipped. A failed file write is reported to the event log unless in
		/// console mode. Console mode returns before the event log; otherwise levels in
		/// EventLogLevel are written there, with Error and Warning kept and others as Information.
		/// </summary>
		public void AddToLog(Logs.LogLevel ALevel, string ALine)
		{
			if(m_Config == null)
				return;

			bool loggedToLog = (ALevel == Logs.LogLevel.Diag) || ((ALevel & m_Config.LogLevel) != 0);
			if(m_Log != null && loggedToLog)
			{
				string errMsg = "";
				if(!m_Log.AddToLog(ALevel, ALine, out errMsg)
					&& (m_ServiceEventLog != null) && (!m_Log.EchoToConsole))
				{
					try
					{
						m_ServiceEventLog.WriteEntry(Logs.GetLevelStr(Logs.LogLevel.Error, true) 
							+ "\t" + errMsg, 
						EventLogEntryType.Error);
					}catch{}
				}
			}

			if(m_Log != null && m_Log.EchoToConsole)
				return;

			if(m_ServiceEventLog != null && ((ALevel & m_Config.EventLogLevel) != 0))
			{
				EventLogEntryType entryType;
				switch(ALevel)
				{
					case Logs.LogLevel.Error:
						entryType = EventLogEntryType.Error;
						break;
					case Logs.LogLevel.Warning:
						entryType = EventLogEntryType.Warning;
						break;
					default:
						entryType = EventLogEntryType.Information;
						break;
				}

				try
				{
					m_ServiceEventLog.WriteEntry(Logs.GetLevelStr(ALevel, true) + "\t" + ALine, entryType);
				}catch{}
			}
		}

		public void AddToLog(Logs.LogLevel ALevel, string format, params object[] args)
		{ AddToLog(ALevel, string.Format(format, args)); }
	
		public void AddMemoryUsageToLog()
			{ AddMemoryUsageToLog(null); }
		public void AddMemoryUsageToLog(string AMessage)
		{
			// WorkingSet64 is in bytes and dividing twice by 1024 gives Mo, so 52428800 bytes
			// prints as 50.00.
			double mem = Process.GetCurrentProcess().WorkingSet64 / 1024.0 / 1024.0;
			if(!string.IsNullOrEmpty(AMessage))
				AddToLog(Logs.LogLevel.Debug, string.Format("{0} Memory {1:0.00} Mo", AMessage, mem));
			else
				AddToLog(Logs.LogLevel.Debug, string.Format("Memory: {0:0.00} Mo", mem));
		}

		#endregion Logs

		#region Properties

		public static GTEnvironment Instance
			{ get { return m_Instance; } }

		public string EnvName
			{ get { return m_EnvName; } }

		public string CommonAppDataSoldebex
			{ get { return m_CommonAppDataSoldebex; } }
		
		/// <summary>
		/// Reads m_Config, so before LoadConfig has set it this throws NullReferenceException.
		/// </summary>
		public string TmpDir
			{ get { return m_Config.Dirs.TmpDir; } }

		public string EnvDir
			{ get { return m_EnvDir; } }

		/// <summary>
		/// Derived from the environment directory and not created here.
		/// </summary>
		public string PJDir
			{ get { return m_EnvDir + "\\"+ DEFPJ_DIR; } }

		public string ConsoAddr
		{ get { return m_Config.Mails.ConsoAddress; } }

		public PollingManager Polling
			{ get { return m_PollingManager; } }

		public GTEnvConfig Config
			{ get { return m_Config; } }

		public CultureInfo IOCultureInfo
			{ get { return m_IOCultureInfo; } }

		internal GtTcpServer TcpServer
			{ get { return m_TcpServer; } }

		/// <summary>
		/// Checks Config for null, so it can be read before LoadConfig.
		/// </summary>
		public bool HasPublishURL
			{ get { return (Config != null) && (!string.IsNullOrEmpty(Config.Publishs.PublishURL)); } }

		public string PathSetupAnswer
			{ get { return string.Format("{0}\\{1}", StringUtils.RemoveLastChar(GetDefaultExeDir(), '\\'), SETUPANSWER); } }

		public bool XLStoPDFAvailable
			{ get { return m_XLStoPDFAvailable; } }

		public CngKey EcdhPrivateKey
			{ get => m_EcdhPrivateKey; }
		#endregion Properties
		#region Synchro
		/// <summary>
		/// Unnamed mutexes, so they are shared within this process only and do not coordinate with
		/// other processes.
		/// </summary>
		internal static readonly Mutex SynchMutex = new Mutex();
		internal static readonly Mutex SoftPollingMutex = new Mutex();
		#endregion Synchro
	}
	#endregion Environment
}
