/*
 * Walks a user through five pages of settings for a new instance and, on the last page, writes
 * them to an Env.xml file in the instance's folder under the main form's BaseDir. A Step counter
 * picks the visible page of a tab control whose tab strip is clipped away. AdaptToStep recomputes
 * the title, the Next button's state and its caption whenever a field that gates progress changes,
 * either through the shared InstChanged handler or through the more specific handlers. The
 * repository and client database pages test, list, create, upgrade or drop databases through
 * DBServer objects built from the current field values. Certificate checks set SslOk, which alone
 * gates leaving the security page. The configuration file is written only when Next is clicked on
 * the last step, when the pages' controls are read back into a fresh GTEnvConfig.
 */
using Soldebex.GT;
using Soldebex.GT.Database;
using static Soldebex.GT.Database.DB;
using Soldebex.GT.Processes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.DirectoryServices.Protocols;

namespace Brarora
{
	/// <summary>
	/// Modal wizard form. It closes with DialogResult OK only after Env.xml has been saved;
	/// btnCancel is the form's CancelButton and carries DialogResult Cancel.
	/// </summary>
	public class frmInstWiz : Form
	{
		/// <summary>
		/// Index of the current page, 0 to 4: general, security, repository database, client
		/// database, mail. btnPrev is hidden at 0 and btnNext saves instead of advancing at 4, so
		/// the value stays in that range.
		/// </summary>
		private int Step;

		/// <summary>
		/// Instance name. It appears in the window title and is the folder name under
		/// MyfrmMain.BaseDir that holds Repo.fdb for embedded repositories and the saved Env.xml.
		/// </summary>
		private readonly string sInstName;

		/// <summary>
		/// Owning main form. It supplies the icon, BaseDir, the shared open-file dialog ofdMain,
		/// directory picking through DirChange and the server lists for the database combos.
		/// </summary>
		private readonly frmMain MyfrmMain;

		/// <summary>
		/// Mail sender chosen in frmMailSettings. It is null until the user picks one and is
		/// written as is into the configuration's Mails.Sender.
		/// </summary>
		private GTMail MailSender;

		/// <summary>
		/// Mail poller chosen in frmMailSettings. It is optional, since AdaptToStep does not
		/// require it, and is reset to null when the user clears tbPollerConf with Delete.
		/// </summary>
		private GTMail MailPoller;

		/// <summary>
		/// True when the security page may be left: either no certificate is used or the last
		/// Certificates.CheckCert call returned 0. AdaptToStep copies it into btnNext.Enabled on
		/// step 1.
		/// </summary>
		private bool SslOk;

		private IContainer components;

		private TabPage tpMail;

		private TextBox tbPublishURL;

		private TextBox tbPollerConf;

		private TextBox tbSenderConf;

		private TextBox tbConsoAddr;

		private Label lbPublishURL;

		private Label lbMin;

		private Label lbPollingInt;

		private Button btnPollerConf;

		private Button btnSenderConf;

		private Label lbPollerConf;

		private Label lbSenderConf;

		private Label lbConsoAddr;

		private TabPage tpCli;

		private ComboBox cbDBCliSchema;

		private Label lbDBCliSchema;

		private Label lbDBCliPortNum;

		private NumericUpDown nudDBCliPortNum;

		private Button btnDBCliListdatabase;

		private ComboBox cbDBCliDatabase;

		private Label lbDBCliDatabase;

		private TextBox tbDBCliPwd;

		private TextBox tbDBCliLogin;

		private Label lbDBCliPwd;

		private Label lbDBCliLogin;

		private Button btnCliTest;

		private CheckBox cbDBCliSSPI;

		private ComboBox cbDBCliServer;

		private Label lbDBCliServer;

		private Label lbDBCliType;

		private TabPage tpRepo;

		private Button btnDropTables;

		private ComboBox cbDBRepoSchema;

		private Label lbDBRepoSchema;

		private Button btnInitRepo;

		private Label lbDBRepoPortNum;

		private NumericUpDown nudDBRepoPortNum;

		private Button btnDBRepoListdatabase;

		private ComboBox cbDBRepoDatabase;

		private Label lbDBRepoDatabase;

		private TextBox tbDBRepoPwd;

		private TextBox tbDBRepoLogin;

		private Label lbDBRepoPwd;

		private Label lbDBRepoLogin;

		private Button btnRepoTest;

		private CheckBox cbDBRepoSSPI;

		private ComboBox cbDBRepoServer;

		private Label lbDBRepoServer;

		private Label lbDBRepoType;

		private TabPage tpMain;

		private Label lbNetWorkInterface;

		private TextBox tbDirLog;

		private TextBox tbDirRestit;

		private TextBox tbDirTmp;

		private Label lbKo;

		private Label lbLogSize;

		private Label lbPortnum;

		private NumericUpDown nudLogSize;

		private Label lbLogMax;

		private NumericUpDown nudLogMax;

		private Label lbEventLogLevel;

		private Label lbDirLog;

		private Label lbLogLevel;

		private Button btnDirLog;

		private Label lbDirRestit;

		private Button btnDirTmp;

		private Button btnDirRestit;

		private Label lbDirTmp;

		private TabControl tcMain;

		private Button btnPrev;

		private Button btnNext;

		private Button btnCancel;

		private TextBox tbDBRepoAddConnString;

		private Label lbDBRepoAddConnString;

		private TextBox tbDBCliAddConnString;

		private Label lbDBCliAddConnString;

		private TabPage tpSsl;

		private Button btnSslCheck;

		private CheckBox cbSslVerify;

		private TextBox tbCertPwd;

		private ComboBox cbSsl;

		private TextBox tbCertFile;

		private Label lbSsl;

		private Label lbCertfile;

		private Button btnCertFile;

		private Label lbCertPwd;

		private CheckBox cbCertificate;

		private Button btnTrust;

		private Button btnDisplayCertInfo;

		private CheckBox cbDoSignMails;

		private Label lbDays;

		private Label lbMaxPollingLogDays;

		private CheckBox cbUseLocalTimeForSysVars;

		private NumericUpDown nudWriteTimeout;

		private Label lblWriteTimeout;

		private NumericUpDown nudReadTimeout;

		private Label lblReadTimeout;

		/// <summary>
		/// protected internal exposes these controls to the rest of the assembly. This class itself
		/// never adds items to the network interface or database type combos.
		/// </summary>
		protected internal ComboBox cbNetworkInterface;

		protected internal NumericUpDown nudPortNum;

		protected internal ComboBox cbDBCliType;

		protected internal ComboBox cbDBRepoType;

		protected internal NumericUpDown nudPollingInt;

		protected internal CheckedListBox clbEventLogLevel;

		protected internal CheckedListBox clbLogLevel;

		protected internal NumericUpDown nudMaxPollingLogDays;

		private CheckBox cbNewWebMode;

		private GroupBox groupBox3;

		private Button btnPasswordPolicy;

		private GroupBox groupBox2;

		private Button btnUpgRepo;

		private GroupBox groupBox1;

		private Panel OIDCPanel;

		private TextBox tbAuthUrl;

		private Label lbOidcAuthorizationUrl;

		private TextBox tbProfileUrl;

		private Label lbOidcProfileUrl;

		private TextBox tbAccessTokenUrl;

		private Label lbOidcCLientId;

		private Label lbOidcAccessTokenUrl;

		private Label lbOidcScope;

		private TextBox tbClientID;

		private TextBox tbScope;

		private CheckBox cbAllowGTaccount;

		private RadioButton rbAuthOAuth;

		private RadioButton rbAuthNone;

		private RadioButton rbAuthLDAP;

		private Panel LDAPPanel;

		private ComboBox cbLdapSearchScope;

		private Label LdapSearchScopeLbl;

		private NumericUpDown spinboxLDAPPort;

		private CheckBox checkBoxLDAPSSL;

		private Label LdapPortLbl;

		private Label LdapAdminPwdLbl;

		private TextBox textBoxLDAPAdminPwd;

		private Label LdapAdminDnLbl;

		private TextBox textBoxLDAPAdminDN;

		private TextBox textBoxLDAPUsernameAttr;

		private Label LdapUsernameAttrLbl;

		private Label LdapUserDnLbl;

		private TextBox textBoxLDAPUserDN;

		private TextBox textBoxLDAP;

		private Label LdapServerLbl;

		private TextBox tbOidcPortalName;

		private Label lbOidcPortalName;

		private TextBox tbOidcClientSecret;

		private Label lbOidcClientSecret;

		/// <summary>
		/// Password policy edited through frmPasswordPolicy and copied into the configuration with
		/// Assign on save. It starts as a new default instance.
		/// </summary>
		private Soldebex.GT.PasswordPolicy Policy = new Soldebex.GT.PasswordPolicy();

		public frmInstWiz(frmMain AfrmMain, string AInstName)
		{
			// InitializeComponent must run first, because the statements below override designer
			// values and raise change handlers that touch many controls.
			this.InitializeComponent();
			// Raising Minimum above the designer's Value of 10 pulls the value up with it, so the
			// polling interval starts at 30 and the maximum polling log days at 15.
			this.nudPollingInt.Minimum = 30m;
			this.nudMaxPollingLogDays.Minimum = 15m;
			this.MyfrmMain = AfrmMain;
			this.Icon = this.MyfrmMain.Icon;
			this.ShowIcon = true;
			this.sInstName = AInstName;
			// Clips the tab control to the rectangle of its first page. This hides the tab
			// headers, so pages change only through Prev and Next, which set SelectedTab.
			this.tcMain.Region = new Region(new RectangleF((float)this.tpMain.Left, (float)this.tpMain.Top, (float)this.tpMain.Width, (float)this.tpMain.Height));
			// The designer checks cbCertificate, so clearing it here raises
			// cbCertificate_CheckedChanged. That handler disables the certificate controls,
			// empties the file and password and calls AdaptToStep.
			this.cbCertificate.Checked = false;
			this.cbSsl.SelectedIndex = 0;
			// Without a certificate there is nothing to check, so the security page is passable
			// from the start.
			this.SslOk = true;
			this.btnDisplayCertInfo.Visible = false;
			this.btnTrust.Visible = false;
			this.btnUpgRepo.Visible = false;
			// These override the designer defaults of 8 log files and a log size of 512.
			this.nudLogMax.Value = 32m;
			this.nudLogSize.Value = 1024m;
			this.nudWriteTimeout.Value = 30m;
			this.nudReadTimeout.Value = 10m;
			// On Vista or later a non-administrator sees the elevation shield on the Trust button.
			// Windows draws BCM_SETSHIELD only on buttons with FlatStyle.System, so the style is
			// changed first.
			if (frmMain.IsVistaOrMore && !frmMain.UserIsAdmin)
			{
				this.btnTrust.FlatStyle = FlatStyle.System;
				frmMain.SendMessage(this.btnTrust.Handle, frmMain.BCM_SETSHIELD, 0u, uint.MaxValue);
			}
			if (!frmMain.UserIsAdmin)
			{
				this.btnTrust.Text += "...";
			}
			// This box is already checked by InitializeComponent, so the assignment raises no
			// CheckedChanged. The LDAP and OIDC panels keep the visibility set by the resources
			// until the user picks another mode.
			this.rbAuthNone.Checked = true;
			// Shows page 0 and computes whether Next is enabled there.
			this.AdaptToStep();
		}

