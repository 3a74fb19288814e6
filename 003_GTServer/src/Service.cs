/*
 * Hosts one named GT instance as a Windows service, or runs it in a console window, and can also
 * register or remove that service. Main turns the arguments into CmdSwitch items,
 * LaunchParams.FromSwitches folds them into m_Params, and StartUp, Shutdown, InstallService and
 * UnInstallService all read that shared state, so Main must set it first. Each process creates a
 * global named mutex for its instance, which stops a second process for the same instance and lets
 * GetNbGTRunning count running instances. StartUp loads the configuration, checks the licence
 * against the database and the running count, starts the environment and arms a timer that repeats
 * the licence check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;

using Soldebex.GT;
using static Soldebex.GT.Logs;
using Soldebex.GT.Database;

namespace GTServer
{
    /// <summary>
    /// Thin service wrapper: the service control manager's start and stop requests go to
    /// Program.StartUp and Program.Shutdown, which rely on the m_Params that Main set before
    /// calling ServiceBase.Run.
    /// </summary>
    public class GTService : ServiceBase
    {
        /// <summary>
        /// Never assigned in the shown code, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public GTService()
        {
            InitializeComponent();
            // The base class writes no start or stop entries of its own; StartUp and Shutdown
            // write their own entries through m_EventLog when not in console mode.
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // StartUp may end the whole process through Environment.Exit, with code 100 or 200, on
            // a configuration or licence failure, rather than returning to the service control
            // manager.
            Program.StartUp();
        }

        protected override void OnStop()
        {
            Program.Shutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// This is the fixed base name; the name registered by InstallService comes from
        /// m_Params.ServiceName, for example "GTServer PROD".
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "GTServer";
        }
    }

    internal static class Program
    {
        #region Private Constants

        /// <summary>
        /// Seconds between licence rechecks: 43200 × 1000 gives a timer interval of 43,200,000 ms,
        /// which is 12 hours.
        /// </summary>
        private const double CHECK_PERIOD = 43200;
        /// <summary>
        /// Prefix of the per-instance mutex name; the upper-cased instance name is appended both in
        /// Main, which creates it, and in GetNbGTRunning, which probes it. The "Global\" prefix
        /// makes it visible across sessions.
        /// </summary>
        private const string GLOBAL_MUTEX_NAME = "Global\\SoldebexGTServerMutex";
        /// <summary>
        /// Splits a switch from its value, as in "-L=name".
        /// </summary>
        private const char Separator = '=';

        #endregion


        #region Private Static Properties

        /// <summary>
        /// Plain holder for the options parsed from the command line.
        /// </summary>
        private class LaunchParams
        {
            /// <summary>
            /// Console width and height, in columns and rows, used when CW or CH is missing or
            /// invalid.
            /// </summary>
            const int DEF_CW = 80;
            const int DEF_CH = 25;

            /// <summary>
            /// Returns null on conflicting input: a second bare argument, or install combined with
            /// uninstall in either order. Unknown switches are ignored, and a repeated switch
            /// overwrites the earlier value.
            /// </summary>
            public static LaunchParams FromSwitches(List<CmdSwitch> ASwitches)
            {
                LaunchParams result = new LaunchParams();

                // The quotes keep a path with spaces intact in the service command line that
                // InstallService builds by appending the instance name.
                result.ExePath = "\"" + Assembly.GetEntryAssembly().Location + "\"";

                foreach (CmdSwitch sw in ASwitches)
                {
                    // An argument without a switch is the instance name, and only one is allowed.
                    if (!sw.HasSwitch())
                    {
                        // No switch param 
                        // [[InstanceName]]
                        if (!string.IsNullOrEmpty(result.InstanceName))
                        {
                            return null;
                        }

                        result.InstanceName = sw.Value;
                        // For example, instance "PROD" gives "GTServer PROD". With no bare
                        // argument, both names stay null and Main returns 1 before using them.
                        result.ServiceName = "GTServer " + result.InstanceName;
                    }
                    else
                    {
                        // CmdSwitch already upper-cased the switch, so "/install", "-Install" and
                        // "-I" all match.
                        switch (sw.Switch)
                        {
                            case "L":
                            case "LOGNAME": result.LogName = sw.Value; break;
                            case "I":
                            case "INSTALL":
                                // Install and uninstall exclude each other, whichever comes first.
                                if (result.DoUnInstall)
                                    return null;
                                result.DoInstall = true;
                                break;
                            // Same as install, but the service is registered with the auto-start
                            // boot flag.
                            case "IA":
                            case "INSTALLAUTOSTART":
                                if (result.DoUnInstall)
                                    return null;
                                result.DoInstall = true;
                                result.DoStartAuto = true;
                                break;
                            case "U":
                            case "UNINSTALL":
                                if (result.DoInstall)
                                    return null;
                                result.DoUnInstall = true;
                                break;
                            case "C":
                            case "CONSOLE": result.DoConsole = true; break;
                            case "CW":
                                // TryParse writes 0 when it fails, so the value is reset:
                                // "-CW=abc" or "-CW=0" both give 80.
                                if (!int.TryParse(sw.Value, out result.CWidth) || result.CWidth <= 0)
                                {
                                    result.CWidth = DEF_CW;
                                }
                                break;
                            case "CH":
                                if (!int.TryParse(sw.Value, out result.CHeight) || result.CHeight <= 0)
                                {
                                    result.CHeight = DEF_CH;
                                }
                                break;
                            case "A":
                            case "ACCOUNT": result.Account = sw.Value; break;
                            case "P":
                            case "PASSWORD": result.Password = sw.Value; break;
                            case "PX":
                            // The password arrives encrypted and EncryptionHelper decrypts it; P
                            // and PX write the same field, so the last one given wins.
                            case "PASSWORDX": result.Password = EncryptionHelper.Decrypt(sw.Value); break;
                            case "D":
                            case "DESCRIPTION": result.ServiceDescription = sw.Value; break;
                        }
                    }
                }

                // Default log name, for example "GT PROD" for instance "PROD".
                if (string.IsNullOrEmpty(result.LogName))
                {
                    result.LogName = "GT " + result.InstanceName;
                }

                return result;
            }


            #region Publics Properties

            public string InstanceName;
            public bool DoConsole;
            public bool DoInstall;
            public bool DoStartAuto;
            public bool DoUnInstall;
            public string Account;
            public string Password;
            public string ExePath;
            public string ServiceName;
            public string ServiceDescription;
            public string LogName;
            /// <summary>
            /// Starting at the defaults means a console gets 80×25 when no CW or CH switch is
            /// given.
            /// </summary>
            public int CWidth = DEF_CW;
            public int CHeight = DEF_CH;

            #endregion
        }

        #endregion

        #region Private Static Properties

        /// <summary>
        /// Set once in Main before anything else runs, then read by StartUp, Shutdown,
        /// InstallService and UnInstallService.
        /// </summary>
        private static LaunchParams m_Params;

        /// <summary>
        /// Created in StartUp; Shutdown writes to it in service mode, so it expects StartUp to have
        /// run first.
        /// </summary>
        private static EventLog m_EventLog = null;

        /// <summary>
        /// Created only after a successful start; Shutdown stops it if it exists.
        /// </summary>
        private static System.Timers.Timer m_PeriodicCheckTime = null;

        #endregion

        #region Private Static Functions
        /// <summary>
        /// Counts the instances whose named mutex already exists, so every running process of an
        /// instance counts, this one included. Only subdirectories of
        /// CommonApplicationData\Soldebex\GTServer that hold an Env.xml file are checked. The
        /// directory name must equal the instance name, apart from case, for a running instance to
        /// be found.
        /// </summary>
        private static int GetNbGTRunning()
        {
            Mutex ev = null;
            int inst = 0;

            // World SID gets Synchronize only, the same rule Main uses, so a probe that creates
            // the mutex gives it the same access list.
            MutexSecurity security = new MutexSecurity();
            
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            MutexAccessRule rule = new MutexAccessRule(sid, MutexRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);

            security.AddAccessRule(rule);

            bool bCreated = false;
            // GetDirectories sits outside the per-directory try, so a failure to list this folder
            // propagates to the caller.
            var searchDir = new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Soldebex\\GTServer");
            DirectoryInfo[] dirs = searchDir.GetDirectories();
            foreach (var d in dirs)
            {
                try
                {
                    FileInfo[] allEnvs = d.GetFiles("Env.xml");

                    // Directories without an Env.xml file are skipped.
                    if (allEnvs.Length == 1)
                    {
                        DebugLog.AddToLog("Check instance {0}", d.Name);

                       
                        bCreated = false;
                        try
                        {
                            // If another process, including this one through Main, already holds
                            // this name, bCreated is false and the instance is counted. If this
                            // call created the mutex, no process of that instance runs, so it is
                            // released and closed at once.
                            ev = new Mutex(false, GLOBAL_MUTEX_NAME + d.Name.ToUpper(), out bCreated, security);

                            // Acquires the mutex so that the later ReleaseMutex is valid when this
                            // call created it.
                            ev.WaitOne(TimeSpan.FromSeconds(5), false);
                        }
                        catch
                        {
                            // Any exception while probing leaves bCreated false, so that instance
                            // is counted as running.
                            if (bCreated)
                            {
                                ev.ReleaseMutex();
                                ev.Close();
                            }

                            bCreated = false;
                        }

                        if (bCreated)
                        {
                            ev.ReleaseMutex();
                            ev.Close();
                        }
                        else
                        {
                            inst++;
                        }
                    }
                }
                catch
                {
                    
                }
            }

            return inst;
        }


        /// <summary>
        /// Elapsed handler of the recheck timer; it repeats the licence part of StartUp. Any
        /// failure is logged, then the instance is shut down and the process exits with code 200.
        /// The timer keeps its default auto-reset, so the check repeats every period.
        /// </summary>
        private static void PeriodicCheckKey(object sender, EventArgs e)
        {
            string strLog = "";

            int err = 0;

            Licence kt = null;
            // Checking instance License Key
            try
            {
                kt = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);

                // Opens a fresh connection for each check. Disconnect runs in finally even if
                // CheckUsersVsLicence throws, and the transaction is committed only when the check
                // returns normally.
                DB db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out strLog);
                if (db != null)
                {
                    try
                    {
                        db.BeginTransaction();
                        kt.CheckUsersVsLicence(db);
                        db.CommitTransaction();
                    }
                    finally
                    {
                        db.Disconnect();
                    }
                }
                else
                {
                    err = 200;
                    strLog = "Cannot connect to GT database";
                }

                if (err == 0)
                {
                    // For example, with kt.nInst 2 and 3 running, 3 − 2 = 1 > 0 fails; with 2
                    // running it passes.
                    int nRunning = GetNbGTRunning();
                    if (nRunning - kt.nInst > 0)
                    {
                        err = 200;
                        strLog = "Invalid instance License Key";
                    }
                }
            }
            catch (EGtException ex)
            {
                // Only EGtException is turned into a shutdown here; other exceptions leave the
                // handler.
                err = 200;
                strLog = string.Format("Invalid instance License Key:\n{0}", ex.Message);
            }
                
            if (err != 0)
            {
                GTEnvironment.Instance.AddToLog(LogLevel.Error, strLog);

                Shutdown();
                // Shutdown runs before Exit so the environment is stopped and the stop is logged
                // first.
                Environment.Exit(err);
            }
        }

       

        /// <summary>
        /// Releases a COM object; a failure is logged as an error and not rethrown.
        /// </summary>
        private static void releaseObject(object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                GTEnvironment.Instance.AddToLog(LogLevel.Error, "Exception Occured while releasing object " + ex.ToString());
            }
        }

        /// <summary>
        /// Steps run in order: event log, configuration, licence and instance count, environment
        /// start, recheck timer, then a UDP notice. A configuration failure exits with 100, a
        /// licence failure with 200, and any other exception is logged and rethrown.
        /// </summary>
        public static void StartUp()
        {
            string strLog = "";

            DebugLog.AddToLog("---------------------------------------------");
            DebugLog.AddToLog("GTServer starting instance {0}....", m_Params.InstanceName);

            try
            {
                m_EventLog = new EventLog();
                // Uses the source that InstallService registered under the service name; in
                // console mode no entries are written.
                m_EventLog.Source = m_Params.ServiceName;
                DebugLog.AddToLog("Event log created.");

                if (!m_Params.DoConsole)
                {
                    m_EventLog.WriteEntry("Service starting...", EventLogEntryType.Information);
                }

                DebugLog.AddToLog("Loading instance...");
                // Loading config
                if (!GTEnvironment.Instance.LoadConfig(m_Params.InstanceName, m_EventLog, m_Params.DoConsole, true, ref strLog))
                {
                    // The failure goes to both the instance log and the debug log before the
                    // process ends.
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, "Cannot load instance {0}: {1}", m_Params.InstanceName, strLog);
                    DebugLog.AddToLog("Cannot load instance {0}: {1}", m_Params.InstanceName, strLog);
                    Environment.Exit(100);
                }
                DebugLog.AddToLog("Instance loaded.");

                DebugLog.AddToLog("Licence check...");
                // Checking instance License Key
                int err = 0;
                Licence kt = null;
                try
                {
                    kt = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);

                    // Same check as PeriodicCheckKey, with a fresh connection that is always
                    // disconnected.
                    DB db = DB.CreateAndConnectDB(GTEnvironment.Instance.Config.calDBParams, true, out strLog);
                    if (db != null)
                    {
                        try
                        {
                            db.BeginTransaction();
                            kt.CheckUsersVsLicence(db);
                            db.CommitTransaction();
                        }
                        finally
                        {
                            db.Disconnect();
                        }
                    }
                    else
                    {
                        err = 200;
                        strLog = "Cannot connect to GT database";
                    }
                }
                catch (EGtException ex)
                {
                    err = 200;
                    strLog = "Invalid instance License Key: " + ex.Message;
                    // Clearing kt skips the instance-count check after a licence exception.
                    kt = null;
                }
                if (kt != null && err == 0)
                {
                    // The count includes this process, since Main already created its mutex.
                    int nRunning = GetNbGTRunning();
                    DebugLog.AddToLog("Running {0}/{1}", nRunning, kt.nInst);
                    // For example, with 1 licensed instance, a second instance sees 2 running, and
                    // 2 − 1 > 0 stops it.
                    if (nRunning - kt.nInst > 0)
                    {
                        err = 200;
                        strLog = "Maximum number of instances running reached.";
                    }
                }
               
                if (err != 0)
                {
                    DebugLog.AddToLog("Licence check DONE.");
                    GTEnvironment.Instance.AddToLog(LogLevel.Error, strLog);
                    Environment.Exit(err);
                    return;
                }
                DebugLog.AddToLog("Licence check DONE.");

                DebugLog.AddToLog("Starting instance...");
                // Starting environment
                GTEnvironment.Instance.Start();
                DebugLog.AddToLog("Starting instance DONE.");

                if (!m_Params.DoConsole)
                {
                    m_EventLog.WriteEntry("Service successfully started.", EventLogEntryType.Information);
                }
                // CHECK_PERIOD is in seconds while the timer takes milliseconds.
                m_PeriodicCheckTime = new System.Timers.Timer(CHECK_PERIOD * 1000);
                m_PeriodicCheckTime.Elapsed += new ElapsedEventHandler(PeriodicCheckKey);
                m_PeriodicCheckTime.Start();

                // Sends one datagram to the loopback address on the configured ServerPort, holding
                // "Starting 3", a tab and the environment name. Send failures are ignored, so
                // startup goes on even if nothing listens.
                using (System.Net.Sockets.UdpClient socket = new System.Net.Sockets.UdpClient())
                {
                    DebugLog.AddToLog("UDP connection 3 for BraroRa...");
                    try
                    {
                        socket.Connect(System.Net.IPAddress.Loopback, GTEnvironment.Instance.Config.ServerPort);
                        byte[] PacketBuffer = System.Text.Encoding.UTF8.GetBytes("Starting 3\t" + GTEnvironment.Instance.EnvName);
                        socket.Send(PacketBuffer, PacketBuffer.Length);
                    }
                    catch
                    {
                    }
                    DebugLog.AddToLog("UDP connection 3 for BraroRa DONE.");
                }
                DebugLog.AddToLog("GT Server instance {0} OK.", m_Params.InstanceName);
            }
            catch (Exception e)
            {
                DebugLog.AddToLog("Exception on StartUp: {0}\n: {1}\n{2}", e.GetType().ToString(), e.Message, e.StackTrace);
                // Rethrowing lets the service start fail instead of reporting success.
                throw;
            }
        }

        /// <summary>
        /// Called from OnStop, the console loop, the Ctrl+C handler and PeriodicCheckKey. The timer
        /// is stopped first so no recheck starts while the environment is stopping.
        /// </summary>
        public static void Shutdown()
        {
            if (m_PeriodicCheckTime != null)
            {
                m_PeriodicCheckTime.Stop();
            }
            if (!m_Params.DoConsole)
            {
                m_EventLog.WriteEntry("Service stopping...", EventLogEntryType.Information);
            }

            GTEnvironment.Instance.AddToLog(LogLevel.Info, "Shutting down...");
            // Ending environment
            GTEnvironment.Instance.Stop();

            if (!m_Params.DoConsole)
            {
                m_EventLog.WriteEntry("Service successfully stopped.", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Return codes: 10 when the service control manager cannot be opened, 11 when
        /// CreateService fails, 21 or 23 for event-log setup, 30 when the logon right cannot be
        /// granted, and 0 on success. The service handle and then the manager handle are closed in
        /// finally blocks.
        /// </summary>
        static int InstallService()
        {
            IntPtr scman = ServiceWin32API.OpenSCManager(null, null, ServiceWin32API.ScmAccessRights.AllAccess);
            if (scman == IntPtr.Zero)
                return 10;

            try
            {
                // The display name is ServiceName with a fixed word in front.
                string label = "Soldebex " + m_Params.ServiceName;

                // Empty account and password are passed to CreateService as null, not as empty
                // strings.
                if (String.IsNullOrEmpty(m_Params.Account))
                    m_Params.Account = null;

                if (String.IsNullOrEmpty(m_Params.Password))
                    m_Params.Password = null;

                // Manual start by default; the IA switch selects automatic start.
                ServiceWin32API.ServiceBootFlag bFlag = ServiceWin32API.ServiceBootFlag.DemandStart;
                if (m_Params.DoStartAuto)
                    bFlag = ServiceWin32API.ServiceBootFlag.AutoStart;

                // The registered command line is the quoted executable followed by the instance
                // name, so the service process gets it as its bare argument. No other switches are
                // stored, so a service launch uses the default log name.
                IntPtr service = ServiceWin32API.CreateService(scman, m_Params.ServiceName, label, ServiceWin32API.ServiceAccessRights.AllAccess,
                    ServiceWin32API.ServiceType.Win32OwnProcess, bFlag,
                   ServiceWin32API.ServiceError.Normal, m_Params.ExePath + " " + m_Params.InstanceName, null, IntPtr.Zero, null, m_Params.Account, m_Params.Password);
                if (service == IntPtr.Zero)
                {
                    System.Console.WriteLine("CreateService failed errno :" + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString());
                    return 11;
                }
                try
                {
                    // set the service description
                    if (!String.IsNullOrEmpty(m_Params.ServiceDescription))
                    {
                        // Set only when a description was given.
                        ServiceWin32API.SERVICE_DESCRIPTION description;
                        description.lpDescription = m_Params.ServiceDescription;
                        ServiceWin32API.ChangeServiceConfig2(service, ServiceWin32API.InfoLevel.SERVICE_CONFIG_DESCRIPTION, ref description);
                    }

                    // create the event source if it doesn't exsist
                    if (!EventLog.SourceExists(m_Params.ServiceName))
                    {
                        try
                        {
                            // The source is created in the LogName log, so the service's entries
                            // go to that log.
                            EventLog.CreateEventSource(m_Params.ServiceName, m_Params.LogName);
                        }
                        catch
                        {
                            System.Console.WriteLine("Cannot create EventLog source ({0}, {1})", m_Params.ServiceName, m_Params.LogName);
                            return 21;
                        }
                        try
                        {
                            EventLog eLog = new EventLog();
                            eLog.Source = m_Params.ServiceName;
                            try
                            {
                                // Runs only when the source was just created; the log is set to
                                // overwrite old entries when full.
                                if (eLog.OverflowAction != OverflowAction.OverwriteAsNeeded)
                                {
                                    eLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                                }
                                eLog.WriteEntry("Service installed.");
                            }
                            catch (Exception e)
                            {
                                System.Console.WriteLine("ModifyOverflowPolicy call failed: {0}\n{1}", e.GetType().ToString(), e.Message);
                                return 23;
                            }
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine("eLog.Source call failed: {0}\n{1}", e.GetType().ToString(), e.Message);
                            return 23;
                        }
                    }
                    // Stays true when no account was given, so that case succeeds without a
                    // privilege grant.
                    bool bResult = true;
                    if (m_Params.Account != null)
	                {
                        string account = "";
                        // A local ".\" prefix is replaced by the machine name; for example
                        // ".\svcuser" on host SRV1 becomes "SRV1\svcuser".
                        if (m_Params.Account.Substring(0,2) == ".\\")
                        {
                            //Found a local account
                            account = Environment.MachineName + "\\" + m_Params.Account.Substring(2, m_Params.Account.Length - 2); // Fully Qualified Name
                        }
                        else
                        {
                            account = m_Params.Account;
                        }
                        try
                        {
		                    bResult = ServiceWin32API.CalLsaAddpriv(account); // Give Service Login as a Service rights
                        }
	                	catch (Exception e)
		                {
                            System.Console.WriteLine("LsaAddPrivileges failed: {0}\n{1}", e.GetType().ToString(), e.Message);
                            // Any exception while granting the right gives return code 30.
                            bResult = false;
		               	}
                    }
                    if (bResult)
                        return 0;
                    return 30;
                }
                finally
                {
                    ServiceWin32API.CloseServiceHandle(service);
                }
            }
            finally
            {
                ServiceWin32API.CloseServiceHandle(scman);
            }
        }

        /// <summary>
        /// Looks up the source's log before deleting the source, because the lookup needs the
        /// source to exist. The whole log is deleted only when it is m_Params.LogName, which
        /// defaults to "GT &lt;instance&gt;" unless -L is given. Returns 12 or 22 on failure and 0
        /// on success.
        /// </summary>
        private static int UnInstallService()
        {
            string log = "";

            // "." is the local machine.
            log = EventLog.LogNameFromSourceName(m_Params.ServiceName, ".");

            try
            {
                ServiceWin32API.Uninstall(m_Params.ServiceName);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return 12;
            }

            try
            {
                EventLog.DeleteEventSource(m_Params.ServiceName);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return 22;
            }

            if (log == m_Params.LogName)
            {
                try
                {
                    EventLog.Delete(m_Params.LogName);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    return 22;
                }
            }
            return 0;
        }

        /// <summary>
        /// One parsed argument: Switch is empty for a bare argument, and Value is empty for a
        /// switch without "=".
        /// </summary>
        class CmdSwitch
        {
            public CmdSwitch(string ASwitch, string AValue)
            {
                // Upper-casing here makes switch matching in FromSwitches case-insensitive;
                // ParseCommandLine always passes a non-null string.
                m_Switch = ASwitch.ToUpperInvariant();
                m_Value = AValue;
            }

            public bool HasSwitch()
            {
                return !string.IsNullOrEmpty(Switch);
            }

            public bool HasValue()
            {
                return !string.IsNullOrEmpty(Value);
            }

            string m_Switch;
            string m_Value;
            public string Switch { get { return m_Switch;  } }
            public string Value { get { return m_Value; } }
        }

        static readonly private char[] SwitchChars =new char[] { '-', '/' };
        /// <summary>
        /// Examples: "/L=My Log" gives Switch "L" and Value "My Log"; "-c" gives "C" and ""; "PROD"
        /// gives "" and "PROD". Only the first "=" splits, so "-P=a=b" gives the value "a=b". Empty
        /// arguments are skipped.
        /// </summary>
        static private List<CmdSwitch> ParseCommandLine(string[] args)
        {

            List<CmdSwitch> result = new List<CmdSwitch>();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrEmpty(arg))
                    continue;

                string sw = "";
                string val = "";

                // Only a leading dash or slash marks a switch, so "my-inst" stays a bare argument.
                if (arg.IndexOfAny(SwitchChars) == 0)
                {
                    // "-" ou "/" 
                    int pos = arg.IndexOf(Separator);
                    if (pos >= 0)
                    {
                        // For "-L=x", pos is 2, so the switch is Substring(1, 1) = "L". For "-=x"
                        // the switch is empty, and FromSwitches then treats "x" as the instance
                        // name.
                        sw = arg.Substring(1, pos - 1);
                        val = arg.Substring(pos + 1);
                    }
                    else
                    {
                        sw = arg.Substring(1);
                    }
                }
                else
                {
                    val = arg;
                }

                // Enclosing double quotes are stripped from every value, bare or not.
                val = StringUtils.RemoveEnclosingChars(val, '"');

                result.Add(new CmdSwitch(sw, val));
            }

            return result;
        }

        /// <summary>
        /// Exit codes: 1 for invalid or missing arguments, 101 when the instance mutex cannot be
        /// created or already exists, otherwise the install or uninstall code, or 0 after a console
        /// or service run.
        /// </summary>
        private static int Main(string[] args)
        {
            // Interpretation de la ligne de commande
            m_Params = LaunchParams.FromSwitches(ParseCommandLine(args));
            if (m_Params == null)
            {
                return 1;
            }

            if (String.IsNullOrEmpty(m_Params.InstanceName))
            {
                return 1;
            }

            if (m_Params.DoInstall || m_Params.DoUnInstall)
                m_Params.DoConsole = true; // Always show output to console when installing

            bool createdNew;
            Mutex ev = null;

            MutexSecurity security = new MutexSecurity();
            
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            MutexAccessRule rule = new MutexAccessRule(sid, MutexRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow);

            security.AddAccessRule(rule);

            try
            {
                try
                {
                    // Held for the life of the process and closed in finally; this is the mutex
                    // that GetNbGTRunning finds. If it already exists, another process of the same
                    // instance is active, even one that is only installing, and this one returns
                    // 101.
                    ev = new Mutex(false, GLOBAL_MUTEX_NAME + m_Params.InstanceName.ToUpper(), out createdNew, security);
                }
                catch
                {
                    return 101;
                }

                if (!createdNew)
                {
                    return 101;
                }

                // Size and position failures, for example with redirected output, are ignored.
                if (m_Params.DoConsole)
                {
                    try
                    {
                        System.Console.SetWindowSize(m_Params.CWidth, m_Params.CHeight);
                        System.Console.SetWindowPosition(0, 0);
                    }
                    catch
                    {
                    }

                    // The handler does not cancel the event, so the process still ends after
                    // Shutdown.
                    Console.CancelKeyPress += delegate
                    {
                        System.Console.WriteLine("Canceled by user hitting Ctrl+C or Ctrl+Break.");
                        Shutdown();
                    };
                }

                if (m_Params.DoInstall)
                {
                    int iErr = InstallService();
                    if (iErr != 0)
                    {
                        System.Console.WriteLine("Cannot register service: {0}", iErr);
                    }
                    else
                    {
                        System.Console.WriteLine("Service Registered.");
                    }
                    return iErr;
                }
                else if (m_Params.DoUnInstall)
                {
                    int iErr = UnInstallService();
                    if (iErr != 0)
                    {
                        System.Console.WriteLine("Cannot unregister service: {0}", iErr);
                    }
                    else
                    {
                        System.Console.WriteLine("Service Unregistered.");
                    }
                    return iErr;
                }
                else
                {
                    if (m_Params.DoConsole)
                    {
                        // Console mode: start, wait for a key, shut down, then wait again so the
                        // output stays readable.
                        StartUp();
                        System.Console.WriteLine("System running; press any key to stop.");
                        System.Console.ReadKey();
                        Shutdown();
                        System.Console.WriteLine("System down; press any key to exit.");
                        System.Console.ReadKey();
                        return 0;
                    }
                    else
                    {
                        // Blocks until the service stops, so the instance mutex stays held for the
                        // whole service run.
                        ServiceBase.Run(new GTService());
                        return 0;
                    }
                }
            }
            finally
            {
                // Closing the handle removes the named mutex once no other handle is open, so
                // other processes no longer count this instance.
                if (ev != null)
                    ev.Close();
            }
        }
        #endregion
    }
}
