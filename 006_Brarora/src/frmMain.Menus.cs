/*
 * Handles the main window's menu and context-menu commands: opening an instance folder, quitting,
 * showing and installing a licence, viewing database creation and drop scripts, switching the UI
 * language, and starting, stopping, installing and removing the server service for the instance
 * selected in lvMain. The handlers share form state: EditedInstName and EditedInstIndx (the
 * instance open in the editor), InstModifyed, GTSFound, iCheck and InstCheckOk. The image index of
 * each lvMain item doubles as per-instance state, read by the licence install check and by the
 * context menu. cmsMain_Opening queries the service status and refreshes the selected item's image
 * before it decides which service items to show or enable, so the click handlers act on the state
 * the menu just displayed. Handlers that need localized messages create a ResourceManager on
 * "Brarora.WiFoStrings" and release it once they have read their strings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Xml.XPath;
using System.Globalization;
using System.Threading;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using FirebirdSql.Data.FirebirdClient;
using Soldebex.GT;
using System.Data.SqlClient;
using System.Resources;
using System.Reflection;
using System.DirectoryServices.Protocols;
using System.Data;

namespace Brarora
{
    public partial class frmMain : Form
    {

        /// <summary>
        /// Opens the folder of the instance being edited by passing its path under BaseDir to
        /// Process.Start. When no instance is being edited, or its folder does not exist, it does
        /// nothing and raises no error.
        /// </summary>
        private void tsmiExploreDir_Click(object sender, EventArgs e)
        {
            // With no edited instance there is no name from which to build a folder path.
            if (string.IsNullOrEmpty(EditedInstName))
            {
                return;
            }
            // The path is BaseDir, a backslash, the instance name and a trailing backslash. For
            // example, BaseDir "C:\GT" and instance "Prod" give "C:\GT\Prod\". The existence check
            // means Process.Start is only called on a folder that is really there.
            if (Directory.Exists(BaseDir + "\\" + EditedInstName + "\\"))
            {
                Process.Start(BaseDir + "\\" + EditedInstName + "\\");
            }
        }

        /// <summary>
        /// Close raises the form's closing events, so any closing logic runs just as it does for
        /// the window's close box.
        /// </summary>
        private void tsmiQuit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shows the licence dialog modally and passes this form to it. The using block disposes
        /// the dialog once ShowDialog returns.
        /// </summary>
        private void tsmiLicDisp_Click(object sender, EventArgs e)
        {
            using (frmLicense f = new frmLicense(this))
            {
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Installs a new licence. It refuses while any instance item shows an image other than 0.
        /// Otherwise it collects the licence data in frmKey, builds the licence string with
        /// LicenceManager.WriteLicence, stores it through UpdateReg and, on success, re-runs
        /// CheckLicense.
        /// </summary>
        private void tsmiLicInst_Click(object sender, EventArgs e)
        {
            bool running = false;
            // One item with a non-zero image is enough to block the install, so the loop stops at
            // the first one. An empty list leaves running false and lets the install go ahead.
            for (int i = 0; i < lvMain.Items.Count; i++)
            {
                if (lvMain.Items[i].ImageIndex != 0)
                {
                    running = true;
                    break;
                }
            }
            if (running)
            {
                // The message text is read and the resource manager released before the modal box
                // opens.
                ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                string msg;
                msg = resmgr.GetString("strLicInstMustStopGTServer");
                resmgr.ReleaseAllResources();
                MessageBox.Show(msg, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The licence written below is bound to the same machinefingerprint that is handed to
            // the dialog here.
            using (frmKey f = new frmKey(machinefingerprint, licLogid))
            {
                // The OK button is shown only when a specific executable sits in the entry
                // assembly's folder. The path is that folder, as returned by IOUtils.GetDirectory,
                // joined to the file name with a backslash.
                f.btnOk.Visible = File.Exists(IOUtils.GetDirectory(Assembly.GetEntryAssembly().Location) + "\\GTUtils.exe");
                if (f.ShowDialog() == DialogResult.OK)
                {
                    string errormsg;
                    // DateTime.Parse reads the string with the thread's CurrentCulture. A language
                    // switch changes only CurrentUICulture, so it does not affect how this date is
                    // read, and an unparsable string throws a FormatException that this handler
                    // does not catch.
                    DateTime dateEndOnly = DateTime.Parse(f.sDateEnd);
                    string lic = LicenceManager.WriteLicence(machinefingerprint, f.sName, dateEndOnly, f.sPubCom, f.nInst, f.InstLimits, f.logid);
                    int status = 0;
                    // UpdateReg receives -2 when the reinitialise box is checked and -1 otherwise.
                    // It returns 0 on success, and any other value leads to the error branch with
                    // errormsg possibly empty.
                    if (f.cbReinitInstLic.Checked)
                    {
                        status = UpdateReg(-2, lic, this.Handle, out errormsg);
                    }
                    else
                    {
                        status = UpdateReg(-1, lic, this.Handle, out errormsg);
                    }
                    if (status == 0)
                    {
                        // After a successful reinitialising install, every entry in InstList has
                        // its Licindx set to -1. CheckLicense then runs on those values instead of
                        // the indexes that belonged to the old licence.
                        if (f.cbReinitInstLic.Checked)
                        {
                            for (int i = 0; i < InstList.Count; i++)
                            {
                                InstList[i].Licindx = -1;
                            }
                        }
                        CheckLicense();
                    }
                    else
                    {
                        // An empty error text from UpdateReg falls back to the generic
                        // "strLicInstallKO" message.
                        if (errormsg == "")
                        {
                            ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                            errormsg = resmgr.GetString("strLicInstallKO");
                            resmgr.ReleaseAllResources();
                        }
                        MessageBox.Show(errormsg, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the DBServer in cbDBRepoType whose PrettyName equals the clicked menu item's
        /// caption, so each caption must match a server's pretty name exactly. The first match
        /// wins, and if nothing matches, no viewer opens.
        /// </summary>
        private void tsmiViewInitScript_Click(object sender, EventArgs e)
        {
            DBServer server = null;
            foreach (DBServer svr in cbDBRepoType.Items)
            {
                if (svr.PrettyName() == ((ToolStripMenuItem)sender).Text)
                {
                    server = svr;
                    break;
                }
            }
            if (server != null)
            {
                // For SQL Server, each ";" that directly follows a CRLF becomes "go". For example,
                // "CREATE TABLE A(x int)\r\n;" turns into "CREATE TABLE A(x int)\r\ngo", the batch
                // separator SQL Server tools expect. Semicolons anywhere else are left untouched.
                string script = server.GetInitGTBaseScript(null);
                if (server is DBServerMSSQL)
                {
                    script = script.Replace("\r\n;", "\r\ngo");
                }
                // The viewer is not in a using block, so it is disposed explicitly after the modal
                // ShowDialog returns.
                frmViewScript f = new frmViewScript();
                ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                // The title is the localized prefix joined directly to the server's pretty name
                // with no separator, so any spacing has to be part of the resource string.
                f.Text = resmgr.GetString("strCreScript") + server.PrettyName();
                resmgr.ReleaseAllResources();
                f.tbScript.Text = script;
                f.ShowDialog();
                f.Dispose();
            }
        }

        /// <summary>
        /// Mirrors the creation-script viewer but uses GetDropGTBaseScript and the "strDelScript"
        /// title. The two handlers share the caption lookup and the separator rewrite, so a change
        /// to one should be made in both.
        /// </summary>
        private void tsmiViewDeleteScript_Click(object sender, EventArgs e)
        {
            DBServer server = null;
            foreach (DBServer svr in cbDBRepoType.Items)
            {
                if (svr.PrettyName() == ((ToolStripMenuItem)sender).Text)
                {
                    server = svr;
                    break;
                }
            }
            if (server != null)
            {
                string script = server.GetDropGTBaseScript(null);
                if (server is DBServerMSSQL)
                {
                    script = script.Replace("\r\n;", "\r\ngo");
                }
                frmViewScript f = new frmViewScript();
                ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                f.Text = resmgr.GetString("strDelScript") + server.PrettyName();
                resmgr.ReleaseAllResources();
                f.tbScript.Text = script;
                f.ShowDialog();
                f.Dispose();
            }
        }

        /// <summary>
        /// Switches the interface language to the culture name held in the clicked item's Tag, and
        /// does nothing if that is already the current Lang. It saves the choice, sets the UI
        /// thread's CurrentUICulture and reloads every caption: designer texts come from frmMain's
        /// own resources, and texts that embed the instance name come from WiFoStrings.
        /// </summary>
        private void tsmiUI_Click(object sender, EventArgs e)
        {
            if (Lang != ((ToolStripMenuItem)sender).Tag.ToString())
            {
                ComponentResourceManager resmgr = new ComponentResourceManager(typeof(frmMain));

                if (resmgr != null)
                {
                    Lang = ((ToolStripMenuItem)sender).Tag.ToString();

                    // The chosen language is saved under HKCU\SOFTWARE\Soldebex\BraroRa\Lang.
                    // CreateSubKey opens SOFTWARE\Soldebex for writing, creating it if it does not
                    // exist yet.
                    Microsoft.Win32.RegistryKey keyHKCUSoldebex = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Soldebex");
                    Microsoft.Win32.RegistryKey keyCalApp = keyHKCUSoldebex.CreateSubKey("BraroRa");
                    keyCalApp.SetValue("Lang", Lang);
                    keyCalApp.Close();
                    keyHKCUSoldebex.Close();

                    // LangSwitching stays true from here until the end of the relabelling, so any
                    // code that reads it can tell that the list and combo rebuilds below are in
                    // progress.
                    LangSwitching = true;
                    // new CultureInfo throws for a culture name it does not know. Only the UI
                    // culture of the current thread is changed, while CurrentCulture, which
                    // governs parsing and formatting, stays as it was.
                    System.Globalization.CultureInfo curlang = new CultureInfo(Lang);
                    Thread.CurrentThread.CurrentUICulture = curlang;

                    ResourceManager dyrsresmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

                    // Designer keys of the form "control.Text" are read with curlang passed
                    // explicitly. dyrsresmgr.GetString gets no culture argument and falls back to
                    // the CurrentUICulture just set, so both managers return text in the new
                    // language.
                    tsmiFile.Text = resmgr.GetString("tsmiFile.Text", curlang);
                    tsmiNewInstance.Text = resmgr.GetString("tsmiNewInstance.Text", curlang);
                    // With no edited instance, the save, reload and delete items take their plain
                    // designer captions. Otherwise the strInstSave, strInstReload and strInstDel
                    // format strings get EditedInstName in their placeholder, for example "Prod".
                    if ((EditedInstName == null) || (EditedInstName == "")) tsmiSaveConf.Text = resmgr.GetString("tsmiSaveConf.Text", curlang);
                    else tsmiSaveConf.Text = string.Format(dyrsresmgr.GetString("strInstSave"), EditedInstName);
                    if ((EditedInstName == null) || (EditedInstName == "")) tsmiReloadConf.Text = resmgr.GetString("tsmiReloadConf.Text", curlang);
                    else tsmiReloadConf.Text = string.Format(dyrsresmgr.GetString("strInstReload"), EditedInstName); ;
                    if ((EditedInstName == null) || (EditedInstName == "")) tsmiDelConf.Text = resmgr.GetString("tsmiDelConf.Text", curlang);
                    else tsmiDelConf.Text = string.Format(dyrsresmgr.GetString("strInstDel"), EditedInstName);
                    tsmiExploreDir.Text = resmgr.GetString("tsmiExploreDir.Text", curlang);
                    tsmiQuit.Text = resmgr.GetString("tsmiQuit.Text", curlang);
                    tsmiKey.Text = resmgr.GetString("tsmiKey.Text", curlang);
                    tsmiLicDisp.Text = resmgr.GetString("tsmiLicDisp.Text", curlang);
                    tsmiLicInst.Text = resmgr.GetString("tsmiLicInst.Text", curlang);
                    tsmiOptions.Text = resmgr.GetString("tsmiOptions.Text", curlang);
                    tsmiShowInitScript.Text = resmgr.GetString("tsmiShowInitScript.Text", curlang);
                    tsmiShowDeleteScript.Text = resmgr.GetString("tsmiShowDeleteScript.Text", curlang);
                    tsmiUILang.Text = resmgr.GetString("tsmiUILang.Text", curlang);
                    tsmiUIFrench.Text = resmgr.GetString("tsmiUIFrench.Text", curlang);
                    tsmiUIEnglish.Text = resmgr.GetString("tsmiUIEnglish.Text", curlang);
                    tsmiAbout.Text = resmgr.GetString("tsmiAbout.Text", curlang);
                    tsmiServiceStart.Text = resmgr.GetString("tsmiServiceStart.Text", curlang);
                    tsmiConsoleStart.Text = resmgr.GetString("tsmiConsoleStart.Text", curlang);
                    tsmiServiceStop.Text = resmgr.GetString("tsmiServiceStop.Text", curlang);
                    tsmiServiceInstall.Text = resmgr.GetString("tsmiServiceInstall.Text", curlang);
                    tsmiServiceRemove.Text = resmgr.GetString("tsmiServiceRemove.Text", curlang);
                    tsmiProperties.Text = resmgr.GetString("tsmiProperties.Text", curlang);

                    // lbDet is first reset to the select-an-instance text. It is replaced by the
                    // modified-instance text only when an instance is being edited and
                    // InstModifyed is set, while gbDet carries the instance name whenever one is
                    // being edited.
                    lbDet.Text = dyrsresmgr.GetString("strSelectInst");
                    if ((EditedInstName == null) || (EditedInstName == "")) gbDet.Text = resmgr.GetString("gbDet.Text", curlang);
                    else
                    {
                        gbDet.Text = string.Format(dyrsresmgr.GetString("strInstDet"), EditedInstName);
                        if (InstModifyed)
                        {
                            lbDet.Text = string.Format(dyrsresmgr.GetString("strInstModed"), EditedInstName);
                        }
                    }
                    tpMain.Text = resmgr.GetString("tpMain.Text", curlang);
                    tpSsl.Text = resmgr.GetString("tpSsl.Text", curlang);
                    tpRepo.Text = resmgr.GetString("tpRepo.Text", curlang);
                    tpCli.Text = resmgr.GetString("tpCli.Text", curlang);
                    tpMail.Text = resmgr.GetString("tpMail.Text", curlang);

                    lbPortnum.Text = resmgr.GetString("lbPortnum.Text", curlang);
                    lbNetWorkInterface.Text = resmgr.GetString("lbNetWorkInterface.Text", curlang);
                    // ListNetWorkInterfaces refills the combo, so the selected index is saved
                    // first and restored afterwards. This keeps the same position only if the
                    // rebuilt list has the same order, and -1 restores no selection.
                    int indx = cbNetworkInterface.SelectedIndex;
                    ListNetWorkInterfaces();
                    cbNetworkInterface.SelectedIndex = indx;
                    lbDirLog.Text = resmgr.GetString("lbDirLog.Text", curlang);
                    lbDirRestit.Text = resmgr.GetString("lbDirRestit.Text", curlang);
                    lbDirTmp.Text = resmgr.GetString("lbDirTmp.Text", curlang);
                    lbLogLevel.Text = resmgr.GetString("lbLogLevel.Text", curlang);
                    lbEventLogLevel.Text = resmgr.GetString("lbEventLogLevel.Text", curlang);
                    // Clearing a CheckedListBox drops its check marks. The eight check states are
                    // therefore copied into chk, and after the eight localized entries are added
                    // they are reapplied by position. Both lists must hold exactly eight entries
                    // for GetItemChecked and SetItemChecked to stay in range.
                    bool[] chk = new bool[8];
                    for (int i = 0; i < 8; i++) chk[i] = clbLogLevel.GetItemChecked(i);
                    clbLogLevel.Items.Clear();
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items1", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items2", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items3", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items4", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items5", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items6", curlang));
                    clbLogLevel.Items.Add(resmgr.GetString("clbLogLevel.Items7", curlang));
                    for (int i = 0; i < 8; i++) clbLogLevel.SetItemChecked(i, chk[i]);
                    // The same chk buffer is reused for the event-log levels. Its earlier contents
                    // have already been applied, so overwriting them here is harmless.
                    for (int i = 0; i < 8; i++) chk[i] = clbEventLogLevel.GetItemChecked(i);
                    clbEventLogLevel.Items.Clear();
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items1", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items2", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items3", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items4", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items5", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items6", curlang));
                    clbEventLogLevel.Items.Add(resmgr.GetString("clbEventLogLevel.Items7", curlang));
                    for (int i = 0; i < 8; i++) clbEventLogLevel.SetItemChecked(i, chk[i]);
                    lbLogMax.Text = resmgr.GetString("lbLogMax.Text", curlang);
                    lbLogSize.Text = resmgr.GetString("lbLogSize.Text", curlang);
                    cbCertificate.Text = resmgr.GetString("cbCertificate.Text", curlang);
                    lbCertfile.Text = resmgr.GetString("lbCertfile.Text", curlang);
                    lbCertPwd.Text = resmgr.GetString("lbCertPwd.Text", curlang);
                    btnSslCheck.Text = resmgr.GetString("btnSslCheck.Text", curlang);
                    btnDisplayCertInfo.Text = resmgr.GetString("btnDisplayCertInfo.Text", curlang);
                    btnTrust.Text = resmgr.GetString("btnTrust.Text", curlang);

                    lbSsl.Text = resmgr.GetString("lbSsl.Text", curlang);
                    // Uses the same save, clear, refill and restore pattern as the network combo.
                    // The two SSL entries come back in the same order, so an index of 0 or 1
                    // reselects the same choice and -1 leaves nothing selected.
                    indx = cbSsl.SelectedIndex;
                    cbSsl.Items.Clear();
                    cbSsl.Items.Add(resmgr.GetString("cbSsl.Items", curlang));
                    cbSsl.Items.Add(resmgr.GetString("cbSsl.Items1", curlang));
                    cbSsl.SelectedIndex = indx;

                    cbSslVerify.Text = resmgr.GetString("cbSslVerify.Text", curlang);
                    cbAllowGTaccount.Text = resmgr.GetString("cbAllowGTaccount.Text", curlang);
                    cbDoSignMails.Text = resmgr.GetString("cbDoSignMails.Text", curlang);

                    lbDBRepoType.Text = resmgr.GetString("lbDBRepoType.Text", curlang);
                    lbDBRepoServer.Text = resmgr.GetString("lbDBRepoServer.Text", curlang);
                    lbDBRepoPortNum.Text = resmgr.GetString("lbDBRepoPortNum.Text", curlang);
                    cbDBRepoSSPI.Text = resmgr.GetString("cbDBRepoSSPI.Text", curlang);
                    lbDBRepoLogin.Text = resmgr.GetString("lbDBRepoLogin.Text", curlang);
                    lbDBRepoPwd.Text = resmgr.GetString("lbDBRepoPwd.Text", curlang);
                    lbDBRepoDatabase.Text = resmgr.GetString("lbDBRepoDatabase.Text", curlang);
                    btnDBRepoListdatabase.Text = resmgr.GetString("btnDBRepoListdatabase.Text", curlang);
                    lbDBRepoSchema.Text = resmgr.GetString("lbDBRepoSchema.Text", curlang);
                    lbDBRepoAddConnString.Text = resmgr.GetString("lbDBRepoAddConnString.Text", curlang);
                    btnRepoTest.Text = resmgr.GetString("btnRepoTest.Text", curlang);
                    btnCompact.Text = resmgr.GetString("btnCompact.Text", curlang);
                    btnDropTables.Text = resmgr.GetString("btnDropTables.Text", curlang);
                    btnInitRepo.Text = resmgr.GetString("btnInitRepo.Text", curlang);
                    btnUpgRepo.Text = resmgr.GetString("btnUpgRepo.Text", curlang);
                    btnUsers.Text = resmgr.GetString("btnUsers.Text", curlang);

                    lbDBCliType.Text = resmgr.GetString("lbDBCliType.Text", curlang);
                    lbDBCliServer.Text = resmgr.GetString("lbDBCliServer.Text", curlang);
                    lbDBCliPortNum.Text = resmgr.GetString("lbDBCliPortNum.Text", curlang);
                    cbDBCliSSPI.Text = resmgr.GetString("cbDBCliSSPI.Text", curlang);
                    lbDBCliLogin.Text = resmgr.GetString("lbDBCliLogin.Text", curlang);
                    lbDBCliPwd.Text = resmgr.GetString("lbDBCliPwd.Text", curlang);
                    lbDBCliDatabase.Text = resmgr.GetString("lbDBCliDatabase.Text", curlang);
                    btnDBCliListdatabase.Text = resmgr.GetString("btnDBCliListdatabase.Text", curlang);
                    lbDBCliSchema.Text = resmgr.GetString("lbDBCliSchema.Text", curlang);
                    lbDBCliAddConnString.Text = resmgr.GetString("lbDBCliAddConnString.Text", curlang);
                    btnCliTest.Text = resmgr.GetString("btnCliTest.Text", curlang);


                    lbConsoAddr.Text = resmgr.GetString("lbConsoAddr.Text", curlang);
                    lbSenderConf.Text = resmgr.GetString("lbSenderConf.Text", curlang);
                    lbPollerConf.Text = resmgr.GetString("lbPollerConf.Text", curlang);
                    lbPollingInt.Text = resmgr.GetString("lbPollingInt.Text", curlang);
                    lbMin.Text = resmgr.GetString("lbMin.Text", curlang);
                    lbMaxPollingLogDays.Text = resmgr.GetString("lbMaxPollingLogDays.Text", curlang);
                    lbDays.Text = resmgr.GetString("lbDays.Text", curlang);
                    lbPublishURL.Text = resmgr.GetString("lbPublishURL.Text", curlang);
                    cbUseLocalTimeForSysVars.Text = resmgr.GetString("cbUseLocalTimeForSysVars.Text", curlang);
                    btnPasswordPolicy.Text = resmgr.GetString("btnPasswordPolicy.Text", curlang);

                    LdapServerLbl.Text = resmgr.GetString("LdapServerLbl.Text", curlang);
                    LdapPortLbl.Text = resmgr.GetString("LdapPortLbl.Text", curlang);
                    LdapUserDnLbl.Text = resmgr.GetString("LdapUserDnLbl.Text", curlang);
                    LdapAdminDnLbl.Text = resmgr.GetString("LdapAdminDnLbl.Text", curlang);
                    LdapAdminPwdLbl.Text = resmgr.GetString("LdapAdminPwdLbl.Text", curlang);
                    LdapSearchScopeLbl.Text = resmgr.GetString("LdapSearchScopeLbl.Text", curlang);

                    lbOidcAccesTokenUrl.Text = resmgr.GetString("lbOidcAccesTokenUrl.Text", curlang);
                    lbOidcAuthorizationUrl.Text = resmgr.GetString("lbOidcAuthorizationUrl.Text", curlang);
                    lbOidcClientId.Text = resmgr.GetString("lbOidcClientId.Text", curlang);
                    lbOidcScope.Text = resmgr.GetString("lbOidcScope.Text", curlang);
                    lbOidcProfileUrl.Text = resmgr.GetString("lbOidcProfileUrl.Text", curlang);
                    lbOidcPortalName.Text = resmgr.GetString("lbOidcPortalName.Text", curlang);
                    lbOidcClientSecret.Text = resmgr.GetString("lbOidcClientSecret.Text", curlang);

                    // Restores the LDAP search scope choice in the same way. The rebuilt combo
                    // again holds two entries in a fixed order.
                    indx = cbLdapSearchScope.SelectedIndex;
                    cbLdapSearchScope.Items.Clear();
                    cbLdapSearchScope.Items.Add(resmgr.GetString("cbLdapSearchScope.Items", curlang));
                    cbLdapSearchScope.Items.Add(resmgr.GetString("cbLdapSearchScope.Items1", curlang));
                    cbLdapSearchScope.SelectedIndex = indx;

                    multithreadingGb.Text = resmgr.GetString("multithreadingGb.Text", curlang);
                    PublicationLimitThreadChk.Text = resmgr.GetString("PublicationLimitThreadChk.Text", curlang);
                    PublicationThreadLimitLb.Text = resmgr.GetString("PublicationThreadLimitLb.Text", curlang);

                    lbGtOnlineUrl.Text = resmgr.GetString("lbGtOnlineUrl.Text", curlang);
                    lbPermanentAccessToken.Text = resmgr.GetString("lbPermanentAccessToken.Text", curlang);
                    lbOrganizationId.Text = resmgr.GetString("lbOrganizationId.Text", curlang); ;

                    // Both resource managers are released only after the last caption has been
                    // read from them.
                    dyrsresmgr.ReleaseAllResources();

                    resmgr.ReleaseAllResources();

                    // Each language item is checked when its Tag equals Lang, so the check mark
                    // follows the language that was just applied.
                    tsmiUIFrench.Checked = (Lang == tsmiUIFrench.Tag.ToString());
                    tsmiUIEnglish.Checked = (Lang == tsmiUIEnglish.Tag.ToString());

                    // Non-admin users get "..." appended to these four captions. This has to
                    // happen after the reload, which has just reset the captions, so the suffix
                    // appears once instead of being added again on every switch.
                    if (!UserIsAdmin)
                    {
                        btnTrust.Text = btnTrust.Text + "...";
                        tsmiServiceRemove.Text = tsmiServiceRemove.Text + "...";
                        tsmiServiceStart.Text = tsmiServiceStart.Text + "...";
                        tsmiServiceStop.Text = tsmiServiceStop.Text + "...";
                    }

                    LangSwitching = false;
                }
            }
        }

        /// <summary>
        /// The about dialog receives DaysLeft, and the using block disposes the dialog once it
        /// closes.
        /// </summary>
        private void tsmiAbout_Click(object sender, EventArgs e)
        {
            using (frmAbout f = new frmAbout(DaysLeft))
            {
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Runs just before the context menu appears. With exactly one selected item, it queries
        /// that instance's service status, updates the item's image to match, and derives from both
        /// which service items are visible and enabled. Any other selection count hides and
        /// disables all of them.
        /// </summary>
        private void cmsMain_Opening(object sender, CancelEventArgs e)
        {
            if (lvMain.SelectedItems.Count == 1)
            {
                // The wait cursor covers the service query and the lock probe, and the saved
                // cursor is put back before the menu can open or be cancelled.
                Cursor curcur = SetWaitCursor();
                int status = IsServiceInstalledAndRunning(lvMain.Items[lvMain.SelectedIndices[0]].Text);
                switch (status)
                {
                    // For status 0 or 1, the image depends on a lock probe. If LockUnlockGt(name,
                    // true) succeeds, the image becomes 0 and the lock is released at once with
                    // false. If it fails, the image becomes 2.
                    case 0:
                    case 1:
                        if (LockUnlockGt(lvMain.Items[lvMain.SelectedIndices[0]].Text, true))
                        {
                            if (lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex != 0) lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex = 0;
                            LockUnlockGt(lvMain.Items[lvMain.SelectedIndices[0]].Text, false);
                        }
                        else
                        {
                            if (lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex != 2) lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex = 2;
                        }
                        break;
                    // Statuses 2, 3 and 5 to 7 map to image 1, and status 4 maps to image 3. A
                    // status outside 0 to 7 leaves the image as it was. Each branch writes the
                    // image only when it differs from the current one.
                    case 2:
                    case 3:
                        if (lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex != 1) lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex = 1;
                        break;
                    case 4:
                        if (lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex != 3) lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex = 3;
                        break;
                    case 5:
                    case 6:
                    case 7:
                        if (lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex != 1) lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex = 1;
                        break;
                }
                // Within statuses 0 to 7, inststartok can be true only for status 0 or 1 with a
                // successful lock probe, because every other branch sets an image other than 0.
                bool inststartok = (lvMain.Items[lvMain.SelectedIndices[0]].ImageIndex == 0);
                // sep records whether any of the start, console-start or stop items above the
                // separators is visible. The separators and the cancel test below both depend on
                // it.
                bool sep = false;
                // For statuses 0 to 7, start is visible only for status 1, because higher statuses
                // have just set an image other than 0.
                tsmiServiceStart.Visible = ((status > 0) && inststartok);
                if ((status > 0) && inststartok) sep = true;
                // Console start needs the server executable, inststartok, and Control as the only
                // modifier held when the menu opens. ModifierKeys is compared for equality, so
                // Ctrl+Shift does not count.
                tsmiConsoleStart.Visible = (GTSFound && inststartok && (ModifierKeys == Keys.Control));
                if (!sep && (GTSFound && inststartok && (ModifierKeys == Keys.Control))) sep = true;
                tsmiServiceStop.Visible = (status > 0);
                if (!sep && (status > 0)) sep = true;
                // Stop is visible for any positive status but enabled only for status 4. For
                // example, status 2 shows a disabled stop item. Both start and stop also require
                // iCheck to be 0, and start additionally requires InstCheckOk.
                tsmiServiceStart.Enabled = ((status == 1) && (iCheck == 0) && (InstCheckOk));
                tsmiServiceStop.Enabled = ((status == 4) && (iCheck == 0));
                // Install is offered only for status 0 and remove only for status 1. Both need the
                // server executable and inststartok, and install is enabled only when iCheck is 0
                // and InstCheckOk is set.
                tsmiServiceInstall.Visible = ((status == 0) && GTSFound) && inststartok;
                tsmiServiceInstall.Enabled = ((status == 0) && GTSFound) && inststartok && (iCheck == 0) && (InstCheckOk);
                tsmiServiceRemove.Visible = ((status == 1) && GTSFound) && inststartok;
                tsmiServiceRemove.Enabled = ((status == 1) && GTSFound) && inststartok;
                // tsSep1 is shown only when the start/stop group and the install/remove group are
                // both visible, so it always has items on both sides.
                tsSep1.Visible = (sep && (((status == 0) || (status == 1)) && GTSFound) && inststartok);
                // Properties is hidden when the selected item is the instance already open in the
                // editor.
                tsmiProperties.Visible = (EditedInstIndx != lvMain.SelectedIndices[0]);
                // tsSep2 is shown when something above it is visible and Properties is shown below
                // it.
                tsSep2.Visible = ((sep || (((status == 0) || (status == 1)) && GTSFound) && inststartok) && (EditedInstIndx != lvMain.SelectedIndices[0]));
                Cursor.Current = curcur;
                // If the start/stop group, the install/remove group and Properties would all be
                // hidden, opening is cancelled so no empty menu appears.
                if (
                    (
                        !sep &&
                        !(
                            ((status == 0) || (status == 1)) &&
                            GTSFound &&
                            inststartok
                        )
                    )
                    && (EditedInstIndx == lvMain.SelectedIndices[0])
                )
                {
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                // Without exactly one selected item every service entry is hidden and disabled,
                // and e.Cancel is left unset here.
                tsmiServiceStart.Visible = false;
                tsmiServiceStart.Enabled = false;
                tsmiConsoleStart.Visible = false;
                tsmiConsoleStart.Enabled = false;
                tsmiServiceStop.Visible = false;
                tsmiServiceStop.Enabled = false;
                tsSep1.Visible = false;
                tsmiServiceInstall.Visible = false;
                tsmiServiceInstall.Enabled = false;
                tsmiServiceRemove.Visible = false;
                tsmiServiceRemove.Enabled = false;
                tsSep2.Visible = false;
                tsmiProperties.Visible = false;
            }
        }

        /// <summary>
        /// Starts the selected instance's service. If that instance is open in the editor with
        /// unsaved changes, the user chooses first. Yes saves, and the start happens only if
        /// SaveInst returns true. No reloads the instance through LoadInstance and re-runs
        /// CheckLicense before starting. Cancel aborts.
        /// </summary>
        private void tsmiServiceStart_Click(object sender, EventArgs e)
        {
            if (lvMain.SelectedItems.Count == 1)
            {
                bool endok = true;
                if ((EditedInstName != "") && InstModifyed && EditedInstIndx == lvMain.SelectedIndices[0])
                {
                    ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                    switch (MessageBox.Show(string.Format(resmgr.GetString("strInstModedSaveBefStart"), EditedInstName), MsgBCap, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning))
                    {
                        case DialogResult.Yes:
                            endok = SaveInst();
                            break;
                        case DialogResult.Cancel:
                            endok = false;
                            break;
                        case DialogResult.No:
                            LoadInstance(lvMain.SelectedIndices[0]);
                            CheckLicense();
                            break;
                    }
                    resmgr.ReleaseAllResources();
                }
                // endok stays true when no prompt was needed, so an unmodified instance is started
                // directly.
                if (endok) StartGTServerService(lvMain.Items[lvMain.SelectedIndices[0]].Text);
            }
        }

        /// <summary>
        /// Launches the server executable for the selected instance with "-c" and the instance
        /// name. For example, instance "Prod" gives the arguments "-c Prod". The handler returns
        /// right after Start without waiting for the process.
        /// </summary>
        private void tsmiConsoleStart_Click(object sender, EventArgs e)
        {
            if (lvMain.SelectedItems.Count == 1)
            {
                string inst = lvMain.Items[lvMain.SelectedIndices[0]].Text;

                string parameters = "-c " + inst;

                ProcessStartInfo processInfo = new ProcessStartInfo(sGTServerFile, parameters);
                Process ExeProcess = new Process() { StartInfo = processInfo };
                ExeProcess.Start();
            }
        }

        /// <summary>
        /// Stopping is delegated to StopGTServerService with the selected item's caption as the
        /// instance name.
        /// </summary>
        private void tsmiServiceStop_Click(object sender, EventArgs e)
        {
            if (lvMain.SelectedItems.Count == 1)
            {
                StopGTServerService(lvMain.Items[lvMain.SelectedIndices[0]].Text);
            }
        }

        /// <summary>
        /// Installs the server as a service. After frmServiceProp is confirmed, it builds a command
        /// line for the server executable, runs it and waits for it to finish, then maps the exit
        /// code to a message. The request is run elevated when the user is not an administrator.
        /// </summary>
        private void tsmiServiceInstall_Click(object sender, EventArgs e)
        {
            if (GTSFound && (lvMain.SelectedItems.Count == 1))
            {
                using (frmServiceProp f = new frmServiceProp())
                {
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        Cursor curcur = SetWaitCursor();
                        string exepath = sGTServerFile;
                        string instcnx = lvMain.Items[lvMain.SelectedIndices[0]].Text;
                        string param = "";
                        // The command line starts with "-ia" when autostart is checked and "-i"
                        // otherwise. For example, instance "Prod" without autostart, under
                        // LocalSystem, gives: -i Prod -d="<localized description>" -l="GT Prod".
                        if (f.cbAutostart.Checked)
                        {
                            param = "-ia " + instcnx;
                        }
                        else
                        {
                            param = "-i " + instcnx;
                        }
                        ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                        param += " -d=\"" + resmgr.GetString("strServDesc") + "\"";
                        param += string.Format(" -l=\"GT {0}\"", instcnx);
                        // For an account other than LocalSystem, double quotes are removed from
                        // the login so the value stays inside the quoted -a argument. The password
                        // is passed through EncryptionHelper.Encrypt before it is appended after
                        // -px=.
                        if (!f.rbLocalSystem.Checked) param = param + " -a=\"" + f.tbLogin.Text.Replace("\"", "") + "\" -px=" + EncryptionHelper.Encrypt(f.tbPwd.Text);
                        ProcessStartInfo psi = new ProcessStartInfo(exepath, param);
                        Process p = new Process();
                        // The "runas" verb requests elevation for non-admin users. If the start
                        // fails, ErrorDialog shows the system error dialog parented to this form.
                        psi.WindowStyle = ProcessWindowStyle.Minimized;
                        psi.CreateNoWindow = true;
                        if (!UserIsAdmin) psi.Verb = "runas";
                        psi.ErrorDialog = true;
                        psi.ErrorDialogParentHandle = this.Handle;
                        p.StartInfo = psi;
                        // exitcode starts at -1, so a start that throws, for instance when
                        // elevation is refused, ends in the default branch with the exception text
                        // in errmsg.
                        int exitcode = -1;
                        string errmsg = "";
                        try
                        {
                            p.Start();
                            // WaitForExit blocks the UI thread until the installer ends, and the
                            // wait cursor stays up for that whole time.
                            p.WaitForExit();

                            exitcode = p.ExitCode;
                            p.Close();
                        }
                        catch (Exception ex)
                        {
                            errmsg = ex.Message;
                        }
                        Cursor.Current = curcur;
                        // Exit code 0 gives an information box, and codes 21, 23 and 30 each give
                        // their own warning. Every other code, including the initial -1, is an
                        // error: strInstServKO2 wraps the caught exception text if there is one,
                        // and the plain strInstServKO is used if not.
                        switch (exitcode)
                        {
                            case 0:
                                MessageBox.Show(string.Format(resmgr.GetString("strServInsted"), instcnx), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            case 21:
                                MessageBox.Show(resmgr.GetString("strServInsted1"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;
                            case 23:
                                MessageBox.Show(string.Format(resmgr.GetString("strServInsted2"), instcnx), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;
                            case 30:
                                MessageBox.Show(string.Format(resmgr.GetString("strServInsted3"), instcnx), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                break;
                            default:
                                if (errmsg == "")
                                {
                                    errmsg = resmgr.GetString("strInstServKO");
                                }
                                else
                                {
                                    errmsg = string.Format(resmgr.GetString("strInstServKO2"), errmsg);
                                }
                                MessageBox.Show(errmsg, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                break;
                        }
                        resmgr.ReleaseAllResources();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected instance's service through RemoveService. Only administrators are
        /// asked to confirm first, and non-admins go straight to the removal. Result 0 and result
        /// 22 each show their own information message, and any other value shows an error that
        /// includes RemoveService's text when it supplied one.
        /// </summary>
        private void tsmiServiceRemove_Click(object sender, EventArgs e)
        {
            string errmsg = "";
            if (GTSFound && (lvMain.SelectedItems.Count == 1))
            {
                ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                if (UserIsAdmin)
                {
                    if (MessageBox.Show(resmgr.GetString("strServUninstConf"), MsgBCap, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    {
                        // Cancelling the confirmation releases the resource manager before
                        // returning, so no path leaves it unreleased.
                        resmgr.ReleaseAllResources();
                        return;
                    }
                }
                Cursor curcur = SetWaitCursor();
                string instcnx = lvMain.Items[lvMain.SelectedIndices[0]].Text;
                int res = RemoveService(instcnx, out errmsg);
                Cursor.Current = curcur;
                switch (res)
                {
                    case 0:
                        MessageBox.Show(resmgr.GetString("strServUninsted"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    case 22:
                        MessageBox.Show(string.Format(resmgr.GetString("strServUninsted2"), instcnx), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                    default:
                        if (errmsg == "")
                        {
                            errmsg = resmgr.GetString("strServUninstKO");
                        }
                        else
                        {
                            errmsg = string.Format(resmgr.GetString("strServUninstKO2"), errmsg);
                        }
                        MessageBox.Show(errmsg, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                }
                resmgr.ReleaseAllResources();
            }
        }

    }
}
