namespace Brarora
{
    partial class frmMain
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle9 = new System.Windows.Forms.DataGridViewCellStyle();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lvMain = new System.Windows.Forms.ListView();
            this.colheadname = new System.Windows.Forms.ColumnHeader();
            this.colheadRepconstring = new System.Windows.Forms.ColumnHeader();
            this.colheadCliconstring = new System.Windows.Forms.ColumnHeader();
            this.ilMain16 = new System.Windows.Forms.ImageList(this.components);
            this.gbDet = new System.Windows.Forms.GroupBox();
            this.tcMain = new System.Windows.Forms.TabControl();
            this.tpMain = new System.Windows.Forms.TabPage();
            this.nudWriteTimeout = new System.Windows.Forms.NumericUpDown();
            this.lblWriteTimeout = new System.Windows.Forms.Label();
            this.nudReadTimeout = new System.Windows.Forms.NumericUpDown();
            this.lblReadTimeout = new System.Windows.Forms.Label();
            this.cbNetworkInterface = new System.Windows.Forms.ComboBox();
            this.lbNetWorkInterface = new System.Windows.Forms.Label();
            this.nudPortNum = new System.Windows.Forms.NumericUpDown();
            this.lbKo = new System.Windows.Forms.Label();
            this.lbLogSize = new System.Windows.Forms.Label();
            this.lbPortnum = new System.Windows.Forms.Label();
            this.nudLogSize = new System.Windows.Forms.NumericUpDown();
            this.lbLogMax = new System.Windows.Forms.Label();
            this.nudLogMax = new System.Windows.Forms.NumericUpDown();
            this.lbEventLogLevel = new System.Windows.Forms.Label();
            this.lbDirLog = new System.Windows.Forms.Label();
            this.clbEventLogLevel = new System.Windows.Forms.CheckedListBox();
            this.tbDirLog = new System.Windows.Forms.TextBox();
            this.tbDirRestit = new System.Windows.Forms.TextBox();
            this.tbDirTmp = new System.Windows.Forms.TextBox();
            this.lbLogLevel = new System.Windows.Forms.Label();
            this.btnDirLog = new System.Windows.Forms.Button();
            this.clbLogLevel = new System.Windows.Forms.CheckedListBox();
            this.lbDirRestit = new System.Windows.Forms.Label();
            this.btnDirTmp = new System.Windows.Forms.Button();
            this.btnDirRestit = new System.Windows.Forms.Button();
            this.lbDirTmp = new System.Windows.Forms.Label();
            this.tpSsl = new System.Windows.Forms.TabPage();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.btnPasswordPolicy = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cbDoSignMails = new System.Windows.Forms.CheckBox();
            this.btnTrust = new System.Windows.Forms.Button();
            this.cbCertificate = new System.Windows.Forms.CheckBox();
            this.btnDisplayCertInfo = new System.Windows.Forms.Button();
            this.btnSslCheck = new System.Windows.Forms.Button();
            this.cbSslVerify = new System.Windows.Forms.CheckBox();
            this.tbCertPwd = new System.Windows.Forms.TextBox();
            this.cbSsl = new System.Windows.Forms.ComboBox();
            this.tbCertFile = new System.Windows.Forms.TextBox();
            this.lbSsl = new System.Windows.Forms.Label();
            this.lbCertfile = new System.Windows.Forms.Label();
            this.btnCertFile = new System.Windows.Forms.Button();
            this.lbCertPwd = new System.Windows.Forms.Label();
            this.cbAllowGTaccount = new System.Windows.Forms.CheckBox();
            this.ExternalAuthentificationGB = new System.Windows.Forms.GroupBox();
            this.OIDCPanel = new System.Windows.Forms.Panel();
            this.tbOidcClientSecret = new System.Windows.Forms.TextBox();
            this.lbOidcClientSecret = new System.Windows.Forms.Label();
            this.tbOidcPortalName = new System.Windows.Forms.TextBox();
            this.lbOidcPortalName = new System.Windows.Forms.Label();
            this.tbAuthUrl = new System.Windows.Forms.TextBox();
            this.lbOidcAuthorizationUrl = new System.Windows.Forms.Label();
            this.tbProfileUrl = new System.Windows.Forms.TextBox();
            this.lbOidcProfileUrl = new System.Windows.Forms.Label();
            this.tbAccessTokenUrl = new System.Windows.Forms.TextBox();
            this.lbOidcClientId = new System.Windows.Forms.Label();
            this.lbOidcAccesTokenUrl = new System.Windows.Forms.Label();
            this.lbOidcScope = new System.Windows.Forms.Label();
            this.tbClientID = new System.Windows.Forms.TextBox();
            this.tbScope = new System.Windows.Forms.TextBox();
            this.LDAPPanel = new System.Windows.Forms.Panel();
            this.cbLdapSearchScope = new System.Windows.Forms.ComboBox();
            this.LdapSearchScopeLbl = new System.Windows.Forms.Label();
            this.spinboxLDAPPort = new System.Windows.Forms.NumericUpDown();
            this.checkBoxLDAPSSL = new System.Windows.Forms.CheckBox();
            this.LdapPortLbl = new System.Windows.Forms.Label();
            this.LdapAdminPwdLbl = new System.Windows.Forms.Label();
            this.textBoxLDAPAdminPwd = new System.Windows.Forms.TextBox();
            this.LdapAdminDnLbl = new System.Windows.Forms.Label();
            this.textBoxLDAPAdminDN = new System.Windows.Forms.TextBox();
            this.textBoxLDAPUsernameAttr = new System.Windows.Forms.TextBox();
            this.LdapUsernameAttrLbl = new System.Windows.Forms.Label();
            this.LdapUserDnLbl = new System.Windows.Forms.Label();
            this.textBoxLDAPUserDN = new System.Windows.Forms.TextBox();
            this.textBoxLDAP = new System.Windows.Forms.TextBox();
            this.LdapServerLbl = new System.Windows.Forms.Label();
            this.rbAuthOAuth = new System.Windows.Forms.RadioButton();
            this.rbAuthNone = new System.Windows.Forms.RadioButton();
            this.rbAuthLDAP = new System.Windows.Forms.RadioButton();
            this.tpRepo = new System.Windows.Forms.TabPage();
            this.btnUpgRepo = new System.Windows.Forms.Button();
            this.btnCompact = new System.Windows.Forms.Button();
            this.tbDBRepoAddConnString = new System.Windows.Forms.TextBox();
            this.tbDBRepoLogin = new System.Windows.Forms.TextBox();
            this.lbDBRepoAddConnString = new System.Windows.Forms.Label();
            this.btnDropTables = new System.Windows.Forms.Button();
            this.btnUsers = new System.Windows.Forms.Button();
            this.cbDBRepoSchema = new System.Windows.Forms.ComboBox();
            this.lbDBRepoSchema = new System.Windows.Forms.Label();
            this.btnInitRepo = new System.Windows.Forms.Button();
            this.lbDBRepoPortNum = new System.Windows.Forms.Label();
            this.nudDBRepoPortNum = new System.Windows.Forms.NumericUpDown();
            this.btnDBRepoListdatabase = new System.Windows.Forms.Button();
            this.cbDBRepoDatabase = new System.Windows.Forms.ComboBox();
            this.lbDBRepoDatabase = new System.Windows.Forms.Label();
            this.tbDBRepoPwd = new System.Windows.Forms.TextBox();
            this.lbDBRepoPwd = new System.Windows.Forms.Label();
            this.lbDBRepoLogin = new System.Windows.Forms.Label();
            this.btnRepoTest = new System.Windows.Forms.Button();
            this.cbDBRepoSSPI = new System.Windows.Forms.CheckBox();
            this.cbDBRepoServer = new System.Windows.Forms.ComboBox();
            this.lbDBRepoServer = new System.Windows.Forms.Label();
            this.cbDBRepoType = new System.Windows.Forms.ComboBox();
            this.lbDBRepoType = new System.Windows.Forms.Label();
            this.tpCli = new System.Windows.Forms.TabPage();
            this.tbDBCliAddConnString = new System.Windows.Forms.TextBox();
            this.tbDBCliLogin = new System.Windows.Forms.TextBox();
            this.lbDBCliAddConnString = new System.Windows.Forms.Label();
            this.cbDBCliSchema = new System.Windows.Forms.ComboBox();
            this.lbDBCliSchema = new System.Windows.Forms.Label();
            this.lbDBCliPortNum = new System.Windows.Forms.Label();
            this.nudDBCliPortNum = new System.Windows.Forms.NumericUpDown();
            this.btnDBCliListdatabase = new System.Windows.Forms.Button();
            this.cbDBCliDatabase = new System.Windows.Forms.ComboBox();
            this.lbDBCliDatabase = new System.Windows.Forms.Label();
            this.tbDBCliPwd = new System.Windows.Forms.TextBox();
            this.lbDBCliPwd = new System.Windows.Forms.Label();
            this.lbDBCliLogin = new System.Windows.Forms.Label();
            this.btnCliTest = new System.Windows.Forms.Button();
            this.cbDBCliSSPI = new System.Windows.Forms.CheckBox();
            this.cbDBCliServer = new System.Windows.Forms.ComboBox();
            this.lbDBCliServer = new System.Windows.Forms.Label();
            this.cbDBCliType = new System.Windows.Forms.ComboBox();
            this.lbDBCliType = new System.Windows.Forms.Label();
            this.tpMail = new System.Windows.Forms.TabPage();
            this.cbNewWebMode = new System.Windows.Forms.CheckBox();
            this.btnTestURL = new System.Windows.Forms.Button();
            this.cbUseLocalTimeForSysVars = new System.Windows.Forms.CheckBox();
            this.lbDays = new System.Windows.Forms.Label();
            this.nudMaxPollingLogDays = new System.Windows.Forms.NumericUpDown();
            this.lbMaxPollingLogDays = new System.Windows.Forms.Label();
            this.tbPublishURL = new System.Windows.Forms.TextBox();
            this.tbPollerConf = new System.Windows.Forms.TextBox();
            this.tbSenderConf = new System.Windows.Forms.TextBox();
            this.tbConsoAddr = new System.Windows.Forms.TextBox();
            this.lbPublishURL = new System.Windows.Forms.Label();
            this.lbMin = new System.Windows.Forms.Label();
            this.nudPollingInt = new System.Windows.Forms.NumericUpDown();
            this.lbPollingInt = new System.Windows.Forms.Label();
            this.btnPollerConf = new System.Windows.Forms.Button();
            this.btnSenderConf = new System.Windows.Forms.Button();
            this.lbPollerConf = new System.Windows.Forms.Label();
            this.lbSenderConf = new System.Windows.Forms.Label();
            this.lbConsoAddr = new System.Windows.Forms.Label();
            this.tpPerformances = new System.Windows.Forms.TabPage();
            this.multithreadingGb = new System.Windows.Forms.GroupBox();
            this.publictionThreadLimitSpin = new System.Windows.Forms.NumericUpDown();
            this.PublicationThreadLimitLb = new System.Windows.Forms.Label();
            this.PublicationLimitThreadChk = new System.Windows.Forms.CheckBox();
            this.tpGTOnline = new System.Windows.Forms.TabPage();
            this.lbOrganizationId = new System.Windows.Forms.Label();
            this.tbOrganizationId = new System.Windows.Forms.TextBox();
            this.lbPermanentAccessToken = new System.Windows.Forms.Label();
            this.tbPermanentAccessToken = new System.Windows.Forms.TextBox();
            this.lbGtOnlineUrl = new System.Windows.Forms.Label();
            this.tbGTOnlineUrl = new System.Windows.Forms.TextBox();
            this.tpDebug = new System.Windows.Forms.TabPage();
            this.dgvDb2 = new System.Windows.Forms.DataGridView();
            this.dgvOra = new System.Windows.Forms.DataGridView();
            this.dvgFactories = new System.Windows.Forms.DataGridView();
            this.lbDet = new System.Windows.Forms.Label();
            this.msMain = new System.Windows.Forms.MenuStrip();
            this.tsmiFile = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiNewInstance = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSaveConf = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiReloadConf = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiDelConf = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiExploreDir = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiQuit = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiKey = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiLicDisp = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiLicInst = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiShowInitScript = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiShowDeleteScript = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiUILang = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiUIFrench = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiUIEnglish = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.ssMain = new System.Windows.Forms.StatusStrip();
            this.tsslbMain = new System.Windows.Forms.ToolStripStatusLabel();
            this.tspbMain = new System.Windows.Forms.ToolStripProgressBar();
            this.fbdMain = new System.Windows.Forms.FolderBrowserDialog();
            this.ofdMain = new System.Windows.Forms.OpenFileDialog();
            this.cmsMain = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiServiceStart = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiConsoleStart = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiServiceStop = new System.Windows.Forms.ToolStripMenuItem();
            this.tsSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiServiceInstall = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiServiceRemove = new System.Windows.Forms.ToolStripMenuItem();
            this.tsSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiProperties = new System.Windows.Forms.ToolStripMenuItem();
            this.bgwMain = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.gbDet.SuspendLayout();
            this.tcMain.SuspendLayout();
            this.tpMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudWriteTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudReadTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudPortNum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudLogSize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudLogMax)).BeginInit();
            this.tpSsl.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.ExternalAuthentificationGB.SuspendLayout();
            this.OIDCPanel.SuspendLayout();
            this.LDAPPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spinboxLDAPPort)).BeginInit();
            this.tpRepo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDBRepoPortNum)).BeginInit();
            this.tpCli.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDBCliPortNum)).BeginInit();
            this.tpMail.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxPollingLogDays)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudPollingInt)).BeginInit();
            this.tpPerformances.SuspendLayout();
            this.multithreadingGb.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.publictionThreadLimitSpin)).BeginInit();
            this.tpGTOnline.SuspendLayout();
            this.tpDebug.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDb2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvOra)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dvgFactories)).BeginInit();
            this.msMain.SuspendLayout();
            this.ssMain.SuspendLayout();
            this.cmsMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lvMain);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.gbDet);
            this.splitContainer1.Panel2.Controls.Add(this.lbDet);
            this.splitContainer1.TabStop = false;
            // 
            // lvMain
            // 
            this.lvMain.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colheadname,
            this.colheadRepconstring,
            this.colheadCliconstring});
            resources.ApplyResources(this.lvMain, "lvMain");
            this.lvMain.FullRowSelect = true;
            this.lvMain.HideSelection = false;
            this.lvMain.MultiSelect = false;
            this.lvMain.Name = "lvMain";
            this.lvMain.SmallImageList = this.ilMain16;
            this.lvMain.UseCompatibleStateImageBehavior = false;
            this.lvMain.View = System.Windows.Forms.View.SmallIcon;
            this.lvMain.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lvMain_ItemSelectionChanged);
            this.lvMain.SelectedIndexChanged += new System.EventHandler(this.lvMain_SelectedIndexChanged);
            this.lvMain.DoubleClick += new System.EventHandler(this.lvMain_DoubleClick);
            // 
            // colheadname
            // 
            resources.ApplyResources(this.colheadname, "colheadname");
            // 
            // colheadRepconstring
            // 
            resources.ApplyResources(this.colheadRepconstring, "colheadRepconstring");
            // 
            // colheadCliconstring
            // 
            resources.ApplyResources(this.colheadCliconstring, "colheadCliconstring");
            // 
            // ilMain16
            // 
            this.ilMain16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilMain16.ImageStream")));
            this.ilMain16.TransparentColor = System.Drawing.Color.White;
            this.ilMain16.Images.SetKeyName(0, "poolko.bmp");
            this.ilMain16.Images.SetKeyName(1, "warn.bmp");
            this.ilMain16.Images.SetKeyName(2, "poolukn.bmp");
            this.ilMain16.Images.SetKeyName(3, "poolok.bmp");
            // 
            // gbDet
            // 
            this.gbDet.Controls.Add(this.tcMain);
            resources.ApplyResources(this.gbDet, "gbDet");
            this.gbDet.Name = "gbDet";
            this.gbDet.TabStop = false;
            // 
            // tcMain
            // 
            this.tcMain.Controls.Add(this.tpMain);
            this.tcMain.Controls.Add(this.tpSsl);
            this.tcMain.Controls.Add(this.tpRepo);
            this.tcMain.Controls.Add(this.tpCli);
            this.tcMain.Controls.Add(this.tpMail);
            this.tcMain.Controls.Add(this.tpPerformances);
            this.tcMain.Controls.Add(this.tpGTOnline);
            this.tcMain.Controls.Add(this.tpDebug);
            resources.ApplyResources(this.tcMain, "tcMain");
            this.tcMain.Name = "tcMain";
            this.tcMain.SelectedIndex = 0;
            // 
            // tpMain
            // 
            this.tpMain.Controls.Add(this.nudWriteTimeout);
            this.tpMain.Controls.Add(this.lblWriteTimeout);
            this.tpMain.Controls.Add(this.nudReadTimeout);
            this.tpMain.Controls.Add(this.lblReadTimeout);
            this.tpMain.Controls.Add(this.cbNetworkInterface);
            this.tpMain.Controls.Add(this.lbNetWorkInterface);
            this.tpMain.Controls.Add(this.nudPortNum);
            this.tpMain.Controls.Add(this.lbKo);
            this.tpMain.Controls.Add(this.lbLogSize);
            this.tpMain.Controls.Add(this.lbPortnum);
            this.tpMain.Controls.Add(this.nudLogSize);
            this.tpMain.Controls.Add(this.lbLogMax);
            this.tpMain.Controls.Add(this.nudLogMax);
            this.tpMain.Controls.Add(this.lbEventLogLevel);
            this.tpMain.Controls.Add(this.lbDirLog);
            this.tpMain.Controls.Add(this.clbEventLogLevel);
            this.tpMain.Controls.Add(this.tbDirLog);
            this.tpMain.Controls.Add(this.tbDirRestit);
            this.tpMain.Controls.Add(this.tbDirTmp);
            this.tpMain.Controls.Add(this.lbLogLevel);
            this.tpMain.Controls.Add(this.btnDirLog);
            this.tpMain.Controls.Add(this.clbLogLevel);
            this.tpMain.Controls.Add(this.lbDirRestit);
            this.tpMain.Controls.Add(this.btnDirTmp);
            this.tpMain.Controls.Add(this.btnDirRestit);
            this.tpMain.Controls.Add(this.lbDirTmp);
            resources.ApplyResources(this.tpMain, "tpMain");
            this.tpMain.Name = "tpMain";
            this.tpMain.UseVisualStyleBackColor = true;
            // 
            // nudWriteTimeout
            // 
            resources.ApplyResources(this.nudWriteTimeout, "nudWriteTimeout");
            this.nudWriteTimeout.Maximum = new decimal(new int[] {
            600,
            0,
            0,
            0});
            this.nudWriteTimeout.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nudWriteTimeout.Name = "nudWriteTimeout";
            this.nudWriteTimeout.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.nudWriteTimeout.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lblWriteTimeout
            // 
            resources.ApplyResources(this.lblWriteTimeout, "lblWriteTimeout");
            this.lblWriteTimeout.Name = "lblWriteTimeout";
            // 
            // nudReadTimeout
            // 
            resources.ApplyResources(this.nudReadTimeout, "nudReadTimeout");
            this.nudReadTimeout.Maximum = new decimal(new int[] {
            600,
            0,
            0,
            0});
            this.nudReadTimeout.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nudReadTimeout.Name = "nudReadTimeout";
            this.nudReadTimeout.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudReadTimeout.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lblReadTimeout
            // 
            resources.ApplyResources(this.lblReadTimeout, "lblReadTimeout");
            this.lblReadTimeout.Name = "lblReadTimeout";
            // 
            // cbNetworkInterface
            // 
            this.cbNetworkInterface.FormattingEnabled = true;
            resources.ApplyResources(this.cbNetworkInterface, "cbNetworkInterface");
            this.cbNetworkInterface.Name = "cbNetworkInterface";
            this.cbNetworkInterface.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbNetWorkInterface
            // 
            resources.ApplyResources(this.lbNetWorkInterface, "lbNetWorkInterface");
            this.lbNetWorkInterface.Name = "lbNetWorkInterface";
            // 
            // nudPortNum
            // 
            resources.ApplyResources(this.nudPortNum, "nudPortNum");
            this.nudPortNum.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nudPortNum.Minimum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.nudPortNum.Name = "nudPortNum";
            this.nudPortNum.Value = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.nudPortNum.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbKo
            // 
            resources.ApplyResources(this.lbKo, "lbKo");
            this.lbKo.Name = "lbKo";
            // 
            // lbLogSize
            // 
            resources.ApplyResources(this.lbLogSize, "lbLogSize");
            this.lbLogSize.Name = "lbLogSize";
            // 
            // lbPortnum
            // 
            resources.ApplyResources(this.lbPortnum, "lbPortnum");
            this.lbPortnum.Name = "lbPortnum";
            // 
            // nudLogSize
            // 
            resources.ApplyResources(this.nudLogSize, "nudLogSize");
            this.nudLogSize.Maximum = new decimal(new int[] {
            16834,
            0,
            0,
            0});
            this.nudLogSize.Minimum = new decimal(new int[] {
            512,
            0,
            0,
            0});
            this.nudLogSize.Name = "nudLogSize";
            this.nudLogSize.Value = new decimal(new int[] {
            512,
            0,
            0,
            0});
            this.nudLogSize.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbLogMax
            // 
            resources.ApplyResources(this.lbLogMax, "lbLogMax");
            this.lbLogMax.Name = "lbLogMax";
            // 
            // nudLogMax
            // 
            resources.ApplyResources(this.nudLogMax, "nudLogMax");
            this.nudLogMax.Maximum = new decimal(new int[] {
            128,
            0,
            0,
            0});
            this.nudLogMax.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudLogMax.Name = "nudLogMax";
            this.nudLogMax.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudLogMax.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbEventLogLevel
            // 
            resources.ApplyResources(this.lbEventLogLevel, "lbEventLogLevel");
            this.lbEventLogLevel.Name = "lbEventLogLevel";
            // 
            // lbDirLog
            // 
            resources.ApplyResources(this.lbDirLog, "lbDirLog");
            this.lbDirLog.Name = "lbDirLog";
            // 
            // clbEventLogLevel
            // 
            this.clbEventLogLevel.CheckOnClick = true;
            this.clbEventLogLevel.FormattingEnabled = true;
            this.clbEventLogLevel.Items.AddRange(new object[] {
            resources.GetString("clbEventLogLevel.Items"),
            resources.GetString("clbEventLogLevel.Items1"),
            resources.GetString("clbEventLogLevel.Items2"),
            resources.GetString("clbEventLogLevel.Items3"),
            resources.GetString("clbEventLogLevel.Items4"),
            resources.GetString("clbEventLogLevel.Items5"),
            resources.GetString("clbEventLogLevel.Items6"),
            resources.GetString("clbEventLogLevel.Items7")});
            resources.ApplyResources(this.clbEventLogLevel, "clbEventLogLevel");
            this.clbEventLogLevel.Name = "clbEventLogLevel";
            this.clbEventLogLevel.SelectedIndexChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // tbDirLog
            // 
            resources.ApplyResources(this.tbDirLog, "tbDirLog");
            this.tbDirLog.Name = "tbDirLog";
            this.tbDirLog.ReadOnly = true;
            this.tbDirLog.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            this.tbDirLog.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbDirLog_KeyDown);
            // 
            // tbDirRestit
            // 
            resources.ApplyResources(this.tbDirRestit, "tbDirRestit");
            this.tbDirRestit.Name = "tbDirRestit";
            this.tbDirRestit.ReadOnly = true;
            this.tbDirRestit.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            this.tbDirRestit.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbDirRestit_KeyDown);
            // 
            // tbDirTmp
            // 
            resources.ApplyResources(this.tbDirTmp, "tbDirTmp");
            this.tbDirTmp.Name = "tbDirTmp";
            this.tbDirTmp.ReadOnly = true;
            this.tbDirTmp.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            this.tbDirTmp.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbDirTmp_KeyDown);
            // 
            // lbLogLevel
            // 
            resources.ApplyResources(this.lbLogLevel, "lbLogLevel");
            this.lbLogLevel.Name = "lbLogLevel";
            // 
            // btnDirLog
            // 
            resources.ApplyResources(this.btnDirLog, "btnDirLog");
            this.btnDirLog.Name = "btnDirLog";
            this.btnDirLog.UseVisualStyleBackColor = true;
            this.btnDirLog.Click += new System.EventHandler(this.btnDirLog_Click);
            // 
            // clbLogLevel
            // 
            this.clbLogLevel.CheckOnClick = true;
            this.clbLogLevel.FormattingEnabled = true;
            this.clbLogLevel.Items.AddRange(new object[] {
            resources.GetString("clbLogLevel.Items"),
            resources.GetString("clbLogLevel.Items1"),
            resources.GetString("clbLogLevel.Items2"),
            resources.GetString("clbLogLevel.Items3"),
            resources.GetString("clbLogLevel.Items4"),
            resources.GetString("clbLogLevel.Items5"),
            resources.GetString("clbLogLevel.Items6"),
            resources.GetString("clbLogLevel.Items7")});
            resources.ApplyResources(this.clbLogLevel, "clbLogLevel");
            this.clbLogLevel.Name = "clbLogLevel";
            this.clbLogLevel.SelectedIndexChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDirRestit
            // 
            resources.ApplyResources(this.lbDirRestit, "lbDirRestit");
            this.lbDirRestit.Name = "lbDirRestit";
            // 
            // btnDirTmp
            // 
            resources.ApplyResources(this.btnDirTmp, "btnDirTmp");
            this.btnDirTmp.Name = "btnDirTmp";
            this.btnDirTmp.UseVisualStyleBackColor = true;
            this.btnDirTmp.Click += new System.EventHandler(this.btnDirTmp_Click);
            // 
            // btnDirRestit
            // 
            resources.ApplyResources(this.btnDirRestit, "btnDirRestit");
            this.btnDirRestit.Name = "btnDirRestit";
            this.btnDirRestit.UseVisualStyleBackColor = true;
            this.btnDirRestit.Click += new System.EventHandler(this.btnDirRestit_Click);
            // 
            // lbDirTmp
            // 
            resources.ApplyResources(this.lbDirTmp, "lbDirTmp");
            this.lbDirTmp.Name = "lbDirTmp";
            // 
            // tpSsl
            // 
            this.tpSsl.Controls.Add(this.groupBox3);
            this.tpSsl.Controls.Add(this.groupBox2);
            this.tpSsl.Controls.Add(this.cbAllowGTaccount);
            this.tpSsl.Controls.Add(this.ExternalAuthentificationGB);
            resources.ApplyResources(this.tpSsl, "tpSsl");
            this.tpSsl.Name = "tpSsl";
            this.tpSsl.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnPasswordPolicy);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // btnPasswordPolicy
            // 
            resources.ApplyResources(this.btnPasswordPolicy, "btnPasswordPolicy");
            this.btnPasswordPolicy.Name = "btnPasswordPolicy";
            this.btnPasswordPolicy.UseVisualStyleBackColor = true;
            this.btnPasswordPolicy.Click += new System.EventHandler(this.btnPasswordPolicy_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cbDoSignMails);
            this.groupBox2.Controls.Add(this.btnTrust);
            this.groupBox2.Controls.Add(this.cbCertificate);
            this.groupBox2.Controls.Add(this.btnDisplayCertInfo);
            this.groupBox2.Controls.Add(this.btnSslCheck);
            this.groupBox2.Controls.Add(this.cbSslVerify);
            this.groupBox2.Controls.Add(this.tbCertPwd);
            this.groupBox2.Controls.Add(this.cbSsl);
            this.groupBox2.Controls.Add(this.tbCertFile);
            this.groupBox2.Controls.Add(this.lbSsl);
            this.groupBox2.Controls.Add(this.lbCertfile);
            this.groupBox2.Controls.Add(this.btnCertFile);
            this.groupBox2.Controls.Add(this.lbCertPwd);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // cbDoSignMails
            // 
            resources.ApplyResources(this.cbDoSignMails, "cbDoSignMails");
            this.cbDoSignMails.Name = "cbDoSignMails";
            this.cbDoSignMails.UseVisualStyleBackColor = true;
            this.cbDoSignMails.CheckedChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // btnTrust
            // 
            resources.ApplyResources(this.btnTrust, "btnTrust");
            this.btnTrust.Name = "btnTrust";
            this.btnTrust.UseVisualStyleBackColor = true;
            this.btnTrust.Click += new System.EventHandler(this.btnTrust_Click);
            // 
            // cbCertificate
            // 
            resources.ApplyResources(this.cbCertificate, "cbCertificate");
            this.cbCertificate.Checked = true;
            this.cbCertificate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbCertificate.Name = "cbCertificate";
            this.cbCertificate.UseVisualStyleBackColor = true;
            this.cbCertificate.CheckedChanged += new System.EventHandler(this.cbCertificate_CheckedChanged);
            // 
            // btnDisplayCertInfo
            // 
            resources.ApplyResources(this.btnDisplayCertInfo, "btnDisplayCertInfo");
            this.btnDisplayCertInfo.Name = "btnDisplayCertInfo";
            this.btnDisplayCertInfo.UseVisualStyleBackColor = true;
            this.btnDisplayCertInfo.Click += new System.EventHandler(this.btnDisplayCertInfo_Click);
            // 
            // btnSslCheck
            // 
            resources.ApplyResources(this.btnSslCheck, "btnSslCheck");
            this.btnSslCheck.Name = "btnSslCheck";
            this.btnSslCheck.UseVisualStyleBackColor = true;
            this.btnSslCheck.Click += new System.EventHandler(this.btnSslCheck_Click);
            // 
            // cbSslVerify
            // 
            resources.ApplyResources(this.cbSslVerify, "cbSslVerify");
            this.cbSslVerify.Name = "cbSslVerify";
            this.cbSslVerify.UseVisualStyleBackColor = true;
            this.cbSslVerify.CheckedChanged += new System.EventHandler(this.cbSslVerify_CheckedChanged);
            // 
            // tbCertPwd
            // 
            resources.ApplyResources(this.tbCertPwd, "tbCertPwd");
            this.tbCertPwd.Name = "tbCertPwd";
            this.tbCertPwd.UseSystemPasswordChar = true;
            this.tbCertPwd.TextChanged += new System.EventHandler(this.tbCertPwd_TextChanged);
            this.tbCertPwd.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbCertPwd_KeyPress);
            // 
            // cbSsl
            // 
            this.cbSsl.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSsl.FormattingEnabled = true;
            this.cbSsl.Items.AddRange(new object[] {
            resources.GetString("cbSsl.Items"),
            resources.GetString("cbSsl.Items1")});
            resources.ApplyResources(this.cbSsl, "cbSsl");
            this.cbSsl.Name = "cbSsl";
            this.cbSsl.SelectedIndexChanged += new System.EventHandler(this.cbSsl_SelectedIndexChanged);
            // 
            // tbCertFile
            // 
            resources.ApplyResources(this.tbCertFile, "tbCertFile");
            this.tbCertFile.Name = "tbCertFile";
            this.tbCertFile.ReadOnly = true;
            this.tbCertFile.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbSsl
            // 
            resources.ApplyResources(this.lbSsl, "lbSsl");
            this.lbSsl.Name = "lbSsl";
            // 
            // lbCertfile
            // 
            resources.ApplyResources(this.lbCertfile, "lbCertfile");
            this.lbCertfile.Name = "lbCertfile";
            // 
            // btnCertFile
            // 
            resources.ApplyResources(this.btnCertFile, "btnCertFile");
            this.btnCertFile.Name = "btnCertFile";
            this.btnCertFile.UseVisualStyleBackColor = true;
            this.btnCertFile.Click += new System.EventHandler(this.btnCertFile_Click);
            // 
            // lbCertPwd
            // 
            resources.ApplyResources(this.lbCertPwd, "lbCertPwd");
            this.lbCertPwd.Name = "lbCertPwd";
            // 
            // cbAllowGTaccount
            // 
            resources.ApplyResources(this.cbAllowGTaccount, "cbAllowGTaccount");
            this.cbAllowGTaccount.Name = "cbAllowGTaccount";
            this.cbAllowGTaccount.UseVisualStyleBackColor = true;
            this.cbAllowGTaccount.CheckedChanged += new System.EventHandler(this.AllowGTaccount_CheckedChanged);
            // 
            // ExternalAuthentificationGB
            // 
            this.ExternalAuthentificationGB.Controls.Add(this.OIDCPanel);
            this.ExternalAuthentificationGB.Controls.Add(this.LDAPPanel);
            this.ExternalAuthentificationGB.Controls.Add(this.rbAuthOAuth);
            this.ExternalAuthentificationGB.Controls.Add(this.rbAuthNone);
            this.ExternalAuthentificationGB.Controls.Add(this.rbAuthLDAP);
            resources.ApplyResources(this.ExternalAuthentificationGB, "ExternalAuthentificationGB");
            this.ExternalAuthentificationGB.Name = "ExternalAuthentificationGB";
            this.ExternalAuthentificationGB.TabStop = false;
            // 
            // OIDCPanel
            // 
            this.OIDCPanel.Controls.Add(this.tbOidcClientSecret);
            this.OIDCPanel.Controls.Add(this.lbOidcClientSecret);
            this.OIDCPanel.Controls.Add(this.tbOidcPortalName);
            this.OIDCPanel.Controls.Add(this.lbOidcPortalName);
            this.OIDCPanel.Controls.Add(this.tbAuthUrl);
            this.OIDCPanel.Controls.Add(this.lbOidcAuthorizationUrl);
            this.OIDCPanel.Controls.Add(this.tbProfileUrl);
            this.OIDCPanel.Controls.Add(this.lbOidcProfileUrl);
            this.OIDCPanel.Controls.Add(this.tbAccessTokenUrl);
            this.OIDCPanel.Controls.Add(this.lbOidcClientId);
            this.OIDCPanel.Controls.Add(this.lbOidcAccesTokenUrl);
            this.OIDCPanel.Controls.Add(this.lbOidcScope);
            this.OIDCPanel.Controls.Add(this.tbClientID);
            this.OIDCPanel.Controls.Add(this.tbScope);
            resources.ApplyResources(this.OIDCPanel, "OIDCPanel");
            this.OIDCPanel.Name = "OIDCPanel";
            // 
            // tbOidcClientSecret
            // 
            resources.ApplyResources(this.tbOidcClientSecret, "tbOidcClientSecret");
            this.tbOidcClientSecret.Name = "tbOidcClientSecret";
            this.tbOidcClientSecret.TextChanged += new System.EventHandler(this.OidcClientSecret_TextChanged);
            // 
            // lbOidcClientSecret
            // 
            resources.ApplyResources(this.lbOidcClientSecret, "lbOidcClientSecret");
            this.lbOidcClientSecret.Name = "lbOidcClientSecret";
            // 
            // tbOidcPortalName
            // 
            resources.ApplyResources(this.tbOidcPortalName, "tbOidcPortalName");
            this.tbOidcPortalName.Name = "tbOidcPortalName";
            this.tbOidcPortalName.TextChanged += new System.EventHandler(this.TbOidcPortalName_TextChanged);
            // 
            // lbOidcPortalName
            // 
            resources.ApplyResources(this.lbOidcPortalName, "lbOidcPortalName");
            this.lbOidcPortalName.Name = "lbOidcPortalName";
            // 
            // tbAuthUrl
            // 
            resources.ApplyResources(this.tbAuthUrl, "tbAuthUrl");
            this.tbAuthUrl.Name = "tbAuthUrl";
            this.tbAuthUrl.TextChanged += new System.EventHandler(this.tbAuthUrl_TextChanged);
            // 
            // lbOidcAuthorizationUrl
            // 
            resources.ApplyResources(this.lbOidcAuthorizationUrl, "lbOidcAuthorizationUrl");
            this.lbOidcAuthorizationUrl.Name = "lbOidcAuthorizationUrl";
            // 
            // tbProfileUrl
            // 
            resources.ApplyResources(this.tbProfileUrl, "tbProfileUrl");
            this.tbProfileUrl.Name = "tbProfileUrl";
            this.tbProfileUrl.TextChanged += new System.EventHandler(this.tbProfileUrl_TextChanged);
            // 
            // lbOidcProfileUrl
            // 
            resources.ApplyResources(this.lbOidcProfileUrl, "lbOidcProfileUrl");
            this.lbOidcProfileUrl.Name = "lbOidcProfileUrl";
            // 
            // tbAccessTokenUrl
            // 
            resources.ApplyResources(this.tbAccessTokenUrl, "tbAccessTokenUrl");
            this.tbAccessTokenUrl.Name = "tbAccessTokenUrl";
            this.tbAccessTokenUrl.TextChanged += new System.EventHandler(this.tbAccessTokenUrl_TextChanged);
            // 
            // lbOidcClientId
            // 
            resources.ApplyResources(this.lbOidcClientId, "lbOidcClientId");
            this.lbOidcClientId.Name = "lbOidcClientId";
            // 
            // lbOidcAccesTokenUrl
            // 
            resources.ApplyResources(this.lbOidcAccesTokenUrl, "lbOidcAccesTokenUrl");
            this.lbOidcAccesTokenUrl.Name = "lbOidcAccesTokenUrl";
            // 
            // lbOidcScope
            // 
            resources.ApplyResources(this.lbOidcScope, "lbOidcScope");
            this.lbOidcScope.Name = "lbOidcScope";
            // 
            // tbClientID
            // 
            resources.ApplyResources(this.tbClientID, "tbClientID");
            this.tbClientID.Name = "tbClientID";
            this.tbClientID.TextChanged += new System.EventHandler(this.tbClientID_TextChanged);
            // 
            // tbScope
            // 
            resources.ApplyResources(this.tbScope, "tbScope");
            this.tbScope.Name = "tbScope";
            this.tbScope.TextChanged += new System.EventHandler(this.tbScope_TextChanged);
            // 
            // LDAPPanel
            // 
            this.LDAPPanel.Controls.Add(this.cbLdapSearchScope);
            this.LDAPPanel.Controls.Add(this.LdapSearchScopeLbl);
            this.LDAPPanel.Controls.Add(this.spinboxLDAPPort);
            this.LDAPPanel.Controls.Add(this.checkBoxLDAPSSL);
            this.LDAPPanel.Controls.Add(this.LdapPortLbl);
            this.LDAPPanel.Controls.Add(this.LdapAdminPwdLbl);
            this.LDAPPanel.Controls.Add(this.textBoxLDAPAdminPwd);
            this.LDAPPanel.Controls.Add(this.LdapAdminDnLbl);
            this.LDAPPanel.Controls.Add(this.textBoxLDAPAdminDN);
            this.LDAPPanel.Controls.Add(this.textBoxLDAPUsernameAttr);
            this.LDAPPanel.Controls.Add(this.LdapUsernameAttrLbl);
            this.LDAPPanel.Controls.Add(this.LdapUserDnLbl);
            this.LDAPPanel.Controls.Add(this.textBoxLDAPUserDN);
            this.LDAPPanel.Controls.Add(this.textBoxLDAP);
            this.LDAPPanel.Controls.Add(this.LdapServerLbl);
            resources.ApplyResources(this.LDAPPanel, "LDAPPanel");
            this.LDAPPanel.Name = "LDAPPanel";
            // 
            // cbLdapSearchScope
            // 
            this.cbLdapSearchScope.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLdapSearchScope.FormattingEnabled = true;
            this.cbLdapSearchScope.Items.AddRange(new object[] {
            resources.GetString("cbLdapSearchScope.Items"),
            resources.GetString("cbLdapSearchScope.Items1")});
            resources.ApplyResources(this.cbLdapSearchScope, "cbLdapSearchScope");
            this.cbLdapSearchScope.Name = "cbLdapSearchScope";
            this.cbLdapSearchScope.SelectedIndexChanged += new System.EventHandler(this.CbLdapSearchScope_SelectedIndexChanged);
            // 
            // LdapSearchScopeLbl
            // 
            resources.ApplyResources(this.LdapSearchScopeLbl, "LdapSearchScopeLbl");
            this.LdapSearchScopeLbl.Name = "LdapSearchScopeLbl";
            // 
            // spinboxLDAPPort
            // 
            resources.ApplyResources(this.spinboxLDAPPort, "spinboxLDAPPort");
            this.spinboxLDAPPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.spinboxLDAPPort.Name = "spinboxLDAPPort";
            this.spinboxLDAPPort.ValueChanged += new System.EventHandler(this.SpinboxLDAPPort_ValueChanged);
            // 
            // checkBoxLDAPSSL
            // 
            resources.ApplyResources(this.checkBoxLDAPSSL, "checkBoxLDAPSSL");
            this.checkBoxLDAPSSL.Name = "checkBoxLDAPSSL";
            this.checkBoxLDAPSSL.UseVisualStyleBackColor = true;
            this.checkBoxLDAPSSL.CheckedChanged += new System.EventHandler(this.CheckBoxLDAPSSL_CheckedChanged);
            // 
            // LdapPortLbl
            // 
            resources.ApplyResources(this.LdapPortLbl, "LdapPortLbl");
            this.LdapPortLbl.Name = "LdapPortLbl";
            // 
            // LdapAdminPwdLbl
            // 
            resources.ApplyResources(this.LdapAdminPwdLbl, "LdapAdminPwdLbl");
            this.LdapAdminPwdLbl.Name = "LdapAdminPwdLbl";
            // 
            // textBoxLDAPAdminPwd
            // 
            resources.ApplyResources(this.textBoxLDAPAdminPwd, "textBoxLDAPAdminPwd");
            this.textBoxLDAPAdminPwd.Name = "textBoxLDAPAdminPwd";
            this.textBoxLDAPAdminPwd.UseSystemPasswordChar = true;
            this.textBoxLDAPAdminPwd.TextChanged += new System.EventHandler(this.TextBoxLDAPAdminPwd_TextChanged);
            // 
            // LdapAdminDnLbl
            // 
            resources.ApplyResources(this.LdapAdminDnLbl, "LdapAdminDnLbl");
            this.LdapAdminDnLbl.Name = "LdapAdminDnLbl";
            // 
            // textBoxLDAPAdminDN
            // 
            resources.ApplyResources(this.textBoxLDAPAdminDN, "textBoxLDAPAdminDN");
            this.textBoxLDAPAdminDN.Name = "textBoxLDAPAdminDN";
            this.textBoxLDAPAdminDN.TextChanged += new System.EventHandler(this.TextBoxLDAPAdminDN_TextChanged);
            // 
            // textBoxLDAPUsernameAttr
            // 
            resources.ApplyResources(this.textBoxLDAPUsernameAttr, "textBoxLDAPUsernameAttr");
            this.textBoxLDAPUsernameAttr.Name = "textBoxLDAPUsernameAttr";
            this.textBoxLDAPUsernameAttr.TextChanged += new System.EventHandler(this.TextBoxLDAPUsernameAttr_TextChanged);
            // 
            // LdapUsernameAttrLbl
            // 
            resources.ApplyResources(this.LdapUsernameAttrLbl, "LdapUsernameAttrLbl");
            this.LdapUsernameAttrLbl.Name = "LdapUsernameAttrLbl";
            // 
            // LdapUserDnLbl
            // 
            resources.ApplyResources(this.LdapUserDnLbl, "LdapUserDnLbl");
            this.LdapUserDnLbl.Name = "LdapUserDnLbl";
            // 
            // textBoxLDAPUserDN
            // 
            resources.ApplyResources(this.textBoxLDAPUserDN, "textBoxLDAPUserDN");
            this.textBoxLDAPUserDN.Name = "textBoxLDAPUserDN";
            this.textBoxLDAPUserDN.TextChanged += new System.EventHandler(this.TextBoxLDAPUserDN_TextChanged);
            // 
            // textBoxLDAP
            // 
            resources.ApplyResources(this.textBoxLDAP, "textBoxLDAP");
            this.textBoxLDAP.Name = "textBoxLDAP";
            this.textBoxLDAP.TextChanged += new System.EventHandler(this.textBoxLDAP_TextChanged);
            // 
            // LdapServerLbl
            // 
            resources.ApplyResources(this.LdapServerLbl, "LdapServerLbl");
            this.LdapServerLbl.Name = "LdapServerLbl";
            // 
            // rbAuthOAuth
            // 
            resources.ApplyResources(this.rbAuthOAuth, "rbAuthOAuth");
            this.rbAuthOAuth.Name = "rbAuthOAuth";
            this.rbAuthOAuth.UseVisualStyleBackColor = true;
            this.rbAuthOAuth.CheckedChanged += new System.EventHandler(this.rbAuthOAuth_CheckedChanged);
            // 
            // rbAuthNone
            // 
            resources.ApplyResources(this.rbAuthNone, "rbAuthNone");
            this.rbAuthNone.Checked = true;
            this.rbAuthNone.Name = "rbAuthNone";
            this.rbAuthNone.TabStop = true;
            this.rbAuthNone.UseVisualStyleBackColor = true;
            this.rbAuthNone.CheckedChanged += new System.EventHandler(this.rbAuthNone_CheckedChanged);
            // 
            // rbAuthLDAP
            // 
            resources.ApplyResources(this.rbAuthLDAP, "rbAuthLDAP");
            this.rbAuthLDAP.Name = "rbAuthLDAP";
            this.rbAuthLDAP.UseVisualStyleBackColor = true;
            this.rbAuthLDAP.CheckedChanged += new System.EventHandler(this.rbAuthLDAP_CheckedChanged);
            // 
            // tpRepo
            // 
            this.tpRepo.Controls.Add(this.btnUpgRepo);
            this.tpRepo.Controls.Add(this.btnCompact);
            this.tpRepo.Controls.Add(this.tbDBRepoAddConnString);
            this.tpRepo.Controls.Add(this.tbDBRepoLogin);
            this.tpRepo.Controls.Add(this.lbDBRepoAddConnString);
            this.tpRepo.Controls.Add(this.btnDropTables);
            this.tpRepo.Controls.Add(this.btnUsers);
            this.tpRepo.Controls.Add(this.cbDBRepoSchema);
            this.tpRepo.Controls.Add(this.lbDBRepoSchema);
            this.tpRepo.Controls.Add(this.btnInitRepo);
            this.tpRepo.Controls.Add(this.lbDBRepoPortNum);
            this.tpRepo.Controls.Add(this.nudDBRepoPortNum);
            this.tpRepo.Controls.Add(this.btnDBRepoListdatabase);
            this.tpRepo.Controls.Add(this.cbDBRepoDatabase);
            this.tpRepo.Controls.Add(this.lbDBRepoDatabase);
            this.tpRepo.Controls.Add(this.tbDBRepoPwd);
            this.tpRepo.Controls.Add(this.lbDBRepoPwd);
            this.tpRepo.Controls.Add(this.lbDBRepoLogin);
            this.tpRepo.Controls.Add(this.btnRepoTest);
            this.tpRepo.Controls.Add(this.cbDBRepoSSPI);
            this.tpRepo.Controls.Add(this.cbDBRepoServer);
            this.tpRepo.Controls.Add(this.lbDBRepoServer);
            this.tpRepo.Controls.Add(this.cbDBRepoType);
            this.tpRepo.Controls.Add(this.lbDBRepoType);
            resources.ApplyResources(this.tpRepo, "tpRepo");
            this.tpRepo.Name = "tpRepo";
            this.tpRepo.UseVisualStyleBackColor = true;
            // 
            // btnUpgRepo
            // 
            resources.ApplyResources(this.btnUpgRepo, "btnUpgRepo");
            this.btnUpgRepo.Name = "btnUpgRepo";
            this.btnUpgRepo.UseVisualStyleBackColor = true;
            this.btnUpgRepo.Click += new System.EventHandler(this.btnUpgRepo_Click);
            // 
            // btnCompact
            // 
            resources.ApplyResources(this.btnCompact, "btnCompact");
            this.btnCompact.Name = "btnCompact";
            this.btnCompact.UseVisualStyleBackColor = true;
            this.btnCompact.Click += new System.EventHandler(this.btnCompact_Click);
            // 
            // tbDBRepoAddConnString
            // 
            resources.ApplyResources(this.tbDBRepoAddConnString, "tbDBRepoAddConnString");
            this.tbDBRepoAddConnString.Name = "tbDBRepoAddConnString";
            this.tbDBRepoAddConnString.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // tbDBRepoLogin
            // 
            resources.ApplyResources(this.tbDBRepoLogin, "tbDBRepoLogin");
            this.tbDBRepoLogin.Name = "tbDBRepoLogin";
            this.tbDBRepoLogin.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBRepoAddConnString
            // 
            resources.ApplyResources(this.lbDBRepoAddConnString, "lbDBRepoAddConnString");
            this.lbDBRepoAddConnString.Name = "lbDBRepoAddConnString";
            // 
            // btnDropTables
            // 
            resources.ApplyResources(this.btnDropTables, "btnDropTables");
            this.btnDropTables.Name = "btnDropTables";
            this.btnDropTables.UseVisualStyleBackColor = true;
            this.btnDropTables.Click += new System.EventHandler(this.btnDropTables_Click);
            // 
            // btnUsers
            // 
            resources.ApplyResources(this.btnUsers, "btnUsers");
            this.btnUsers.Name = "btnUsers";
            this.btnUsers.UseVisualStyleBackColor = true;
            this.btnUsers.Click += new System.EventHandler(this.btnUsers_Click);
            // 
            // cbDBRepoSchema
            // 
            this.cbDBRepoSchema.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBRepoSchema, "cbDBRepoSchema");
            this.cbDBRepoSchema.Name = "cbDBRepoSchema";
            this.cbDBRepoSchema.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBRepoSchema
            // 
            resources.ApplyResources(this.lbDBRepoSchema, "lbDBRepoSchema");
            this.lbDBRepoSchema.Name = "lbDBRepoSchema";
            // 
            // btnInitRepo
            // 
            resources.ApplyResources(this.btnInitRepo, "btnInitRepo");
            this.btnInitRepo.Name = "btnInitRepo";
            this.btnInitRepo.UseVisualStyleBackColor = true;
            this.btnInitRepo.Click += new System.EventHandler(this.btnInitRepo_Click);
            // 
            // lbDBRepoPortNum
            // 
            resources.ApplyResources(this.lbDBRepoPortNum, "lbDBRepoPortNum");
            this.lbDBRepoPortNum.Name = "lbDBRepoPortNum";
            // 
            // nudDBRepoPortNum
            // 
            resources.ApplyResources(this.nudDBRepoPortNum, "nudDBRepoPortNum");
            this.nudDBRepoPortNum.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nudDBRepoPortNum.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudDBRepoPortNum.Name = "nudDBRepoPortNum";
            this.nudDBRepoPortNum.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudDBRepoPortNum.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // btnDBRepoListdatabase
            // 
            resources.ApplyResources(this.btnDBRepoListdatabase, "btnDBRepoListdatabase");
            this.btnDBRepoListdatabase.Name = "btnDBRepoListdatabase";
            this.btnDBRepoListdatabase.UseVisualStyleBackColor = true;
            this.btnDBRepoListdatabase.Click += new System.EventHandler(this.btnDBRepoListdatabase_Click);
            // 
            // cbDBRepoDatabase
            // 
            this.cbDBRepoDatabase.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBRepoDatabase, "cbDBRepoDatabase");
            this.cbDBRepoDatabase.Name = "cbDBRepoDatabase";
            this.cbDBRepoDatabase.Sorted = true;
            this.cbDBRepoDatabase.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBRepoDatabase
            // 
            resources.ApplyResources(this.lbDBRepoDatabase, "lbDBRepoDatabase");
            this.lbDBRepoDatabase.Name = "lbDBRepoDatabase";
            // 
            // tbDBRepoPwd
            // 
            resources.ApplyResources(this.tbDBRepoPwd, "tbDBRepoPwd");
            this.tbDBRepoPwd.Name = "tbDBRepoPwd";
            this.tbDBRepoPwd.UseSystemPasswordChar = true;
            this.tbDBRepoPwd.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBRepoPwd
            // 
            resources.ApplyResources(this.lbDBRepoPwd, "lbDBRepoPwd");
            this.lbDBRepoPwd.Name = "lbDBRepoPwd";
            // 
            // lbDBRepoLogin
            // 
            resources.ApplyResources(this.lbDBRepoLogin, "lbDBRepoLogin");
            this.lbDBRepoLogin.Name = "lbDBRepoLogin";
            // 
            // btnRepoTest
            // 
            resources.ApplyResources(this.btnRepoTest, "btnRepoTest");
            this.btnRepoTest.Name = "btnRepoTest";
            this.btnRepoTest.UseVisualStyleBackColor = true;
            this.btnRepoTest.Click += new System.EventHandler(this.btnRepoTest_Click);
            // 
            // cbDBRepoSSPI
            // 
            resources.ApplyResources(this.cbDBRepoSSPI, "cbDBRepoSSPI");
            this.cbDBRepoSSPI.Name = "cbDBRepoSSPI";
            this.cbDBRepoSSPI.UseVisualStyleBackColor = true;
            this.cbDBRepoSSPI.CheckedChanged += new System.EventHandler(this.cbDBRepoSSPI_CheckedChanged);
            // 
            // cbDBRepoServer
            // 
            this.cbDBRepoServer.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBRepoServer, "cbDBRepoServer");
            this.cbDBRepoServer.Name = "cbDBRepoServer";
            this.cbDBRepoServer.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBRepoServer
            // 
            resources.ApplyResources(this.lbDBRepoServer, "lbDBRepoServer");
            this.lbDBRepoServer.Name = "lbDBRepoServer";
            // 
            // cbDBRepoType
            // 
            this.cbDBRepoType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDBRepoType.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBRepoType, "cbDBRepoType");
            this.cbDBRepoType.Name = "cbDBRepoType";
            this.cbDBRepoType.SelectedIndexChanged += new System.EventHandler(this.cbDBRepoType_SelectedIndexChanged);
            this.cbDBRepoType.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBRepoType
            // 
            resources.ApplyResources(this.lbDBRepoType, "lbDBRepoType");
            this.lbDBRepoType.Name = "lbDBRepoType";
            // 
            // tpCli
            // 
            this.tpCli.Controls.Add(this.tbDBCliAddConnString);
            this.tpCli.Controls.Add(this.tbDBCliLogin);
            this.tpCli.Controls.Add(this.lbDBCliAddConnString);
            this.tpCli.Controls.Add(this.cbDBCliSchema);
            this.tpCli.Controls.Add(this.lbDBCliSchema);
            this.tpCli.Controls.Add(this.lbDBCliPortNum);
            this.tpCli.Controls.Add(this.nudDBCliPortNum);
            this.tpCli.Controls.Add(this.btnDBCliListdatabase);
            this.tpCli.Controls.Add(this.cbDBCliDatabase);
            this.tpCli.Controls.Add(this.lbDBCliDatabase);
            this.tpCli.Controls.Add(this.tbDBCliPwd);
            this.tpCli.Controls.Add(this.lbDBCliPwd);
            this.tpCli.Controls.Add(this.lbDBCliLogin);
            this.tpCli.Controls.Add(this.btnCliTest);
            this.tpCli.Controls.Add(this.cbDBCliSSPI);
            this.tpCli.Controls.Add(this.cbDBCliServer);
            this.tpCli.Controls.Add(this.lbDBCliServer);
            this.tpCli.Controls.Add(this.cbDBCliType);
            this.tpCli.Controls.Add(this.lbDBCliType);
            resources.ApplyResources(this.tpCli, "tpCli");
            this.tpCli.Name = "tpCli";
            this.tpCli.UseVisualStyleBackColor = true;
            // 
            // tbDBCliAddConnString
            // 
            resources.ApplyResources(this.tbDBCliAddConnString, "tbDBCliAddConnString");
            this.tbDBCliAddConnString.Name = "tbDBCliAddConnString";
            this.tbDBCliAddConnString.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // tbDBCliLogin
            // 
            resources.ApplyResources(this.tbDBCliLogin, "tbDBCliLogin");
            this.tbDBCliLogin.Name = "tbDBCliLogin";
            this.tbDBCliLogin.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBCliAddConnString
            // 
            resources.ApplyResources(this.lbDBCliAddConnString, "lbDBCliAddConnString");
            this.lbDBCliAddConnString.Name = "lbDBCliAddConnString";
            // 
            // cbDBCliSchema
            // 
            this.cbDBCliSchema.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBCliSchema, "cbDBCliSchema");
            this.cbDBCliSchema.Name = "cbDBCliSchema";
            this.cbDBCliSchema.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBCliSchema
            // 
            resources.ApplyResources(this.lbDBCliSchema, "lbDBCliSchema");
            this.lbDBCliSchema.Name = "lbDBCliSchema";
            // 
            // lbDBCliPortNum
            // 
            resources.ApplyResources(this.lbDBCliPortNum, "lbDBCliPortNum");
            this.lbDBCliPortNum.Name = "lbDBCliPortNum";
            // 
            // nudDBCliPortNum
            // 
            resources.ApplyResources(this.nudDBCliPortNum, "nudDBCliPortNum");
            this.nudDBCliPortNum.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.nudDBCliPortNum.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudDBCliPortNum.Name = "nudDBCliPortNum";
            this.nudDBCliPortNum.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudDBCliPortNum.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // btnDBCliListdatabase
            // 
            resources.ApplyResources(this.btnDBCliListdatabase, "btnDBCliListdatabase");
            this.btnDBCliListdatabase.Name = "btnDBCliListdatabase";
            this.btnDBCliListdatabase.UseVisualStyleBackColor = true;
            this.btnDBCliListdatabase.Click += new System.EventHandler(this.btnDBCliListdatabase_Click);
            // 
            // cbDBCliDatabase
            // 
            this.cbDBCliDatabase.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBCliDatabase, "cbDBCliDatabase");
            this.cbDBCliDatabase.Name = "cbDBCliDatabase";
            this.cbDBCliDatabase.Sorted = true;
            this.cbDBCliDatabase.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBCliDatabase
            // 
            resources.ApplyResources(this.lbDBCliDatabase, "lbDBCliDatabase");
            this.lbDBCliDatabase.Name = "lbDBCliDatabase";
            // 
            // tbDBCliPwd
            // 
            resources.ApplyResources(this.tbDBCliPwd, "tbDBCliPwd");
            this.tbDBCliPwd.Name = "tbDBCliPwd";
            this.tbDBCliPwd.UseSystemPasswordChar = true;
            this.tbDBCliPwd.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBCliPwd
            // 
            resources.ApplyResources(this.lbDBCliPwd, "lbDBCliPwd");
            this.lbDBCliPwd.Name = "lbDBCliPwd";
            // 
            // lbDBCliLogin
            // 
            resources.ApplyResources(this.lbDBCliLogin, "lbDBCliLogin");
            this.lbDBCliLogin.Name = "lbDBCliLogin";
            // 
            // btnCliTest
            // 
            resources.ApplyResources(this.btnCliTest, "btnCliTest");
            this.btnCliTest.Name = "btnCliTest";
            this.btnCliTest.UseVisualStyleBackColor = true;
            this.btnCliTest.Click += new System.EventHandler(this.btnCliTest_Click);
            // 
            // cbDBCliSSPI
            // 
            resources.ApplyResources(this.cbDBCliSSPI, "cbDBCliSSPI");
            this.cbDBCliSSPI.Name = "cbDBCliSSPI";
            this.cbDBCliSSPI.UseVisualStyleBackColor = true;
            this.cbDBCliSSPI.CheckedChanged += new System.EventHandler(this.cbDBCliSSPI_CheckedChanged);
            // 
            // cbDBCliServer
            // 
            this.cbDBCliServer.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBCliServer, "cbDBCliServer");
            this.cbDBCliServer.Name = "cbDBCliServer";
            this.cbDBCliServer.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBCliServer
            // 
            resources.ApplyResources(this.lbDBCliServer, "lbDBCliServer");
            this.lbDBCliServer.Name = "lbDBCliServer";
            // 
            // cbDBCliType
            // 
            this.cbDBCliType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDBCliType.FormattingEnabled = true;
            resources.ApplyResources(this.cbDBCliType, "cbDBCliType");
            this.cbDBCliType.Name = "cbDBCliType";
            this.cbDBCliType.SelectedIndexChanged += new System.EventHandler(this.cbDBCliType_SelectedIndexChanged);
            this.cbDBCliType.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDBCliType
            // 
            resources.ApplyResources(this.lbDBCliType, "lbDBCliType");
            this.lbDBCliType.Name = "lbDBCliType";
            // 
            // tpMail
            // 
            this.tpMail.Controls.Add(this.cbNewWebMode);
            this.tpMail.Controls.Add(this.btnTestURL);
            this.tpMail.Controls.Add(this.cbUseLocalTimeForSysVars);
            this.tpMail.Controls.Add(this.lbDays);
            this.tpMail.Controls.Add(this.nudMaxPollingLogDays);
            this.tpMail.Controls.Add(this.lbMaxPollingLogDays);
            this.tpMail.Controls.Add(this.tbPublishURL);
            this.tpMail.Controls.Add(this.tbPollerConf);
            this.tpMail.Controls.Add(this.tbSenderConf);
            this.tpMail.Controls.Add(this.tbConsoAddr);
            this.tpMail.Controls.Add(this.lbPublishURL);
            this.tpMail.Controls.Add(this.lbMin);
            this.tpMail.Controls.Add(this.nudPollingInt);
            this.tpMail.Controls.Add(this.lbPollingInt);
            this.tpMail.Controls.Add(this.btnPollerConf);
            this.tpMail.Controls.Add(this.btnSenderConf);
            this.tpMail.Controls.Add(this.lbPollerConf);
            this.tpMail.Controls.Add(this.lbSenderConf);
            this.tpMail.Controls.Add(this.lbConsoAddr);
            resources.ApplyResources(this.tpMail, "tpMail");
            this.tpMail.Name = "tpMail";
            this.tpMail.UseVisualStyleBackColor = true;
            // 
            // cbNewWebMode
            // 
            resources.ApplyResources(this.cbNewWebMode, "cbNewWebMode");
            this.cbNewWebMode.Name = "cbNewWebMode";
            this.cbNewWebMode.UseVisualStyleBackColor = true;
            // 
            // btnTestURL
            // 
            resources.ApplyResources(this.btnTestURL, "btnTestURL");
            this.btnTestURL.Name = "btnTestURL";
            this.btnTestURL.UseVisualStyleBackColor = true;
            this.btnTestURL.Click += new System.EventHandler(this.btnTestURL_Click);
            // 
            // cbUseLocalTimeForSysVars
            // 
            resources.ApplyResources(this.cbUseLocalTimeForSysVars, "cbUseLocalTimeForSysVars");
            this.cbUseLocalTimeForSysVars.Name = "cbUseLocalTimeForSysVars";
            this.cbUseLocalTimeForSysVars.UseVisualStyleBackColor = true;
            this.cbUseLocalTimeForSysVars.CheckedChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbDays
            // 
            resources.ApplyResources(this.lbDays, "lbDays");
            this.lbDays.Name = "lbDays";
            // 
            // nudMaxPollingLogDays
            // 
            resources.ApplyResources(this.nudMaxPollingLogDays, "nudMaxPollingLogDays");
            this.nudMaxPollingLogDays.Maximum = new decimal(new int[] {
            1440,
            0,
            0,
            0});
            this.nudMaxPollingLogDays.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nudMaxPollingLogDays.Name = "nudMaxPollingLogDays";
            this.nudMaxPollingLogDays.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // lbMaxPollingLogDays
            // 
            resources.ApplyResources(this.lbMaxPollingLogDays, "lbMaxPollingLogDays");
            this.lbMaxPollingLogDays.Name = "lbMaxPollingLogDays";
            // 
            // tbPublishURL
            // 
            resources.ApplyResources(this.tbPublishURL, "tbPublishURL");
            this.tbPublishURL.Name = "tbPublishURL";
            this.tbPublishURL.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // tbPollerConf
            // 
            resources.ApplyResources(this.tbPollerConf, "tbPollerConf");
            this.tbPollerConf.Name = "tbPollerConf";
            this.tbPollerConf.ReadOnly = true;
            this.tbPollerConf.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            this.tbPollerConf.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbPollerConf_KeyDown);
            // 
            // tbSenderConf
            // 
            resources.ApplyResources(this.tbSenderConf, "tbSenderConf");
            this.tbSenderConf.Name = "tbSenderConf";
            this.tbSenderConf.ReadOnly = true;
            this.tbSenderConf.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // tbConsoAddr
            // 
            resources.ApplyResources(this.tbConsoAddr, "tbConsoAddr");
            this.tbConsoAddr.Name = "tbConsoAddr";
            this.tbConsoAddr.TextChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbPublishURL
            // 
            resources.ApplyResources(this.lbPublishURL, "lbPublishURL");
            this.lbPublishURL.Name = "lbPublishURL";
            // 
            // lbMin
            // 
            resources.ApplyResources(this.lbMin, "lbMin");
            this.lbMin.Name = "lbMin";
            // 
            // nudPollingInt
            // 
            resources.ApplyResources(this.nudPollingInt, "nudPollingInt");
            this.nudPollingInt.Maximum = new decimal(new int[] {
            1440,
            0,
            0,
            0});
            this.nudPollingInt.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nudPollingInt.Name = "nudPollingInt";
            this.nudPollingInt.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nudPollingInt.ValueChanged += new System.EventHandler(this.inst_ValueChanged);
            // 
            // lbPollingInt
            // 
            resources.ApplyResources(this.lbPollingInt, "lbPollingInt");
            this.lbPollingInt.Name = "lbPollingInt";
            // 
            // btnPollerConf
            // 
            resources.ApplyResources(this.btnPollerConf, "btnPollerConf");
            this.btnPollerConf.Name = "btnPollerConf";
            this.btnPollerConf.UseVisualStyleBackColor = true;
            this.btnPollerConf.Click += new System.EventHandler(this.btnPollerConf_Click);
            // 
            // btnSenderConf
            // 
            resources.ApplyResources(this.btnSenderConf, "btnSenderConf");
            this.btnSenderConf.Name = "btnSenderConf";
            this.btnSenderConf.UseVisualStyleBackColor = true;
            this.btnSenderConf.Click += new System.EventHandler(this.btnSenderConf_Click);
            // 
            // lbPollerConf
            // 
            resources.ApplyResources(this.lbPollerConf, "lbPollerConf");
            this.lbPollerConf.Name = "lbPollerConf";
            // 
            // lbSenderConf
            // 
            resources.ApplyResources(this.lbSenderConf, "lbSenderConf");
            this.lbSenderConf.Name = "lbSenderConf";
            // 
            // lbConsoAddr
            // 
            resources.ApplyResources(this.lbConsoAddr, "lbConsoAddr");
            this.lbConsoAddr.Name = "lbConsoAddr";
            // 
            // tpPerformances
            // 
            this.tpPerformances.Controls.Add(this.multithreadingGb);
            resources.ApplyResources(this.tpPerformances, "tpPerformances");
            this.tpPerformances.Name = "tpPerformances";
            this.tpPerformances.UseVisualStyleBackColor = true;
            // 
            // multithreadingGb
            // 
            this.multithreadingGb.Controls.Add(this.publictionThreadLimitSpin);
            this.multithreadingGb.Controls.Add(this.PublicationThreadLimitLb);
            this.multithreadingGb.Controls.Add(this.PublicationLimitThreadChk);
            resources.ApplyResources(this.multithreadingGb, "multithreadingGb");
            this.multithreadingGb.Name = "multithreadingGb";
            this.multithreadingGb.TabStop = false;
            // 
            // publictionThreadLimitSpin
            // 
            resources.ApplyResources(this.publictionThreadLimitSpin, "publictionThreadLimitSpin");
            this.publictionThreadLimitSpin.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.publictionThreadLimitSpin.Name = "publictionThreadLimitSpin";
            this.publictionThreadLimitSpin.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.publictionThreadLimitSpin.ValueChanged += new System.EventHandler(this.PublictionThreadLimitSpin_ValueChanged);
            // 
            // PublicationThreadLimitLb
            // 
            resources.ApplyResources(this.PublicationThreadLimitLb, "PublicationThreadLimitLb");
            this.PublicationThreadLimitLb.Name = "PublicationThreadLimitLb";
            // 
            // PublicationLimitThreadChk
            // 
            resources.ApplyResources(this.PublicationLimitThreadChk, "PublicationLimitThreadChk");
            this.PublicationLimitThreadChk.Name = "PublicationLimitThreadChk";
            this.PublicationLimitThreadChk.UseVisualStyleBackColor = true;
            this.PublicationLimitThreadChk.CheckedChanged += new System.EventHandler(this.PublicationLimitThreadChk_CheckedChanged);
            // 
            // tpGTOnline
            // 
            this.tpGTOnline.Controls.Add(this.lbOrganizationId);
            this.tpGTOnline.Controls.Add(this.tbOrganizationId);
            this.tpGTOnline.Controls.Add(this.lbPermanentAccessToken);
            this.tpGTOnline.Controls.Add(this.tbPermanentAccessToken);
            this.tpGTOnline.Controls.Add(this.lbGtOnlineUrl);
            this.tpGTOnline.Controls.Add(this.tbGTOnlineUrl);
            resources.ApplyResources(this.tpGTOnline, "tpGTOnline");
            this.tpGTOnline.Name = "tpGTOnline";
            // 
            // lbOrganizationId
            // 
            resources.ApplyResources(this.lbOrganizationId, "lbOrganizationId");
            this.lbOrganizationId.Name = "lbOrganizationId";
            // 
            // tbOrganizationId
            // 
            resources.ApplyResources(this.tbOrganizationId, "tbOrganizationId");
            this.tbOrganizationId.Name = "tbOrganizationId";
            // 
            // lbPermanentAccessToken
            // 
            resources.ApplyResources(this.lbPermanentAccessToken, "lbPermanentAccessToken");
            this.lbPermanentAccessToken.Name = "lbPermanentAccessToken";
            // 
            // tbPermanentAccessToken
            // 
            resources.ApplyResources(this.tbPermanentAccessToken, "tbPermanentAccessToken");
            this.tbPermanentAccessToken.Name = "tbPermanentAccessToken";
            // 
            // lbGtOnlineUrl
            // 
            resources.ApplyResources(this.lbGtOnlineUrl, "lbGtOnlineUrl");
            this.lbGtOnlineUrl.Name = "lbGtOnlineUrl";
            // 
            // tbGTOnlineUrl
            // 
            resources.ApplyResources(this.tbGTOnlineUrl, "tbGTOnlineUrl");
            this.tbGTOnlineUrl.Name = "tbGTOnlineUrl";
            // 
            // tpDebug
            // 
            this.tpDebug.Controls.Add(this.dgvDb2);
            this.tpDebug.Controls.Add(this.dgvOra);
            this.tpDebug.Controls.Add(this.dvgFactories);
            resources.ApplyResources(this.tpDebug, "tpDebug");
            this.tpDebug.Name = "tpDebug";
            this.tpDebug.UseVisualStyleBackColor = true;
            // 
            // dgvDb2
            // 
            this.dgvDb2.AllowUserToAddRows = false;
            this.dgvDb2.AllowUserToDeleteRows = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvDb2.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dgvDb2.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvDb2.DefaultCellStyle = dataGridViewCellStyle2;
            resources.ApplyResources(this.dgvDb2, "dgvDb2");
            this.dgvDb2.Name = "dgvDb2";
            this.dgvDb2.ReadOnly = true;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvDb2.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            // 
            // dgvOra
            // 
            this.dgvOra.AllowUserToAddRows = false;
            this.dgvOra.AllowUserToDeleteRows = false;
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle4.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvOra.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle4;
            this.dgvOra.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle5.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle5.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle5.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvOra.DefaultCellStyle = dataGridViewCellStyle5;
            resources.ApplyResources(this.dgvOra, "dgvOra");
            this.dgvOra.Name = "dgvOra";
            this.dgvOra.ReadOnly = true;
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle6.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle6.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle6.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvOra.RowHeadersDefaultCellStyle = dataGridViewCellStyle6;
            // 
            // dvgFactories
            // 
            this.dvgFactories.AllowUserToAddRows = false;
            this.dvgFactories.AllowUserToDeleteRows = false;
            dataGridViewCellStyle7.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle7.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle7.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle7.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle7.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle7.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dvgFactories.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle7;
            this.dvgFactories.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle8.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle8.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle8.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle8.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle8.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dvgFactories.DefaultCellStyle = dataGridViewCellStyle8;
            resources.ApplyResources(this.dvgFactories, "dvgFactories");
            this.dvgFactories.Name = "dvgFactories";
            this.dvgFactories.ReadOnly = true;
            dataGridViewCellStyle9.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle9.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle9.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle9.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle9.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle9.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dvgFactories.RowHeadersDefaultCellStyle = dataGridViewCellStyle9;
            // 
            // lbDet
            // 
            resources.ApplyResources(this.lbDet, "lbDet");
            this.lbDet.Name = "lbDet";
            // 
            // msMain
            // 
            this.msMain.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.msMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiFile,
            this.tsmiKey,
            this.tsmiOptions,
            this.tsmiHelpAbout});
            resources.ApplyResources(this.msMain, "msMain");
            this.msMain.Name = "msMain";
            this.msMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            // 
            // tsmiFile
            // 
            this.tsmiFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiNewInstance,
            this.tsmiSaveConf,
            this.tsmiReloadConf,
            this.tsmiDelConf,
            this.tsmiExploreDir,
            this.tsmiQuit});
            this.tsmiFile.Name = "tsmiFile";
            resources.ApplyResources(this.tsmiFile, "tsmiFile");
            // 
            // tsmiNewInstance
            // 
            this.tsmiNewInstance.Name = "tsmiNewInstance";
            resources.ApplyResources(this.tsmiNewInstance, "tsmiNewInstance");
            this.tsmiNewInstance.Click += new System.EventHandler(this.tsmiNewInstance_Click);
            // 
            // tsmiSaveConf
            // 
            resources.ApplyResources(this.tsmiSaveConf, "tsmiSaveConf");
            this.tsmiSaveConf.Name = "tsmiSaveConf";
            this.tsmiSaveConf.Click += new System.EventHandler(this.tsmiSaveConf_Click);
            // 
            // tsmiReloadConf
            // 
            resources.ApplyResources(this.tsmiReloadConf, "tsmiReloadConf");
            this.tsmiReloadConf.Name = "tsmiReloadConf";
            this.tsmiReloadConf.Click += new System.EventHandler(this.tsmiReloadConf_Click);
            // 
            // tsmiDelConf
            // 
            resources.ApplyResources(this.tsmiDelConf, "tsmiDelConf");
            this.tsmiDelConf.Name = "tsmiDelConf";
            this.tsmiDelConf.Click += new System.EventHandler(this.tsmiDelConf_Click);
            // 
            // tsmiExploreDir
            // 
            resources.ApplyResources(this.tsmiExploreDir, "tsmiExploreDir");
            this.tsmiExploreDir.Name = "tsmiExploreDir";
            this.tsmiExploreDir.Click += new System.EventHandler(this.tsmiExploreDir_Click);
            // 
            // tsmiQuit
            // 
            this.tsmiQuit.Name = "tsmiQuit";
            resources.ApplyResources(this.tsmiQuit, "tsmiQuit");
            this.tsmiQuit.Click += new System.EventHandler(this.tsmiQuit_Click);
            // 
            // tsmiKey
            // 
            this.tsmiKey.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiLicDisp,
            this.tsmiLicInst});
            this.tsmiKey.Name = "tsmiKey";
            resources.ApplyResources(this.tsmiKey, "tsmiKey");
            // 
            // tsmiLicDisp
            // 
            this.tsmiLicDisp.Name = "tsmiLicDisp";
            resources.ApplyResources(this.tsmiLicDisp, "tsmiLicDisp");
            this.tsmiLicDisp.Click += new System.EventHandler(this.tsmiLicDisp_Click);
            // 
            // tsmiLicInst
            // 
            this.tsmiLicInst.Name = "tsmiLicInst";
            resources.ApplyResources(this.tsmiLicInst, "tsmiLicInst");
            this.tsmiLicInst.Click += new System.EventHandler(this.tsmiLicInst_Click);
            // 
            // tsmiOptions
            // 
            this.tsmiOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiShowInitScript,
            this.tsmiShowDeleteScript,
            this.toolStripSeparator2,
            this.tsmiUILang});
            this.tsmiOptions.Name = "tsmiOptions";
            resources.ApplyResources(this.tsmiOptions, "tsmiOptions");
            // 
            // tsmiShowInitScript
            // 
            this.tsmiShowInitScript.Name = "tsmiShowInitScript";
            resources.ApplyResources(this.tsmiShowInitScript, "tsmiShowInitScript");
            // 
            // tsmiShowDeleteScript
            // 
            this.tsmiShowDeleteScript.Name = "tsmiShowDeleteScript";
            resources.ApplyResources(this.tsmiShowDeleteScript, "tsmiShowDeleteScript");
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // tsmiUILang
            // 
            this.tsmiUILang.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiUIFrench,
            this.tsmiUIEnglish});
            this.tsmiUILang.Name = "tsmiUILang";
            resources.ApplyResources(this.tsmiUILang, "tsmiUILang");
            // 
            // tsmiUIFrench
            // 
            resources.ApplyResources(this.tsmiUIFrench, "tsmiUIFrench");
            this.tsmiUIFrench.Name = "tsmiUIFrench";
            this.tsmiUIFrench.Tag = "fr";
            this.tsmiUIFrench.Click += new System.EventHandler(this.tsmiUI_Click);
            // 
            // tsmiUIEnglish
            // 
            resources.ApplyResources(this.tsmiUIEnglish, "tsmiUIEnglish");
            this.tsmiUIEnglish.Name = "tsmiUIEnglish";
            this.tsmiUIEnglish.Tag = "en";
            this.tsmiUIEnglish.Click += new System.EventHandler(this.tsmiUI_Click);
            // 
            // tsmiHelpAbout
            // 
            this.tsmiHelpAbout.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiAbout});
            this.tsmiHelpAbout.Name = "tsmiHelpAbout";
            resources.ApplyResources(this.tsmiHelpAbout, "tsmiHelpAbout");
            // 
            // tsmiAbout
            // 
            resources.ApplyResources(this.tsmiAbout, "tsmiAbout");
            this.tsmiAbout.Name = "tsmiAbout";
            this.tsmiAbout.Click += new System.EventHandler(this.tsmiAbout_Click);
            // 
            // ssMain
            // 
            this.ssMain.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.ssMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslbMain,
            this.tspbMain});
            resources.ApplyResources(this.ssMain, "ssMain");
            this.ssMain.Name = "ssMain";
            this.ssMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.ssMain.SizingGrip = false;
            // 
            // tsslbMain
            // 
            this.tsslbMain.Name = "tsslbMain";
            resources.ApplyResources(this.tsslbMain, "tsslbMain");
            this.tsslbMain.Spring = true;
            // 
            // tspbMain
            // 
            this.tspbMain.Name = "tspbMain";
            resources.ApplyResources(this.tspbMain, "tspbMain");
            // 
            // ofdMain
            // 
            this.ofdMain.AddExtension = false;
            resources.ApplyResources(this.ofdMain, "ofdMain");
            // 
            // cmsMain
            // 
            this.cmsMain.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.cmsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiServiceStart,
            this.tsmiConsoleStart,
            this.tsmiServiceStop,
            this.tsSep1,
            this.tsmiServiceInstall,
            this.tsmiServiceRemove,
            this.tsSep2,
            this.tsmiProperties});
            this.cmsMain.Name = "cmsMain";
            this.cmsMain.ShowItemToolTips = false;
            resources.ApplyResources(this.cmsMain, "cmsMain");
            this.cmsMain.Opening += new System.ComponentModel.CancelEventHandler(this.cmsMain_Opening);
            // 
            // tsmiServiceStart
            // 
            this.tsmiServiceStart.Name = "tsmiServiceStart";
            resources.ApplyResources(this.tsmiServiceStart, "tsmiServiceStart");
            this.tsmiServiceStart.Click += new System.EventHandler(this.tsmiServiceStart_Click);
            // 
            // tsmiConsoleStart
            // 
            this.tsmiConsoleStart.Name = "tsmiConsoleStart";
            resources.ApplyResources(this.tsmiConsoleStart, "tsmiConsoleStart");
            this.tsmiConsoleStart.Click += new System.EventHandler(this.tsmiConsoleStart_Click);
            // 
            // tsmiServiceStop
            // 
            this.tsmiServiceStop.Name = "tsmiServiceStop";
            resources.ApplyResources(this.tsmiServiceStop, "tsmiServiceStop");
            this.tsmiServiceStop.Click += new System.EventHandler(this.tsmiServiceStop_Click);
            // 
            // tsSep1
            // 
            this.tsSep1.Name = "tsSep1";
            resources.ApplyResources(this.tsSep1, "tsSep1");
            // 
            // tsmiServiceInstall
            // 
            this.tsmiServiceInstall.Name = "tsmiServiceInstall";
            resources.ApplyResources(this.tsmiServiceInstall, "tsmiServiceInstall");
            this.tsmiServiceInstall.Click += new System.EventHandler(this.tsmiServiceInstall_Click);
            // 
            // tsmiServiceRemove
            // 
            this.tsmiServiceRemove.Name = "tsmiServiceRemove";
            resources.ApplyResources(this.tsmiServiceRemove, "tsmiServiceRemove");
            this.tsmiServiceRemove.Click += new System.EventHandler(this.tsmiServiceRemove_Click);
            // 
            // tsSep2
            // 
            this.tsSep2.Name = "tsSep2";
            resources.ApplyResources(this.tsSep2, "tsSep2");
            // 
            // tsmiProperties
            // 
            resources.ApplyResources(this.tsmiProperties, "tsmiProperties");
            this.tsmiProperties.Name = "tsmiProperties";
            this.tsmiProperties.Click += new System.EventHandler(this.tsmiProperties_Click);
            // 
            // bgwMain
            // 
            this.bgwMain.WorkerReportsProgress = true;
            this.bgwMain.WorkerSupportsCancellation = true;
            this.bgwMain.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwMain_DoWork);
            this.bgwMain.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgwMain_ProgressChanged);
            this.bgwMain.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgwMain_RunWorkerCompleted);
            // 
            // frmMain
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.ssMain);
            this.Controls.Add(this.msMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.msMain;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.Shown += new System.EventHandler(this.frmMain_Shown);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.gbDet.ResumeLayout(false);
            this.tcMain.ResumeLayout(false);
            this.tpMain.ResumeLayout(false);
            this.tpMain.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudWriteTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudReadTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudPortNum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudLogSize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudLogMax)).EndInit();
            this.tpSsl.ResumeLayout(false);
            this.tpSsl.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ExternalAuthentificationGB.ResumeLayout(false);
            this.ExternalAuthentificationGB.PerformLayout();
            this.OIDCPanel.ResumeLayout(false);
            this.OIDCPanel.PerformLayout();
            this.LDAPPanel.ResumeLayout(false);
            this.LDAPPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spinboxLDAPPort)).EndInit();
            this.tpRepo.ResumeLayout(false);
            this.tpRepo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDBRepoPortNum)).EndInit();
            this.tpCli.ResumeLayout(false);
            this.tpCli.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDBCliPortNum)).EndInit();
            this.tpMail.ResumeLayout(false);
            this.tpMail.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxPollingLogDays)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudPollingInt)).EndInit();
            this.tpPerformances.ResumeLayout(false);
            this.multithreadingGb.ResumeLayout(false);
            this.multithreadingGb.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.publictionThreadLimitSpin)).EndInit();
            this.tpGTOnline.ResumeLayout(false);
            this.tpGTOnline.PerformLayout();
            this.tpDebug.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvDb2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvOra)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dvgFactories)).EndInit();
            this.msMain.ResumeLayout(false);
            this.msMain.PerformLayout();
            this.ssMain.ResumeLayout(false);
            this.ssMain.PerformLayout();
            this.cmsMain.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
