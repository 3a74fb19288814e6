/*
 * Manages the instances shown in the main window's list: it scans the shared application-data
 * folder for instance folders that hold an Env.xml and shows each one with an icon for its Windows
 * service state, its formatted XML and a UDP listener. It also starts, stops and removes the
 * per-instance "GTServer <name>" services, through ServiceController when UserIsAdmin is set and
 * through an elevated child process otherwise. InstList and the lvMain items are filled together,
 * so an item's list index is also its index in InstList. EditedInstIndx, EditedInstName,
 * InstModifyed and EnvXml are form state shared by the loading, selection and editing handlers.
 * RefreshEnvList must run before RemoveService, because it sets sGTServerFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml;
using System.Diagnostics;
using System.IO;
using Soldebex.GT;
using static Soldebex.GT.Database.DB;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Reflection;
using System.Security.Principal;
using System.Security.AccessControl;

namespace Brarora
{
    public partial class frmMain : Form
    {

        #region Procedures/Fonctions

        #region Chargement des instances

        /// <summary>
        /// Remplit la liste des instance disponibles
        /// </summary>
        private void RefreshEnvList()
        {
            // Path.Combine: Mono takes the folder of a program it starts from the path as given, and a
            // '\' before its name would hide its SoldebexGT.dll beside it.
            sGTServerFile = Path.Combine(IOUtils.GetDirectory(Assembly.GetEntryAssembly().Location), "GTServer.exe");
            // GTSFound records whether GTServer.exe sits beside the entry assembly; sGTServerFile
            // is the path RemoveService later runs.
            GTSFound = File.Exists(sGTServerFile);
            // The list view and InstList are cleared together and only ever appended to in the
            // same success branch below, which keeps their indices aligned.
            lvMain.Items.Clear();
            InstList.Clear();
            // The parent folder is created first, then the GTServer folder inside it, so both
            // levels exist before the scan.
            BaseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Soldebex";
            IOUtils.CreateDirectory(BaseDir, false);
            BaseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                      "\\Soldebex\\GTServer";
            IOUtils.CreateDirectory(BaseDir, false);
            DirectoryInfo di = new DirectoryInfo(BaseDir);
            // Each subfolder is a candidate instance named after the folder. Only folders that
            // hold an Env.xml are loaded.
            DirectoryInfo[] dirs = di.GetDirectories();
            // The progress bar counts every subfolder, so it advances once per folder even when a
            // folder has no Env.xml or fails to load.
            tspbMain.Maximum = dirs.Length;
            tspbMain.Value = 0;
            tspbMain.Visible = true;
            foreach (DirectoryInfo info in dirs)
            {
                if (info.GetFiles("Env.xml").Length == 1)
                {
                    try
                    {
                        // This also refills the shared EnvXml document. The indented text it
                        // returns goes into the item's second column.
                        string sxml = LoadAndSaveEnvXml(info.FullName);
                        GTEnvConfig Env = new GTEnvConfig(info.FullName + "\\Env.xml");
                        Instance inst = new Instance(info.Name, Env);
                        Licence license = null;
                        // A missing or unreadable licence is ignored, and Licindx keeps the value
                        // the Instance constructor gave it. The selection handlers test that value
                        // against -1.
                        try
                        {
                            license = LicenceManager.GetLicence(info.Name);
                            inst.Licindx = license.idxInst;
                        }
                        catch
                        {
                        }

                        ListViewItem item = new ListViewItem(info.Name);
                        item.SubItems.Add(sxml);
                        // The return value is 0 when no service exists for this instance;
                        // otherwise it is the ServiceControllerStatus value.
                        int state = IsServiceInstalledAndRunning(info.Name);
                        // Image index 0 is used for "not installed" and "stopped", 3 for running,
                        // and 1 for every pending or paused state.
                        item.ImageIndex = 0;
                        switch (state)
                        {
                            case 0:
                                item.ImageIndex = 0;
                                break;
                            case (int)ServiceControllerStatus.Stopped:
                                item.ImageIndex = 0;
                                break;
                            case (int)ServiceControllerStatus.Running:
                                item.ImageIndex = 3;
                                break;
                            default:
                                item.ImageIndex = 1;
                                break;
                        }

                        // When no service is running, the code tries to take and release the
                        // instance's named mutex. If the mutex cannot be taken, the icon becomes
                        // 2, so a stopped service whose mutex is held elsewhere looks different
                        // from one that is simply idle.
                        if ((state == 0) || (state == (int)ServiceControllerStatus.Stopped))
                        {
                            if (LockUnlockGt(info.Name, true))
                            {
                                LockUnlockGt(info.Name, false);
                            }
                            else
                            {
                                item.ImageIndex = 2;
                            }
                        }
                        // mise √† jour √† l'√©cran du mode offline
                        UDPListener udpListener = new UDPListener(this, info.Name, Env.ServerPort);
                        udpListener.StartListener();
                        item.Tag = udpListener;
                        InstList.Add(inst);
                        lvMain.Items.Add(item);
                    }
                    catch (Exception e)
                    {
                        // A failure anywhere for this folder drops the instance from both lists
                        // and reports its name and the exception text in the status bar. Scanning
                        // then goes on with the next folder.
                        ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                        tsslbMain.Text = string.Format(ResManager.GetString("strloadInstKO"), info.Name, e.Message);
                        ResManager.ReleaseAllResources();
                    }
                }

                tspbMain.Value++;
            }

            tspbMain.Visible = false;
            // After a non-empty scan the first instance is loaded for editing and selected.
            if (lvMain.Items.Count > 0)
            {
                LoadInstance(0);
                lvMain.Items[0].Selected = true;
            }
        }

        /// <summary>
        /// Opens the folder browser for a path text box. The dialog starts at the box's current
        /// folder when it exists; otherwise it starts at the program folder for tbDirExe and with
        /// no folder for any other box.
        /// </summary>
        public void DirChange(TextBox ATextBox, bool ShowCreate)
        {
            if (Directory.Exists(ATextBox.Text))
            {
                fbdMain.SelectedPath = ATextBox.Text;
            }
            else
            {
                if (ATextBox.Name == "tbDirExe")
                    fbdMain.SelectedPath = IOUtils.GetDirectory(Assembly.GetEntryAssembly().Location);
                else
                    fbdMain.SelectedPath = "";
            }
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            // The prompt depends on the text box's Name. Any other name leaves the dialog's
            // previous Description in place.
            switch (ATextBox.Name)
            {
                case "tbDirExe":
                    fbdMain.Description = ResManager.GetString("strSelDirExe");
                    break;
                case "tbDirLog":
                    fbdMain.Description = ResManager.GetString("strSelDirlog");
                    break;
                case "tbDirRestit":
                    fbdMain.Description = ResManager.GetString("strSelDirRestit");
                    break;
                case "tbDirTmp":
                    fbdMain.Description = ResManager.GetString("strSelDirTmp");
                    break;
            }
            ResManager.ReleaseAllResources();

            // ShowCreate decides whether the user may create a new folder from the dialog.
            fbdMain.ShowNewFolderButton = ShowCreate;
            if (fbdMain.ShowDialog() == DialogResult.OK)
            {
                // The box is written only when the user confirms and picks a different path.
                if (ATextBox.Text != fbdMain.SelectedPath)
                    ATextBox.Text = fbdMain.SelectedPath;
            }
        }
        #endregion

        /// <summary>
        /// Chargement des serveurs SQL dans les combos
        /// </summary>
        private void InitDBServer()
        {
            // Fills the repository type combo and the two script-viewing menus from the repository
            // server list, then fills the client type combo from the client server list.
            List<DBServer> DBServers = new List<DBServer>();

            DBServers = DBServerFactory.GetDBServerList(true, false);

            cbDBRepoType.Items.Clear();

            // The Firebird server type is offered for the repository only when fbembed.dll sits
            // beside the program.
            bool EmbededFB = File.Exists(IOUtils.GetDirectory(Assembly.GetEntryAssembly().Location) + "\\fbembed.dll");

            foreach (DBServer dBServer in DBServers)
            {
                if (!(dBServer is DBServerFireBird) || EmbededFB)
                {
                    cbDBRepoType.Items.Add(dBServer);
                    // remplir aussi les 2 menus pour les scripts
                    tsmiShowInitScript.DropDownItems.Add(dBServer.PrettyName(), null, tsmiViewInitScript_Click);
                    tsmiShowDeleteScript.DropDownItems.Add(dBServer.PrettyName(), null, tsmiViewDeleteScript_Click);
                }
            }

            DBServers = new List<DBServer>();
            // The client list is not filtered by the Firebird check.
            DBServers = DBServerFactory.GetDBServerList(false, true);
            cbDBCliType.Items.Clear();
            foreach (DBServer dBServer in DBServers)
            {
                cbDBCliType.Items.Add(dBServer);
            }
        }

        /// <summary>
        /// Verroillage / D√©verrouillage d'une instance
        /// </summary>
        /// <param name="AInstanceName">Nom de l'instance</param>
        /// <param name="DoLock">true pour verrouiller, false pour d√©verrouiller</param>
        /// <returns>R√©sultat de l'action</returns>
        private bool LockUnlockGt(string AInstanceName, bool DoLock)
        {
            // With DoLock set, the method probes or takes the instance's named mutex, and only
            // when it created the mutex itself does it return true and keep it in mInstMutex. With
            // DoLock false, it releases and closes that held mutex. Callers pair a successful lock
            // with an unlock.
            bool createdNew = false;
            bool IsLocked = false;


            // Everyone is granted Synchronize on the mutex, so processes under other accounts can
            // open it and wait on it.
            MutexSecurity ms = new MutexSecurity();
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            ms.AddAccessRule(new MutexAccessRule(sid, MutexRights.Synchronize, AccessControlType.Allow));

            if (DoLock)
            {
                try
                {
                    // The mutex name is the shared prefix plus the upper-cased instance name, so
                    // "prod" and "Prod" map to one mutex. Because the mutex is not owned on
                    // creation, WaitOne is what takes ownership, waiting up to five seconds.
                    mInstMutex = new Mutex(false, GLOBAL_GTSMUTEX_NAME + AInstanceName.ToUpper(), out createdNew, ms);
                    IsLocked = mInstMutex.WaitOne(TimeSpan.FromSeconds(5), false);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(string.Format("Cannot create mutex: {0}", e.Message));
                    // If the constructor or the wait throws, a mutex that this call created is
                    // released and closed before false is returned.
                    if (createdNew)
                    {
                        mInstMutex.ReleaseMutex();
                        mInstMutex.Close();
                    }

                    return false;
                }

                // The mutex was created here but could not be taken in time; it is dropped and the
                // lock fails.
                if (createdNew && !IsLocked)
                {
                    mInstMutex.ReleaseMutex();
                    mInstMutex.Close();
                    return false;
                }
                // The mutex already existed, so another holder has it. Ownership that was gained
                // is handed back, the handle is closed, and the result is false.
                if (!createdNew)
                {
                    if (IsLocked)
                        mInstMutex.ReleaseMutex();
                    mInstMutex.Close();
                }
                return (createdNew);
            }
            else
            {
                try
                {
                    // Unlocking expects mInstMutex to be a mutex that this thread took in a
                    // successful lock. Any exception is logged and reported as false.
                    mInstMutex.ReleaseMutex();
                    mInstMutex.Close();
                }
                catch (Exception e)
                {
                    Debug.WriteLine(string.Format("Cannot remove mutex: {0}", e.Message));
                    return false;
                }

                return (true);
            }
        }

        /// <summary>
        /// V√©rified si un service tourne pour l'instance donn√©e
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        private static int IsServiceInstalledAndRunning(string instanceName)
        {
            // Looks up the service by its exact name "GTServer " plus the instance name. The
            // string comparison is case-sensitive.
            string ASrv = "GTServer " + instanceName;

            ServiceController[] services = ServiceController.GetServices();

            foreach (ServiceController schSrv in services)
            {
                if (schSrv.ServiceName == ASrv)
                {
                    // ServiceControllerStatus values start at 1 (Stopped), so a returned 0 can
                    // only mean that no such service was found.
                    return (int)schSrv.Status;
                }
            }
            return 0;
        }

        /// <summary>
        /// The value under ServicesPipeTimeout is read as a number of milliseconds. A missing value
        /// converts to 0, and then SERVICE_STATUS_WAIT_TIMEOUT is used instead.
        /// </summary>
        private int GetGTServerServiceStartTimeOut()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control"))
            {
                int value = Convert.ToInt32(key.GetValue("ServicesPipeTimeout"));
                return (value != 0) ? value : SERVICE_STATUS_WAIT_TIMEOUT;
            }
        }
        /// <summary>
        /// D√©marre un service Win32
        /// </summary>
        /// <param name="instanceName">Nom du service</param>
        /// <returns>r√©sultat de l'op√©ration</returns>
        private void StartGTServerService(string instanceName)
        {
            // Starts the instance's service and shows at most one error box at the end.
            // Administrators drive the service directly; other users run "sc Start" through an
            // elevated process.
            string erreur = null;
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

            string SrvName = "GTServer " + instanceName;

            if (UserIsAdmin)
            {
                Cursor oldCursor = SetWaitCursor();

                ServiceController schSrv = new ServiceController(SrvName);

                // On the direct path, the service is started only when it is currently Stopped. In
                // any other state nothing is done and no message is shown.
                if (schSrv.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    int timeout = GetGTServerServiceStartTimeOut();
                    try
                    {
                        TimeSpan TS = TimeSpan.FromMilliseconds(timeout);
                        schSrv.Start();
                        // The wait blocks the UI thread until the service reports Running or the
                        // timeout from the registry (or the default) runs out.
                        schSrv.WaitForStatus(ServiceControllerStatus.Running, TS);
                    }
                    // attrapper l'erreur de timeout
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // The timeout message is formatted with the timeout value in milliseconds.
                        erreur = string.Format(ResManager.GetString("strStartKOExpire"), timeout);
                    }
                    catch (Exception ex)
                    {
                        erreur = string.Format(ResManager.GetString("strStartKO"), ex.Message);
                    }
                }

                Cursor.Current = oldCursor;
            }
            else
            {
                // ExecProcAs returns -1 when the process could not be launched, and in that case
                // erreur already holds the exception text. Any other non-zero value is sc's exit
                // code, which is turned into the system message for that code.
                int exitCode = ExecProcAs("sc", "Start \"" + SrvName + "\"", out erreur);
                if (exitCode != 0)
                {
                    if (exitCode != -1)
                        erreur = new Win32Exception(exitCode).Message;

                    // An empty text gives the generic start-failure message; otherwise the text is
                    // inserted into the detailed message.
                    if (erreur == "")
                        erreur = ResManager.GetString("strServStartKO");
                    else
                        erreur = string.Format(ResManager.GetString("strServStartKO2"), erreur);
                }

            }

            if (!string.IsNullOrEmpty(erreur))
            {
                MessageBox.Show(erreur, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            ResManager.ReleaseAllResources();
        }


        /// <summary>
        /// Reads WaitToKillServiceTimeout in milliseconds the same way, again falling back to
        /// SERVICE_STATUS_WAIT_TIMEOUT when the value is missing or 0.
        /// </summary>
        private int GetGTServerServiceKillTimeout()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control"))
            {
                int value = Convert.ToInt32(key.GetValue("WaitToKillServiceTimeout"));
                return (value != 0) ? value : SERVICE_STATUS_WAIT_TIMEOUT;
            }
        }
        /// <summary>
        /// Arr√®te un service Win32
        /// </summary>
        /// <param name="instanceName">Nom du service</param>
        /// <returns>R√©sultat de l'op√©ration</returns>
        private void StopGTServerService(string instanceName)
        {
            // Mirrors StartGTServerService for stopping: the direct path acts only when the
            // service is Running, and the elevated path runs "sc Stop" with the same exit-code
            // handling.
            string erreur = null;
            string SrvName = "GTServer " + instanceName;
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            if (UserIsAdmin)
            {
                Cursor oldCursor = SetWaitCursor();

                ServiceController schSrv = new ServiceController(SrvName);

                if (schSrv.Status.Equals(ServiceControllerStatus.Running))
                {
                    int Timeout = GetGTServerServiceKillTimeout();
                    try
                    {
                        TimeSpan TS = TimeSpan.FromMilliseconds(Timeout);
                        schSrv.Stop();
                        // The wait blocks the UI thread until the service reports Stopped or the
                        // kill timeout runs out.
                        schSrv.WaitForStatus(ServiceControllerStatus.Stopped, TS);
                    }
                    // attrapper l'erreur de timeout
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        erreur = string.Format(ResManager.GetString("strStopKOExpire"), Timeout);

                    }
                    catch (Exception ex)
                    {
                        erreur = string.Format(ResManager.GetString("strStopKO"), ex.Message);

                    }
                }
                Cursor.Current = oldCursor;

            }
            else
            {
                int exitCode = ExecProcAs("sc", "Stop \"" + SrvName + "\"", out erreur);
                if (exitCode != 0)
                {
                    if (exitCode != -1)
                        erreur = new Win32Exception(exitCode).Message;

                    if (erreur == "")
                        erreur = ResManager.GetString("strServStopKO");
                    else
                        erreur = string.Format(ResManager.GetString("strServStopKO2"), erreur);
                }

            }

            if (!string.IsNullOrEmpty(erreur))
            {
                MessageBox.Show(erreur, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            ResManager.ReleaseAllResources();
        }

        /// <summary>
        /// Runs a command elevated through the shell "runas" verb and waits for it to end. Any open
        /// frmMain is used as the owner of the shell's error dialog, which lets this static method
        /// be called from elsewhere.
        /// </summary>
        internal static int ExecProcAs(string strCommand, string StrParam, out string ErrMsg)
        {
            IntPtr handle = IntPtr.Zero;
            foreach (Form f in Application.OpenForms)
            {
                if (f is frmMain)
                {
                    handle = f.Handle;
                    break;
                }
            }

            // ErrMsg stays empty unless launching or waiting throws. In that case the exception
            // text is kept and -1 is returned instead of an exit code.
            ErrMsg = "";
            ProcessStartInfo startInfo = new ProcessStartInfo(strCommand, StrParam);
            Process process = new Process();

            startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            startInfo.CreateNoWindow = true;
            startInfo.Verb = "runas";
            startInfo.ErrorDialog = true;
            startInfo.ErrorDialogParentHandle = (handle);
            process.StartInfo = startInfo;
            int exitCode = -1;
            try
            {
                process.Start();
                // The wait has no timeout, so the caller is blocked until the child process ends.
                process.WaitForExit();
                exitCode = process.ExitCode;
                process.Close();
            }
            catch (Exception ex)
            {
                ErrMsg = ex.Message;
            }
            return exitCode;
        }

        /// <summary>
        /// Supprime un service
        /// </summary>
        /// <param name="InstName">Instance √† supprimer</param>
        /// <param name="ErrMsg">Message d'erreur</param>
        /// <returns>R√©sultat de l'op√©ration</returns>
        private int RemoveService(string InstName, out string ErrMsg)
        {
            // Uninstalls the instance's service by running GTServer.exe. For the instance "Prod",
            // the arguments are: -u Prod -l="GT Prod".
            ErrMsg = "";
            string exePath = sGTServerFile;
            string args = "-u " + InstName;

            args += string.Format(" -l=\"GT {0}\"", InstName);

            ProcessStartInfo startInfo = new ProcessStartInfo(exePath, args);
            Process process = new Process();

            startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            startInfo.CreateNoWindow = true;
            // Elevation is requested only for non-admin users; administrators start the program
            // directly.
            if (!UserIsAdmin)
            {
                startInfo.Verb = "runas";
            }

            startInfo.ErrorDialog = true;
            startInfo.ErrorDialogParentHandle = Handle;
            process.StartInfo = startInfo;
            // The result is -1 with ErrMsg set when the program cannot be launched; otherwise it
            // is GTServer.exe's own exit code.
            int exitCode = -1;
            try
            {
                process.Start();
                process.WaitForExit();
                exitCode = process.ExitCode;
                process.Close();
            }
            catch (Exception ex)
            {
                ErrMsg = ex.Message;
            }
            return exitCode;
        }

        /// <summary>
        /// Met √† jour l'etat des services dans la liste des instances
        /// </summary>
        /// <param name="aString"></param>

        private void setInstState(string aString)
        {
            // The input is a state, a tab, then an instance name, and it must contain a tab. For
            // example, "Starting 3\tPROD" gives the state "Starting 3" and the name "PROD".
            int stindx = aString.IndexOf('\t');
            string InstName = aString.Substring(stindx + 1);
            string State = aString.Substring(0, stindx);
            for (int i = 0; i < lvMain.Items.Count; i++)
            {
                // Instance names are compared without regard to case. The real service state is
                // read again for each matching item.
                if (lvMain.Items[i].Text.ToUpper() == InstName.ToUpper())
                {
                    int iState = IsServiceInstalledAndRunning(InstName);
                    if (State.StartsWith("Stopping"))
                    {
                        // "Stopping 2" always shows the stopped icon. Other "Stopping" states show
                        // icon 1 while the service is still stopping or running, and icon 2
                        // otherwise.
                        if (State == "Stopping 2")
                            lvMain.Items[i].ImageIndex = 0;
                        else
                        {
                            if ((iState == (int)ServiceControllerStatus.StopPending) || (iState == (int)ServiceControllerStatus.Running))
                                lvMain.Items[i].ImageIndex = 1;
                            else
                                lvMain.Items[i].ImageIndex = 2;
                        }
                    }
                    else if (State == "Starting 3")
                    {

                        // For "Starting 3", the service state is read up to 20 more times while
                        // the service stays StartPending, with no pause between reads. Running
                        // then gives icon 3 and anything else gives icon 1.
                        if (iState == (int)ServiceControllerStatus.StartPending || iState == (int)ServiceControllerStatus.Running)
                        {
                            // attendre le d√©marrage du servcie
                            for (int j = 0; iState == (int)ServiceControllerStatus.StartPending && j < 20; j++)
                                iState = IsServiceInstalledAndRunning(InstName);

                            switch (iState)
                            {
                                case (int)ServiceControllerStatus.Running:
                                    lvMain.Items[i].ImageIndex = 3;
                                    break;
                                default:
                                    lvMain.Items[i].ImageIndex = 1;
                                    break;
                            }
                        }
                        else
                            lvMain.Items[i].ImageIndex = 2;
                    }
                    else if (State == "Starting 2")
                    {
                        // "Starting 2" applies the same mapping as "Starting 3", but from a single
                        // read and without polling.
                        if (iState == (int)ServiceControllerStatus.StartPending || iState == (int)ServiceControllerStatus.Running)
                        {
                            switch (iState)
                            {
                                case (int)ServiceControllerStatus.Running:
                                    lvMain.Items[i].ImageIndex = 3;
                                    break;
                                default:
                                    lvMain.Items[i].ImageIndex = 1;
                                    break;
                            }
                        }
                        else
                            lvMain.Items[i].ImageIndex = 2;
                    }
                    else
                    {
                        // Any other state text gives icon 1 when the service is starting or
                        // running, and icon 2 otherwise.
                        if (iState == (int)ServiceControllerStatus.StartPending || iState == (int)ServiceControllerStatus.Running)
                            lvMain.Items[i].ImageIndex = 1;
                        else
                            lvMain.Items[i].ImageIndex = 2;
                    }
                }
            }
        }

        #region Evenements

        private void inst_ValueChanged(object sender, EventArgs e)
        {
            // Changes made while LangSwitching is set are ignored, so redrawing controls for a new
            // language does not mark the instance as modified.
            if (!LangSwitching)
            {
                if (!InstModifyed)
                    InstModifyed = true;

                if (InstModifyed)
                {
                    // Save and reload become available only when iCheck is 0.
                    tsmiSaveConf.Enabled = (iCheck == 0);
                    tsmiReloadConf.Enabled = (iCheck == 0);
                }
            }
        }
        #endregion



        /// <summary>
        /// Shows the wait cursor and returns the previous one, which callers put back into
        /// Cursor.Current when they are done.
        /// </summary>
        internal static Cursor SetWaitCursor()
        {
            Cursor curOldCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            return curOldCursor;
        }

        #region M√©thodes priv√©es

        #region Instances

        /// <summary>
        /// Retourne l'instance courante
        /// </summary>
        internal Instance GetCurrentInstance()
        {
            // Returns null when EditedInstIndx is outside InstList, for example -1 when no
            // instance is being edited.
            if ((EditedInstIndx < 0) || (EditedInstIndx >= InstList.Count))
            {
                return null;
            }


            return InstList[EditedInstIndx];
        }

        /// <summary>
        /// Charge la propri√©t√© envxml d'un objet instance
        /// </summary>
        /// <param name="pathDirectory"></param>
        /// <returns></returns>
        private string LoadAndSaveEnvXml(string pathDirectory)
        {
            // Reads Env.xml into the shared EnvXml document, replacing what it held before. A null
            // XmlResolver stops external resources from being resolved while reading.
            using (XmlTextReader xtr = new XmlTextReader(pathDirectory + "\\Env.xml"))
            {
                xtr.XmlResolver = null;
                xtr.Read();
                EnvXml.Load(xtr);
            }
            // The document is written back out as indented UTF-8 into memory only, and the trimmed
            // text is returned for display. Nothing is written to disk here.
            MemoryStream memstream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(memstream, settings))
            {
                EnvXml.Save(writer);
            }
            string xmlString = StringUtils.StreamToString(memstream).Trim();
            memstream.Dispose();

            return xmlString;
        }




        #endregion

        #region DB server/DB Params


        /// <summary>
        /// Builds connection parameters for the repository. An embedded server uses only the file
        /// Repo.fdb inside the edited instance's folder under BaseDir and gets empty values for
        /// every other field.
        /// </summary>
        private DBParams CalDBParamsFromGUI(DBServer ADBServer)
        {
            if (ADBServer.IsEmbededServer())
            {
                return ADBServer.BuildParams(BaseDir + "\\" + EditedInstName + "\\Repo.fdb", "", false, "", "", "",
                    "", "");
            }
            // The port is formatted with the invariant culture, so a value of 3050 always becomes
            // "3050" whatever the user's locale.
            return ADBServer.BuildParams(cbDBRepoServer.Text, nudDBRepoPortNum.Value.ToString(CultureInfo.InvariantCulture),
                cbDBRepoSSPI.Checked, tbDBRepoLogin.Text, tbDBRepoPwd.Text, cbDBRepoDatabase.Text, cbDBRepoSchema.Text,
                tbDBRepoAddConnString.Text);
        }


        #endregion



        /// <summary>
        /// √©venement du changement de s√©lection d'un item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lvMain_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // The context menu is attached only while an item is selected, so right-clicking empty
            // space shows no instance actions.
            if (e.IsSelected)
                lvMain.ContextMenuStrip = (cmsMain);
            else
                lvMain.ContextMenuStrip = (null);
        }

        /// <summary>
        /// evenement du changement de s√©lection des instances
        /// </summary>
        /// <param name="sender">origine de l'evenement</param>
        /// <param name="e">parametres</param>
        private void lvMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both detail panels are hidden first. The label text says either that the edited
            // instance has unsaved changes or that the user should pick an instance.
            gbDet.Visible = false;
            lbDet.Visible = false;
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

            if (InstModifyed)
                lbDet.Text = string.Format(ResManager.GetString("strInstModed"), EditedInstName);
            else
                lbDet.Text = ResManager.GetString("strSelectInst");

            ResManager.ReleaseAllResources();
            if (lvMain.SelectedIndices.Count == 1)
            {
                // Choosing a different instance loads it and checks its licence only when nothing
                // is modified. With pending changes nothing is reloaded, and InstCheckOk only
                // reflects whether the selected instance has a licence index other than -1.
                if (EditedInstIndx != lvMain.SelectedIndices[0])
                {
                    // rafra√Æchir
                    if (!InstModifyed)
                    {
                        Cursor curOldCursor = SetWaitCursor();
                        LoadInstance(lvMain.SelectedIndices[0]);
                        CheckLicense();
                        Cursor.Current = curOldCursor;
                    }
                    else
                    {
                        InstCheckOk = (InstList[lvMain.SelectedIndices[0]].Licindx != -1);
                    }
                }
                else
                {
                    InstCheckOk = (InstList[lvMain.SelectedIndices[0]].Licindx != -1);
                }

                // hide/show du panel d'√©dition
                if (EditedInstIndx == lvMain.SelectedIndices[0])
                {
                    // show panel edit
                    gbDet.Visible = true;
                }
                else
                {
                    // hide panel edit and show only activ label
                    lbDet.Visible = (lvMain.Items.Count > 0);
                }
            }
            else
            {
                // With no selection, or more than one, only the label is shown, and only when the
                // list is not empty.
                lbDet.Visible = (lvMain.Items.Count > 0);
            }
        }

        /// <summary>
        /// Chargement d'une instance
        /// </summary>
        /// <param name="sender">origine de l'appel</param>
        /// <param name="e">parametres</param>
        private void lvMain_DoubleClick(object sender, EventArgs e)
        {
            // Loads the selected instance for editing. Unsaved changes to the current instance
            // first bring up a Yes/No/Cancel prompt: Cancel keeps everything, Yes saves and loads
            // only if SaveInst succeeds, and No loads and drops the changes.
            bool doLoad = true;
            if (EditedInstName != "")
            {
                if (InstModifyed)
                {
                    ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                    string sMess = ResManager.GetString("strInstModded");
                    ResManager.ReleaseAllResources();
                    DialogResult dr =
                        MessageBox.Show(string.Format(sMess, EditedInstName), MsgBCap,
                            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    if (dr == DialogResult.Cancel)
                    {
                        doLoad = false;
                        return;
                    }

                    if (dr == DialogResult.Yes)
                    {
                        // sauvegarde
                        doLoad = SaveInst();
                    }
                }
            }

            if (doLoad)
            {
                // This assumes an item is selected when the double-click arrives.
                LoadInstance(lvMain.SelectedIndices[0]);
                CheckLicense();
            }
        }

        #endregion
        #endregion


    }
}
