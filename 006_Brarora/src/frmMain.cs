/*
 * Main configuration window. The constructor restores the saved UI language before it builds the
 * controls, then checks whether the user is an administrator and whether Windows is version 6 or
 * later, fills the network-interface list and marks the service actions that need elevation. Load
 * initialises the database servers and starts the background worker. Shown closes the splash
 * screen and runs CheckLicense, whose iCheck and InstCheckOk results enable or disable the save,
 * reload, delete, console and new-instance menus and the details panel. Settings that need
 * administrator rights are written by running GTUtils.exe through UpdateReg. On close the user is
 * asked to save a modified instance, and afterwards every UDP listener kept in a list-view item's
 * Tag is stopped.
 */
using Soldebex.GT;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Brarora
{
    public partial class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Eight consecutive public index constants, 0 through 7, one for each log-level name.
        /// </summary>
        public const int IDX_LL_ERR = 0;
        public const int IDX_LL_WARN = 1;
        public const int IDX_LL_INFO = 2;
        public const int IDX_LL_CMD = 3;
        public const int IDX_LL_SQL = 4;
        public const int IDX_LL_DBG = 5;
        public const int IDX_LL_TIME = 6;
        public const int IDX_LL_TCP = 7;
        /// <summary> Wait xxx ms for the service to start</summary>
        private const int SERVICE_STATUS_WAIT_TIMEOUT = 30000;
        public const string SuiteName = "Gathering Tools";
        public const string MsgBCap = "Gathering Tools BraroRa";
        /// <summary>
        /// The "Global\" prefix puts the named mutex in the machine-wide namespace, so it is shared
        /// by all user sessions and not only the current one.
        /// </summary>
        private const string GLOBAL_GTSMUTEX_NAME = @"Global\SoldebexGTServerMutex";
        public const string FBEMBED = "Repo.fdb";
        public string BaseDir;
        private string sGTServerFile;
        private bool GTSFound;
        private System.Threading.Mutex mInstMutex;
        private bool InstModifyed;
        /// <summary>
        /// Created once in the constructor and bound to setInstState.
        /// </summary>
        public delegatesetInstState m_delegatesetInstState;
        /// <summary>
        /// Static, so it is set by the constructor and read by the static UpdateReg, which uses it
        /// to decide whether GTUtils must be started with elevation.
        /// </summary>
        public static bool UserIsAdmin;
        /// <summary>
        /// True when the Windows major version is 6 or higher. UpdateReg uses it to choose between
        /// passing a secret on the command line and passing it through a temporary file.
        /// </summary>
        public static bool IsVistaOrMore;
        private readonly System.Xml.XmlDocument EnvXml = new XmlDocument();
        private readonly System.Collections.Generic.List<string> OraServerList = new List<string>();
        private readonly System.Collections.Generic.List<string> Db2ServerList = new List<string>();
        /// <summary>
        /// Keyed by server name with a case-insensitive invariant comparer, so "SRV1" and "srv1"
        /// share one list.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> SQLServersDic = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Returns the known-server list that matches the concrete type of AServer. For SQL Server
        /// the list is looked up by AServer.Name(). An unknown name gives a fresh empty list that
        /// is not stored, so anything the caller adds to it is not kept. Oracle and DB2 return the
        /// shared field lists themselves, so changes the caller makes to them persist. Any other
        /// server type also gets a fresh empty list.
        /// </summary>
        public System.Collections.Generic.List<string> GetServerList(DBServer AServer)
        {
            if (AServer is DBServerMSSQL)
            {
                List<string> serverList;
                if (!SQLServersDic.TryGetValue(AServer.Name(), out serverList))
                {
                    serverList = new List<string>();
                }
                return serverList;
            }
            else if (AServer is DBServerOracle)
            {
                return OraServerList;
            }
            else if (AServer is DBServerDB2)
            {
                return Db2ServerList;
            }
            return new List<string>();
        }
        public System.Collections.Generic.List<Instance> InstList;
        /// <summary>
        /// Read from the registry in the constructor and left empty when the key or value is
        /// missing. The value "Fingerprint Error" makes Shown disable both licence menus and ask
        /// for a reinstall.
        /// </summary>
        private string machinefingerprint = "";
        /// <summary>
        /// Fingerprint from the last licence read in CheckLicense. An empty value means none and is
        /// treated as matching the machine.
        /// </summary>
        private string licfingerprint = "";
        private string EditedInstName;
        /// <summary>
        /// -1 means that no instance is being edited.
        /// </summary>
        private int EditedInstIndx;
        private frmSplash afrmSplash;
        private bool debFact;
        /// <summary>
        /// Licence state set by CheckLicense: 0 when a licence was read and matches the machine,
        /// 200 when no licence could be read or its fingerprint differs from this machine's.
        /// </summary>
        public int iCheck;
        /// <summary>
        /// True only when the licence read for EditedInstName found that instance (idxInst is not
        /// -1).
        /// </summary>
        public bool InstCheckOk;
        private int DaysLeft;
        private string Lang = null;
        /// <summary>
        /// Number of instances the licence allows. It stays 0 when no licence was read, which
        /// disables New Instance.
        /// </summary>
        private int nbinst = 0;
        private int licLogid;
        private bool LangSwitching;
        internal const int BCM_FIRST = 0x1600;
        /// <summary>
        /// Evaluates to 0x160C. The constructor sends it to btnTrust.
        /// </summary>
        internal const int BCM_SETSHIELD = BCM_FIRST + 0x000C;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ColumnHeader colheadname;
        private System.Windows.Forms.ColumnHeader colheadRepconstring;
        private System.Windows.Forms.ColumnHeader colheadCliconstring;
        private System.Windows.Forms.MenuStrip msMain;
        private System.Windows.Forms.ToolStripMenuItem tsmiFile;
        private System.Windows.Forms.StatusStrip ssMain;
        private System.Windows.Forms.ToolStripMenuItem tsmiQuit;
        private System.Windows.Forms.GroupBox gbDet;
        private System.Windows.Forms.ToolStripProgressBar tspbMain;
        private System.Windows.Forms.ImageList ilMain16;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.FolderBrowserDialog fbdMain;
        private System.Windows.Forms.ToolStripMenuItem tsmiSaveConf;
        private System.Windows.Forms.ContextMenuStrip cmsMain;
        private System.Windows.Forms.ToolStripMenuItem tsmiServiceStart;
        private System.Windows.Forms.ToolStripMenuItem tsmiServiceStop;
        private System.Windows.Forms.ToolStripSeparator tsSep1;
        private System.Windows.Forms.ToolStripMenuItem tsmiServiceInstall;
        private System.Windows.Forms.ToolStripMenuItem tsmiServiceRemove;
        private System.Windows.Forms.ToolStripMenuItem tsmiHelpAbout;
        private System.Windows.Forms.ToolStripMenuItem tsmiAbout;
        private System.Windows.Forms.ListView lvMain;
        private System.Windows.Forms.ToolStripMenuItem tsmiOptions;
        private System.Windows.Forms.ToolStripMenuItem tsmiShowInitScript;
        private System.ComponentModel.BackgroundWorker bgwMain;
        private System.Windows.Forms.ToolStripStatusLabel tsslbMain;
        private System.Windows.Forms.ToolStripMenuItem tsmiReloadConf;
        private System.Windows.Forms.ToolStripMenuItem tsmiNewInstance;
        private System.Windows.Forms.ToolStripMenuItem tsmiDelConf;
        private System.Windows.Forms.ToolStripSeparator tsSep2;
        private System.Windows.Forms.ToolStripMenuItem tsmiProperties;
        private System.Windows.Forms.ToolStripMenuItem tsmiConsoleStart;
        private System.Windows.Forms.ToolStripMenuItem tsmiShowDeleteScript;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem tsmiUILang;
        private System.Windows.Forms.ToolStripMenuItem tsmiUIFrench;
        private System.Windows.Forms.ToolStripMenuItem tsmiUIEnglish;
        private System.Windows.Forms.ToolStripMenuItem tsmiExploreDir;
        private System.Windows.Forms.ToolStripMenuItem tsmiKey;
        private System.Windows.Forms.ToolStripMenuItem tsmiLicDisp;
        private System.Windows.Forms.ToolStripMenuItem tsmiLicInst;
        protected internal System.Windows.Forms.OpenFileDialog ofdMain;
        private System.Windows.Forms.Label lbDet;
        private System.Windows.Forms.TabControl tcMain;
        private System.Windows.Forms.TabPage tpMain;
        private System.Windows.Forms.NumericUpDown nudWriteTimeout;
        private System.Windows.Forms.Label lblWriteTimeout;
        private System.Windows.Forms.NumericUpDown nudReadTimeout;
        private System.Windows.Forms.Label lblReadTimeout;
        private System.Windows.Forms.ComboBox cbNetworkInterface;
        private System.Windows.Forms.Label lbNetWorkInterface;
        private System.Windows.Forms.NumericUpDown nudPortNum;
        private System.Windows.Forms.Label lbKo;
        private System.Windows.Forms.Label lbLogSize;
        private System.Windows.Forms.Label lbPortnum;
        private System.Windows.Forms.NumericUpDown nudLogSize;
        private System.Windows.Forms.Label lbLogMax;
        private System.Windows.Forms.NumericUpDown nudLogMax;
        private System.Windows.Forms.Label lbEventLogLevel;
        private System.Windows.Forms.Label lbDirLog;
        private System.Windows.Forms.CheckedListBox clbEventLogLevel;
        private System.Windows.Forms.TextBox tbDirLog;
        private System.Windows.Forms.TextBox tbDirRestit;
        private System.Windows.Forms.TextBox tbDirTmp;
        private System.Windows.Forms.Label lbLogLevel;
        private System.Windows.Forms.Button btnDirLog;
        private System.Windows.Forms.CheckedListBox clbLogLevel;
        private System.Windows.Forms.Label lbDirRestit;
        private System.Windows.Forms.Button btnDirTmp;
        private System.Windows.Forms.Button btnDirRestit;
        private System.Windows.Forms.Label lbDirTmp;
        private System.Windows.Forms.TabPage tpSsl;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button btnPasswordPolicy;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox cbDoSignMails;
        private System.Windows.Forms.Button btnTrust;
        private System.Windows.Forms.CheckBox cbCertificate;
        private System.Windows.Forms.Button btnDisplayCertInfo;
        private System.Windows.Forms.Button btnSslCheck;
        private System.Windows.Forms.CheckBox cbSslVerify;
        private System.Windows.Forms.TextBox tbCertPwd;
        private System.Windows.Forms.ComboBox cbSsl;
        private System.Windows.Forms.TextBox tbCertFile;
        private System.Windows.Forms.Label lbSsl;
        private System.Windows.Forms.Label lbCertfile;
        private System.Windows.Forms.Button btnCertFile;
        private System.Windows.Forms.Label lbCertPwd;
        private System.Windows.Forms.GroupBox ExternalAuthentificationGB;
        private System.Windows.Forms.Label lbOidcProfileUrl;
        private System.Windows.Forms.Label lbOidcClientId;
        private System.Windows.Forms.Label lbOidcScope;
        private System.Windows.Forms.Label lbOidcAccesTokenUrl;
        private System.Windows.Forms.Label lbOidcAuthorizationUrl;
        private System.Windows.Forms.TextBox tbProfileUrl;
        private System.Windows.Forms.TextBox tbClientID;
        private System.Windows.Forms.TextBox tbScope;
        private System.Windows.Forms.TextBox tbAccessTokenUrl;
        private System.Windows.Forms.TextBox tbAuthUrl;
        private System.Windows.Forms.RadioButton rbAuthOAuth;
        private System.Windows.Forms.RadioButton rbAuthNone;
        private System.Windows.Forms.TextBox textBoxLDAP;
        private System.Windows.Forms.RadioButton rbAuthLDAP;
        private System.Windows.Forms.TabPage tpRepo;
        private System.Windows.Forms.Button btnUpgRepo;
        private System.Windows.Forms.Button btnCompact;
        private System.Windows.Forms.TextBox tbDBRepoAddConnString;
        private System.Windows.Forms.TextBox tbDBRepoLogin;
        private System.Windows.Forms.Label lbDBRepoAddConnString;
        private System.Windows.Forms.Button btnDropTables;
        private System.Windows.Forms.Button btnUsers;
        private System.Windows.Forms.ComboBox cbDBRepoSchema;
        private System.Windows.Forms.Label lbDBRepoSchema;
        private System.Windows.Forms.Button btnInitRepo;
        private System.Windows.Forms.Label lbDBRepoPortNum;
        private System.Windows.Forms.NumericUpDown nudDBRepoPortNum;
        private System.Windows.Forms.Button btnDBRepoListdatabase;
        private System.Windows.Forms.ComboBox cbDBRepoDatabase;
        private System.Windows.Forms.Label lbDBRepoDatabase;
        private System.Windows.Forms.TextBox tbDBRepoPwd;
        private System.Windows.Forms.Label lbDBRepoPwd;
        private System.Windows.Forms.Label lbDBRepoLogin;
        private System.Windows.Forms.Button btnRepoTest;
        private System.Windows.Forms.CheckBox cbDBRepoSSPI;
        private System.Windows.Forms.ComboBox cbDBRepoServer;
        private System.Windows.Forms.Label lbDBRepoServer;
        private System.Windows.Forms.ComboBox cbDBRepoType;
        private System.Windows.Forms.Label lbDBRepoType;
        private System.Windows.Forms.TabPage tpCli;
        private System.Windows.Forms.TextBox tbDBCliAddConnString;
        private System.Windows.Forms.TextBox tbDBCliLogin;
        private System.Windows.Forms.Label lbDBCliAddConnString;
        private System.Windows.Forms.ComboBox cbDBCliSchema;
        private System.Windows.Forms.Label lbDBCliSchema;
        private System.Windows.Forms.Label lbDBCliPortNum;
        private System.Windows.Forms.NumericUpDown nudDBCliPortNum;
        private System.Windows.Forms.Button btnDBCliListdatabase;
        private System.Windows.Forms.ComboBox cbDBCliDatabase;
        private System.Windows.Forms.Label lbDBCliDatabase;
        private System.Windows.Forms.TextBox tbDBCliPwd;
        private System.Windows.Forms.Label lbDBCliPwd;
        private System.Windows.Forms.Label lbDBCliLogin;
        private System.Windows.Forms.Button btnCliTest;
        private System.Windows.Forms.CheckBox cbDBCliSSPI;
        private System.Windows.Forms.ComboBox cbDBCliServer;
        private System.Windows.Forms.Label lbDBCliServer;
        private System.Windows.Forms.ComboBox cbDBCliType;
        private System.Windows.Forms.Label lbDBCliType;
        private System.Windows.Forms.TabPage tpMail;
        private System.Windows.Forms.CheckBox cbNewWebMode;
        private System.Windows.Forms.Button btnTestURL;
        private System.Windows.Forms.CheckBox cbUseLocalTimeForSysVars;
        private System.Windows.Forms.Label lbDays;
        protected internal System.Windows.Forms.NumericUpDown nudMaxPollingLogDays;
        private System.Windows.Forms.Label lbMaxPollingLogDays;
        private System.Windows.Forms.TextBox tbPublishURL;
        private System.Windows.Forms.TextBox tbPollerConf;
        private System.Windows.Forms.TextBox tbSenderConf;
        private System.Windows.Forms.TextBox tbConsoAddr;
        private System.Windows.Forms.Label lbPublishURL;
        private System.Windows.Forms.Label lbMin;
        private System.Windows.Forms.NumericUpDown nudPollingInt;
        private System.Windows.Forms.Label lbPollingInt;
        private System.Windows.Forms.Button btnPollerConf;
        private System.Windows.Forms.Button btnSenderConf;
        private System.Windows.Forms.Label lbPollerConf;
        private System.Windows.Forms.Label lbSenderConf;
        private System.Windows.Forms.Label lbConsoAddr;
        private System.Windows.Forms.TabPage tpDebug;
        private System.Windows.Forms.DataGridView dgvDb2;
        private System.Windows.Forms.DataGridView dgvOra;
        private System.Windows.Forms.DataGridView dvgFactories;
        private System.Windows.Forms.CheckBox cbAllowGTaccount;
        private System.Windows.Forms.TabPage tpPerformances;
        private System.Windows.Forms.GroupBox multithreadingGb;
        private System.Windows.Forms.CheckBox PublicationLimitThreadChk;
        private System.Windows.Forms.NumericUpDown publictionThreadLimitSpin;
        private System.Windows.Forms.Label PublicationThreadLimitLb;
        private System.Windows.Forms.Label LdapServerLbl;
        private System.Windows.Forms.Panel LDAPPanel;
        private System.Windows.Forms.Label LdapUserDnLbl;
        private System.Windows.Forms.TextBox textBoxLDAPUserDN;
        private System.Windows.Forms.TextBox textBoxLDAPUsernameAttr;
        private System.Windows.Forms.Label LdapUsernameAttrLbl;
        private System.Windows.Forms.Label LdapAdminPwdLbl;
        private System.Windows.Forms.TextBox textBoxLDAPAdminPwd;
        private System.Windows.Forms.Label LdapAdminDnLbl;
        private System.Windows.Forms.TextBox textBoxLDAPAdminDN;
        private System.Windows.Forms.Panel OIDCPanel;
        private System.Windows.Forms.NumericUpDown spinboxLDAPPort;
        private System.Windows.Forms.CheckBox checkBoxLDAPSSL;
        private System.Windows.Forms.Label LdapPortLbl;
        private System.Windows.Forms.ComboBox cbLdapSearchScope;
        private System.Windows.Forms.Label LdapSearchScopeLbl;
        private System.Windows.Forms.TextBox tbOidcPortalName;
        private System.Windows.Forms.Label lbOidcPortalName;
        private System.Windows.Forms.TextBox tbOidcClientSecret;
        private System.Windows.Forms.Label lbOidcClientSecret;
        private System.Windows.Forms.TabPage tpGTOnline;
        private System.Windows.Forms.Label lbPermanentAccessToken;
        private System.Windows.Forms.TextBox tbPermanentAccessToken;
        private System.Windows.Forms.Label lbGtOnlineUrl;
        private System.Windows.Forms.TextBox tbGTOnlineUrl;
        private System.Windows.Forms.Label lbOrganizationId;
        private System.Windows.Forms.TextBox tbOrganizationId;

        [DllImport("user32", EntryPoint = "SendMessage")]
        public static extern uint SendMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam);

        /// <summary>
        /// With a zero instance handle, LoadIcon loads one of the system's predefined icons, chosen
        /// by the numeric id passed.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LoadIcon")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconNum);

        /// <summary>
        /// The UI culture has to be set before InitializeComponent, because that is where the
        /// designer code loads the localised texts. Afterwards Lang is overwritten with the culture
        /// actually in use.
        /// </summary>
        public frmMain()
        {
            // A missing key leaves machinefingerprint empty; Convert.ToString also turns a missing
            // value into an empty string.
            using (var keyLocalMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Soldebex\GTServer"))
            {
                if (keyLocalMachine != null)
                {
                    this.machinefingerprint = Convert.ToString(keyLocalMachine.GetValue("Finger"));

                }
            }
            using (var keyCurrentUser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Soldebex\BraroRa"))
            {
                if (keyCurrentUser != null)
                {
                    this.Lang = Convert.ToString(keyCurrentUser.GetValue("Lang"));

                }
            }
            // Only "fr" and "en" change the UI culture. Any other stored value, or none at all,
            // leaves the system culture in place.
            if (this.Lang != null && this.Lang != "")
            {
                if (this.Lang == "fr")
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(this.Lang);
                }
                if (this.Lang == "en")
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(this.Lang);
                }
            }
            InitializeComponent();
            this.lbDet.Text = "";
            this.Text = frmMain.MsgBCap;
            // Lang now holds the effective culture, for example "en" when nothing was stored on an
            // English system, and it decides which language menu item is checked.
            this.Lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            this.tsmiUIFrench.Checked = (this.Lang == this.tsmiUIFrench.Tag.ToString());
            this.tsmiUIEnglish.Checked = (this.Lang == this.tsmiUIEnglish.Tag.ToString());
            // The language menu is shown only when the French satellite resource assembly is in a
            // "fr" folder beside the executable.
            this.tsmiUILang.Visible = (System.IO.File.Exists(Soldebex.GT.IOUtils.GetDirectory(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\fr\\BraroRa.resources.dll"));
            // Lower bounds: polling interval 30, polling-log retention 15 days.
            this.nudPollingInt.Minimum = 30;
            this.nudMaxPollingLogDays.Minimum = 15;
            // The splash is closed again in frmMain_Shown.
            this.afrmSplash = new frmSplash();
            this.afrmSplash.Show();

            //Tester si l'utilisateur est Admin
            WindowsIdentity AId = WindowsIdentity.GetCurrent();
            WindowsPrincipal AP = new WindowsPrincipal(AId);
            UserIsAdmin = AP.IsInRole(WindowsBuiltInRole.Administrator);

            //Tester la version de l'OS -> sup ou égal à 6 = VISTA or more
            IsVistaOrMore = (Environment.OSVersion.Version.Major >= 6);

            //list the network interfaces
            ListNetWorkInterfaces();

            m_delegatesetInstState = new delegatesetInstState(this.setInstState);

            // InstList has to exist before Shown runs CheckLicense, because Checkinst reads its
            // Count.
            this.InstList = new List<Instance>();

            // An empty name and index -1 mean no instance is being edited. FormClosing and
            // CheckLicense both read EditedInstName.
            this.EditedInstName = "";
            this.EditedInstIndx = -1;

            // retirer l'onglet debug
            this.tcMain.TabPages.Remove(this.tpDebug);

            // Vista : changer l'icone des boutons de sevices 
            if (!UserIsAdmin)
            {
                // For non-administrators "..." is appended to btnTrust and to the start, stop and
                // remove service items. The install item gets no suffix.
                this.btnTrust.Text += "...";
                this.tsmiServiceRemove.Text += "...";
                this.tsmiServiceStart.Text += "...";
                this.tsmiServiceStop.Text += "...";
            }

            // On Windows 6+ without admin rights, the shield marker is added. BCM_SETSHIELD is
            // sent to btnTrust, which needs FlatStyle.System to draw it, and each of the four
            // service items gets a bitmap of the system icon; ToBitmap makes a separate bitmap for
            // each item. In every other case the items show text only.
            if (IsVistaOrMore && !UserIsAdmin)
            {
                this.btnTrust.FlatStyle = FlatStyle.System;
                SendMessage(this.btnTrust.Handle, BCM_SETSHIELD, 0, 0xFFFFFFFF);
                Icon vshield = Icon.FromHandle(LoadIcon(IntPtr.Zero, (IntPtr)32518));
                tsmiServiceInstall.Image = vshield.ToBitmap();
                tsmiServiceRemove.Image = vshield.ToBitmap();
                tsmiServiceStart.Image = vshield.ToBitmap();
                tsmiServiceStop.Image = vshield.ToBitmap();

                tsmiServiceInstall.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText;
                tsmiServiceRemove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText;
                tsmiServiceStart.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText;
                tsmiServiceStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText;
            }
            else
            {
                tsmiServiceInstall.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
                tsmiServiceRemove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
                tsmiServiceStart.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
                tsmiServiceStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            }
        }

        private void frmMain_Load(object sender, System.EventArgs e)
        {
            this.InitDBServer();
            this.RefreshEnvList();
            this.InstModifyed = false;
            this.Icon = Brarora.Properties.Resources.BraroRaICO;
            // Starts bgwMain once the form has loaded; its work runs off the UI thread.
            bgwMain.RunWorkerAsync();
        }

        private void frmMain_Shown(object sender, System.EventArgs e)
        {
            // The splash may already be gone, so closing it is skipped when it is null or hidden.
            if (this.afrmSplash != null && this.afrmSplash.Visible)
            {
                this.afrmSplash.FadeOutAndClose();
            }
            this.CheckLicense();
            // Messages are shown only when CheckLicense ended with iCheck 200.
            if (this.iCheck == 200)
            {
                ResourceManager rm = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                // A fingerprint that could not be computed disables both licence menus, whatever
                // the licence holds.
                if (this.machinefingerprint == "Fingerprint Error")
                {
                    this.tsmiLicInst.Enabled = false;
                    this.tsmiLicDisp.Enabled = false;
                    string sday = rm.GetString("strDoReinst");
                    MessageBox.Show(sday, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    // DateTime.MinValue stands for "no end date". It stays that way when
                    // GetLicenceInf throws, because that exception is swallowed.
                    DateTime expdate = DateTime.MinValue;
                    try
                    {
                        expdate = LicenceManager.GetLicenceInf().DateEnd;
                    }
                    catch
                    {

                    }
                    // Three cases. With no date, strNoLic is shown. With a date before today,
                    // strLicExpiredOn is shown with that date. With a date that is still current
                    // but a failed check, strInvalLic is shown, and licence display is also
                    // disabled when the licence fingerprint is set and differs from the machine's.
                    if (expdate == DateTime.MinValue)
                    {
                        string sday = rm.GetString("strNoLic");
                        MessageBox.Show(sday, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else if (expdate < DateTime.Now.Date)
                    {
                        string sday = string.Format(rm.GetString("strLicExpiredOn"), expdate.ToLocalTime().ToLongDateString());
                        MessageBox.Show(sday, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    else
                    {
                        if (this.licfingerprint != "" && this.licfingerprint != machinefingerprint)
                        {
                            tsmiLicDisp.Enabled = false;
                        }
                        MessageBox.Show(rm.GetString("strInvalLic"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                // The manager is created and released within this one call.
                rm.ReleaseAllResources();
            }
        }

        private void frmMain_FormClosing(System.Object sender, FormClosingEventArgs e)
        {
            // Only an instance being edited with unsaved changes triggers the prompt. Cancel keeps
            // the form open. Yes saves, and keeps the form open when SaveInst returns false. No
            // closes without saving.
            if (EditedInstName != "" && InstModifyed)
            {
                var rm = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                string sMsg = rm.GetString("strInstModded");
                rm.ReleaseAllResources();
                DialogResult dgAns = MessageBox.Show(string.Format(sMsg, EditedInstName), MsgBCap, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (dgAns == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (dgAns == DialogResult.Yes)
                {
                    e.Cancel = !this.SaveInst();
                }
            }
        }

        private void frmMain_FormClosed(System.Object sender, FormClosedEventArgs e)
        {
            // Each item's Tag is cast directly to UDPListener; items with a null Tag are skipped.
            for (var i = 0; i < this.lvMain.Items.Count; i++)
            {
                var U = (UDPListener)this.lvMain.Items[i].Tag;
                if (U != null)
                {
                    U.StoptListener();
                }
            }
        }

        /// <summary>
        /// Runs GTUtils.exe from the executable's folder with arguments built from id and sval,
        /// waits for it and returns its exit code. It returns -1 with ErrMsg set when the process
        /// cannot be started or waited on, and -2 when any other step throws. The call blocks the
        /// calling thread until GTUtils exits.
        /// </summary>
        public static int UpdateReg(int id, string sval, System.IntPtr Ahandle, out string ErrMsg)
        {
            ErrMsg = "";
            string exeFile = Soldebex.GT.IOUtils.GetDirectory(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\GTUtils.exe";
            string str;
            string sTempFileName = null;
            try
            {
                // ids -1 and -2 carry secrets and are told apart by a trailing flag: 1 for -1, 2
                // for -2.
                if (id == -1 || id == -2)
                {
                    //ecriture de ssl mot de passe ou pg url signing key
                    if (IsVistaOrMore)
                    {
                        // On Windows 6+ the value is passed on the command line as "value length
                        // flag". For example, id -1 with "abc" gives "abc 3 1".
                        str = (id == -1 ? sval + " " + sval.Length + " 1" : sval + " " + sval.Length + " 2");
                    }
                    else
                    {
                        // On older Windows the length, value and flag are written as three lines
                        // to a new temp file, and only the file's quoted path is passed. The file
                        // is deleted after GTUtils exits or fails to start.
                        sTempFileName = Path.GetTempFileName();
                        using (var objWriter = System.IO.File.AppendText(sTempFileName))
                        {
                            objWriter.WriteLine(sval.Length);
                            objWriter.WriteLine(sval);
                            if (id == -1)
                            {
                                objWriter.WriteLine("1");
                            }
                            else
                            {
                                objWriter.WriteLine("2");
                            }
                            objWriter.Flush();
                        }
                        str = "\"" + sTempFileName + "\"";
                    }
                }
                else
                {
                    // Any other id is passed as "id value", for example "5 C:\Logs". Mono on Unix splits
                    // the command line as a shell does, where '\' escapes: there each one is doubled so
                    // GTUtils gets the value as given (the "\\" that removes a slot).
                    str = id.ToString() + " " + (Path.DirectorySeparatorChar == '/' ? sval.Replace("\\", "\\\\") : sval);
                }
                System.Diagnostics.ProcessStartInfo psiInt = new ProcessStartInfo(exeFile, str);
                System.Diagnostics.Process procInt = new Process();
                psiInt.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
                psiInt.CreateNoWindow = true;
                // Without admin rights, the "runas" verb asks Windows to start GTUtils elevated,
                // which brings up a UAC prompt. If the prompt is declined, Start throws, so the
                // method returns -1 with ErrMsg set.
                if (!UserIsAdmin)
                {
                    psiInt.Verb = "runas";
                }
                // If the process cannot be started, ErrorDialog shows the system error dialog,
                // parented to Ahandle.
                psiInt.ErrorDialog = true;
                psiInt.ErrorDialogParentHandle = Ahandle;
                procInt.StartInfo = psiInt;
                // Stays -1 when Start or WaitForExit throws, because ExitCode is never read in
                // that case.
                int retval = -1;
                try
                {
                    procInt.Start();
                    procInt.WaitForExit();
                    retval = procInt.ExitCode;
                    procInt.Close();
                }
                catch (Exception e)
                {
                    ErrMsg = e.Message;
                }
                if (sTempFileName != null)
                {
                    if (File.Exists(sTempFileName))
                    {
                        System.IO.File.Delete(sTempFileName);
                    }
                }

                return retval;
            }
            catch
            {
                return -2;
            }
        }

        /// <summary>
        /// Tries up to three reads, each one used only when the previous one threw. First the
        /// licence for EditedInstName, then the general licence (""), then GetLicenceInf, which
        /// supplies only Logid and the fingerprint. Only the first read can set InstCheckOk, and
        /// the third leaves iCheck at 200. All licence fields are reset first, so no stale value
        /// survives a failed read.
        /// </summary>
        public void CheckLicense()
        {
            this.DaysLeft = -1;
            this.nbinst = 0;
            this.InstCheckOk = false;
            this.licLogid = 0;
            this.licfingerprint = "";
            Soldebex.GT.Licence l = null;

            try
            {
                l = Soldebex.GT.LicenceManager.GetLicence(this.EditedInstName);
                this.iCheck = 0;
                this.nbinst = l.nInst;
                this.licLogid = l.Logid;
                this.DaysLeft = l.Daysleft;
                this.InstCheckOk = (l.idxInst != -1);
                this.licfingerprint = l.FP;
            }
            catch
            {
                this.iCheck = 200;
            }
            if (this.iCheck == 200)
            {
                try
                {
                    // This fallback fills the counts and days but leaves InstCheckOk false,
                    // because no instance was matched.
                    l = Soldebex.GT.LicenceManager.GetLicence("");
                    this.iCheck = 0;
                    this.nbinst = l.nInst;
                    this.licLogid = l.Logid;
                    this.DaysLeft = l.Daysleft;
                    this.licfingerprint = l.FP;
                }
                catch
                {
                    this.iCheck = 200;
                }
            }

            if (this.iCheck == 200)
            {
                try
                {
                    // Even when this read succeeds, iCheck stays 200.
                    l = Soldebex.GT.LicenceManager.GetLicenceInf();
                    this.licLogid = l.Logid;
                    this.licfingerprint = l.FP;
                }
                catch
                {
                }
            }

            // A licence fingerprint that is set but differs from the machine's cancels any
            // success. For example, "A" against "B" gives DaysLeft -1, InstCheckOk false and
            // iCheck 200, which disables the menus below. An empty fingerprint counts as a match.
            if (licfingerprint != "" && licfingerprint != machinefingerprint)
            {
                this.DaysLeft = -1;
                this.InstCheckOk = false;
                this.iCheck = 200;
            }
            tsmiLicDisp.Enabled = (this.licfingerprint == "" || this.licfingerprint == machinefingerprint);
            // Checkinst runs only after iCheck has its final value, because it depends on it.
            this.Checkinst();
            this.tsmiSaveConf.Enabled = (this.iCheck == 0);
            this.tsmiReloadConf.Enabled = (this.iCheck == 0);
            this.tsmiDelConf.Enabled = (this.iCheck == 0);
            // Starting the console also requires the instance-specific read to have found the
            // edited instance.
            this.tsmiConsoleStart.Enabled = (iCheck == 0 && InstCheckOk);
            this.gbDet.Enabled = (this.iCheck == 0);
        }
        private void Checkinst()
        {
            // New instances are allowed only below the licensed count and with iCheck 0. For
            // example, nbinst 3 with 3 instances disables the item, and nbinst 0 after a failed
            // read always does.
            this.tsmiNewInstance.Enabled = ((this.InstList.Count < this.nbinst) && (iCheck == 0));
        }
        /// <summary>
        /// Fills the combo with generic entries first, then every unicast address of every network
        /// interface, added as address objects rather than strings. On a dual-stack system with
        /// Windows 6+, the generic entries are all, IPv4 and IPv6 at indexes 0 to 2. On an older
        /// dual-stack system only IPv4 and IPv6 are added, at 0 and 1. Without both stacks only all
        /// is added. So the index of each entry depends on the system.
        /// </summary>
        private void ListNetWorkInterfaces()
        {
            cbNetworkInterface.Items.Clear();
            var rm = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            if (Socket.OSSupportsIPv6 && Socket.OSSupportsIPv4)
            {
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    cbNetworkInterface.Items.Add(rm.GetString("strAllInt"));
                }
                cbNetworkInterface.Items.Add(rm.GetString("strAllIntV4"));
                cbNetworkInterface.Items.Add(rm.GetString("strAllIntV6"));
            }
            else
            {
                cbNetworkInterface.Items.Add(rm.GetString("strAllInt"));
            }
            rm.ReleaseAllResources();
            foreach (NetworkInterface netInt in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (System.Net.NetworkInformation.IPAddressInformation ipAddr in netInt.GetIPProperties().UnicastAddresses)
                {
                    this.cbNetworkInterface.Items.Add(ipAddr.Address);
                }
            }
            // At least one generic entry is always added, so index 0 is always valid.
            cbNetworkInterface.SelectedIndex = 0;
        }
    }
}
