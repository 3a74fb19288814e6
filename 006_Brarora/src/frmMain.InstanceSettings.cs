/*
 * Loads one server instance's settings from its configuration object into the detail panel, and
 * writes the edited controls back to that configuration, its Env.xml file and the list view.
 * LoadInstance is called with a list index and records EditedInstIndx and EditedInstName. SaveInst
 * later uses those two fields to find the same InstList entry, folder under BaseDir and list row.
 * The two methods must agree on how each setting maps to a control: flag positions for log levels,
 * combo indexes for network interface, SSL and LDAP scope, empty strings for default directories,
 * and encrypted passwords. The remaining handlers edit directory and certificate fields, and run
 * certificate checks and trust installation through Certificates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using Soldebex.GT;
using Soldebex.GT.Database;
using static Soldebex.GT.Logs;
using System.ServiceProcess;

namespace Brarora
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Fills the detail panel from InstList[AInstindx].Config. The panel and instance menus are
        /// hidden first and shown again only at the end of the try block. Any exception therefore
        /// leaves them hidden and reports strInstLoadKO with the exception text, after the resource
        /// manager is released.
        /// </summary>
        private void LoadInstance(int AInstindx)
        {
            // Stays empty on success; it is checked after the try block to decide whether to show
            // the error box.
            string sErr = "";
            GTEnvConfig cConfig;
            DB.DBParams cParamsRepo, cParamsCli;
            string conString;
            // Out targets for ParseConString, reused by both the repository and the client blocks
            // below.
            string strServerName = "";
            int intServerPortNum = 0;
            string strDBLogin = "";
            string strDBPassword = "";
            string strDatabase = "";

            // Cacher panel détails et menus instance
            gbDet.Visible = false;
            tsmiSaveConf.Visible = false;
            tsmiReloadConf.Visible = false;
            tsmiDelConf.Visible = false;
            tsmiExploreDir.Visible = false;
            btnUpgRepo.Visible = false;
            // A fresh manager over the Brarora.WiFoStrings resources is created on each call and
            // released before the method returns, on both the success and the failure path.
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

            try
            {
                // Charger infos de l'instance
                EditedInstIndx = AInstindx;
                // Both fields live on the form, so SaveInst, the menu captions and the
                // default-directory lookups all refer to the instance last loaded here.
                EditedInstName = lvMain.Items[EditedInstIndx].Text;

                // Afficher instance dans panel
                nudPortNum.Value = new decimal(3000);
                // These stay hidden until the certificate check below runs. On load the trust
                // button stays hidden even when the check returns 1; only SaveInst, the file
                // picker and the SSL check show it.
                btnDisplayCertInfo.Visible = false;
                btnTrust.Visible = false;
                // The caption is the strInstDet format string with the instance name at position
                // {0}.
                gbDet.Text = string.Format(ResManager.GetString("strInstDet"), EditedInstName);

                cConfig = InstList[EditedInstIndx].Config;

                // Setting NumericUpDown.Value outside its Minimum..Maximum throws
                // ArgumentOutOfRangeException. A stored port or timeout outside the control's
                // range therefore sends the whole load into the catch block, unlike the log limits
                // below, which fall back to defaults.
                nudPortNum.Value = cConfig.ServerPort;
                nudReadTimeout.Value = cConfig.TcpReadTimeout;
                nudWriteTimeout.Value = cConfig.TcpWriteTimeout;
                if (cConfig.ServerInterface == null || cConfig.ServerInterface == "")
                {
                    cbNetworkInterface.SelectedIndex = 0;
                }
                else if (cConfig.ServerInterface == "::")
                {
                    // On a dual-stack OS, major version 6 or above selects index 2 and older
                    // versions index 1. Without dual-stack support the localized strAllIntV6 text
                    // is set directly, and SaveInst matches it back to "::".
                    if (System.Net.Sockets.Socket.OSSupportsIPv6 && System.Net.Sockets.Socket.OSSupportsIPv4)
                    {
                        // OSVersion.Version.Major.0 == 10 Windows10, 6 Windows8, 5 Windows 7 or Xp
                        if (Environment.OSVersion.Version.Major >= 6)
                        {
                            cbNetworkInterface.SelectedIndex = 2;
                        }
                        else
                        {
                            cbNetworkInterface.SelectedIndex = 1;
                        }
                    }
                    else
                    {
                        cbNetworkInterface.Text = ResManager.GetString("strAllIntV6");
                    }
                }
                else if (cConfig.ServerInterface == "0.0.0.0")
                {
                    // Same scheme shifted down by one: index 1 on major version 6 or above, index
                    // 0 on older dual-stack systems, otherwise the strAllIntV4 text.
                    if (System.Net.Sockets.Socket.OSSupportsIPv6 && System.Net.Sockets.Socket.OSSupportsIPv4)
                    {
                        if (Environment.OSVersion.Version.Major >= 6)
                        {
                            cbNetworkInterface.SelectedIndex = 1;
                        }
                        else
                        {
                            cbNetworkInterface.SelectedIndex = 0;
                        }
                    }
                    else
                    {
                        cbNetworkInterface.Text = ResManager.GetString("strAllIntV4");
                    }
                }
                else
                {
                    cbNetworkInterface.Text = cConfig.ServerInterface;
                }
                // An empty stored directory shows the per-instance default path from
                // GTEnvironment. SaveInst stores "" again when the text still equals that default,
                // so defaults keep following the instance name.
                tbDirLog.Text = string.IsNullOrEmpty(cConfig.Dirs.LogDir) ? GTEnvironment.GetDefaultLogDir(EditedInstName) : cConfig.Dirs.LogDir;
                tbDirRestit.Text = string.IsNullOrEmpty(cConfig.Dirs.DefRestitDir) ? GTEnvironment.GetDefaultRestitDir(EditedInstName) : cConfig.Dirs.DefRestitDir;
                tbDirTmp.Text = string.IsNullOrEmpty(cConfig.Dirs.TmpDir) ? GTEnvironment.GetDefaultTmpDir(EditedInstName) : cConfig.Dirs.TmpDir;
                cbCertificate.Checked = false;
                cbDoSignMails.Checked = false;
                // Only SslProtocols.Tls selects index 1; every other stored protocol, None
                // included, shows index 0.
                cbSsl.SelectedIndex = 0;
                if (cConfig.SslProtocol == System.Security.Authentication.SslProtocols.Tls)
                {
                    cbSsl.SelectedIndex = 1;
                }
                tbCertFile.Text = cConfig.CertFile;
                // Cleared first, so a failed decryption leaves the field blank instead of the
                // previous instance's password.
                tbCertPwd.Text = "";
                // CertPwd holds the form written by SaveInst through EncryptionHelper.Encrypt; any
                // exception from Decrypt is swallowed.
                if (cConfig.CertPwd != "")
                {
                    try
                    {
                        tbCertPwd.Text = EncryptionHelper.Decrypt(cConfig.CertPwd);
                    }
                    catch { }
                }
                cbSslVerify.Checked = cConfig.SslVerify;
                // The check's message lands in conString, which is overwritten further down, so
                // only the returned code is used here. A result of 0 or more shows the details
                // button, the same rule used by SaveInst and the SSL check.
                int iCertRes = Certificates.CheckCert(tbCertFile.Text, tbCertPwd.Text, out conString);
                btnDisplayCertInfo.Visible = iCertRes >= 0;
                // The certificate box is ticked whenever a file or a password is present, and mail
                // signing is loaded only in that case; otherwise both stay unticked from the reset
                // above.
                if (tbCertFile.Text != "" || tbCertPwd.Text != "")
                {
                    cbCertificate.Checked = true;
                    cbDoSignMails.Checked = cConfig.DoSignMails;
                }
                // The checklist positions are fixed: 5 is Debug, 6 is Timings and 7 is Tcp.
                // SaveInst reads the same positions, so reordering the list items means changing
                // both methods.
                clbLogLevel.SetItemChecked(IDX_LL_ERR, ((cConfig.LogLevel & LogLevel.Error) == LogLevel.Error));
                clbLogLevel.SetItemChecked(IDX_LL_WARN, ((cConfig.LogLevel & LogLevel.Warning) == LogLevel.Warning));
                clbLogLevel.SetItemChecked(IDX_LL_INFO, ((cConfig.LogLevel & LogLevel.Info) == LogLevel.Info));
                clbLogLevel.SetItemChecked(IDX_LL_CMD, ((cConfig.LogLevel & LogLevel.Cmd) == LogLevel.Cmd));
                clbLogLevel.SetItemChecked(IDX_LL_SQL, ((cConfig.LogLevel & LogLevel.SQL) == LogLevel.SQL));
                clbLogLevel.SetItemChecked(IDX_LL_TIME, ((cConfig.LogLevel & LogLevel.Timings) == LogLevel.Timings));
                clbLogLevel.SetItemChecked(IDX_LL_TCP, ((cConfig.LogLevel & LogLevel.Tcp) == LogLevel.Tcp));
                clbLogLevel.SetItemChecked(IDX_LL_DBG, ((cConfig.LogLevel & LogLevel.Debug) == LogLevel.Debug));

                // Same positions and bits, read from EventLogLevel, so the file log level and the
                // event log level are edited independently.
                clbEventLogLevel.SetItemChecked(IDX_LL_ERR, ((cConfig.EventLogLevel & LogLevel.Error) == LogLevel.Error));
                clbEventLogLevel.SetItemChecked(IDX_LL_WARN, ((cConfig.EventLogLevel & LogLevel.Warning) == LogLevel.Warning));
                clbEventLogLevel.SetItemChecked(IDX_LL_INFO, ((cConfig.EventLogLevel & LogLevel.Info) == LogLevel.Info));
                clbEventLogLevel.SetItemChecked(IDX_LL_CMD, ((cConfig.EventLogLevel & LogLevel.Cmd) == LogLevel.Cmd));
                clbEventLogLevel.SetItemChecked(IDX_LL_SQL, ((cConfig.EventLogLevel & LogLevel.SQL) == LogLevel.SQL));
                clbEventLogLevel.SetItemChecked(IDX_LL_TIME, ((cConfig.EventLogLevel & LogLevel.Timings) == LogLevel.Timings));
                clbEventLogLevel.SetItemChecked(IDX_LL_TCP, ((cConfig.EventLogLevel & LogLevel.Tcp) == LogLevel.Tcp));
                clbEventLogLevel.SetItemChecked(IDX_LL_DBG, ((cConfig.EventLogLevel & LogLevel.Debug) == LogLevel.Debug));

                // An out-of-range stored count falls back to 32 files, and an out-of-range size to
                // 1024, instead of throwing. If the control's Minimum were 1, a stored 0 would
                // show 32.
                if (cConfig.LogsMaxFiles <= nudLogMax.Maximum && cConfig.LogsMaxFiles >= nudLogMax.Minimum)
                {
                    nudLogMax.Value = cConfig.LogsMaxFiles;
                }
                else
                {
                    nudLogMax.Value = new decimal(32);
                }
                if (cConfig.LogsMaxSizeKo <= nudLogSize.Maximum && cConfig.LogsMaxSizeKo >= nudLogSize.Minimum)
                {
                    nudLogSize.Value = cConfig.LogsMaxSizeKo;
                }
                else
                {
                    nudLogSize.Value = new decimal(1024);
                }

                // Lecture des paramètres de BD repository
                cParamsRepo = cConfig.calDBParams;
                // Cleared first so that nothing stays selected when no item's Name() equals the
                // stored TypeName; SaveInst then refuses to save because dbRepo is null.
                cbDBRepoType.SelectedItem = null;
                foreach (DBServer item in cbDBRepoType.Items)
                {
                    if (item.Name() == cParamsRepo.TypeName)
                    {
                        cbDBRepoType.SelectedItem = item;
                        cbDBRepoSSPI.Checked = cParamsRepo.IntegratedSecurity;
                        // With integrated security the stored connection string is parsed as is.
                        // Otherwise the decrypted password is appended as ";Password=..." so that
                        // ParseConString can return it in strDBPassword along with the other
                        // parts.
                        if (cParamsRepo.IntegratedSecurity)
                        {
                            conString = cParamsRepo.ConnectionString;
                        }
                        else
                        {
                            conString = cParamsRepo.ConnectionString
                                        + string.Format(";{0}={1}", "Password", EncryptionHelper.Decrypt(cParamsRepo.Password));
                        }
                        cbDBRepoSchema.Text = cParamsRepo.Schema;
                        // The fields are blanked and the port set to 1 before parsing, so a failed
                        // parse leaves these values instead of the previous instance's.
                        cbDBRepoServer.Text = "";
                        nudDBRepoPortNum.Value = 1;
                        tbDBRepoLogin.Text = "";
                        tbDBRepoPwd.Text = "";
                        cbDBRepoDatabase.Text = "";
                        tbDBRepoAddConnString.Text = cParamsRepo.AddConnectionString;

                        // On success the parsed server, port and database fill the fields, plus
                        // login and password when integrated security is off. On failure
                        // integrated security is unticked and the schema cleared, while the extra
                        // connection string set above is kept.
                        if (item.ParseConString(conString, out strServerName, out intServerPortNum, out strDBLogin, out strDBPassword, out strDatabase)) //(*)
                        {
                            cbDBRepoServer.Text = strServerName;
                            nudDBRepoPortNum.Value = intServerPortNum;
                            if (!cParamsRepo.IntegratedSecurity)
                            {
                                tbDBRepoLogin.Text = strDBLogin;
                                tbDBRepoPwd.Text = strDBPassword;
                            }
                            cbDBRepoDatabase.Text = strDatabase;
                        }
                        else
                        {
                            cbDBRepoSSPI.Checked = false;
                            cbDBRepoSchema.Text = "";
                        }
                        // Stops at the first item whose name matches.
                        break;
                    }
                }

                // Lecture des paramètres de BD client
                cParamsCli = cConfig.cliDBParams;
                // Same logic as the repository block, applied to cliDBParams and the cbDBCli
                // controls; no match leaves dbCli null in SaveInst.
                cbDBCliType.SelectedItem = null;
                foreach (DBServer item in cbDBCliType.Items)
                {
                    if (item.Name() == cParamsCli.TypeName)
                    {
                        cbDBCliType.SelectedItem = item;
                        cbDBCliSSPI.Checked = cParamsCli.IntegratedSecurity;
                        if (cParamsCli.IntegratedSecurity)
                        {
                            conString = cParamsCli.ConnectionString;
                        }
                        else
                        {
                            conString = cParamsCli.ConnectionString
                                        + string.Format(";{0}={1}", "Password", EncryptionHelper.Decrypt(cParamsCli.Password));
                        }
                        cbDBCliSchema.Text = cParamsCli.Schema;
                        tbDBCliAddConnString.Text = cParamsCli.AddConnectionString;
                        cbDBCliServer.Text = "";
                        nudDBCliPortNum.Value = 1;
                        tbDBCliLogin.Text = "";
                        tbDBCliPwd.Text = "";
                        cbDBCliDatabase.Text = "";

                        if (item.ParseConString(conString, out strServerName, out intServerPortNum, out strDBLogin, out strDBPassword, out strDatabase)) //(*)
                        {
                            cbDBCliServer.Text = strServerName;
                            nudDBCliPortNum.Value = intServerPortNum;
                            if (!cParamsCli.IntegratedSecurity)
                            {
                                tbDBCliLogin.Text = strDBLogin;
                                tbDBCliPwd.Text = strDBPassword;
                            }
                            cbDBCliDatabase.Text = strDatabase;
                        }
                        else
                        {
                            cbDBCliSSPI.Checked = false;
                            cbDBCliSchema.Text = "";
                        }
                        break;
                    }
                }

                // Mails
                tbConsoAddr.Text = cConfig.Mails.ConsoAddress;
                // Sender and Poller may be null, and only their ClassName() is shown; SaveInst
                // does not write these two fields back.
                tbSenderConf.Text = (cConfig.Mails.Sender != null) ? cConfig.Mails.Sender.ClassName() : "";
                tbPollerConf.Text = (cConfig.Mails.Poller != null) ? cConfig.Mails.Poller.ClassName() : "";
                cbUseLocalTimeForSysVars.Checked = cConfig.UseLocalTimeForSysVars;
                // Values at or below the control's Minimum, including 0 or negatives, are clamped
                // to Minimum. Values above Maximum are not checked and would throw into the catch
                // block.
                if (cConfig.Mails.PollingInterval <= nudPollingInt.Minimum)
                {
                    nudPollingInt.Value = nudPollingInt.Minimum;
                }
                else
                {
                    nudPollingInt.Value = cConfig.Mails.PollingInterval;
                }

                if (cConfig.Mails.MaxPollingLogDays <= nudMaxPollingLogDays.Minimum)
                {
                    nudMaxPollingLogDays.Value = nudMaxPollingLogDays.Minimum;
                }
                else
                {
                    nudMaxPollingLogDays.Value = cConfig.Mails.MaxPollingLogDays;
                }

                // Serveur de publication
                if (cConfig.Publishs.PublishURL == null)
                {
                    // A null URL shows blank with new web mode off. SaveInst turns an empty text
                    // back into null and also stores NewWebMode as false.
                    tbPublishURL.Text = "";
                    cbNewWebMode.Checked = false;
                }
                else
                {
                    tbPublishURL.Text = cConfig.Publishs.PublishURL;
                    cbNewWebMode.Checked = cConfig.Publishs.NewWebMode;
                }

                // Authentication LDAP / OpenID Connect
                rbAuthNone.Checked = cConfig.Auth.Type == GTEnvConfig.CAuthentication.AuthType.NONE;
                // Only the radio matching Auth.Type is ticked, so any other type leaves all three
                // unticked and SaveInst would then store NONE.
                rbAuthLDAP.Checked = cConfig.Auth.Type == GTEnvConfig.CAuthentication.AuthType.LDAP;
                rbAuthOAuth.Checked = cConfig.Auth.Type == GTEnvConfig.CAuthentication.AuthType.OAUTH;

                // LDAP
                textBoxLDAP.Text = cConfig.Auth.LdapUrl;
                textBoxLDAPUserDN.Text = cConfig.Auth.LdapUserDN;
                textBoxLDAPUsernameAttr.Text = cConfig.Auth.LdapUsernameAttribute;
                textBoxLDAPAdminDN.Text = cConfig.Auth.LdapAdminDN;
                // SaveInst stores this password encrypted. Unlike the certificate password, a
                // decryption exception here is not caught and aborts the load.
                textBoxLDAPAdminPwd.Text = EncryptionHelper.Decrypt(cConfig.Auth.LdapAdminPwd);
                spinboxLDAPPort.Value = cConfig.Auth.LdapPort;
                checkBoxLDAPSSL.Checked = cConfig.Auth.LdapSsl;
                // OneLevel maps to index 0 and Subtree to index 1. Base or any other scope also
                // shows index 0, so saving afterwards writes OneLevel.
                switch (cConfig.Auth.LdapSearchScope)
                {
                    case System.DirectoryServices.Protocols.SearchScope.OneLevel:
                        cbLdapSearchScope.SelectedIndex = 0;
                        break;
                    case System.DirectoryServices.Protocols.SearchScope.Subtree:
                        cbLdapSearchScope.SelectedIndex = 1;
                        break;
                    default:
                        cbLdapSearchScope.SelectedIndex = 0;
                        break;
                }

                // OpenID Connect/OAuth
                tbAccessTokenUrl.Text = cConfig.Auth.OidcAccessTokenUrl;
                tbAuthUrl.Text = cConfig.Auth.OidcAuthorizationUrl;
                tbClientID.Text = cConfig.Auth.OidcClientIdentifier;
                tbProfileUrl.Text = cConfig.Auth.OidcProfileUrl;
                tbScope.Text = cConfig.Auth.OidcScope;
                tbOidcPortalName.Text = cConfig.Auth.OidcPortalName;
                tbOidcClientSecret.Text = cConfig.Auth.OidcClientSecret;

                // This option only shows when LDAP or OAuth is ticked, as set a few lines below.
                cbAllowGTaccount.Checked = cConfig.Auth.AllowGTLogon;

                LDAPPanel.Enabled = rbAuthLDAP.Checked;
                LDAPPanel.Visible = rbAuthLDAP.Checked;
                OIDCPanel.Enabled = rbAuthOAuth.Checked;
                OIDCPanel.Visible = rbAuthOAuth.Checked;
                cbAllowGTaccount.Visible = rbAuthLDAP.Checked | rbAuthOAuth.Checked;

                // performances
                PublicationLimitThreadChk.Checked = cConfig.Performances.IsPublicationThreadLimited;
                // When the limit is off the spinner is not touched and keeps its previous value.
                // SaveInst likewise writes PublicationThreadLimit only when the box is ticked.
                if (cConfig.Performances.IsPublicationThreadLimited)
                {
                    publictionThreadLimitSpin.Value = cConfig.Performances.PublicationThreadLimit;
                }

                // GTOnline
                tbGTOnlineUrl.Text = cConfig.GtOnline.gtOnlineUrl;
                tbPermanentAccessToken.Text = cConfig.GtOnline.internalPermanentAccessToken;
                tbOrganizationId.Text = cConfig.GtOnline.organizationId;

            
                // Sub-item 1 of the row holds the instance's XML text. It is UTF-8 encoded into a
                // stream and loaded into EnvXml, which SaveInst later writes out as BakEnv.xml
                // before overwriting Env.xml.
                MemoryStream mstream = new MemoryStream(Encoding.UTF8.GetBytes(lvMain.Items[EditedInstIndx].SubItems[1].Text));
                EnvXml.Load(mstream);
                mstream.Dispose();

                // Montrer panel détails et menu instance
                gbDet.Visible = true;
                tsmiSaveConf.Text = string.Format(ResManager.GetString("strInstSave"), EditedInstName);
                // Save and delete are enabled only when iCheck is zero; reload starts disabled.
                tsmiSaveConf.Enabled = iCheck == 0;
                tsmiReloadConf.Text = string.Format(ResManager.GetString("strInstReload"), EditedInstName);
                tsmiReloadConf.Enabled = false;
                tsmiDelConf.Text = string.Format(ResManager.GetString("strInstDel"), EditedInstName);
                tsmiDelConf.Enabled = iCheck == 0;
                tsmiExploreDir.Enabled = true;
                tsmiSaveConf.Visible = true;
                tsmiReloadConf.Visible = true;
                tsmiDelConf.Visible = true;
                tsmiExploreDir.Visible = true;
                // Cleared last, after every control above has been assigned, so the freshly loaded
                // instance counts as unmodified.
                InstModifyed = false;
            }
            catch (Exception err)
            {
                // Any failure in the block lands here. EditedInstIndx and EditedInstName keep
                // whatever was assigned before the failure, even though the panel stays hidden.
                sErr = string.Format(ResManager.GetString("strInstLoadKO"), EditedInstName, err.Message);
            }
            // Released before any message box, so the manager is freed on both paths.
            ResManager.ReleaseAllResources();

            // Montrer message erreur (*)
            if (sErr != "")
            {
                MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Validates the certificate and database type choices, then locks the instance with
        /// LockUnlockGt and copies every control into the instance's GTEnvConfig. It then writes
        /// Env.xml, rereads it into the list row and EnvXml, and restarts the row's UDP listener on
        /// the saved port. Returns true only when all of this succeeds. Errors are shown in a
        /// message box, except that a missing database type or an empty instance name returns false
        /// silently.
        /// </summary>
        private bool SaveInst()
        {
            bool bRes = false;
            bool bCheck = false;
            string sErr = "";
            GTEnvConfig cConfig;
            DBServer dbRepo = null;
            DBServer dbCli = null;

            btnDisplayCertInfo.Visible = false;
            btnTrust.Visible = false;
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            // Without a certificate the check passes; with one, only a CheckCert result of 0
            // passes. A result of 1 leaves the trust button visible and its message in sErr. Any
            // other failure with no message falls back to strCertNeededToSSL.
            if (!cbCertificate.Checked)
            {
                bCheck = true;
            }
            else
            {
                int iCertRes = Certificates.CheckCert(tbCertFile.Text, tbCertPwd.Text, out sErr);
                if (iCertRes == 0)
                {
                    bCheck = true;
                }
                else if (sErr == "")
                {
                    sErr = ResManager.GetString("strCertNeededToSSL");
                }
                btnDisplayCertInfo.Visible = iCertRes >= 0;
                btnTrust.Visible = iCertRes == 1;
            }
            // SelectedItem is null when LoadInstance found no matching type, which blocks the save
            // below.
            if (cbDBRepoType.SelectedItem != null)
            {
                dbRepo = (DBServer)cbDBRepoType.SelectedItem;
            }
            if (cbDBCliType.SelectedItem != null)
            {
                dbCli = (DBServer)cbDBCliType.SelectedItem;
            }

            // All four conditions must hold. When only a database type is missing, sErr is still
            // empty and no message is shown.
            if (EditedInstName != "" && dbRepo != null && dbCli != null && bCheck)
            {
                // The wait cursor covers locking and writing, and is restored after both the
                // success and the failure paths.
                Cursor tmpCursor = SetWaitCursor();
                // Nothing is written unless the lock succeeds. Both the success branch and the
                // error branch below unlock the instance again.
                if (LockUnlockGt(EditedInstName, true))
                {
                    // charger le fichier Env.xml
                    cConfig = InstList[EditedInstIndx].Config;
                    // Keeps the last loaded XML as BakEnv.xml in the instance folder; a failed
                    // backup does not stop the save.
                    try
                    {
                        EnvXml.Save(BaseDir + @"\" + EditedInstName + @"\BakEnv.xml");
                    }
                    catch { }

                    // enregistrer les infos

                    // 1 - infos générales
                    // 1-1 - niveau de trace
                    cConfig.LogLevel = 0;
                    // The level is rebuilt from zero with one OR per ticked box, so unticked
                    // entries clear their bit. With Error and Debug ticked, for example, LogLevel
                    // ends as LogLevel.Error | LogLevel.Debug.
                    if (clbLogLevel.GetItemChecked(IDX_LL_ERR))
                    {
                        cConfig.LogLevel |= LogLevel.Error;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_WARN))
                    {
                        cConfig.LogLevel |= LogLevel.Warning;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_INFO))
                    {
                        cConfig.LogLevel |= LogLevel.Info;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_CMD))
                    {
                        cConfig.LogLevel |= LogLevel.Cmd;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_SQL))
                    {
                        cConfig.LogLevel |= LogLevel.SQL;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_TIME))
                    {
                        cConfig.LogLevel |= LogLevel.Timings;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_TCP))
                    {
                        cConfig.LogLevel |= LogLevel.Tcp;
                    }
                    if (clbLogLevel.GetItemChecked(IDX_LL_DBG))
                    {
                        cConfig.LogLevel |= LogLevel.Debug;
                    }

                    // Same rebuild for EventLogLevel, read from the second checklist.
                    cConfig.EventLogLevel = 0;
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_ERR))
                    {
                        cConfig.EventLogLevel |= LogLevel.Error;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_WARN))
                    {
                        cConfig.EventLogLevel |= LogLevel.Warning;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_INFO))
                    {
                        cConfig.EventLogLevel |= LogLevel.Info;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_CMD))
                    {
                        cConfig.EventLogLevel |= LogLevel.Cmd;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_SQL))
                    {
                        cConfig.EventLogLevel |= LogLevel.SQL;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_TIME))
                    {
                        cConfig.EventLogLevel |= LogLevel.Timings;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_TCP))
                    {
                        cConfig.EventLogLevel |= LogLevel.Tcp;
                    }
                    if (clbEventLogLevel.GetItemChecked(IDX_LL_DBG))
                    {
                        cConfig.EventLogLevel |= LogLevel.Debug;
                    }

                    // 1-2 - taille max des logs
                    cConfig.LogsMaxFiles = System.Convert.ToInt32(nudLogMax.Value);
                    cConfig.LogsMaxSizeKo = System.Convert.ToInt32(nudLogSize.Value);

                    // 1-3 - réseau
                     // 1-4 - port serveur
                    cConfig.ServerPort = System.Convert.ToInt32(nudPortNum.Value);
                    cConfig.TcpReadTimeout = System.Convert.ToInt32(nudReadTimeout.Value);
                    cConfig.TcpWriteTimeout = System.Convert.ToInt32(nudWriteTimeout.Value);
                    // 1-5 - interface utilisée
                    if (cbNetworkInterface.SelectedIndex != 0)
                    {
                        // The wildcard entries are recognized by comparing the combo text with the
                        // strAllIntV4 and strAllIntV6 resource strings; any other text, such as a
                        // typed address, is saved verbatim.
                        if (cbNetworkInterface.Text == ResManager.GetString("strAllIntV4"))
                        {
                            cConfig.ServerInterface = "0.0.0.0";
                        }
                        else if (cbNetworkInterface.Text == ResManager.GetString("strAllIntV6"))
                        {
                            cConfig.ServerInterface = "::";
                        }
                        else
                        {
                            cConfig.ServerInterface = cbNetworkInterface.Text;
                        }
                    }
                    else
                    {
                        // Index 0 stores null, which LoadInstance shows again as index 0.
                        cConfig.ServerInterface = null;
                    }

                    // 1-6 - certif
                    cConfig.CertFile = "";
                    // All certificate settings are reset first and filled only when the box is
                    // ticked, the path is non-empty and the file exists. A path to a missing file
                    // therefore saves no certificate, no SSL and no mail signing.
                    cConfig.CertPwd = "";
                    cConfig.SslVerify = false;
                    cConfig.DoSignMails = false;
                    cConfig.SslProtocol = System.Security.Authentication.SslProtocols.None;
                    if (cbCertificate.Checked && tbCertFile.Text != "" && File.Exists(tbCertFile.Text))
                    {
                        cConfig.CertFile = tbCertFile.Text;
                        // Stored encrypted; LoadInstance decrypts it and ignores decryption
                        // failures.
                        cConfig.CertPwd = EncryptionHelper.Encrypt(tbCertPwd.Text);
                        // TLS and peer verification are saved only for SSL index 1; index 0 keeps
                        // SslProtocols.None and SslVerify false.
                        if (cbSsl.SelectedIndex == 1)
                        {
                            cConfig.SslProtocol = System.Security.Authentication.SslProtocols.Tls;
                            cConfig.SslVerify = cbSslVerify.Checked;
                        }
                        // Mail signing is kept only together with a saved certificate.
                        cConfig.DoSignMails = cbDoSignMails.Checked;
                    }

                    // 2-1 - repository
                    DB.DBParams paramRepo = CalDBParamsFromGUI(dbRepo);
                    // The repository parameters are built by CalDBParamsFromGUI and copied into
                    // the existing calDBParams. DDLCaseSensitive is then forced to false after the
                    // copy, whatever value the copy carried.
                    paramRepo.CopyTo(cConfig.calDBParams);
                    cConfig.calDBParams.DDLCaseSensitive = false;
                    // 2-2 - client
                    DB.DBParams paramCli = dbCli.BuildParams(cbDBCliServer.Text, nudDBCliPortNum.Value.ToString(), cbDBCliSSPI.Checked, tbDBCliLogin.Text, tbDBCliPwd.Text, cbDBCliDatabase.Text, cbDBCliSchema.Text, tbDBCliAddConnString.Text);
                    // The client parameters come straight from the client controls through
                    // BuildParams, with the port passed as the decimal's text. DDLCaseSensitive is
                    // set to true on the target before CopyTo runs.
                    cConfig.cliDBParams.DDLCaseSensitive = true;
                    paramCli.CopyTo(cConfig.cliDBParams); 

                    // 3 - chemins
                    cConfig.Dirs.LogDir = tbDirLog.Text == GTEnvironment.GetDefaultLogDir(EditedInstName) ? "" : tbDirLog.Text;
                    // A directory equal to the instance default is stored as "". A field emptied
                    // with Delete is also stored as "", and LoadInstance then shows the default,
                    // so emptying a field reverts it to the default path.
                    cConfig.Dirs.TmpDir = tbDirTmp.Text == GTEnvironment.GetDefaultTmpDir(EditedInstName) ? "" : tbDirTmp.Text;
                    cConfig.Dirs.DefRestitDir = tbDirRestit.Text == GTEnvironment.GetDefaultRestitDir(EditedInstName) ? "" : tbDirRestit.Text;
                    cConfig.UseLocalTimeForSysVars = cbUseLocalTimeForSysVars.Checked;

                    // 4 - messagerie
                    cConfig.Mails.ConsoAddress = tbConsoAddr.Text;
                    cConfig.Mails.PollingInterval = System.Convert.ToInt32(nudPollingInt.Value);
                    cConfig.Mails.MaxPollingLogDays = System.Convert.ToInt32(nudMaxPollingLogDays.Value);

                    // 5 - Serveur de publication
                    if (tbPublishURL.Text == "")
                    {
                        cConfig.Publishs.PublishURL = null;
                        cConfig.Publishs.NewWebMode = false;
                    }
                    else
                    {
                        cConfig.Publishs.PublishURL = tbPublishURL.Text;
                        cConfig.Publishs.NewWebMode = cbNewWebMode.Checked;
                    }

                    // 6 - Authentication
                    cConfig.Auth.Type = GTEnvConfig.CAuthentication.AuthType.NONE;
                    // NONE unless one of the two radios is ticked; LDAP is tested first.
                    if (rbAuthLDAP.Checked)
                    {
                        cConfig.Auth.Type = GTEnvConfig.CAuthentication.AuthType.LDAP;
                    }
                    else if (rbAuthOAuth.Checked)
                    {
                        cConfig.Auth.Type = GTEnvConfig.CAuthentication.AuthType.OAUTH;
                    }
                    // LDAP
                    cConfig.Auth.LdapUrl = textBoxLDAP.Text;
                    // LDAP and OIDC fields are saved whatever authentication type is chosen, so
                    // switching types keeps the other type's values in the file.
                    cConfig.Auth.LdapUserDN = textBoxLDAPUserDN.Text;
                    cConfig.Auth.LdapUsernameAttribute = textBoxLDAPUsernameAttr.Text;
                    cConfig.Auth.LdapAdminDN = textBoxLDAPAdminDN.Text;
                    // Encrypted here and decrypted again by LoadInstance.
                    cConfig.Auth.LdapAdminPwd = EncryptionHelper.Encrypt(textBoxLDAPAdminPwd.Text);
                    cConfig.Auth.LdapPort = (int)spinboxLDAPPort.Value;
                    cConfig.Auth.LdapSsl = checkBoxLDAPSSL.Checked;
                    // Index 0 and any other index, -1 included, save OneLevel; index 1 saves
                    // Subtree.
                    switch (cbLdapSearchScope.SelectedIndex)
                    {
                        case 0:
                            cConfig.Auth.LdapSearchScope = System.DirectoryServices.Protocols.SearchScope.OneLevel;
                            break;
                        case 1:
                            cConfig.Auth.LdapSearchScope = System.DirectoryServices.Protocols.SearchScope.Subtree;
                            break;
                        default:
                            cConfig.Auth.LdapSearchScope = System.DirectoryServices.Protocols.SearchScope.OneLevel;
                            break;
                    }

                    // OIDC
                    cConfig.Auth.OidcAccessTokenUrl = tbAccessTokenUrl.Text;
                    cConfig.Auth.OidcAuthorizationUrl = tbAuthUrl.Text;
                    cConfig.Auth.OidcClientIdentifier = tbClientID.Text;
                    cConfig.Auth.OidcProfileUrl = tbProfileUrl.Text;
                    cConfig.Auth.OidcScope = tbScope.Text;
                    cConfig.Auth.OidcPortalName = tbOidcPortalName.Text;
                    cConfig.Auth.OidcClientSecret = tbOidcClientSecret.Text;
                    cConfig.Auth.AllowGTLogon = cbAllowGTaccount.Checked;

                    cConfig.Performances.IsPublicationThreadLimited = PublicationLimitThreadChk.Checked;
                    // The stored limit is left unchanged when limiting is off.
                    if (cConfig.Performances.IsPublicationThreadLimited)
                    {
                        cConfig.Performances.PublicationThreadLimit = System.Convert.ToInt32(publictionThreadLimitSpin.Value);
                    }

                    // GTOnline
                    cConfig.GtOnline.gtOnlineUrl = tbGTOnlineUrl.Text;
                    cConfig.GtOnline.internalPermanentAccessToken = tbPermanentAccessToken.Text;
                    cConfig.GtOnline.organizationId = tbOrganizationId.Text;
                    
                    // Enregistrement du fichier xml
                    try
                    {
                        // The file is written first. LoadAndSaveEnvXml is then called with the
                        // instance folder, and the XML text it returns replaces the row's sub-item
                        // 1 and EnvXml. The next LoadInstance and the next backup therefore start
                        // from what was just saved.
                        cConfig.SaveToXml(BaseDir + @"\" + EditedInstName + @"\Env.xml");

                        // Relecture de la conf & stockage du xml 
                        string strXmlContent = LoadAndSaveEnvXml(BaseDir + @"\" + EditedInstName);
                        lvMain.Items[EditedInstIndx].SubItems[1].Text = strXmlContent;

                        // EnvXml is reloaded from the returned text rather than from the file, so
                        // it matches the row's text.
                        MemoryStream mstream = new MemoryStream(Encoding.UTF8.GetBytes(strXmlContent));
                        EnvXml.Load(mstream);
                        mstream.Dispose();
                    }
                    catch (Exception err)
                    {
                        // A write or reread failure is reported here. The instance is still
                        // unlocked below, but the listener is not restarted.
                        sErr = string.Format(ResManager.GetString("strSaveInstConfKO"), EditedInstName, err.Message);
                    }

                    if (sErr == "")
                    {
                        // Sauvegarder déjà faite
                        InstList[EditedInstIndx].Config = cConfig;

                        //Redemarrer le thread UDP si attaché au GTServerX (ce n'est plus le cas en version service)
                        UDPListener lstnr = null;

                        // The listener is found by matching the row text to the instance name
                        // rather than by EditedInstIndx; the row's Tag holds the UDPListener or
                        // null.
                        for (int i = 0; i < lvMain.Items.Count; i++)
                        {
                            if (lvMain.Items[i].Text == EditedInstName)
                            {
                                lstnr = (UDPListener)lvMain.Items[i].Tag;
                                break;
                            }
                        }
                        // The listener is stopped, moved to the saved ServerPort and started
                        // again, in that order, so a changed port takes effect without reloading
                        // the instance.
                        if (lstnr != null)
                        {
                            // Attention: l'objet lstnr est aussi affecté à InstList[EditedInstIndx].ListenerT
                            lstnr.StoptListener();
                            lstnr.SettListenerPort(cConfig.ServerPort);
                            lstnr.StartListener();
                        }

                        // Deverrouiller
                        LockUnlockGt(EditedInstName, false);

                        // Faire visible/disabled le menu de sauvegarde
                        InstModifyed = false;
                        tsmiSaveConf.Enabled = false;
                        tsmiReloadConf.Enabled = false;

                        // Ok !!
                        bRes = true;
                    }
                    else
                    {
                        // Deverrouiller
                        LockUnlockGt(EditedInstName, false);
                    }
                }
                else
                {
                    // The lock was refused, so nothing was written; the message names the
                    // instance.
                    sErr = string.Format(ResManager.GetString("strSaveInstConfKO2"), EditedInstName);
                }
                // Restores the cursor saved before locking.
                Cursor.Current = tmpCursor;
                // Si error, afficher msg
                if (sErr != "")
                {
                    MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                // Reached when validation failed. Only a certificate problem fills sErr, so only
                // that case shows a message.
                if (sErr != "")
                {
                    MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            ResManager.ReleaseAllResources();
            return bRes;
        }


        /// <summary>
        /// Opens the directory chooser for the log field through DirChange, which the three
        /// directory buttons share with the same true argument.
        /// </summary>
        private void btnDirLog_Click(object sender, EventArgs e)
        {
            DirChange(tbDirLog, true);
        }
        /// <summary>
        /// Delete with the whole text selected empties the field. SaveInst stores that as "", and
        /// LoadInstance then shows the default log directory again. With only part of the text
        /// selected, the key is left to normal TextBox handling.
        /// </summary>
        private void tbDirLog_KeyDown(object sender, KeyEventArgs e)
        {
            if (tbDirLog.Text != "" && e.KeyCode == Keys.Delete && tbDirLog.SelectedText == tbDirLog.Text)
            {
                tbDirLog.Text = "";
            }
        }

        private void btnDirRestit_Click(object sender, EventArgs e)
        {
            DirChange(tbDirRestit, true);
        }
        /// <summary>
        /// Same clear-to-default behaviour for tbDirRestit.
        /// </summary>
        private void tbDirRestit_KeyDown(object sender, KeyEventArgs e)
        {
            if (tbDirRestit.Text != "" && e.KeyCode == Keys.Delete && tbDirRestit.SelectedText == tbDirRestit.Text)
            {
                tbDirRestit.Text = "";
            }
        }

        private void btnDirTmp_Click(object sender, EventArgs e)
        {
            DirChange(tbDirTmp, true);
        }
        /// <summary>
        /// Same clear-to-default behaviour for tbDirTmp.
        /// </summary>
        private void tbDirTmp_KeyDown(object sender, KeyEventArgs e)
        {
            if (tbDirTmp.Text != "" && e.KeyCode == Keys.Delete && tbDirTmp.SelectedText == tbDirTmp.Text)
            {
                tbDirTmp.Text = "";
            }
        }

        /// <summary>
        /// Preselects the current path only if that file exists, and acts only when a different
        /// file is chosen. It then calls inst_ValueChanged with null arguments and re-runs
        /// CheckCert, showing the details button for 0 or more and the trust button for 1.
        /// </summary>
        private void btnCertFile_Click(object sender, EventArgs e)
        {
            string sErr = "";
            if (File.Exists(tbCertFile.Text))
            {
                ofdMain.FileName = tbCertFile.Text;
            }
            // The dialog title comes from strSelCertFile, and the manager is released right after
            // reading it.
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            ofdMain.Title = ResManager.GetString("strSelCertFile");
            ResManager.ReleaseAllResources();
            if (ofdMain.ShowDialog() == DialogResult.OK && tbCertFile.Text != ofdMain.FileName)
            {
                btnDisplayCertInfo.Visible = false;
                btnTrust.Visible = false;
                tbCertFile.Text = ofdMain.FileName;
                inst_ValueChanged(null, null);
                int iCertRes = Certificates.CheckCert(tbCertFile.Text, tbCertPwd.Text, out sErr);
                btnDisplayCertInfo.Visible = iCertRes >= 0;
                btnTrust.Visible = iCertRes == 1;
            }
        }

        /// <summary>
        /// Runs CheckCert on the current file and password. A result of 1 shows the trust button
        /// and a warning with the check's message, and 0 reports success with strCertChecked. Any
        /// other result shows an error, falling back to strCertKO when the check gave no message.
        /// </summary>
        private void btnSslCheck_Click(object sender, EventArgs e)
        {
            string sErr = "";
            btnDisplayCertInfo.Visible = false;
            btnTrust.Visible = false;
            int iCertRes = Certificates.CheckCert(tbCertFile.Text, tbCertPwd.Text, out sErr);
            btnDisplayCertInfo.Visible = iCertRes >= 0;
            if (iCertRes == 1)
            {
                btnTrust.Visible = true;
                MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                if (iCertRes == 0)
                {
                    MessageBox.Show(ResManager.GetString("strCertChecked"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    if (sErr == "")
                    {
                        sErr = ResManager.GetString("strCertKO");
                    }
                    MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                ResManager.ReleaseAllResources();
            }
        }
        /// <summary>
        /// Opens the system certificate dialog for the current file, using the password overload
        /// only when a password is typed. The X509Certificate2 constructor throws on an unreadable
        /// file or a wrong password, and nothing here catches it. The button is shown only after
        /// CheckCert returned 0 or more.
        /// </summary>
        private void btnDisplayCertInfo_Click(object sender, EventArgs e)
        {
            X509Certificate2 cCert = null;
            if (tbCertPwd.Text == "")
            {
                cCert = new X509Certificate2(tbCertFile.Text);
            }
            else
            {
                cCert = new X509Certificate2(tbCertFile.Text, tbCertPwd.Text);
            }
            if (cCert != null)
            {
                // This form's handle is passed as the dialog's parent window.
                X509Certificate2UI.DisplayCertificate(cCert, this.Handle);
            }
        }

        /// <summary>
        /// Passes the current file and password to Certificates.InstallRootCert. A result of -1
        /// shows an error, using strAuthCertKO when no message came back, and 0 confirms with
        /// strAuthCertInstalled. The trust button stays visible only for result 2 and is hidden for
        /// every other result.
        /// </summary>
        private void btnTrust_Click(object sender, EventArgs e)
        {
            string sErr = "";
            int iRes = Certificates.InstallRootCert(tbCertFile.Text, tbCertPwd.Text, out sErr);
            ResourceManager ResManager = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            if (iRes == (-1))
            {
                if (sErr == "")
                {
                    sErr = ResManager.GetString("strAuthCertKO");
                }
                MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            btnTrust.Visible = iRes == 2;
            if (iRes == 0)
            {
                sErr = ResManager.GetString("strAuthCertInstalled");
                MessageBox.Show(sErr, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            ResManager.ReleaseAllResources();
        }
    }
} // Brarora
