/*
 * Tracks unsaved edits to the selected instance and, on a background worker, discovers SQL Server,
 * Oracle and DB2 servers. Each handler in the auth, advanced, LDAP and OIDC regions sets
 * InstModifyed, and tsmiProperties_Click reads that flag with EditedInstName to offer a save
 * before loading the selected list item. bgwMain_DoWork fills SQLServersDic, OraServerList and
 * Db2ServerList, with each provider in its own try block so one failure does not block the others.
 * When debFact is set, the worker also binds the raw tables to grids, and the completion handler
 * adds the debug tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.DirectoryServices;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Runtime.Remoting.Contexts;

namespace Brarora
{
    public partial class frmMain : Form
    {
        #region MainForm events

        private void tsmiProperties_Click(object sender, EventArgs e)
        {
            // Nothing happens unless an instance name is set and it has unsaved edits; only then
            // is the selected item reloaded.
            if (EditedInstName != "" && InstModifyed)
            {
                bool bContinue = true;
                // The localized message is a format string whose placeholder is filled with
                // EditedInstName.
                ResourceManager RsMngtmp = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                string message = RsMngtmp.GetString("strInstModded");
                RsMngtmp.ReleaseAllResources();

                DialogResult iAnswer = MessageBox.Show(String.Format(message, EditedInstName), MsgBCap, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                // Cancel stops the switch, No continues without saving, and Yes continues only if
                // SaveInst returns true, so a failed save keeps the current edits on screen.
                if (iAnswer != DialogResult.Cancel)
                {
                    if (iAnswer == DialogResult.Yes)
                    {
                        bContinue = SaveInst();
                    }
                }
                else { bContinue = false; }
                if (bContinue)
                {
                    // This needs at least one selected item in lvMain, since index 0 of
                    // SelectedIndices is read directly.
                    LoadInstance(lvMain.SelectedIndices[0]);
                    CheckLicense();
                }
            }
        }
        #endregion

        #region "InstanceChange" Events

        #region DbInstancePanel
        /// <summary>
        /// Runs on the worker's thread; every enumeration failure is swallowed, so the lists may
        /// come back empty or keep their earlier contents.
        /// </summary>
        private void bgwMain_DoWork(object sender, DoWorkEventArgs e)
        {
            // Get Databases list
            try
            {
                // The table has ServerName, InstanceName, IsClustered and Version columns, which
                // are read by index 0, 1 and 3 below.
                var sqlInstances = SqlDataSourceEnumerator.Instance.GetDataSources();
                // The clear comes after enumeration succeeds, so a throwing GetDataSources leaves
                // the previous dictionary untouched.
                SQLServersDic.Clear();
                foreach (DataRow line in sqlInstances.Rows)
                {
                    string instName;
                    // An empty instance name means the default instance: server HOST with no
                    // instance gives HOST, and with instance SQLEXPRESS gives HOST\SQLEXPRESS.
                    if (line[1].ToString() == "")
                        instName = line[0].ToString();
                    else
                        instName = line[0].ToString() + @"\" + line[1].ToString();

                    var version = line[3].ToString();
                    if (!string.IsNullOrEmpty(version))
                    {
                        var splitVer = version.Split('.');
                        // Only the major version picks the key; for example 11.0.2100.60 gives
                        // major 11 and the key SQLSERVER2012.
                        if (splitVer.Length > 0 && int.TryParse(splitVer[0], out var major))
                        {
                            string nameSql = "";
                            // Majors below 9 leave nameSql empty and the server is skipped, while
                            // 14 and every later major share the SQLSERVER2017 key.
                            if (major == 9)
                                nameSql = "SQLSERVER";
                            else if (major == 10)
                                nameSql = "SQLSERVER2008";
                            else if (major == 11)
                                nameSql = "SQLSERVER2012";
                            else if (major == 12)
                                nameSql = "SQLSERVER2014";
                            else if (major == 13)
                                nameSql = "SQLSERVER2016";
                            else if (major >= 14)
                                nameSql = "SQLSERVER2017";

                            if (!string.IsNullOrEmpty(nameSql))
                            {
                                // Instances are grouped under their version key, and a list is
                                // created the first time a key is seen.
                                if (!SQLServersDic.TryGetValue(nameSql, out var instances))
                                {
                                    instances = new List<string>();
                                    SQLServersDic.Add(nameSql, instances);
                                }
                                instances.Add(instName);
                            }
                        }
                    }
                }
            }
            catch { }

            // The registered provider factories are only bound to a grid in debug mode.
            if (debFact)
            {
                DataTable dtFactories = DbProviderFactories.GetFactoryClasses();
                dvgFactories.DataSource = dtFactories;
            }

            try
            {
                // GetFactory throws when the provider is not registered; the catch then leaves
                // OraServerList as it was.
                DbProviderFactory orcFact = DbProviderFactories.GetFactory("Oracle.DataAccess.Client");
                if (orcFact.CanCreateDataSourceEnumerator)
                {
                    DataTable dtOraSrv = orcFact.CreateDataSourceEnumerator().GetDataSources();
                    if (debFact)
                        dgvOra.DataSource = dtOraSrv;

                    OraServerList.Clear();
                    foreach (DataRow line in dtOraSrv.Rows)
                    {
                        // Only the first column of each enumerated row is kept as the server name.
                        OraServerList.Add(line[0].ToString());
                    }
                }
            }
            catch { }

            try
            {
                // As with Oracle, a missing provider or a failing enumeration leaves Db2ServerList
                // unchanged.
                DbProviderFactory db2Fact = DbProviderFactories.GetFactory("IBM.Data.DB2");
                if (db2Fact.CanCreateDataSourceEnumerator)
                {
                    DataTable dtDb2Srv = db2Fact.CreateDataSourceEnumerator().GetDataSources();
                    if (debFact)
                        dgvDb2.DataSource = dtDb2Srv;

                    Db2ServerList.Clear();
                    foreach (DataRow line in dtDb2Srv.Rows)
                    {
                        Db2ServerList.Add(line[0].ToString());
                    }
                }
            }
            catch { }
        }

        private void bgwMain_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        private void bgwMain_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The Contains check keeps repeated worker runs from adding the debug tab twice.
            if (debFact && !tcMain.TabPages.Contains(tpDebug))
                tcMain.TabPages.Add(tpDebug);
        }
        #endregion

        #region AuthPanel
        private void rbAuthNone_CheckedChanged(object sender, EventArgs e)
        {
            // The handler fires both when the button is checked and when it is unchecked, so the
            // option is hidden exactly while no authentication is selected.
            RadioButton rb = sender as RadioButton;
            cbAllowGTaccount.Visible = !rb.Checked;
            InstModifyed = true;
        }

        private void rbAuthLDAP_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // Enabled and Visible follow the same state, so the LDAP fields are hidden and
            // inactive whenever another mode is chosen.
            LDAPPanel.Enabled = rb.Checked;
            LDAPPanel.Visible = rb.Checked;
            InstModifyed = true;
        }

        private void rbAuthOAuth_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // The OIDC panel is shown and enabled only while OAuth authentication is selected.
            OIDCPanel.Enabled = rb.Checked;
            OIDCPanel.Visible = rb.Checked;
            InstModifyed = true;
        }

        private void textBoxLDAP_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void tbAuthUrl_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void tbAccessTokenUrl_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void tbScope_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void tbClientID_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void tbProfileUrl_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }
        #endregion

        #region AdvConfig
        private void AllowGTaccount_CheckedChanged(object sender, System.EventArgs e)
        {
            InstModifyed = true;
        }

        private void PublicationLimitThreadChk_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The thread limit can only be edited while its checkbox is ticked, but its value is
            // kept when the box is cleared.
            publictionThreadLimitSpin.Enabled = cb.Checked;
            InstModifyed = true;
        }

        private void PublictionThreadLimitSpin_ValueChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }
        #endregion
        #region LDAP
        private void TextBoxLDAPUserDN_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void TextBoxLDAPUsernameAttr_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void TextBoxLDAPAdminDN_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void TextBoxLDAPAdminPwd_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void SpinboxLDAPPort_ValueChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void CheckBoxLDAPSSL_CheckedChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }

        private void CbLdapSearchScope_SelectedIndexChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }
        #endregion
        #region OIDC
        private void TbOidcPortalName_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }
        private void OidcClientSecret_TextChanged(object sender, EventArgs e)
        {
            InstModifyed = true;
        }
        #endregion
        #endregion

        protected override void Dispose(bool disposing)
        {
            // The designer's component container is released only on an explicit dispose, not from
            // the finalizer path.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