		/// <summary>
		/// Re-derives everything that depends on the current step and field values: the selected
		/// tab, the enabled state of btnPrev, btnNext and the repository buttons, the window title
		/// and the Next caption. It reads only control state, SslOk and the file system, so any
		/// handler can call it after changing a field.
		/// </summary>
		private void AdaptToStep()
		{
			this.btnPrev.Visible = (this.Step > 0);
			// Cleared first and restored at the end only when Next is enabled, so Enter never
			// targets a disabled button.
			this.AcceptButton = null;
			string text = "";
			ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			switch (this.Step)
			{
				case 0:
				{
					text = resourceManager.GetString("strPGen");
					this.tcMain.SelectedTab = this.tpMain;
					// Page 0 can be left only when Transpo.exe, CalGetMail.exe and QstTools.exe
					// all sit in the entry executable's folder.
					string directory = IOUtils.GetDirectory(System.Reflection.Assembly.GetEntryAssembly().Location);
					this.btnNext.Enabled = (File.Exists(directory + "\\Transpo.exe") && File.Exists(directory + "\\CalGetMail.exe") && File.Exists(directory + "\\QstTools.exe"));
					break;
				}
				case 1:
					text = resourceManager.GetString("strPSec");
					this.tcMain.SelectedTab = this.tpSsl;
					this.btnNext.Enabled = this.SslOk;
					break;
				case 2:
				{
					text = resourceManager.GetString("strPGT");
					this.tcMain.SelectedTab = this.tpRepo;
					// visible drives Test, Drop and Next together. It stays false when no database
					// type is selected.
					bool visible = false;
					this.btnDBRepoListdatabase.Enabled = false;
					if (this.cbDBRepoType.SelectedItem != null)
					{
						if (((DBServer)this.cbDBRepoType.SelectedItem).IsEmbededServer())
						{
							// For an embedded server the repository is a file in the instance
							// folder. Next, Test and Drop need that file to exist, while Init
							// stays enabled regardless.
							visible = File.Exists(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Repo.fdb");
							this.btnInitRepo.Enabled = true;
						}
						else
						{
							// Listing databases needs a type, a server and either SSPI or both a
							// login and a password. For example, a filled server with SSPI off, a
							// login set and an empty password gives false.
							this.btnDBRepoListdatabase.Enabled = (this.cbDBRepoType.Text != "" && this.cbDBRepoServer.Text != "" && (this.cbDBRepoSSPI.Checked || (this.tbDBRepoLogin.Text != "" && this.tbDBRepoPwd.Text != "")));
							// Same rule, plus a database name whenever the database combo is shown
							// for this server type.
							visible = (this.cbDBRepoType.Text != "" && this.cbDBRepoServer.Text != "" && (this.cbDBRepoSSPI.Checked || (this.tbDBRepoLogin.Text != "" && this.tbDBRepoPwd.Text != "")) && (!this.cbDBRepoDatabase.Visible || !string.IsNullOrEmpty(this.cbDBRepoDatabase.Text)));
							this.btnInitRepo.Enabled = visible;
						}
					}
					else
					{
						this.btnInitRepo.Enabled = false;
					}
					this.btnRepoTest.Enabled = visible;
					this.btnDropTables.Enabled = visible;
					this.btnNext.Enabled = visible;
					break;
				}
				case 3:
				{
					text = resourceManager.GetString("strPCli");
					this.tcMain.SelectedTab = this.tpCli;
					this.btnDBCliListdatabase.Enabled = false;
					this.btnDBCliListdatabase.Enabled = (this.cbDBCliType.Text != "" && this.cbDBCliServer.Text != "" && (this.cbDBCliSSPI.Checked || (this.tbDBCliLogin.Text != "" && this.tbDBCliPwd.Text != "")));
					// Same rule as the repository page. With cbDBCliDatabase visible and empty,
					// Next stays off even when the credentials are complete.
					this.btnNext.Enabled = (this.cbDBCliType.Text != "" && this.cbDBCliServer.Text != "" && (this.cbDBCliSSPI.Checked || (this.tbDBCliLogin.Text != "" && this.tbDBCliPwd.Text != "")) && (!this.cbDBCliDatabase.Visible || !string.IsNullOrEmpty(this.cbDBCliDatabase.Text)));
					break;
				}
				case 4:
					text = resourceManager.GetString("strPMail");
					this.tcMain.SelectedTab = this.tpMail;
					// The consolidation address and a sender are required; the poller and the
					// publish URL are optional.
					this.btnNext.Enabled = (this.tbConsoAddr.Text != "" && this.tbSenderConf.Text != "");
					break;
			}
			// Formats the page name and the instance name into the localized strNewInst pattern.
			this.Text = string.Format(resourceManager.GetString("strNewInst"), text, this.sInstName);
			if (this.btnNext.Enabled)
			{
				this.AcceptButton = this.btnNext;
			}
			// On the last page the same button finishes the wizard, so its caption becomes OK.
			// btnNext_Click tells the two cases apart by Step.
			if (this.Step == 4)
			{
				this.btnNext.Text = "OK";
			}
			else
			{
				this.btnNext.Text = resourceManager.GetString("strNext");
			}
			resourceManager.ReleaseAllResources();
		}

		/// <summary>
		/// Advances one page, or on step 4 builds and saves the configuration. The only validation
		/// added beyond AdaptToStep is the Oracle schema prompt; every other check relies on
		/// btnNext having been disabled.
		/// </summary>
		private void btnNext_Click(object sender, EventArgs e)
		{
			DBServer dBServer = null;
			DBServer dBServer2 = null;
			ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			if (this.Step < 4)
			{
				bool flag = true;
				if (this.Step == 2 && this.cbDBRepoType.SelectedItem != null)
				{
					dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
					// An Oracle repository without a schema asks the user first. Yes focuses the
					// schema box and keeps the current step; No continues with an empty schema.
					if (dBServer.Name() == "ORACLE" && this.cbDBRepoSchema.Text == "" && MessageBox.Show(resourceManager.GetString("strORANoSchema"), "Gathering Tools BraroRa", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
					{
						this.cbDBRepoSchema.Focus();
						flag = false;
					}
				}
				if (this.Step == 3 && this.cbDBCliType.SelectedItem != null)
				{
					dBServer2 = (DBServer)this.cbDBCliType.SelectedItem;
					// Same schema prompt for an Oracle client database.
					if (dBServer2.Name() == "ORACLE" && this.cbDBCliSchema.Text == "" && MessageBox.Show(resourceManager.GetString("strORANoSchema"), "Gathering Tools BraroRa", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
					{
						this.cbDBCliSchema.Focus();
						flag = false;
					}
				}
				// Step increases only here, and AdaptToStep then shows the new page with its
				// rules.
				if (flag)
				{
					this.Step++;
					this.AdaptToStep();
				}
			}
			else
			{
				bool dialogResult = false;
				string text = "";
				if (this.cbDBRepoType.SelectedItem != null)
				{
					dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
				}
				if (this.cbDBCliType.SelectedItem != null)
				{
					dBServer2 = (DBServer)this.cbDBCliType.SelectedItem;
				}
				// The instance folder is created before saving. A failure fills text, which both
				// shows the error and skips the save below.
				if (!Directory.Exists(this.MyfrmMain.BaseDir + "\\" + this.sInstName))
				{
					try
					{
						Directory.CreateDirectory(this.MyfrmMain.BaseDir + "\\" + this.sInstName);
					}
					catch (Exception ex)
					{
						text = string.Format(resourceManager.GetString("strCreInstKO"), this.sInstName, ex.Message);
						MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
				}
				// Both database types must be selected and the folder step must have succeeded;
				// otherwise the dialog stays open and nothing is saved.
				if (dBServer != null && dBServer2 != null && text == "")
				{
					Cursor cursor = frmMain.SetWaitCursor();
					GTEnvConfig gTEnvConfig = new GTEnvConfig();
					// The mask starts at None and gets one flag ORed in per checked item; with
					// Error and Warning checked the result is Error | Warning.
					gTEnvConfig.LogLevel = Soldebex.GT.Logs.LogLevel.None;
					// Item index to flag mapping: 0 Error, 1 Warning, 2 Info, 3 Cmd, 4 SQL, 5
					// Debug, 6 Timings, 7 Tcp. The order of the checks does not matter because
					// the flags are ORed. The resource item order of clbLogLevel must keep this
					// mapping.
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_ERR))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Error;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_WARN))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Warning;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_INFO))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Info;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_CMD))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Cmd;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_SQL))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.SQL;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_TIME))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Timings;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_TCP))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Tcp;
					}
					if (this.clbLogLevel.GetItemChecked(frmMain.IDX_LL_DBG))
					{
						gTEnvConfig.LogLevel |= Soldebex.GT.Logs.LogLevel.Debug;
					}
					// The event log mask is built the same way from clbEventLogLevel with the same
					// frmMain index constants, so its items must keep the same order as those of
					// clbLogLevel.
					gTEnvConfig.EventLogLevel = Soldebex.GT.Logs.LogLevel.None;
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_ERR))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Error;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_WARN))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Warning;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_INFO))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Info;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_CMD))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Cmd;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_SQL))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.SQL;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_TIME))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Timings;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_TCP))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Tcp;
					}
					if (this.clbEventLogLevel.GetItemChecked(frmMain.IDX_LL_DBG))
					{
						gTEnvConfig.EventLogLevel |= Soldebex.GT.Logs.LogLevel.Debug;
					}
					// The NumericUpDown bounds keep these values in range, for example 1 to 128
					// log files and a server port of 20 to 65535, so the Int32 conversions cannot
					// overflow.
					gTEnvConfig.LogsMaxFiles = Convert.ToInt32(this.nudLogMax.Value);
					gTEnvConfig.LogsMaxSizeKo = Convert.ToInt32(this.nudLogSize.Value);
					gTEnvConfig.ServerPort = Convert.ToInt32(this.nudPortNum.Value);
					gTEnvConfig.TcpWriteTimeout = Convert.ToInt32(this.nudWriteTimeout.Value);
					gTEnvConfig.TcpReadTimeout = Convert.ToInt32(this.nudReadTimeout.Value);
					if (this.cbNetworkInterface.SelectedIndex != 0)
					{
						if (this.cbNetworkInterface.Text == resourceManager.GetString("strAllIntV4"))
						{
							gTEnvConfig.ServerInterface = "0.0.0.0";
						}
						else
						{
							if (this.cbNetworkInterface.Text == resourceManager.GetString("strAllIntV6"))
							{
								gTEnvConfig.ServerInterface = "::";
							}
							else
							{
								gTEnvConfig.ServerInterface = this.cbNetworkInterface.Text;
							}
						}
					}
					else
					{
						gTEnvConfig.ServerInterface = null;
					}
					// Certificate settings are reset first. An unchecked box, an empty path or a
					// file that no longer exists therefore all save no certificate, no TLS and no
					// verification.
					gTEnvConfig.CertFile = "";
					gTEnvConfig.CertPwd = "";
					gTEnvConfig.SslVerify = false;
					gTEnvConfig.SslProtocol = SslProtocols.None;
					if (this.cbCertificate.Checked && this.tbCertFile.Text != "" && File.Exists(this.tbCertFile.Text))
					{
						gTEnvConfig.CertFile = this.tbCertFile.Text;
						// The certificate password is stored only after passing through
						// EncryptionHelper.Encrypt.
						gTEnvConfig.CertPwd = EncryptionHelper.Encrypt(this.tbCertPwd.Text);
						// Only index 1 selects TLS. Index 0 keeps SslProtocols.None and
						// verification off even if cbSslVerify is checked.
						if (this.cbSsl.SelectedIndex == 1)
						{
							gTEnvConfig.SslProtocol = SslProtocols.Tls;
							gTEnvConfig.SslVerify = this.cbSslVerify.Checked;
						}
						// Mail signing is set only inside this branch, so without a usable
						// certificate it keeps the GTEnvConfig default.
						gTEnvConfig.DoSignMails = this.cbDoSignMails.Checked;
					}
					Soldebex.GT.Database.DB.DBParams dBParams;
					// An embedded repository is addressed by the Repo.fdb path in the instance
					// folder, with every other connection field blank. The client database has no
					// embedded branch and always uses its page's fields.
					if (dBServer.IsEmbededServer())
					{
						dBParams = dBServer.BuildParams(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Repo.fdb", "", false, "", "", "", "", "");
					}
					else
					{
						dBParams = dBServer.BuildParams(this.cbDBRepoServer.Text, this.nudDBRepoPortNum.Value.ToString(), this.cbDBRepoSSPI.Checked, this.tbDBRepoLogin.Text, this.tbDBRepoPwd.Text, this.cbDBRepoDatabase.Text, this.cbDBRepoSchema.Text, this.tbDBRepoAddConnString.Text);
					}
					// The repository gets DDLCaseSensitive false and the client database true.
					// Each flag is set on the target before CopyTo fills in the connection values.
					gTEnvConfig.calDBParams.DDLCaseSensitive = false;
					dBParams.CopyTo(gTEnvConfig.calDBParams);
					dBParams = dBServer2.BuildParams(this.cbDBCliServer.Text, this.nudDBCliPortNum.Value.ToString(), this.cbDBCliSSPI.Checked, this.tbDBCliLogin.Text, this.tbDBCliPwd.Text, this.cbDBCliDatabase.Text, this.cbDBCliSchema.Text, this.tbDBCliAddConnString.Text);
					gTEnvConfig.cliDBParams.DDLCaseSensitive = true;
					dBParams.CopyTo(gTEnvConfig.cliDBParams);
					gTEnvConfig.Dirs.LogDir = this.tbDirLog.Text;
					gTEnvConfig.Dirs.TmpDir = this.tbDirTmp.Text;
					gTEnvConfig.Dirs.DefRestitDir = this.tbDirRestit.Text;
					gTEnvConfig.Mails.Sender = this.MailSender;
					gTEnvConfig.Mails.Poller = this.MailPoller;
					gTEnvConfig.Mails.ConsoAddress = this.tbConsoAddr.Text;
					gTEnvConfig.Mails.PollingInterval = Convert.ToInt32(this.nudPollingInt.Value);
					gTEnvConfig.Mails.MaxPollingLogDays = Convert.ToInt32(this.nudMaxPollingLogDays.Value);
					gTEnvConfig.UseLocalTimeForSysVars = this.cbUseLocalTimeForSysVars.Checked;
					// An empty publish URL saves null and forces NewWebMode off, so cbNewWebMode
					// counts only when a URL is given.
					if (this.tbPublishURL.Text == "")
					{
						gTEnvConfig.Publishs.PublishURL = null;
						gTEnvConfig.Publishs.NewWebMode = false;
					}
					else
					{
						gTEnvConfig.Publishs.PublishURL = this.tbPublishURL.Text;
						gTEnvConfig.Publishs.NewWebMode = this.cbNewWebMode.Checked;
					}
					// Copies the policy edited through btnPasswordPolicy.
					gTEnvConfig.PasswordPolicy.Assign(this.Policy);
					// All authentication fields are blanked first, so only the selected mode's
					// values reach the file. With rbAuthNone checked, type NONE and these blanks
					// are saved.
					gTEnvConfig.Auth.Type = GTEnvConfig.CAuthentication.AuthType.NONE;
					gTEnvConfig.Auth.LdapUrl = "";
					gTEnvConfig.Auth.LdapUserDN = "";
					gTEnvConfig.Auth.LdapUsernameAttribute = "";
					gTEnvConfig.Auth.LdapAdminDN = "";
					gTEnvConfig.Auth.LdapAdminPwd = "";
					gTEnvConfig.Auth.LdapPort = 0;
					gTEnvConfig.Auth.LdapSsl = false;
					gTEnvConfig.Auth.LdapSearchScope = SearchScope.OneLevel;
					gTEnvConfig.Auth.OidcAccessTokenUrl = "";
					gTEnvConfig.Auth.OidcAuthorizationUrl = "";
					gTEnvConfig.Auth.OidcClientIdentifier = "";
					gTEnvConfig.Auth.OidcProfileUrl = "";
					gTEnvConfig.Auth.OidcScope = "";
					gTEnvConfig.Auth.OidcPortalName = "";
					gTEnvConfig.Auth.OidcClientSecret = "";
					if (this.rbAuthLDAP.Checked)
					{
						gTEnvConfig.Auth.Type = GTEnvConfig.CAuthentication.AuthType.LDAP;
						gTEnvConfig.Auth.LdapUrl = this.textBoxLDAP.Text;
						gTEnvConfig.Auth.LdapUserDN = this.textBoxLDAPUserDN.Text;
						gTEnvConfig.Auth.LdapUsernameAttribute = this.textBoxLDAPUsernameAttr.Text;
						gTEnvConfig.Auth.LdapAdminDN = this.textBoxLDAPAdminDN.Text;
						// The LDAP admin password passes through EncryptionHelper.Encrypt before
						// it is stored.
						gTEnvConfig.Auth.LdapAdminPwd = EncryptionHelper.Encrypt(this.textBoxLDAPAdminPwd.Text);
						gTEnvConfig.Auth.LdapPort = (int)this.spinboxLDAPPort.Value;
						gTEnvConfig.Auth.LdapSsl = this.checkBoxLDAPSSL.Checked;
						// Index 1 maps to Subtree. Index 0 and any other index, including -1 when
						// nothing is selected, fall back to OneLevel.
						switch (this.cbLdapSearchScope.SelectedIndex)
						{
							case 0:
								gTEnvConfig.Auth.LdapSearchScope = SearchScope.OneLevel;
								break;
							case 1:
								gTEnvConfig.Auth.LdapSearchScope = SearchScope.Subtree;
								break;
							default:
								gTEnvConfig.Auth.LdapSearchScope = SearchScope.OneLevel;
								break;
						}
					}
					else if (this.rbAuthOAuth.Checked)
					{
						gTEnvConfig.Auth.Type = GTEnvConfig.CAuthentication.AuthType.OAUTH;
						gTEnvConfig.Auth.OidcAccessTokenUrl = this.tbAccessTokenUrl.Text;
						gTEnvConfig.Auth.OidcAuthorizationUrl = this.tbAuthUrl.Text;
						gTEnvConfig.Auth.OidcClientIdentifier = this.tbClientID.Text;
						gTEnvConfig.Auth.OidcProfileUrl = this.tbProfileUrl.Text;
						gTEnvConfig.Auth.OidcScope = this.tbScope.Text;
						gTEnvConfig.Auth.OidcPortalName = this.tbOidcPortalName.Text;
						gTEnvConfig.Auth.OidcClientSecret = this.tbOidcClientSecret.Text;
					}
					// A save failure becomes the error text and keeps the dialog open.
					try
					{
						gTEnvConfig.SaveToXml(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Env.xml");
					}
					catch (Exception ex2)
					{
						text = string.Format(resourceManager.GetString("strSaveInstConfKO"), this.sInstName, ex2.Message);
					}
					if (text == "")
					{
						dialogResult = true;
					}
					// The cursor is restored before any message box, so the wait cursor is gone
					// while the user reads it.
					Cursor.Current = cursor;
					if (text != "")
					{
						MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
				}
				// Only a successful save closes the wizard with OK.
				if (dialogResult)
				{
					base.Close();
					base.DialogResult = DialogResult.OK;
				}
			}
			resourceManager.ReleaseAllResources();
		}

		/// <summary>
		/// Steps back one page. btnPrev is hidden on page 0, so Step cannot drop below zero.
		/// </summary>
		private void btnPrev_Click(object sender, EventArgs e)
		{
			Step--;
			AdaptToStep();
		}

		/// <summary>
		/// The directory boxes are read-only and are filled by MyfrmMain.DirChange.
		/// </summary>
		private void btnDirLog_Click(object sender, EventArgs e)
		{
			MyfrmMain.DirChange(this.tbDirLog, true);
		}

		/// <summary>
		/// The box is read-only, so pressing Delete with its whole text selected is the only way to
		/// clear the directory back to empty.
		/// </summary>
		private void tbDirLog_KeyDown(object sender, KeyEventArgs e)
		{
			if (this.tbDirLog.Text != "" && e.KeyCode == Keys.Delete && this.tbDirLog.SelectedText == this.tbDirLog.Text)
			{
				this.tbDirLog.Text = "";
			}
		}

		private void btnDirRestit_Click(object sender, EventArgs e)
		{
			MyfrmMain.DirChange(this.tbDirRestit, true);
		}

		/// <summary>
		/// Same clearing rule as tbDirLog_KeyDown, for the result directory.
		/// </summary>
		private void tbDirRestit_KeyDown(object sender, KeyEventArgs e)
		{
			if (this.tbDirRestit.Text != "" && e.KeyCode == Keys.Delete && this.tbDirRestit.SelectedText == this.tbDirRestit.Text)
			{
				this.tbDirRestit.Text = "";
			}
		}

		private void btnDirTmp_Click(object sender, EventArgs e)
		{
			MyfrmMain.DirChange(this.tbDirTmp, true);
		}

		/// <summary>
		/// Same clearing rule as tbDirLog_KeyDown, for the temporary directory.
		/// </summary>
		private void tbDirTmp_KeyDown(object sender, KeyEventArgs e)
		{
			if (this.tbDirTmp.Text != "" && e.KeyCode == Keys.Delete && this.tbDirTmp.SelectedText == this.tbDirTmp.Text)
			{
				this.tbDirTmp.Text = "";
			}
		}

		/// <summary>
		/// Tests the repository connection and compares the version it reports with
		/// GTDBConsts.I_DB_VERSION. TestDB returns -1 with an error in text on failure. Otherwise
		/// it returns a version; a non-empty text is then reported through strCOkNoRepo instead of
		/// running the version check.
		/// </summary>
		private void btnRepoTest_Click(object sender, EventArgs e)
		{
			if (this.cbDBRepoType.SelectedItem != null)
			{
				DBServer dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
				if (dBServer.GTBaseCompatible())
				{
					Soldebex.GT.Database.DB.DBParams dBParams;
					if (dBServer.IsEmbededServer())
					{
						dBParams = dBServer.BuildParams(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Repo.fdb", "", false, "", "", "", "", "");
					}
					else
					{
						dBParams = dBServer.BuildParams(this.cbDBRepoServer.Text, this.nudDBRepoPortNum.Value.ToString(), this.cbDBRepoSSPI.Checked, this.tbDBRepoLogin.Text, this.tbDBRepoPwd.Text, this.cbDBRepoDatabase.Text, this.cbDBRepoSchema.Text, this.tbDBRepoAddConnString.Text);
					}
					string text = "";
					// true selects the repository form of the test; btnCliTest_Click passes false
					// for the client database.
					int gTVersion = DBServerFactory.TestDB(dBParams, true, out text);
					if (gTVersion == -1)
					{
						MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					else
					{
						ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
						if (text == "")
						{
							if (gTVersion != GTDBConsts.I_DB_VERSION)
							{
								// A newer version, or an older one for which
								// GetUpgradeGTBaseScript returns an empty string, can only be
								// dropped and re-initialised; otherwise the Upgrade button
								// appears. Example, if I_DB_VERSION were 10: version 12 or a
								// scriptless 8 gets the first message, while an 8 with a script
								// shows Upgrade.
								if (gTVersion > GTDBConsts.I_DB_VERSION || dBServer.GetUpgradeGTBaseScript(null, gTVersion, GTDBConsts.I_DB_VERSION) == "")
								{
									MessageBox.Show(string.Format(resourceManager.GetString("strCOkVerDelThenInit"), gTVersion), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
								}
								else
								{
									this.btnUpgRepo.Visible = true;
									MessageBox.Show(string.Format(resourceManager.GetString("strCOkVerDelThenInitOrUpg"), gTVersion), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
								}
							}
							else
							{
								MessageBox.Show(string.Format(resourceManager.GetString("strCOkVerIs"), gTVersion), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							}
						}
						else
						{
							MessageBox.Show(string.Format(resourceManager.GetString("strCOkNoRepo"), text), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						}
						resourceManager.ReleaseAllResources();
					}
					// For embedded servers Next, Test and Drop depend on Repo.fdb existing, so the
					// page is re-evaluated after the test.
					if (dBServer.IsEmbededServer())
					{
						this.AdaptToStep();
					}
				}
			}
		}

		/// <summary>
		/// Tests the client database connection only. Types for which ClientBaseCompatible is false
		/// do nothing, without any message.
		/// </summary>
		private void btnCliTest_Click(object sender, EventArgs e)
		{
			if (this.cbDBCliType.SelectedItem != null)
			{
				DBServer dBServer = (DBServer)this.cbDBCliType.SelectedItem;
				if (dBServer.ClientBaseCompatible())
				{
					Soldebex.GT.Database.DB.DBParams dBParams = dBServer.BuildParams(this.cbDBCliServer.Text, this.nudDBCliPortNum.Value.ToString(), this.cbDBCliSSPI.Checked, this.tbDBCliLogin.Text, this.tbDBCliPwd.Text, this.cbDBCliDatabase.Text, this.cbDBCliSchema.Text, this.tbDBCliAddConnString.Text);
					string text = "";
					if (DBServerFactory.TestDB(dBParams, false, out text) == -1)
					{
						MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					else
					{
						ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
						MessageBox.Show(resourceManager.GetString("strCOk"), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						resourceManager.ReleaseAllResources();
					}
				}
			}
		}

		/// <summary>
		/// With SSPI the login and password are not used, and AdaptToStep accepts SSPI in their
		/// place, so Next and List are re-evaluated.
		/// </summary>
		private void cbDBRepoSSPI_CheckedChanged(object sender, EventArgs e)
		{
			this.tbDBRepoLogin.Enabled = !this.cbDBRepoSSPI.Checked;
			this.tbDBRepoPwd.Enabled = !this.cbDBRepoSSPI.Checked;
			this.AdaptToStep();
		}

		private void cbDBCliSSPI_CheckedChanged(object sender, EventArgs e)
		{
			this.tbDBCliLogin.Enabled = !this.cbDBCliSSPI.Checked;
			this.tbDBCliPwd.Enabled = !this.cbDBCliSSPI.Checked;
			this.AdaptToStep();
		}

		/// <summary>
		/// Reconfigures the repository page for the chosen server type. Embedded servers hide every
		/// connection field; other types show the port, database and list controls according to the
		/// type's flags. Server, database, schema and extra connection text are reset. The port is
		/// set to the type's DefaultPort, which must lie within the spinner's 1 to 65535 range or
		/// the assignment throws.
		/// </summary>
		private void cbDBRepoType_SelectedIndexChanged(object sender, EventArgs e)
		{
			bool visible = false;
			bool visible2 = false;
			bool visible3 = false;
			bool visible4 = false;
			// Holds the port to show, taken from DefaultPort. It is 1 when nothing is selected,
			// matching the spinner's minimum.
			int doShowPort = 1;
			List<string> list = new List<string>();
			if (this.cbDBRepoType.SelectedItem != null)
			{
				DBServer dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
				visible = dBServer.IsEmbededServer();
				doShowPort = dBServer.DefaultPort;
				visible2 = dBServer.DoShowPort;
				visible3 = dBServer.DoShowdatabase;
				visible4 = dBServer.DoShowListdatabase;
				list = this.MyfrmMain.GetServerList(dBServer);
			}
			this.lbDBRepoServer.Visible = !visible;
			this.cbDBRepoServer.Visible = !visible;
			this.lbDBRepoPortNum.Visible = (visible2 && !visible);
			this.nudDBRepoPortNum.Visible = (visible2 && !visible);
			this.cbDBRepoSSPI.Visible = !visible;
			this.lbDBRepoLogin.Visible = !visible;
			this.tbDBRepoLogin.Visible = !visible;
			this.lbDBRepoPwd.Visible = !visible;
			this.tbDBRepoPwd.Visible = !visible;
			this.cbDBRepoDatabase.Visible = (visible3 && !visible);
			this.lbDBRepoDatabase.Visible = (visible3 && !visible);
			this.btnDBRepoListdatabase.Visible = (visible4 && !visible);
			this.btnInitRepo.Visible = (this.cbDBRepoType.SelectedItem != null);
			this.btnRepoTest.Visible = (this.cbDBRepoType.SelectedItem != null);
			this.lbDBRepoSchema.Visible = !visible;
			this.cbDBRepoSchema.Visible = !visible;
			this.lbDBRepoAddConnString.Visible = !visible;
			this.tbDBRepoAddConnString.Visible = !visible;
			// Clearing these texts raises TextChanged on the server and database combos, which
			// reruns AdaptToStep through InstChanged.
			this.cbDBRepoDatabase.Text = "";
			this.cbDBRepoServer.Items.Clear();
			for (int i = 0; i < list.Count; i++)
			{
				this.cbDBRepoServer.Items.Add(list[i]);
			}
			this.nudDBRepoPortNum.Value = (decimal)doShowPort;
			this.cbDBRepoServer.Text = "";
			this.cbDBRepoDatabase.Items.Clear();
			this.cbDBRepoSchema.Text = "";
			this.tbDBRepoAddConnString.Text = "";
		}

		/// <summary>
		/// Client counterpart of cbDBRepoType_SelectedIndexChanged without the embedded case, so
		/// the server, credential and schema fields always stay visible.
		/// </summary>
		private void cbDBCliType_SelectedIndexChanged(object sender, EventArgs e)
		{
			bool visible = false;
			bool visible2 = false;
			bool visible3 = false;
			int doShowPort = 1;
			List<string> list = new List<string>();
			if (this.cbDBCliType.SelectedItem != null)
			{
				DBServer dBServer = (DBServer)this.cbDBCliType.SelectedItem;
				doShowPort = dBServer.DefaultPort;
				visible = dBServer.DoShowPort;
				visible2 = dBServer.DoShowdatabase;
				visible3 = dBServer.DoShowListdatabase;
				list = this.MyfrmMain.GetServerList(dBServer);
			}
			this.lbDBCliPortNum.Visible = visible;
			this.nudDBCliPortNum.Visible = visible;
			this.cbDBCliDatabase.Visible = visible2;
			this.lbDBCliDatabase.Visible = visible2;
			this.btnDBCliListdatabase.Visible = visible3;
			this.btnCliTest.Visible = (this.cbDBCliType.SelectedItem != null);
			this.cbDBCliDatabase.Text = "";
			this.cbDBCliServer.Items.Clear();
			for (int i = 0; i < list.Count; i++)
			{
				this.cbDBCliServer.Items.Add(list[i]);
			}
			this.nudDBCliPortNum.Value = (decimal)doShowPort;
			this.cbDBCliServer.Text = "";
			this.cbDBCliDatabase.Items.Clear();
			this.cbDBCliSchema.Text = "";
			this.tbDBCliAddConnString.Text = "";
		}

		/// <summary>
		/// Fills the database combo from the server. The list is cleared first and filled only when
		/// ListDatabase reports no error, so a failure leaves it empty. The current database text
		/// is passed along with the connection fields.
		/// </summary>
		private void btnDBRepoListdatabase_Click(object sender, EventArgs e)
		{
			if (this.cbDBRepoType.SelectedItem != null)
			{
				string error = "";
				this.cbDBRepoDatabase.Items.Clear();
				Cursor cursor = frmMain.SetWaitCursor();
				List<string> list = ((DBServer)this.cbDBRepoType.SelectedItem).ListDatabase(this.cbDBRepoServer.Text, this.nudDBRepoPortNum.Value.ToString(), this.cbDBRepoSSPI.Checked, this.tbDBRepoLogin.Text, this.tbDBRepoPwd.Text, this.cbDBRepoDatabase.Text, out error);
				if (error == "")
				{
					for (int i = 0; i < list.Count; i++)
					{
						this.cbDBRepoDatabase.Items.Add(list[i]);
					}
				}
				Cursor.Current = cursor;
				if (error != "")
				{
					MessageBox.Show(error, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
		}

		private void btnDBCliListdatabase_Click(object sender, EventArgs e)
		{
			if (this.cbDBCliType.SelectedItem != null)
			{
				string error = "";
				this.cbDBCliDatabase.Items.Clear();
				Cursor cursor = frmMain.SetWaitCursor();
				List<string> list = ((DBServer)this.cbDBCliType.SelectedItem).ListDatabase(this.cbDBCliServer.Text, this.nudDBCliPortNum.Value.ToString(), this.cbDBCliSSPI.Checked, this.tbDBCliLogin.Text, this.tbDBCliPwd.Text, this.cbDBCliDatabase.Text, out error);
				if (error == "")
				{
					for (int i = 0; i < list.Count; i++)
					{
						this.cbDBCliDatabase.Items.Add(list[i]);
					}
				}
				Cursor.Current = cursor;
				if (error != "")
				{
					MessageBox.Show(error, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
		}

		/// <summary>
		/// Deletes the repository through frmMain.DoDeleteGTBase and hides Upgrade, because a
		/// version found by an earlier test no longer applies.
		/// </summary>
		private void btnDropTables_Click(object sender, EventArgs e)
		{
			if (this.cbDBRepoType.SelectedItem != null)
			{
				DBServer dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
				if (dBServer.GTBaseCompatible())
				{
					Soldebex.GT.Database.DB.DBParams dBParams;
					if (dBServer.IsEmbededServer())
					{
						dBParams = dBServer.BuildParams(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Repo.fdb", "", false, "", "", "", "", "");
					}
					else
					{
						dBParams = dBServer.BuildParams(this.cbDBRepoServer.Text, this.nudDBRepoPortNum.Value.ToString(), this.cbDBRepoSSPI.Checked, this.tbDBRepoLogin.Text, this.tbDBRepoPwd.Text, this.cbDBRepoDatabase.Text, this.cbDBRepoSchema.Text, this.tbDBRepoAddConnString.Text);
					}
					frmMain.DoDeleteGTBase(dBServer, dBParams, true);
					this.btnUpgRepo.Visible = false;
					if (dBServer.IsEmbededServer())
					{
						this.AdaptToStep();
					}
				}
			}
		}

		/// <summary>
		/// Creates or recreates the repository. For embedded servers the instance folder is created
		/// first if it is missing, and a failure there skips ReinitGTBase and is reported. Errors
		/// arrive either through the out parameter of ReinitGTBase or as exceptions, and both end
		/// in one message box.
		/// </summary>
		private void btnInitRepo_Click(object sender, EventArgs e)
		{
			if (this.cbDBRepoType.SelectedItem != null)
			{
				DBServer dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
				if (dBServer.GTBaseCompatible())
				{
					ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
					Soldebex.GT.Database.DB.DBParams dBParams = null;
					string error = "";
					if (dBServer.IsEmbededServer())
					{
						if (!Directory.Exists(this.MyfrmMain.BaseDir + "\\" + this.sInstName))
						{
							try
							{
								IOUtils.CreateDirectory(this.MyfrmMain.BaseDir + "\\" + this.sInstName, false);
							}
							catch (Exception ex)
							{
								error = string.Format(resourceManager.GetString("strInitKO"), ex.Message);
							}
						}
						dBParams = dBServer.BuildParams(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Repo.fdb", "", false, "", "", "", "", "");
					}
					else
					{
						dBParams = dBServer.BuildParams(this.cbDBRepoServer.Text, this.nudDBRepoPortNum.Value.ToString(), this.cbDBRepoSSPI.Checked, this.tbDBRepoLogin.Text, this.tbDBRepoPwd.Text, this.cbDBRepoDatabase.Text, this.cbDBRepoSchema.Text, this.tbDBRepoAddConnString.Text);
					}
					if (error == "")
					{
						Cursor cursor = frmMain.SetWaitCursor();
						try
						{
							dBServer.ReinitGTBase(dBParams, out error);
							// Upgrade is hidden as soon as ReinitGTBase returns, whether or not it
							// reported an error through error; only an exception skips this.
							this.btnUpgRepo.Visible = false;
						}
						catch (Exception ex2)
						{
							error = string.Format(resourceManager.GetString("strInitKO"), ex2.Message);
						}
						Cursor.Current = cursor;
					}
					if (error == "")
					{
						MessageBox.Show(resourceManager.GetString("strBaseInited"), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else
					{
						MessageBox.Show(error, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					// Re-evaluates Next, Test and Drop, which depend on Repo.fdb for embedded
					// servers.
					if (dBServer.IsEmbededServer())
					{
						this.AdaptToStep();
					}
					resourceManager.ReleaseAllResources();
				}
			}
		}

		/// <summary>
		/// Upgrades the repository after an OK/Cancel confirmation. The button is shown only by
		/// btnRepoTest_Click when an upgrade script exists. It hides itself after a success and
		/// stays visible after a failure.
		/// </summary>
		private void btnUpgRepo_Click(object sender, EventArgs e)
		{
			if (this.cbDBRepoType.SelectedItem != null)
			{
				ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				if (MessageBox.Show(resourceManager.GetString("strUpgConf"), "Gathering Tools BraroRa", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
				{
					DBServer dBServer = (DBServer)this.cbDBRepoType.SelectedItem;
					if (dBServer.GTBaseCompatible())
					{
						Soldebex.GT.Database.DB.DBParams dBParams;
						if (dBServer.IsEmbededServer())
						{
							dBParams = dBServer.BuildParams(this.MyfrmMain.BaseDir + "\\" + this.sInstName + "\\Repo.fdb", "", false, "", "", "", "", "");
						}
						else
						{
							dBParams = dBServer.BuildParams(this.cbDBRepoServer.Text, this.nudDBRepoPortNum.Value.ToString(), this.cbDBRepoSSPI.Checked, this.tbDBRepoLogin.Text, this.tbDBRepoPwd.Text, this.cbDBRepoDatabase.Text, this.cbDBRepoSchema.Text, this.tbDBRepoAddConnString.Text);
						}
						string text = "";
						Cursor cursor = frmMain.SetWaitCursor();
						dBServer.UpgradeGTBase(dBParams, out text);
						Cursor.Current = cursor;
						if (text == "")
						{
							MessageBox.Show(resourceManager.GetString("strUpged"), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
							this.btnUpgRepo.Visible = false;
						}
						else
						{
							MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
					}
				}
				resourceManager.ReleaseAllResources();
			}
		}

		/// <summary>
		/// Opens frmMailSettings preloaded with the current sender, with the consolidation address
		/// as the default email; true marks a sender selection, where the poller handler passes
		/// false. On OK the chosen mail object is kept and its class name is shown in the read-only
		/// tbSenderConf, whose TextChanged reruns AdaptToStep.
		/// </summary>
		private void btnSenderConf_Click(object sender, EventArgs e)
		{
			using (frmMailSettings frmMailSettings = new frmMailSettings())
			{
				string defaultExeDir = GTEnvironment.GetDefaultExeDir();
				ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				frmMailSettings.Text = resourceManager.GetString("strSelSendConf");
				frmMailSettings.m_DefEmail = this.tbConsoAddr.Text;
				resourceManager.ReleaseAllResources();
				if (frmMailSettings.ShowForm(this.MailSender, defaultExeDir, true) == DialogResult.OK)
				{
					this.MailSender = frmMailSettings.SelectedMail.Mail;
					this.tbSenderConf.Text = this.MailSender.ClassName();
				}
			}
		}

		/// <summary>
		/// Poller counterpart of btnSenderConf_Click; the poller is not required to finish.
		/// </summary>
		private void btnPollerConf_Click(object sender, EventArgs e)
		{
			using (frmMailSettings frmMailSettings = new frmMailSettings())
			{
				string defaultExeDir = GTEnvironment.GetDefaultExeDir();
				ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				frmMailSettings.Text = resourceManager.GetString("strSelPollConf");
				frmMailSettings.m_DefEmail = this.tbConsoAddr.Text;
				resourceManager.ReleaseAllResources();
				if (frmMailSettings.ShowForm(this.MailPoller, defaultExeDir, false) == DialogResult.OK)
				{
					this.MailPoller = frmMailSettings.SelectedMail.Mail;
					this.tbPollerConf.Text = this.MailPoller.ClassName();
				}
			}
		}

		/// <summary>
		/// Delete with all text selected clears both the displayed name and MailPoller, so the
		/// saved configuration gets no poller. The sender box has no such handler, so the sender
		/// can only be replaced.
		/// </summary>
		private void tbPollerConf_KeyDown(object sender, KeyEventArgs e)
		{
			if (this.tbPollerConf.Text != "" && e.KeyCode == Keys.Delete && this.tbPollerConf.SelectedText == this.tbPollerConf.Text)
			{
				this.tbPollerConf.Text = "";
				this.MailPoller = null;
			}
		}

		/// <summary>
		/// Shared TextChanged handler for the fields that gate Next.
		/// </summary>
		private void InstChanged(object sender, EventArgs e)
		{
			this.AdaptToStep();
		}

		/// <summary>
		/// Keeps the certificate controls, SslOk and the Trust and info buttons consistent with the
		/// checkbox. Unchecking clears the file and password and makes the page passable. Checking
		/// reruns CheckCert on the current file and password, so SslOk becomes true only if that
		/// call returns 0.
		/// </summary>
		private void cbCertificate_CheckedChanged(object sender, EventArgs e)
		{
			if (!this.cbCertificate.Checked)
			{
				// When the index actually changes, this raises cbSsl_SelectedIndexChanged, which
				// disables cbSslVerify.
				this.cbSsl.SelectedIndex = 0;
			}
			this.cbDoSignMails.Enabled = this.cbCertificate.Checked;
			this.cbSsl.Enabled = this.cbCertificate.Checked;
			this.btnCertFile.Enabled = this.cbCertificate.Checked;
			this.tbCertPwd.Enabled = this.cbCertificate.Checked;
			this.btnSslCheck.Enabled = this.cbCertificate.Checked;
			this.btnDisplayCertInfo.Visible = false;
			this.btnTrust.Visible = false;
			this.SslOk = false;
			if (!this.cbCertificate.Checked)
			{
				this.tbCertFile.Text = "";
				this.tbCertPwd.Text = "";
				this.SslOk = true;
			}
			else
			{
				string text = "";
				// CheckCert codes as used here: 0 passes the page, 1 shows the Trust button, and
				// any value of 0 or more shows the certificate info button.
				int num = Certificates.CheckCert(this.tbCertFile.Text, this.tbCertPwd.Text, out text);
				if (num == 0)
				{
					this.SslOk = true;
				}
				this.btnDisplayCertInfo.Visible = (num >= 0);
				this.btnTrust.Visible = (num == 1);
			}
			this.AdaptToStep();
		}

		private void cbSsl_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Verification is saved only together with TLS, which btnNext_Click selects only for
			// index 1.
			this.cbSslVerify.Enabled = (this.cbSsl.SelectedIndex != 0);
			this.AdaptToStep();
		}

		/// <summary>
		/// Uses the main form's shared ofdMain, preselecting the current file when it still exists.
		/// Only a different file resets and rechecks the certificate; picking the same path changes
		/// nothing.
		/// </summary>
		private void btnCertFile_Click(object sender, EventArgs e)
		{
			string text = "";
			if (File.Exists(this.tbCertFile.Text))
			{
				MyfrmMain.ofdMain.FileName = this.tbCertFile.Text;
			}
			ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			MyfrmMain.ofdMain.Title = resourceManager.GetString("strSelCertFile");
			resourceManager.ReleaseAllResources();
			if (MyfrmMain.ofdMain.ShowDialog() == DialogResult.OK && this.tbCertFile.Text != MyfrmMain.ofdMain.FileName)
			{
				this.SslOk = false;
				this.tbCertFile.Text = MyfrmMain.ofdMain.FileName;
				this.btnDisplayCertInfo.Visible = false;
				this.btnTrust.Visible = false;
				int num = Certificates.CheckCert(this.tbCertFile.Text, this.tbCertPwd.Text, out text);
				if (num == 0)
				{
					this.SslOk = true;
				}
				this.btnDisplayCertInfo.Visible = (num >= 0);
				this.btnTrust.Visible = (num == 1);
				this.AdaptToStep();
			}
		}

		private void tbCertPwd_TextChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Runs CheckCert explicitly and reports the result: a warning with CheckCert's text for 1,
		/// a confirmation for 0, and otherwise an error using that text, or strCertKO when the text
		/// is empty.
		/// </summary>
		private void btnSslCheck_Click(object sender, EventArgs e)
		{
			string text = "";
			this.SslOk = false;
			this.btnDisplayCertInfo.Visible = false;
			this.btnTrust.Visible = false;
			int num = Certificates.CheckCert(this.tbCertFile.Text, this.tbCertPwd.Text, out text);
			if (num == 0)
			{
				this.SslOk = true;
			}
			this.btnDisplayCertInfo.Visible = (num >= 0);
			if (num == 1)
			{
				this.btnTrust.Visible = true;
				MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else
			{
				ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				if (num == 0)
				{
					MessageBox.Show(resourceManager.GetString("strCertChecked"), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				else
				{
					if (text == "")
					{
						text = resourceManager.GetString("strCertKO");
					}
					MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				resourceManager.ReleaseAllResources();
			}
			this.AdaptToStep();
		}

		private void tbCertPwd_Validated(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Enter in the password box runs the same check as btnSslCheck_Click with fewer messages.
		/// Success shows nothing, and an error is shown only for -1 with non-empty text.
		/// </summary>
		private void tbCertPwd_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				e.Handled = true;
				string text = "";
				this.SslOk = false;
				this.btnDisplayCertInfo.Visible = false;
				this.btnTrust.Visible = false;
				int num = Certificates.CheckCert(this.tbCertFile.Text, this.tbCertPwd.Text, out text);
				if (num == 0)
				{
					this.SslOk = true;
				}
				if (text != "" && num == -1)
				{
					MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				this.btnDisplayCertInfo.Visible = (num >= 0);
				if (num == 1)
				{
					this.btnTrust.Visible = true;
					MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				this.AdaptToStep();
			}
		}

		/// <summary>
		/// Visible only after CheckCert returned 0 or more for this file and password. An empty
		/// password uses the file-only constructor.
		/// </summary>
		private void btnDisplayCertInfo_Click(object sender, EventArgs e)
		{
			X509Certificate2 x509Certificate = null;
			if (this.tbCertPwd.Text == "")
			{
				x509Certificate = new X509Certificate2(this.tbCertFile.Text);
			}
			else
			{
				x509Certificate = new X509Certificate2(this.tbCertFile.Text, this.tbCertPwd.Text);
			}
			if (x509Certificate != null)
			{
				// Opens the standard Windows certificate dialog, owned by this form.
				X509Certificate2UI.DisplayCertificate(x509Certificate, this.Handle);
			}
		}

		/// <summary>
		/// Installs the certificate as a trusted root through Certificates.InstallRootCert. -1
		/// reports an error and 0 confirms installation. The Trust button stays visible only for 2,
		/// and any other code hides it without a message. SslOk is not recomputed here, so the page
		/// gate changes only after the next check.
		/// </summary>
		private void btnTrust_Click(object sender, EventArgs e)
		{
			string text = "";
			int num = Certificates.InstallRootCert(this.tbCertFile.Text, this.tbCertPwd.Text, out text);
			ResourceManager resourceManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			if (num == -1)
			{
				if (text == "")
				{
					text = resourceManager.GetString("strAuthCertKO");
				}
				MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			this.btnTrust.Visible = (num == 2);
			if (num == 0)
			{
				text = resourceManager.GetString("strAuthCertInstalled");
				MessageBox.Show(text, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			resourceManager.ReleaseAllResources();
		}

		/// <summary>
		/// frmPasswordPolicy receives the Policy instance that btnNext_Click later assigns into the
		/// configuration. AdaptToStep runs only when the dialog returns OK.
		/// </summary>
		private void btnPasswordPolicy_Click(object sender, EventArgs e)
		{
			using (frmPasswordPolicy frmPasswordPolicy = new frmPasswordPolicy(this.Policy))
			{
				if (frmPasswordPolicy.ShowDialog(this) == DialogResult.OK)
				{
					this.AdaptToStep();
				}
			}
		}

		/// <summary>
		/// Fires on both checking and unchecking, so after the first change cbAllowGTaccount is
		/// hidden exactly while rbAuthNone is checked.
		/// </summary>
		private void rbAuthNone_CheckedChanged(object sender, EventArgs e)
		{
			RadioButton radioButton = sender as RadioButton;
			this.cbAllowGTaccount.Visible = !radioButton.Checked;
		}

		/// <summary>
		/// Shows and enables the LDAP fields only while LDAP is chosen; rbAuthOAuth_CheckedChanged
		/// does the same for the OIDC panel.
		/// </summary>
		private void rbAuthLDAP_CheckedChanged(object sender, EventArgs e)
		{
			RadioButton radioButton = sender as RadioButton;
			this.LDAPPanel.Enabled = radioButton.Checked;
			this.LDAPPanel.Visible = radioButton.Checked;
		}

		private void rbAuthOAuth_CheckedChanged(object sender, EventArgs e)
		{
			RadioButton radioButton = sender as RadioButton;
			this.OIDCPanel.Enabled = radioButton.Checked;
			this.OIDCPanel.Visible = radioButton.Checked;
		}

		/// <summary>
		/// Disposes the designer components only when called through Dispose, not from the
		/// finalizer.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer-built layout. It creates the five tab pages and their controls, applies
		/// localized text and geometry from the form's resources, sets spinner bounds and wires the
		/// event handlers, including InstChanged on each TextChanged that gates Next. The
		/// constructor changes several of these values again after this returns, among them
		/// cbCertificate's checked state and the polling minimums.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmInstWiz));
			this.tpMail = new TabPage();
			this.cbNewWebMode = new CheckBox();
			this.cbUseLocalTimeForSysVars = new CheckBox();
			this.lbDays = new Label();
			this.nudMaxPollingLogDays = new NumericUpDown();
			this.lbMaxPollingLogDays = new Label();
			this.tbPublishURL = new TextBox();
			this.tbPollerConf = new TextBox();
			this.tbSenderConf = new TextBox();
			this.tbConsoAddr = new TextBox();
			this.lbPublishURL = new Label();
			this.lbMin = new Label();
			this.nudPollingInt = new NumericUpDown();
			this.lbPollingInt = new Label();
			this.btnPollerConf = new Button();
			this.btnSenderConf = new Button();
			this.lbPollerConf = new Label();
			this.lbSenderConf = new Label();
			this.lbConsoAddr = new Label();
			this.tpCli = new TabPage();
			this.tbDBCliAddConnString = new TextBox();
			this.lbDBCliAddConnString = new Label();
			this.cbDBCliSchema = new ComboBox();
			this.lbDBCliSchema = new Label();
			this.lbDBCliPortNum = new Label();
			this.nudDBCliPortNum = new NumericUpDown();
			this.btnDBCliListdatabase = new Button();
			this.cbDBCliDatabase = new ComboBox();
			this.lbDBCliDatabase = new Label();
			this.tbDBCliPwd = new TextBox();
			this.tbDBCliLogin = new TextBox();
			this.lbDBCliPwd = new Label();
			this.lbDBCliLogin = new Label();
			this.btnCliTest = new Button();
			this.cbDBCliSSPI = new CheckBox();
			this.cbDBCliServer = new ComboBox();
			this.lbDBCliServer = new Label();
			this.cbDBCliType = new ComboBox();
			this.lbDBCliType = new Label();
			this.tpRepo = new TabPage();
			this.btnUpgRepo = new Button();
			this.tbDBRepoAddConnString = new TextBox();
			this.lbDBRepoAddConnString = new Label();
			this.btnDropTables = new Button();
			this.cbDBRepoSchema = new ComboBox();
			this.lbDBRepoSchema = new Label();
			this.btnInitRepo = new Button();
			this.lbDBRepoPortNum = new Label();
			this.nudDBRepoPortNum = new NumericUpDown();
			this.btnDBRepoListdatabase = new Button();
			this.cbDBRepoDatabase = new ComboBox();
			this.lbDBRepoDatabase = new Label();
			this.tbDBRepoPwd = new TextBox();
			this.tbDBRepoLogin = new TextBox();
			this.lbDBRepoPwd = new Label();
			this.lbDBRepoLogin = new Label();
			this.btnRepoTest = new Button();
			this.cbDBRepoSSPI = new CheckBox();
			this.cbDBRepoServer = new ComboBox();
			this.lbDBRepoServer = new Label();
			this.cbDBRepoType = new ComboBox();
			this.lbDBRepoType = new Label();
			this.tpMain = new TabPage();
			this.nudWriteTimeout = new NumericUpDown();
			this.lblWriteTimeout = new Label();
			this.nudReadTimeout = new NumericUpDown();
			this.lblReadTimeout = new Label();
			this.cbNetworkInterface = new ComboBox();
			this.lbNetWorkInterface = new Label();
			this.nudPortNum = new NumericUpDown();
			this.tbDirLog = new TextBox();
			this.tbDirRestit = new TextBox();
			this.tbDirTmp = new TextBox();
			this.lbKo = new Label();
			this.lbLogSize = new Label();
			this.lbPortnum = new Label();
			this.nudLogSize = new NumericUpDown();
			this.lbLogMax = new Label();
			this.nudLogMax = new NumericUpDown();
			this.lbEventLogLevel = new Label();
			this.lbDirLog = new Label();
			this.clbEventLogLevel = new CheckedListBox();
			this.lbLogLevel = new Label();
			this.btnDirLog = new Button();
			this.clbLogLevel = new CheckedListBox();
			this.lbDirRestit = new Label();
			this.btnDirTmp = new Button();
			this.btnDirRestit = new Button();
			this.lbDirTmp = new Label();
			this.tcMain = new TabControl();
			this.tpSsl = new TabPage();
			this.groupBox1 = new GroupBox();
			this.LDAPPanel = new Panel();
			this.cbLdapSearchScope = new ComboBox();
			this.LdapSearchScopeLbl = new Label();
			this.spinboxLDAPPort = new NumericUpDown();
			this.checkBoxLDAPSSL = new CheckBox();
			this.LdapPortLbl = new Label();
			this.LdapAdminPwdLbl = new Label();
			this.textBoxLDAPAdminPwd = new TextBox();
			this.LdapAdminDnLbl = new Label();
			this.textBoxLDAPAdminDN = new TextBox();
			this.textBoxLDAPUsernameAttr = new TextBox();
			this.LdapUsernameAttrLbl = new Label();
			this.LdapUserDnLbl = new Label();
			this.textBoxLDAPUserDN = new TextBox();
			this.textBoxLDAP = new TextBox();
			this.LdapServerLbl = new Label();
			this.OIDCPanel = new Panel();
			this.tbOidcClientSecret = new TextBox();
			this.lbOidcClientSecret = new Label();
			this.tbOidcPortalName = new TextBox();
			this.lbOidcPortalName = new Label();
			this.tbAuthUrl = new TextBox();
			this.lbOidcAuthorizationUrl = new Label();
			this.tbProfileUrl = new TextBox();
			this.lbOidcProfileUrl = new Label();
			this.tbAccessTokenUrl = new TextBox();
			this.lbOidcCLientId = new Label();
			this.lbOidcAccessTokenUrl = new Label();
			this.lbOidcScope = new Label();
			this.tbClientID = new TextBox();
			this.tbScope = new TextBox();
			this.cbAllowGTaccount = new CheckBox();
			this.rbAuthOAuth = new RadioButton();
			this.rbAuthNone = new RadioButton();
			this.rbAuthLDAP = new RadioButton();
			this.groupBox3 = new GroupBox();
			this.btnPasswordPolicy = new Button();
			this.groupBox2 = new GroupBox();
			this.tbCertFile = new TextBox();
			this.lbCertPwd = new Label();
			this.btnCertFile = new Button();
			this.cbDoSignMails = new CheckBox();
			this.lbCertfile = new Label();
			this.btnTrust = new Button();
			this.lbSsl = new Label();
			this.btnDisplayCertInfo = new Button();
			this.cbSsl = new ComboBox();
			this.cbCertificate = new CheckBox();
			this.tbCertPwd = new TextBox();
			this.btnSslCheck = new Button();
			this.cbSslVerify = new CheckBox();
			this.btnPrev = new Button();
			this.btnNext = new Button();
			this.btnCancel = new Button();
			this.tpMail.SuspendLayout();
			((ISupportInitialize)this.nudMaxPollingLogDays).BeginInit();
			((ISupportInitialize)this.nudPollingInt).BeginInit();
			this.tpCli.SuspendLayout();
			((ISupportInitialize)this.nudDBCliPortNum).BeginInit();
			this.tpRepo.SuspendLayout();
			((ISupportInitialize)this.nudDBRepoPortNum).BeginInit();
			this.tpMain.SuspendLayout();
			((ISupportInitialize)this.nudWriteTimeout).BeginInit();
			((ISupportInitialize)this.nudReadTimeout).BeginInit();
			((ISupportInitialize)this.nudPortNum).BeginInit();
			((ISupportInitialize)this.nudLogSize).BeginInit();
			((ISupportInitialize)this.nudLogMax).BeginInit();
			this.tcMain.SuspendLayout();
			this.tpSsl.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.LDAPPanel.SuspendLayout();
			((ISupportInitialize)this.spinboxLDAPPort).BeginInit();
			this.OIDCPanel.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// tpMail
			resources.ApplyResources(this.tpMail, "tpMail");
			this.tpMail.Controls.Add(this.cbNewWebMode);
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
			this.tpMail.Name = "tpMail";
			this.tpMail.UseVisualStyleBackColor = true;
			// cbNewWebMode
			resources.ApplyResources(this.cbNewWebMode, "cbNewWebMode");
			this.cbNewWebMode.Name = "cbNewWebMode";
			this.cbNewWebMode.UseVisualStyleBackColor = true;
			// cbUseLocalTimeForSysVars
			resources.ApplyResources(this.cbUseLocalTimeForSysVars, "cbUseLocalTimeForSysVars");
			this.cbUseLocalTimeForSysVars.Name = "cbUseLocalTimeForSysVars";
			this.cbUseLocalTimeForSysVars.UseVisualStyleBackColor = true;
			// lbDays
			resources.ApplyResources(this.lbDays, "lbDays");
			this.lbDays.Name = "lbDays";
			// nudMaxPollingLogDays
			resources.ApplyResources(this.nudMaxPollingLogDays, "nudMaxPollingLogDays");
			this.nudMaxPollingLogDays.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
			this.nudMaxPollingLogDays.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
			this.nudMaxPollingLogDays.Name = "nudMaxPollingLogDays";
			this.nudMaxPollingLogDays.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// lbMaxPollingLogDays
			resources.ApplyResources(this.lbMaxPollingLogDays, "lbMaxPollingLogDays");
			this.lbMaxPollingLogDays.Name = "lbMaxPollingLogDays";
			// tbPublishURL
			resources.ApplyResources(this.tbPublishURL, "tbPublishURL");
			this.tbPublishURL.Name = "tbPublishURL";
			// tbPollerConf
			resources.ApplyResources(this.tbPollerConf, "tbPollerConf");
			this.tbPollerConf.Name = "tbPollerConf";
			this.tbPollerConf.ReadOnly = true;
			this.tbPollerConf.TextChanged += new EventHandler(this.InstChanged);
			this.tbPollerConf.KeyDown += new KeyEventHandler(this.tbPollerConf_KeyDown);
			// tbSenderConf
			resources.ApplyResources(this.tbSenderConf, "tbSenderConf");
			this.tbSenderConf.Name = "tbSenderConf";
			this.tbSenderConf.ReadOnly = true;
			this.tbSenderConf.TextChanged += new EventHandler(this.InstChanged);
			// tbConsoAddr
			resources.ApplyResources(this.tbConsoAddr, "tbConsoAddr");
			this.tbConsoAddr.Name = "tbConsoAddr";
			this.tbConsoAddr.TextChanged += new EventHandler(this.InstChanged);
			// lbPublishURL
			resources.ApplyResources(this.lbPublishURL, "lbPublishURL");
			this.lbPublishURL.Name = "lbPublishURL";
			// lbMin
			resources.ApplyResources(this.lbMin, "lbMin");
			this.lbMin.Name = "lbMin";
			// nudPollingInt
			resources.ApplyResources(this.nudPollingInt, "nudPollingInt");
			this.nudPollingInt.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
			this.nudPollingInt.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
			this.nudPollingInt.Name = "nudPollingInt";
			this.nudPollingInt.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// lbPollingInt
			resources.ApplyResources(this.lbPollingInt, "lbPollingInt");
			this.lbPollingInt.Name = "lbPollingInt";
			// btnPollerConf
			resources.ApplyResources(this.btnPollerConf, "btnPollerConf");
			this.btnPollerConf.Name = "btnPollerConf";
			this.btnPollerConf.UseVisualStyleBackColor = true;
			this.btnPollerConf.Click += new EventHandler(this.btnPollerConf_Click);
			// btnSenderConf
			resources.ApplyResources(this.btnSenderConf, "btnSenderConf");
			this.btnSenderConf.Name = "btnSenderConf";
			this.btnSenderConf.UseVisualStyleBackColor = true;
			this.btnSenderConf.Click += new EventHandler(this.btnSenderConf_Click);
			// lbPollerConf
			resources.ApplyResources(this.lbPollerConf, "lbPollerConf");
			this.lbPollerConf.Name = "lbPollerConf";
			// lbSenderConf
			resources.ApplyResources(this.lbSenderConf, "lbSenderConf");
			this.lbSenderConf.Name = "lbSenderConf";
			// lbConsoAddr
			resources.ApplyResources(this.lbConsoAddr, "lbConsoAddr");
			this.lbConsoAddr.Name = "lbConsoAddr";
			// tpCli
			resources.ApplyResources(this.tpCli, "tpCli");
			this.tpCli.Controls.Add(this.tbDBCliAddConnString);
			this.tpCli.Controls.Add(this.lbDBCliAddConnString);
			this.tpCli.Controls.Add(this.cbDBCliSchema);
			this.tpCli.Controls.Add(this.lbDBCliSchema);
			this.tpCli.Controls.Add(this.lbDBCliPortNum);
			this.tpCli.Controls.Add(this.nudDBCliPortNum);
			this.tpCli.Controls.Add(this.btnDBCliListdatabase);
			this.tpCli.Controls.Add(this.cbDBCliDatabase);
			this.tpCli.Controls.Add(this.lbDBCliDatabase);
			this.tpCli.Controls.Add(this.tbDBCliPwd);
			this.tpCli.Controls.Add(this.tbDBCliLogin);
			this.tpCli.Controls.Add(this.lbDBCliPwd);
			this.tpCli.Controls.Add(this.lbDBCliLogin);
			this.tpCli.Controls.Add(this.btnCliTest);
			this.tpCli.Controls.Add(this.cbDBCliSSPI);
			this.tpCli.Controls.Add(this.cbDBCliServer);
			this.tpCli.Controls.Add(this.lbDBCliServer);
			this.tpCli.Controls.Add(this.cbDBCliType);
			this.tpCli.Controls.Add(this.lbDBCliType);
			this.tpCli.Name = "tpCli";
			this.tpCli.UseVisualStyleBackColor = true;
			// tbDBCliAddConnString
			resources.ApplyResources(this.tbDBCliAddConnString, "tbDBCliAddConnString");
			this.tbDBCliAddConnString.Name = "tbDBCliAddConnString";
			// lbDBCliAddConnString
			resources.ApplyResources(this.lbDBCliAddConnString, "lbDBCliAddConnString");
			this.lbDBCliAddConnString.Name = "lbDBCliAddConnString";
			// cbDBCliSchema
			resources.ApplyResources(this.cbDBCliSchema, "cbDBCliSchema");
			this.cbDBCliSchema.FormattingEnabled = true;
			this.cbDBCliSchema.Name = "cbDBCliSchema";
			// lbDBCliSchema
			resources.ApplyResources(this.lbDBCliSchema, "lbDBCliSchema");
			this.lbDBCliSchema.Name = "lbDBCliSchema";
			// lbDBCliPortNum
			resources.ApplyResources(this.lbDBCliPortNum, "lbDBCliPortNum");
			this.lbDBCliPortNum.Name = "lbDBCliPortNum";
			// nudDBCliPortNum
			resources.ApplyResources(this.nudDBCliPortNum, "nudDBCliPortNum");
			this.nudDBCliPortNum.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
			this.nudDBCliPortNum.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.nudDBCliPortNum.Name = "nudDBCliPortNum";
			this.nudDBCliPortNum.Value = new decimal(new int[] { 1, 0, 0, 0 });
			// btnDBCliListdatabase
			resources.ApplyResources(this.btnDBCliListdatabase, "btnDBCliListdatabase");
			this.btnDBCliListdatabase.Name = "btnDBCliListdatabase";
			this.btnDBCliListdatabase.UseVisualStyleBackColor = true;
			this.btnDBCliListdatabase.Click += new EventHandler(this.btnDBCliListdatabase_Click);
			// cbDBCliDatabase
			resources.ApplyResources(this.cbDBCliDatabase, "cbDBCliDatabase");
			this.cbDBCliDatabase.FormattingEnabled = true;
			this.cbDBCliDatabase.Name = "cbDBCliDatabase";
			this.cbDBCliDatabase.Sorted = true;
			this.cbDBCliDatabase.TextChanged += new EventHandler(this.InstChanged);
			// lbDBCliDatabase
			resources.ApplyResources(this.lbDBCliDatabase, "lbDBCliDatabase");
			this.lbDBCliDatabase.Name = "lbDBCliDatabase";
			// tbDBCliPwd
			resources.ApplyResources(this.tbDBCliPwd, "tbDBCliPwd");
			this.tbDBCliPwd.Name = "tbDBCliPwd";
			this.tbDBCliPwd.UseSystemPasswordChar = true;
			this.tbDBCliPwd.TextChanged += new EventHandler(this.InstChanged);
			// tbDBCliLogin
			resources.ApplyResources(this.tbDBCliLogin, "tbDBCliLogin");
			this.tbDBCliLogin.Name = "tbDBCliLogin";
			this.tbDBCliLogin.TextChanged += new EventHandler(this.InstChanged);
			// lbDBCliPwd
			resources.ApplyResources(this.lbDBCliPwd, "lbDBCliPwd");
			this.lbDBCliPwd.Name = "lbDBCliPwd";
			// lbDBCliLogin
			resources.ApplyResources(this.lbDBCliLogin, "lbDBCliLogin");
			this.lbDBCliLogin.Name = "lbDBCliLogin";
			// btnCliTest
			resources.ApplyResources(this.btnCliTest, "btnCliTest");
			this.btnCliTest.Name = "btnCliTest";
			this.btnCliTest.UseVisualStyleBackColor = true;
			this.btnCliTest.Click += new EventHandler(this.btnCliTest_Click);
			// cbDBCliSSPI
			resources.ApplyResources(this.cbDBCliSSPI, "cbDBCliSSPI");
			this.cbDBCliSSPI.Name = "cbDBCliSSPI";
			this.cbDBCliSSPI.UseVisualStyleBackColor = true;
			this.cbDBCliSSPI.CheckedChanged += new EventHandler(this.cbDBCliSSPI_CheckedChanged);
			// cbDBCliServer
			resources.ApplyResources(this.cbDBCliServer, "cbDBCliServer");
			this.cbDBCliServer.FormattingEnabled = true;
			this.cbDBCliServer.Name = "cbDBCliServer";
			this.cbDBCliServer.TextChanged += new EventHandler(this.InstChanged);
			// lbDBCliServer
			resources.ApplyResources(this.lbDBCliServer, "lbDBCliServer");
			this.lbDBCliServer.Name = "lbDBCliServer";
			// cbDBCliType
			resources.ApplyResources(this.cbDBCliType, "cbDBCliType");
			this.cbDBCliType.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbDBCliType.FormattingEnabled = true;
			this.cbDBCliType.Name = "cbDBCliType";
			this.cbDBCliType.SelectedIndexChanged += new EventHandler(this.cbDBCliType_SelectedIndexChanged);
			this.cbDBCliType.TextChanged += new EventHandler(this.InstChanged);
			// lbDBCliType
			resources.ApplyResources(this.lbDBCliType, "lbDBCliType");
			this.lbDBCliType.Name = "lbDBCliType";
			// tpRepo
			resources.ApplyResources(this.tpRepo, "tpRepo");
			this.tpRepo.Controls.Add(this.btnUpgRepo);
			this.tpRepo.Controls.Add(this.tbDBRepoAddConnString);
			this.tpRepo.Controls.Add(this.lbDBRepoAddConnString);
			this.tpRepo.Controls.Add(this.btnDropTables);
			this.tpRepo.Controls.Add(this.cbDBRepoSchema);
			this.tpRepo.Controls.Add(this.lbDBRepoSchema);
			this.tpRepo.Controls.Add(this.btnInitRepo);
			this.tpRepo.Controls.Add(this.lbDBRepoPortNum);
			this.tpRepo.Controls.Add(this.nudDBRepoPortNum);
			this.tpRepo.Controls.Add(this.btnDBRepoListdatabase);
			this.tpRepo.Controls.Add(this.cbDBRepoDatabase);
			this.tpRepo.Controls.Add(this.lbDBRepoDatabase);
			this.tpRepo.Controls.Add(this.tbDBRepoPwd);
			this.tpRepo.Controls.Add(this.tbDBRepoLogin);
			this.tpRepo.Controls.Add(this.lbDBRepoPwd);
			this.tpRepo.Controls.Add(this.lbDBRepoLogin);
			this.tpRepo.Controls.Add(this.btnRepoTest);
			this.tpRepo.Controls.Add(this.cbDBRepoSSPI);
			this.tpRepo.Controls.Add(this.cbDBRepoServer);
			this.tpRepo.Controls.Add(this.lbDBRepoServer);
			this.tpRepo.Controls.Add(this.cbDBRepoType);
			this.tpRepo.Controls.Add(this.lbDBRepoType);
			this.tpRepo.Name = "tpRepo";
			this.tpRepo.UseVisualStyleBackColor = true;
			// btnUpgRepo
			resources.ApplyResources(this.btnUpgRepo, "btnUpgRepo");
			this.btnUpgRepo.Name = "btnUpgRepo";
			this.btnUpgRepo.UseVisualStyleBackColor = true;
			this.btnUpgRepo.Click += new EventHandler(this.btnUpgRepo_Click);
			// tbDBRepoAddConnString
			resources.ApplyResources(this.tbDBRepoAddConnString, "tbDBRepoAddConnString");
			this.tbDBRepoAddConnString.Name = "tbDBRepoAddConnString";
			// lbDBRepoAddConnString
			resources.ApplyResources(this.lbDBRepoAddConnString, "lbDBRepoAddConnString");
			this.lbDBRepoAddConnString.Name = "lbDBRepoAddConnString";
			// btnDropTables
			resources.ApplyResources(this.btnDropTables, "btnDropTables");
			this.btnDropTables.Name = "btnDropTables";
			this.btnDropTables.UseVisualStyleBackColor = true;
			this.btnDropTables.Click += new EventHandler(this.btnDropTables_Click);
			// cbDBRepoSchema
			resources.ApplyResources(this.cbDBRepoSchema, "cbDBRepoSchema");
			this.cbDBRepoSchema.FormattingEnabled = true;
			this.cbDBRepoSchema.Name = "cbDBRepoSchema";
			// lbDBRepoSchema
			resources.ApplyResources(this.lbDBRepoSchema, "lbDBRepoSchema");
			this.lbDBRepoSchema.Name = "lbDBRepoSchema";
			// btnInitRepo
			resources.ApplyResources(this.btnInitRepo, "btnInitRepo");
			this.btnInitRepo.Name = "btnInitRepo";
			this.btnInitRepo.UseVisualStyleBackColor = true;
			this.btnInitRepo.Click += new EventHandler(this.btnInitRepo_Click);
			// lbDBRepoPortNum
			resources.ApplyResources(this.lbDBRepoPortNum, "lbDBRepoPortNum");
			this.lbDBRepoPortNum.Name = "lbDBRepoPortNum";
			// nudDBRepoPortNum
			resources.ApplyResources(this.nudDBRepoPortNum, "nudDBRepoPortNum");
			this.nudDBRepoPortNum.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
			this.nudDBRepoPortNum.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.nudDBRepoPortNum.Name = "nudDBRepoPortNum";
			this.nudDBRepoPortNum.Value = new decimal(new int[] { 1, 0, 0, 0 });
			// btnDBRepoListdatabase
			resources.ApplyResources(this.btnDBRepoListdatabase, "btnDBRepoListdatabase");
			this.btnDBRepoListdatabase.Name = "btnDBRepoListdatabase";
			this.btnDBRepoListdatabase.UseVisualStyleBackColor = true;
			this.btnDBRepoListdatabase.Click += new EventHandler(this.btnDBRepoListdatabase_Click);
			// cbDBRepoDatabase
			resources.ApplyResources(this.cbDBRepoDatabase, "cbDBRepoDatabase");
			this.cbDBRepoDatabase.FormattingEnabled = true;
			this.cbDBRepoDatabase.Name = "cbDBRepoDatabase";
			this.cbDBRepoDatabase.Sorted = true;
			this.cbDBRepoDatabase.TextChanged += new EventHandler(this.InstChanged);
			// lbDBRepoDatabase
			resources.ApplyResources(this.lbDBRepoDatabase, "lbDBRepoDatabase");
			this.lbDBRepoDatabase.Name = "lbDBRepoDatabase";
			// tbDBRepoPwd
			resources.ApplyResources(this.tbDBRepoPwd, "tbDBRepoPwd");
			this.tbDBRepoPwd.Name = "tbDBRepoPwd";
			this.tbDBRepoPwd.UseSystemPasswordChar = true;
			this.tbDBRepoPwd.TextChanged += new EventHandler(this.InstChanged);
			// tbDBRepoLogin
			resources.ApplyResources(this.tbDBRepoLogin, "tbDBRepoLogin");
			this.tbDBRepoLogin.Name = "tbDBRepoLogin";
			this.tbDBRepoLogin.TextChanged += new EventHandler(this.InstChanged);
			// lbDBRepoPwd
			resources.ApplyResources(this.lbDBRepoPwd, "lbDBRepoPwd");
			this.lbDBRepoPwd.Name = "lbDBRepoPwd";
			// lbDBRepoLogin
			resources.ApplyResources(this.lbDBRepoLogin, "lbDBRepoLogin");
			this.lbDBRepoLogin.Name = "lbDBRepoLogin";
			// btnRepoTest
			resources.ApplyResources(this.btnRepoTest, "btnRepoTest");
			this.btnRepoTest.Name = "btnRepoTest";
			this.btnRepoTest.UseVisualStyleBackColor = true;
			this.btnRepoTest.Click += new EventHandler(this.btnRepoTest_Click);
			// cbDBRepoSSPI
			resources.ApplyResources(this.cbDBRepoSSPI, "cbDBRepoSSPI");
			this.cbDBRepoSSPI.Name = "cbDBRepoSSPI";
			this.cbDBRepoSSPI.UseVisualStyleBackColor = true;
			this.cbDBRepoSSPI.CheckedChanged += new EventHandler(this.cbDBRepoSSPI_CheckedChanged);
			// cbDBRepoServer
			resources.ApplyResources(this.cbDBRepoServer, "cbDBRepoServer");
			this.cbDBRepoServer.FormattingEnabled = true;
			this.cbDBRepoServer.Name = "cbDBRepoServer";
			this.cbDBRepoServer.TextChanged += new EventHandler(this.InstChanged);
			// lbDBRepoServer
			resources.ApplyResources(this.lbDBRepoServer, "lbDBRepoServer");
			this.lbDBRepoServer.Name = "lbDBRepoServer";
			// cbDBRepoType
			resources.ApplyResources(this.cbDBRepoType, "cbDBRepoType");
			this.cbDBRepoType.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbDBRepoType.FormattingEnabled = true;
			this.cbDBRepoType.Name = "cbDBRepoType";
			this.cbDBRepoType.SelectedIndexChanged += new EventHandler(this.cbDBRepoType_SelectedIndexChanged);
			this.cbDBRepoType.TextChanged += new EventHandler(this.InstChanged);
			// lbDBRepoType
			resources.ApplyResources(this.lbDBRepoType, "lbDBRepoType");
			this.lbDBRepoType.Name = "lbDBRepoType";
			// tpMain
			resources.ApplyResources(this.tpMain, "tpMain");
			this.tpMain.Controls.Add(this.nudWriteTimeout);
			this.tpMain.Controls.Add(this.lblWriteTimeout);
			this.tpMain.Controls.Add(this.nudReadTimeout);
			this.tpMain.Controls.Add(this.lblReadTimeout);
			this.tpMain.Controls.Add(this.cbNetworkInterface);
			this.tpMain.Controls.Add(this.lbNetWorkInterface);
			this.tpMain.Controls.Add(this.nudPortNum);
			this.tpMain.Controls.Add(this.tbDirLog);
			this.tpMain.Controls.Add(this.tbDirRestit);
			this.tpMain.Controls.Add(this.tbDirTmp);
			this.tpMain.Controls.Add(this.lbKo);
			this.tpMain.Controls.Add(this.lbLogSize);
			this.tpMain.Controls.Add(this.lbPortnum);
			this.tpMain.Controls.Add(this.nudLogSize);
			this.tpMain.Controls.Add(this.lbLogMax);
			this.tpMain.Controls.Add(this.nudLogMax);
			this.tpMain.Controls.Add(this.lbEventLogLevel);
			this.tpMain.Controls.Add(this.lbDirLog);
			this.tpMain.Controls.Add(this.clbEventLogLevel);
			this.tpMain.Controls.Add(this.lbLogLevel);
			this.tpMain.Controls.Add(this.btnDirLog);
			this.tpMain.Controls.Add(this.clbLogLevel);
			this.tpMain.Controls.Add(this.lbDirRestit);
			this.tpMain.Controls.Add(this.btnDirTmp);
			this.tpMain.Controls.Add(this.btnDirRestit);
			this.tpMain.Controls.Add(this.lbDirTmp);
			this.tpMain.Name = "tpMain";
			this.tpMain.UseVisualStyleBackColor = true;
			// nudWriteTimeout
			resources.ApplyResources(this.nudWriteTimeout, "nudWriteTimeout");
			this.nudWriteTimeout.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
			this.nudWriteTimeout.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
			this.nudWriteTimeout.Name = "nudWriteTimeout";
			this.nudWriteTimeout.Value = new decimal(new int[] { 30, 0, 0, 0 });
			// lblWriteTimeout
			resources.ApplyResources(this.lblWriteTimeout, "lblWriteTimeout");
			this.lblWriteTimeout.Name = "lblWriteTimeout";
			// nudReadTimeout
			resources.ApplyResources(this.nudReadTimeout, "nudReadTimeout");
			this.nudReadTimeout.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
			this.nudReadTimeout.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
			this.nudReadTimeout.Name = "nudReadTimeout";
			this.nudReadTimeout.Value = new decimal(new int[] { 10, 0, 0, 0 });
			// lblReadTimeout
			resources.ApplyResources(this.lblReadTimeout, "lblReadTimeout");
			this.lblReadTimeout.Name = "lblReadTimeout";
			// cbNetworkInterface
			resources.ApplyResources(this.cbNetworkInterface, "cbNetworkInterface");
			this.cbNetworkInterface.FormattingEnabled = true;
			this.cbNetworkInterface.Name = "cbNetworkInterface";
			// lbNetWorkInterface
			resources.ApplyResources(this.lbNetWorkInterface, "lbNetWorkInterface");
			this.lbNetWorkInterface.Name = "lbNetWorkInterface";
			// nudPortNum
			resources.ApplyResources(this.nudPortNum, "nudPortNum");
			this.nudPortNum.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
			this.nudPortNum.Minimum = new decimal(new int[] { 20, 0, 0, 0 });
			this.nudPortNum.Name = "nudPortNum";
			this.nudPortNum.Value = new decimal(new int[] { 3000, 0, 0, 0 });
			// tbDirLog
			resources.ApplyResources(this.tbDirLog, "tbDirLog");
			this.tbDirLog.Name = "tbDirLog";
			this.tbDirLog.ReadOnly = true;
			this.tbDirLog.KeyDown += new KeyEventHandler(this.tbDirLog_KeyDown);
			// tbDirRestit
			resources.ApplyResources(this.tbDirRestit, "tbDirRestit");
			this.tbDirRestit.Name = "tbDirRestit";
			this.tbDirRestit.ReadOnly = true;
			this.tbDirRestit.KeyDown += new KeyEventHandler(this.tbDirRestit_KeyDown);
			// tbDirTmp
			resources.ApplyResources(this.tbDirTmp, "tbDirTmp");
			this.tbDirTmp.Name = "tbDirTmp";
			this.tbDirTmp.ReadOnly = true;
			this.tbDirTmp.KeyDown += new KeyEventHandler(this.tbDirTmp_KeyDown);
			// lbKo
			resources.ApplyResources(this.lbKo, "lbKo");
			this.lbKo.Name = "lbKo";
			// lbLogSize
			resources.ApplyResources(this.lbLogSize, "lbLogSize");
			this.lbLogSize.Name = "lbLogSize";
			// lbPortnum
			resources.ApplyResources(this.lbPortnum, "lbPortnum");
			this.lbPortnum.Name = "lbPortnum";
			// nudLogSize
			resources.ApplyResources(this.nudLogSize, "nudLogSize");
			this.nudLogSize.Maximum = new decimal(new int[] { 16834, 0, 0, 0 });
			this.nudLogSize.Minimum = new decimal(new int[] { 512, 0, 0, 0 });
			this.nudLogSize.Name = "nudLogSize";
			this.nudLogSize.Value = new decimal(new int[] { 512, 0, 0, 0 });
			// lbLogMax
			resources.ApplyResources(this.lbLogMax, "lbLogMax");
			this.lbLogMax.Name = "lbLogMax";
			// nudLogMax
			resources.ApplyResources(this.nudLogMax, "nudLogMax");
			this.nudLogMax.Maximum = new decimal(new int[] { 128, 0, 0, 0 });
			this.nudLogMax.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.nudLogMax.Name = "nudLogMax";
			this.nudLogMax.Value = new decimal(new int[] { 8, 0, 0, 0 });
			// lbEventLogLevel
			resources.ApplyResources(this.lbEventLogLevel, "lbEventLogLevel");
			this.lbEventLogLevel.Name = "lbEventLogLevel";
			// lbDirLog
			resources.ApplyResources(this.lbDirLog, "lbDirLog");
			this.lbDirLog.Name = "lbDirLog";
			// clbEventLogLevel
			resources.ApplyResources(this.clbEventLogLevel, "clbEventLogLevel");
			this.clbEventLogLevel.CheckOnClick = true;
			this.clbEventLogLevel.FormattingEnabled = true;
			this.clbEventLogLevel.Items.AddRange(new object[]
			{
				resources.GetString("clbEventLogLevel.Items"),
				resources.GetString("clbEventLogLevel.Items1"),
				resources.GetString("clbEventLogLevel.Items2"),
				resources.GetString("clbEventLogLevel.Items3"),
				resources.GetString("clbEventLogLevel.Items4"),
				resources.GetString("clbEventLogLevel.Items5"),
				resources.GetString("clbEventLogLevel.Items6"),
				resources.GetString("clbEventLogLevel.Items7")
			});
			this.clbEventLogLevel.Name = "clbEventLogLevel";
			// lbLogLevel
			resources.ApplyResources(this.lbLogLevel, "lbLogLevel");
			this.lbLogLevel.Name = "lbLogLevel";
			// btnDirLog
			resources.ApplyResources(this.btnDirLog, "btnDirLog");
			this.btnDirLog.Name = "btnDirLog";
			this.btnDirLog.UseVisualStyleBackColor = true;
			this.btnDirLog.Click += new EventHandler(this.btnDirLog_Click);
			// clbLogLevel
			resources.ApplyResources(this.clbLogLevel, "clbLogLevel");
			this.clbLogLevel.CheckOnClick = true;
			this.clbLogLevel.FormattingEnabled = true;
			this.clbLogLevel.Items.AddRange(new object[]
			{
				resources.GetString("clbLogLevel.Items"),
				resources.GetString("clbLogLevel.Items1"),
				resources.GetString("clbLogLevel.Items2"),
				resources.GetString("clbLogLevel.Items3"),
				resources.GetString("clbLogLevel.Items4"),
				resources.GetString("clbLogLevel.Items5"),
				resources.GetString("clbLogLevel.Items6"),
				resources.GetString("clbLogLevel.Items7")
			});
			this.clbLogLevel.Name = "clbLogLevel";
			// lbDirRestit
			resources.ApplyResources(this.lbDirRestit, "lbDirRestit");
			this.lbDirRestit.Name = "lbDirRestit";
			// btnDirTmp
			resources.ApplyResources(this.btnDirTmp, "btnDirTmp");
			this.btnDirTmp.Name = "btnDirTmp";
			this.btnDirTmp.UseVisualStyleBackColor = true;
			this.btnDirTmp.Click += new EventHandler(this.btnDirTmp_Click);
			// btnDirRestit
			resources.ApplyResources(this.btnDirRestit, "btnDirRestit");
			this.btnDirRestit.Name = "btnDirRestit";
			this.btnDirRestit.UseVisualStyleBackColor = true;
			this.btnDirRestit.Click += new EventHandler(this.btnDirRestit_Click);
			// lbDirTmp
			resources.ApplyResources(this.lbDirTmp, "lbDirTmp");
			this.lbDirTmp.Name = "lbDirTmp";
			// tcMain
			resources.ApplyResources(this.tcMain, "tcMain");
			this.tcMain.Controls.Add(this.tpMain);
			this.tcMain.Controls.Add(this.tpSsl);
			this.tcMain.Controls.Add(this.tpRepo);
			this.tcMain.Controls.Add(this.tpCli);
			this.tcMain.Controls.Add(this.tpMail);
			this.tcMain.Multiline = true;
			this.tcMain.Name = "tcMain";
			this.tcMain.SelectedIndex = 0;
			this.tcMain.SizeMode = TabSizeMode.Fixed;
			this.tcMain.TabStop = false;
			// tpSsl
			resources.ApplyResources(this.tpSsl, "tpSsl");
			this.tpSsl.Controls.Add(this.groupBox1);
			this.tpSsl.Controls.Add(this.groupBox3);
			this.tpSsl.Controls.Add(this.groupBox2);
			this.tpSsl.Name = "tpSsl";
			this.tpSsl.UseVisualStyleBackColor = true;
			// groupBox1
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Controls.Add(this.LDAPPanel);
			this.groupBox1.Controls.Add(this.OIDCPanel);
			this.groupBox1.Controls.Add(this.cbAllowGTaccount);
			this.groupBox1.Controls.Add(this.rbAuthOAuth);
			this.groupBox1.Controls.Add(this.rbAuthNone);
			this.groupBox1.Controls.Add(this.rbAuthLDAP);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// LDAPPanel
			resources.ApplyResources(this.LDAPPanel, "LDAPPanel");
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
			this.LDAPPanel.Name = "LDAPPanel";
			// cbLdapSearchScope
			resources.ApplyResources(this.cbLdapSearchScope, "cbLdapSearchScope");
			this.cbLdapSearchScope.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbLdapSearchScope.FormattingEnabled = true;
			this.cbLdapSearchScope.Items.AddRange(new object[]
			{
				resources.GetString("cbLdapSearchScope.Items"),
				resources.GetString("cbLdapSearchScope.Items1")
			});
			this.cbLdapSearchScope.Name = "cbLdapSearchScope";
			// LdapSearchScopeLbl
			resources.ApplyResources(this.LdapSearchScopeLbl, "LdapSearchScopeLbl");
			this.LdapSearchScopeLbl.Name = "LdapSearchScopeLbl";
			// spinboxLDAPPort
			resources.ApplyResources(this.spinboxLDAPPort, "spinboxLDAPPort");
			this.spinboxLDAPPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
			this.spinboxLDAPPort.Name = "spinboxLDAPPort";
			// checkBoxLDAPSSL
			resources.ApplyResources(this.checkBoxLDAPSSL, "checkBoxLDAPSSL");
			this.checkBoxLDAPSSL.Name = "checkBoxLDAPSSL";
			this.checkBoxLDAPSSL.UseVisualStyleBackColor = true;
			// LdapPortLbl
			resources.ApplyResources(this.LdapPortLbl, "LdapPortLbl");
			this.LdapPortLbl.Name = "LdapPortLbl";
			// LdapAdminPwdLbl
			resources.ApplyResources(this.LdapAdminPwdLbl, "LdapAdminPwdLbl");
			this.LdapAdminPwdLbl.Name = "LdapAdminPwdLbl";
			// textBoxLDAPAdminPwd
			resources.ApplyResources(this.textBoxLDAPAdminPwd, "textBoxLDAPAdminPwd");
			this.textBoxLDAPAdminPwd.Name = "textBoxLDAPAdminPwd";
			this.textBoxLDAPAdminPwd.UseSystemPasswordChar = true;
			// LdapAdminDnLbl
			resources.ApplyResources(this.LdapAdminDnLbl, "LdapAdminDnLbl");
			this.LdapAdminDnLbl.Name = "LdapAdminDnLbl";
			// textBoxLDAPAdminDN
			resources.ApplyResources(this.textBoxLDAPAdminDN, "textBoxLDAPAdminDN");
			this.textBoxLDAPAdminDN.Name = "textBoxLDAPAdminDN";
			// textBoxLDAPUsernameAttr
			resources.ApplyResources(this.textBoxLDAPUsernameAttr, "textBoxLDAPUsernameAttr");
			this.textBoxLDAPUsernameAttr.Name = "textBoxLDAPUsernameAttr";
			// LdapUsernameAttrLbl
			resources.ApplyResources(this.LdapUsernameAttrLbl, "LdapUsernameAttrLbl");
			this.LdapUsernameAttrLbl.Name = "LdapUsernameAttrLbl";
			// LdapUserDnLbl
			resources.ApplyResources(this.LdapUserDnLbl, "LdapUserDnLbl");
			this.LdapUserDnLbl.Name = "LdapUserDnLbl";
			// textBoxLDAPUserDN
			resources.ApplyResources(this.textBoxLDAPUserDN, "textBoxLDAPUserDN");
			this.textBoxLDAPUserDN.Name = "textBoxLDAPUserDN";
			// textBoxLDAP
			resources.ApplyResources(this.textBoxLDAP, "textBoxLDAP");
			this.textBoxLDAP.Name = "textBoxLDAP";
			// LdapServerLbl
			resources.ApplyResources(this.LdapServerLbl, "LdapServerLbl");
			this.LdapServerLbl.Name = "LdapServerLbl";
			// OIDCPanel
			resources.ApplyResources(this.OIDCPanel, "OIDCPanel");
			this.OIDCPanel.Controls.Add(this.tbOidcClientSecret);
			this.OIDCPanel.Controls.Add(this.lbOidcClientSecret);
			this.OIDCPanel.Controls.Add(this.tbOidcPortalName);
			this.OIDCPanel.Controls.Add(this.lbOidcPortalName);
			this.OIDCPanel.Controls.Add(this.tbAuthUrl);
			this.OIDCPanel.Controls.Add(this.lbOidcAuthorizationUrl);
			this.OIDCPanel.Controls.Add(this.tbProfileUrl);
			this.OIDCPanel.Controls.Add(this.lbOidcProfileUrl);
			this.OIDCPanel.Controls.Add(this.tbAccessTokenUrl);
			this.OIDCPanel.Controls.Add(this.lbOidcCLientId);
			this.OIDCPanel.Controls.Add(this.lbOidcAccessTokenUrl);
			this.OIDCPanel.Controls.Add(this.lbOidcScope);
			this.OIDCPanel.Controls.Add(this.tbClientID);
			this.OIDCPanel.Controls.Add(this.tbScope);
			this.OIDCPanel.Name = "OIDCPanel";
			// tbOidcClientSecret
			resources.ApplyResources(this.tbOidcClientSecret, "tbOidcClientSecret");
			this.tbOidcClientSecret.Name = "tbOidcClientSecret";
			// lbOidcClientSecret
			resources.ApplyResources(this.lbOidcClientSecret, "lbOidcClientSecret");
			this.lbOidcClientSecret.Name = "lbOidcClientSecret";
			// tbOidcPortalName
			resources.ApplyResources(this.tbOidcPortalName, "tbOidcPortalName");
			this.tbOidcPortalName.Name = "tbOidcPortalName";
			// lbOidcPortalName
			resources.ApplyResources(this.lbOidcPortalName, "lbOidcPortalName");
			this.lbOidcPortalName.Name = "lbOidcPortalName";
			// tbAuthUrl
			resources.ApplyResources(this.tbAuthUrl, "tbAuthUrl");
			this.tbAuthUrl.Name = "tbAuthUrl";
			// lbOidcAuthorizationUrl
			resources.ApplyResources(this.lbOidcAuthorizationUrl, "lbOidcAuthorizationUrl");
			this.lbOidcAuthorizationUrl.Name = "lbOidcAuthorizationUrl";
			// tbProfileUrl
			resources.ApplyResources(this.tbProfileUrl, "tbProfileUrl");
			this.tbProfileUrl.Name = "tbProfileUrl";
			// lbOidcProfileUrl
			resources.ApplyResources(this.lbOidcProfileUrl, "lbOidcProfileUrl");
			this.lbOidcProfileUrl.Name = "lbOidcProfileUrl";
			// tbAccessTokenUrl
			resources.ApplyResources(this.tbAccessTokenUrl, "tbAccessTokenUrl");
			this.tbAccessTokenUrl.Name = "tbAccessTokenUrl";
			// lbOidcCLientId
			resources.ApplyResources(this.lbOidcCLientId, "lbOidcCLientId");
			this.lbOidcCLientId.Name = "lbOidcCLientId";
			// lbOidcAccessTokenUrl
			resources.ApplyResources(this.lbOidcAccessTokenUrl, "lbOidcAccessTokenUrl");
			this.lbOidcAccessTokenUrl.Name = "lbOidcAccessTokenUrl";
			// lbOidcScope
			resources.ApplyResources(this.lbOidcScope, "lbOidcScope");
			this.lbOidcScope.Name = "lbOidcScope";
			// tbClientID
			resources.ApplyResources(this.tbClientID, "tbClientID");
			this.tbClientID.Name = "tbClientID";
			// tbScope
			resources.ApplyResources(this.tbScope, "tbScope");
			this.tbScope.Name = "tbScope";
			// cbAllowGTaccount
			resources.ApplyResources(this.cbAllowGTaccount, "cbAllowGTaccount");
			this.cbAllowGTaccount.Name = "cbAllowGTaccount";
			this.cbAllowGTaccount.UseVisualStyleBackColor = true;
			// rbAuthOAuth
			resources.ApplyResources(this.rbAuthOAuth, "rbAuthOAuth");
			this.rbAuthOAuth.Name = "rbAuthOAuth";
			this.rbAuthOAuth.UseVisualStyleBackColor = true;
			this.rbAuthOAuth.CheckedChanged += new EventHandler(this.rbAuthOAuth_CheckedChanged);
			// rbAuthNone
			resources.ApplyResources(this.rbAuthNone, "rbAuthNone");
			this.rbAuthNone.Checked = true;
			this.rbAuthNone.Name = "rbAuthNone";
			this.rbAuthNone.TabStop = true;
			this.rbAuthNone.UseVisualStyleBackColor = true;
			this.rbAuthNone.CheckedChanged += new EventHandler(this.rbAuthNone_CheckedChanged);
			// rbAuthLDAP
			resources.ApplyResources(this.rbAuthLDAP, "rbAuthLDAP");
			this.rbAuthLDAP.Name = "rbAuthLDAP";
			this.rbAuthLDAP.UseVisualStyleBackColor = true;
			this.rbAuthLDAP.CheckedChanged += new EventHandler(this.rbAuthLDAP_CheckedChanged);
			// groupBox3
			resources.ApplyResources(this.groupBox3, "groupBox3");
			this.groupBox3.Controls.Add(this.btnPasswordPolicy);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.TabStop = false;
			// btnPasswordPolicy
			resources.ApplyResources(this.btnPasswordPolicy, "btnPasswordPolicy");
			this.btnPasswordPolicy.Name = "btnPasswordPolicy";
			this.btnPasswordPolicy.UseVisualStyleBackColor = true;
			this.btnPasswordPolicy.Click += new EventHandler(this.btnPasswordPolicy_Click);
			// groupBox2
			resources.ApplyResources(this.groupBox2, "groupBox2");
			this.groupBox2.Controls.Add(this.tbCertFile);
			this.groupBox2.Controls.Add(this.lbCertPwd);
			this.groupBox2.Controls.Add(this.btnCertFile);
			this.groupBox2.Controls.Add(this.cbDoSignMails);
			this.groupBox2.Controls.Add(this.lbCertfile);
			this.groupBox2.Controls.Add(this.btnTrust);
			this.groupBox2.Controls.Add(this.lbSsl);
			this.groupBox2.Controls.Add(this.btnDisplayCertInfo);
			this.groupBox2.Controls.Add(this.cbSsl);
			this.groupBox2.Controls.Add(this.cbCertificate);
			this.groupBox2.Controls.Add(this.tbCertPwd);
			this.groupBox2.Controls.Add(this.btnSslCheck);
			this.groupBox2.Controls.Add(this.cbSslVerify);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.TabStop = false;
			// tbCertFile
			resources.ApplyResources(this.tbCertFile, "tbCertFile");
			this.tbCertFile.Name = "tbCertFile";
			this.tbCertFile.ReadOnly = true;
			// lbCertPwd
			resources.ApplyResources(this.lbCertPwd, "lbCertPwd");
			this.lbCertPwd.Name = "lbCertPwd";
			// btnCertFile
			resources.ApplyResources(this.btnCertFile, "btnCertFile");
			this.btnCertFile.Name = "btnCertFile";
			this.btnCertFile.UseVisualStyleBackColor = true;
			this.btnCertFile.Click += new EventHandler(this.btnCertFile_Click);
			// cbDoSignMails
			resources.ApplyResources(this.cbDoSignMails, "cbDoSignMails");
			this.cbDoSignMails.Name = "cbDoSignMails";
			this.cbDoSignMails.UseVisualStyleBackColor = true;
			// lbCertfile
			resources.ApplyResources(this.lbCertfile, "lbCertfile");
			this.lbCertfile.Name = "lbCertfile";
			// btnTrust
			resources.ApplyResources(this.btnTrust, "btnTrust");
			this.btnTrust.Name = "btnTrust";
			this.btnTrust.UseVisualStyleBackColor = true;
			this.btnTrust.Click += new EventHandler(this.btnTrust_Click);
			// lbSsl
			resources.ApplyResources(this.lbSsl, "lbSsl");
			this.lbSsl.Name = "lbSsl";
			// btnDisplayCertInfo
			resources.ApplyResources(this.btnDisplayCertInfo, "btnDisplayCertInfo");
			this.btnDisplayCertInfo.Name = "btnDisplayCertInfo";
			this.btnDisplayCertInfo.UseVisualStyleBackColor = true;
			this.btnDisplayCertInfo.Click += new EventHandler(this.btnDisplayCertInfo_Click);
			// cbSsl
			resources.ApplyResources(this.cbSsl, "cbSsl");
			this.cbSsl.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbSsl.FormattingEnabled = true;
			this.cbSsl.Items.AddRange(new object[]
			{
				resources.GetString("cbSsl.Items"),
				resources.GetString("cbSsl.Items1")
			});
			this.cbSsl.Name = "cbSsl";
			this.cbSsl.SelectedIndexChanged += new EventHandler(this.cbSsl_SelectedIndexChanged);
			// cbCertificate
			resources.ApplyResources(this.cbCertificate, "cbCertificate");
			this.cbCertificate.Checked = true;
			this.cbCertificate.CheckState = CheckState.Checked;
			this.cbCertificate.Name = "cbCertificate";
			this.cbCertificate.UseVisualStyleBackColor = true;
			this.cbCertificate.CheckedChanged += new EventHandler(this.cbCertificate_CheckedChanged);
			// tbCertPwd
			resources.ApplyResources(this.tbCertPwd, "tbCertPwd");
			this.tbCertPwd.Name = "tbCertPwd";
			this.tbCertPwd.UseSystemPasswordChar = true;
			this.tbCertPwd.TextChanged += new EventHandler(this.tbCertPwd_TextChanged);
			this.tbCertPwd.KeyPress += new KeyPressEventHandler(this.tbCertPwd_KeyPress);
			this.tbCertPwd.Validated += new EventHandler(this.tbCertPwd_Validated);
			// btnSslCheck
			resources.ApplyResources(this.btnSslCheck, "btnSslCheck");
			this.btnSslCheck.Name = "btnSslCheck";
			this.btnSslCheck.UseVisualStyleBackColor = true;
			this.btnSslCheck.Click += new EventHandler(this.btnSslCheck_Click);
			// cbSslVerify
			resources.ApplyResources(this.cbSslVerify, "cbSslVerify");
			this.cbSslVerify.Name = "cbSslVerify";
			this.cbSslVerify.UseVisualStyleBackColor = true;
			// btnPrev
			resources.ApplyResources(this.btnPrev, "btnPrev");
			this.btnPrev.Name = "btnPrev";
			this.btnPrev.UseVisualStyleBackColor = true;
			this.btnPrev.Click += new EventHandler(this.btnPrev_Click);
			// btnNext
			resources.ApplyResources(this.btnNext, "btnNext");
			this.btnNext.Name = "btnNext";
			this.btnNext.UseVisualStyleBackColor = true;
			this.btnNext.Click += new EventHandler(this.btnNext_Click);
			// btnCancel
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// frmInstWiz
			this.AcceptButton = this.btnNext;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.btnPrev);
			this.Controls.Add(this.tcMain);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmInstWiz";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.tpMail.ResumeLayout(false);
			this.tpMail.PerformLayout();
			((ISupportInitialize)this.nudMaxPollingLogDays).EndInit();
			((ISupportInitialize)this.nudPollingInt).EndInit();
			this.tpCli.ResumeLayout(false);
			this.tpCli.PerformLayout();
			((ISupportInitialize)this.nudDBCliPortNum).EndInit();
			this.tpRepo.ResumeLayout(false);
			this.tpRepo.PerformLayout();
			((ISupportInitialize)this.nudDBRepoPortNum).EndInit();
			this.tpMain.ResumeLayout(false);
			this.tpMain.PerformLayout();
			((ISupportInitialize)this.nudWriteTimeout).EndInit();
			((ISupportInitialize)this.nudReadTimeout).EndInit();
			((ISupportInitialize)this.nudPortNum).EndInit();
			((ISupportInitialize)this.nudLogSize).EndInit();
			((ISupportInitialize)this.nudLogMax).EndInit();
			this.tcMain.ResumeLayout(false);
			this.tpSsl.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.LDAPPanel.ResumeLayout(false);
			this.LDAPPanel.PerformLayout();
			((ISupportInitialize)this.spinboxLDAPPort).EndInit();
			this.OIDCPanel.ResumeLayout(false);
			this.OIDCPanel.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
