/*
 * Event handlers for the main form that manage instance configurations. The repository and client
 * database panels can be tested, listed, initialised, upgraded, emptied and compacted, the mail,
 * certificate and password settings can be edited, and instances can be created, reloaded and
 * deleted. Most handlers read the selected DBServer from cbDBRepoType or cbDBCliType and work on
 * the instance named by EditedInstName and EditedInstIndx. Repository changes and instance
 * deletion call LockUnlockGt(name, true) first, go ahead only if it returns true, and then call it
 * with false. InstList and the lvMain items are kept at matching indexes, and each list item's Tag
 * holds that instance's UDPListener.
 */
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Soldebex.GT.Processes;
using Soldebex.GT;
using Soldebex.GT.Database;
using System.Resources;
using System;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

namespace Brarora
{
	public partial class frmMain : System.Windows.Forms.Form
	{
		#region Repo
		/// <summary>
		/// Tests the repository connection and reports its version against GTDBConsts.I_DB_VERSION,
		/// showing the upgrade button when an upgrade script exists.
		/// </summary>
		private void btnRepoTest_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem != null)
			{
				DBServer dbs = (DBServer) cbDBRepoType.SelectedItem;

				if (dbs.GTBaseCompatible())
				{
					DB.DBParams dbps = CalDBParamsFromGUI(dbs);
					string msg = "";
					// TestDB returns -1 on failure and puts the reason in msg. For the repository
					// the second argument is true, while the client test passes false.
					int symbolicdbversion = DBServerFactory.TestDB(dbps, true, out msg);

					if (symbolicdbversion == -1)
					{
						MessageBox.Show(msg, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}

					ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
					// If the result is not -1, an empty msg leads to the version comparison. A
					// non-empty msg is only shown to the user through the strCOkNoRepo text.
					if (msg == "")
					{
						if (symbolicdbversion == GTDBConsts.I_DB_VERSION)
						{
							MessageBox.Show(string.Format(rs.GetString("strCOkVerIs"), symbolicdbversion), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
						}
						else
						{
							// Upgrade is offered only for an older repository that has a non-empty
							// upgrade script. For example, with I_DB_VERSION 5 and a repository at
							// 3, a script for 3 to 5 shows btnUpgRepo. A repository at 6, or at 3
							// with no script, only gets the warning.
							if (symbolicdbversion > GTDBConsts.I_DB_VERSION || dbs.GetUpgradeGTBaseScript(null, symbolicdbversion, GTDBConsts.I_DB_VERSION) == "")
							{
								MessageBox.Show(string.Format(rs.GetString("strCOkVerDelThenInit"), symbolicdbversion), MsgBCap,
									MessageBoxButtons.OK, MessageBoxIcon.Warning);
							}
							else
							{
								btnUpgRepo.Visible = true;
								MessageBox.Show(string.Format(rs.GetString("strCOkVerDelThenInitOrUpg"), symbolicdbversion), MsgBCap,
									MessageBoxButtons.OK, MessageBoxIcon.Warning);
							}
						}
					}
					else
					{
						MessageBox.Show(string.Format(rs.GetString("strCOkNoRepo"), msg), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
					}

					rs.ReleaseAllResources();
				}
			}
		}

		/// <summary>
		/// Tests the client database. Only a -1 result counts as failure, and any other version is
		/// reported with the same OK message.
		/// </summary>
		private void btnCliTest_Click(System.Object sender, System.EventArgs e)

		{
			if (cbDBCliType.SelectedItem != null)
			{
				DBServer dbs = (DBServer) cbDBCliType.SelectedItem;

				if (dbs.ClientBaseCompatible())
				{
					// The client parameters are built straight from the client controls, whereas
					// the repository handlers go through CalDBParamsFromGUI.
					DB.DBParams dbps = dbs.BuildParams(cbDBCliServer.Text, nudDBCliPortNum.Value.ToString(), cbDBCliSSPI.Checked, tbDBCliLogin.Text, tbDBCliPwd.Text, cbDBCliDatabase.Text, cbDBCliSchema.Text, tbDBCliAddConnString.Text);
					string msg = "";
					int symbolicdbversion = DBServerFactory.TestDB(dbps, false, out msg);

					if (symbolicdbversion == -1)
					{
						MessageBox.Show(msg, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}

					ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
					MessageBox.Show(rs.GetString("strCOk"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);

					rs.ReleaseAllResources();
				}
			}
		}

		/// <summary>
		/// Fills the repository database drop-down with the names the server lists. The old items
		/// are cleared first, so an error leaves the list empty.
		/// </summary>
		private void btnDBRepoListdatabase_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem != null)
			{
				string err = "";
				cbDBRepoDatabase.Items.Clear();

				Cursor cur = SetWaitCursor();

				List<string> keys = ((DBServer) cbDBRepoType.SelectedItem).ListDatabase(cbDBRepoServer.Text, nudDBRepoPortNum.Value.ToString(), cbDBRepoSSPI.Checked, tbDBRepoLogin.Text,
					tbDBRepoPwd.Text, cbDBRepoDatabase.Text, out err);

				if (err == "")
				{
					for (int i = 0; i < keys.Count; i++)
						cbDBRepoDatabase.Items.Add(keys[i]);
				}

				// The cursor is restored before the error box, so the box does not appear under
				// the wait cursor.
				Cursor.Current = cur;

				if (err != "")
					MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Same as the repository listing, but for the client panel's controls.
		/// </summary>
		private void btnDBCliListdatabase_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBCliType.SelectedItem != null)
			{
				string err = "";
				cbDBCliDatabase.Items.Clear();

				Cursor cur = SetWaitCursor();

				List<string> keys = ((DBServer) cbDBCliType.SelectedItem).ListDatabase(cbDBCliServer.Text, nudDBCliPortNum.Value.ToString(), cbDBCliSSPI.Checked, tbDBCliLogin.Text,
					tbDBCliPwd.Text, cbDBCliDatabase.Text, out err);

				if (err == "")
				{
					for (int i = 0; i < keys.Count; i++)
						cbDBCliDatabase.Items.Add(keys[i]);
				}

				Cursor.Current = cur;

				if (err != "")
					MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Static helper that removes the repository tables. btnDropTables calls it while holding
		/// the instance lock, and AShowOk controls whether the user sees a success box.
		/// </summary>
		public static void DoDeleteGTBase(DBServer ADBS, DB.DBParams AParams, bool AShowOk)
		{
			Cursor crs = SetWaitCursor();
			List<string> errs;
			// The finally block restores the cursor even if DeleteGTBase throws. In that case the
			// exception propagates and no message is shown.
			try
			{
				ADBS.DeleteGTBase(AParams, out errs);
			}
			finally
			{
				Cursor.Current = crs;
			}

			ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			if (errs.Count == 0)
			{
				if (AShowOk)
					MessageBox.Show(rs.GetString("strRepoDeleted"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
				rs.ReleaseAllResources();
				return;
			}

			// Each error is followed by a blank line. For example, errors "A" and "B" become
			// "A\r\n\r\nB\r\n\r\n", shown in the script viewer.
			string tmp = errs[0] + "\r\n\r\n";
			for (int i = 1; i < errs.Count; i++)
				tmp += (errs[i] + "\r\n\r\n");

			using (frmViewScript frms = new frmViewScript())
			{
				frms.Text = rs.GetString("strRepoDeletedKO");
				rs.ReleaseAllResources();
				frms.tbScript.Text = tmp;
				frms.ShowDialog();
			}
		}

		/// <summary>
		/// Compacts the embedded repository file under the instance lock. The handler returns at
		/// once for a non-embedded or incompatible server type.
		/// </summary>
		private void btnCompact_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem == null)
				return;

			DBServer dbs = (DBServer)cbDBRepoType.SelectedItem;

			if (!dbs.GTBaseCompatible() || !dbs.IsEmbededServer())
				return;

			// The embedded repository lives at BaseDir\<instance>\Repo.fdb. Only the file path is
			// passed to BuildParams, and the other fields stay empty.
			string db = BaseDir + "\\" + EditedInstName + "\\Repo.fdb";
			DB.DBParams dbps = dbs.BuildParams(db, "", false, "", "", "", "", "");
			string err = "";

			ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

			if (LockUnlockGt(EditedInstName, true))
			{
				Cursor crs = SetWaitCursor();
				string tmpfile = "";
				try
				{
					// The .gdk working file sits next to the database and is deleted in the
					// finally block, whether Compact succeeds or not.
					tmpfile = db.Replace(".fdb", ".gdk");
					try
					{
						dbs.Compact(db, tmpfile, out err);
					}
					catch (Exception exn)
					{
						err = rs.GetString("strCompactKO") + exn.Message;
					}
				}
				finally
				{
					// Unlocking in finally keeps the instance from staying locked when Compact
					// throws.
					LockUnlockGt(EditedInstName, false);
					Cursor.Current = crs;
					if (!string.IsNullOrEmpty(tmpfile) && File.Exists(tmpfile)) File.Delete(tmpfile);
				}
			}
			else
				err = rs.GetString("strCompactKO2");

			if (err == "")
				MessageBox.Show(rs.GetString("strCompacted"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
			else
				MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);

			rs.ReleaseAllResources();
		}

		/// <summary>
		/// After an OK/Cancel confirmation, deletes the repository tables through DoDeleteGTBase.
		/// Cancelling releases the resources and leaves everything untouched.
		/// </summary>
		private void btnDropTables_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem == null)
				return;

			DBServer dbs = (DBServer) cbDBRepoType.SelectedItem;

			if (!dbs.GTBaseCompatible())
				return;

			ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

			if (MessageBox.Show(rs.GetString("strDelConf"), MsgBCap, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
			{
				rs.ReleaseAllResources();
				return;
			}

			DB.DBParams dbps = CalDBParamsFromGUI(dbs);

			if (LockUnlockGt(EditedInstName, true))
			{
				DoDeleteGTBase(dbs, dbps, true);
				// With the tables gone there is nothing to upgrade, so the upgrade button is
				// hidden.
				btnUpgRepo.Visible = false;
				LockUnlockGt(EditedInstName, false);
			}
			else
				MessageBox.Show(rs.GetString("strDelKO"), MsgBCap,
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			rs.ReleaseAllResources();
		}

		/// <summary>
		/// Rebuilds the repository after confirmation. An exception from ReinitGTBase becomes a
		/// strInitKO message, so the unlock call after the try still runs.
		/// </summary>
		private void btnInitRepo_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem != null)
			{
				ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

				if (MessageBox.Show(rs.GetString("strInitConf"), MsgBCap, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
				{
					DBServer dbs = (DBServer) cbDBRepoType.SelectedItem;

					if (dbs.GTBaseCompatible())
					{
						DB.DBParams dbps = CalDBParamsFromGUI(dbs);
						string err = "";
						Cursor crs = SetWaitCursor();
						if (LockUnlockGt(EditedInstName, true))
						{
							try
							{
								dbs.ReinitGTBase(dbps, out err);
								// This line is reached only if ReinitGTBase did not throw, even if
								// it returned an error text.
								btnUpgRepo.Visible = false;
							}
							catch (Exception exn)
							{
								err = string.Format(rs.GetString("strInitKO"), exn.Message);
							}

							LockUnlockGt(EditedInstName, false);
						}
						else
							err = rs.GetString("strInitKO2");

						Cursor.Current = crs;

						if (err == "")
							MessageBox.Show(rs.GetString("strInited"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
						else
							MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);

					}
				}

				rs.ReleaseAllResources();
			}
		}

		/// <summary>
		/// Upgrades the repository to the current version under the lock. The button is hidden only
		/// when err comes back empty.
		/// </summary>
		private void btnUpgRepo_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem != null)
			{
				ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

				if (MessageBox.Show(rs.GetString("strUpgConf"), MsgBCap, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
				{
					DBServer dbs = (DBServer) cbDBRepoType.SelectedItem;

					if (dbs.GTBaseCompatible())
					{
						DB.DBParams dbps = CalDBParamsFromGUI(dbs);
						string err = "";
						Cursor crs = SetWaitCursor();

						if (LockUnlockGt(EditedInstName, true))
						{
							dbs.UpgradeGTBase(dbps, out err);
							LockUnlockGt(EditedInstName, false);
						}
						else
						{
							err = rs.GetString("strUpgKO2");
						}

						Cursor.Current = crs;

						if (err == "")
						{
							MessageBox.Show(rs.GetString("strUpged"), MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Information);
							btnUpgRepo.Visible = false;
						}
						else
							MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
				rs.ReleaseAllResources();
			}
		}

		/// <summary>
		/// Opens the user management dialog. It needs both the instance licence and a live
		/// repository connection, and returns early if either is missing.
		/// </summary>
		private void btnUsers_Click(System.Object sender, System.EventArgs e)
		{
			if (cbDBRepoType.SelectedItem != null)
			{
				DBServer dbs = (DBServer) cbDBRepoType.SelectedItem;

				if (dbs.GTBaseCompatible())
				{
					Licence l = null;
					try
					{
						l = LicenceManager.GetLicence(GetCurrentInstance().Name);
					}
					catch (Exception e1)
					{
						MessageBox.Show(e1.Message, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}

					// A null licence returns without any message, unlike an exception from
					// GetLicence.
					if (l == null)
						return;

					string err = "";

					DB db = null;
					ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
					try
					{
						// CreateAndConnectDB reports a failed connection by returning null with
						// the reason in err, and that reason is wrapped in strBaseConKO.
						db = DB.CreateAndConnectDB(CalDBParamsFromGUI(dbs), true, out err);
						if (db == null)
							err = string.Format(rs.GetString("strBaseConKO"), err);
					}
					catch (Exception e2)
					{
						db = null;
						err = string.Format(rs.GetString("strInitKO"), e2.Message);
					}

					rs.ReleaseAllResources();
					if (db == null) // Si l'accs  la base ne fonctionne pas
					{
						err = string.Format(rs.GetString("strBaseConKO"),err);
						MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}

					// The dialog receives the connected DB together with the instance, its licence
					// and InstCheckOk.
					using (frmUsers f = new frmUsers(GetCurrentInstance(), l, db, InstCheckOk))
						f.ShowDialog();
				}
			}
		}
		#endregion

		/// <summary>
		/// Lets the user pick the sending mail configuration, starting from the current Sender. On
		/// OK it stores the chosen GTMail and shows its class name.
		/// </summary>
		private void btnSenderConf_Click(System.Object sender, System.EventArgs e)
		{
			Instance inst = GetCurrentInstance();
			if (inst == null)
				return;

			// The default executable directory is passed to ShowForm as outfile.
			string outfile = GTEnvironment.GetDefaultExeDir();

			using (frmMailSettings frm = new frmMailSettings())
			{
				ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				frm.Text = rs.GetString("strSelSendConf");
				frm.m_DefEmail = tbConsoAddr.Text;
				rs.ReleaseAllResources();

				// The third ShowForm argument is true for the sender, while the poller dialog
				// passes false.
				if (frm.ShowForm(inst.Config.Mails.Sender, outfile, true) == DialogResult.OK)
				{
					GTMail m = frm.SelectedMail.Mail;
					InstModifyed = InstModifyed || inst.Config.Mails.Sender == null || inst.Config.Mails.Sender.Equals(m);
					inst.Config.Mails.Sender = m;
					tbSenderConf.Text = m.ClassName();
					// Null arguments are passed because inst_ValueChanged is called directly here
					// rather than as a control event.
					inst_ValueChanged(null, null);
				}
			}
		}

		/// <summary>
		/// Poller counterpart of btnSenderConf_Click, reading and writing Config.Mails.Poller.
		/// </summary>
		private void btnPollerConf_Click(System.Object sender, System.EventArgs e)
		{
			Instance inst = GetCurrentInstance();
			if (inst == null)
				return;

			string outfile = GTEnvironment.GetDefaultExeDir();

			using (frmMailSettings frm = new frmMailSettings())
			{
				ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				frm.Text = rs.GetString("strSelPollConf");
				frm.m_DefEmail = tbConsoAddr.Text;
				rs.ReleaseAllResources();

				if (frm.ShowForm(inst.Config.Mails.Poller, outfile, false) == DialogResult.OK)
				{
					GTMail m = frm.SelectedMail.Mail;
					InstModifyed = InstModifyed || inst.Config.Mails.Poller == null || inst.Config.Mails.Poller.Equals(m);
					inst.Config.Mails.Poller = m;
					tbPollerConf.Text = m.ClassName();
					inst_ValueChanged(null, null);
				}
			}
		}

		/// <summary>
		/// Delete clears the poller setting only when the box is non-empty and all of its text is
		/// selected. A partial selection leaves it as it is.
		/// </summary>
		private void tbPollerConf_KeyDown(System.Object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (tbPollerConf.Text != "" && e.KeyCode == Keys.Delete && tbPollerConf.SelectedText == tbPollerConf.Text)
			{
				Instance inst = InstList[EditedInstIndx];
				tbPollerConf.Text = "";
				inst.Config.Mails.Poller = null;
			}
		}

		/// <summary>
		/// Opens the publish URL with the default handler. Any exception from Process.Start is
		/// swallowed, and an empty box does nothing.
		/// </summary>
		private void btnTestURL_Click(System.Object sender, System.EventArgs e)
		{
			if (tbPublishURL.Text != "")
			{
				try
				{
					Instance inst = GetCurrentInstance();
					string pub_url = tbPublishURL.Text;

					// In new web mode the instance alias is appended. For example, base text X
					// with instance Prod opens X/index.php?alias=Prod&t=1.
					if (inst != null && cbNewWebMode.Checked)
						pub_url += "/index.php?alias=" + inst.Name + "&t=1";

					Process.Start(pub_url);
				}
				catch
				{ }
			}
		}

		/// <summary>
		/// Edits the instance password policy in a modal dialog, and marks the instance changed
		/// only on OK.
		/// </summary>
		private void btnPasswordPolicy_Click(System.Object sender, System.EventArgs e)
		{
			Instance inst = GetCurrentInstance();
			if (inst == null)
				return;

			using (frmPasswordPolicy thefrm = new frmPasswordPolicy(inst.Config.PasswordPolicy))
			{
				if (thefrm.ShowDialog(this) == DialogResult.OK)
					inst_ValueChanged(null, null);
			}
		}

		/// <summary>
		/// Enables or disables the certificate controls together. Unchecking resets SSL to index 0
		/// and clears the file and password, while checking validates the current file and
		/// password.
		/// </summary>
		private void cbCertificate_CheckedChanged(System.Object sender, System.EventArgs e)
		{
			if (!cbCertificate.Checked)
				cbSsl.SelectedIndex = 0;

			cbDoSignMails.Enabled = cbCertificate.Checked;
			cbSsl.Enabled = cbCertificate.Checked;
			btnCertFile.Enabled = cbCertificate.Checked;
			tbCertPwd.Enabled = cbCertificate.Checked;
			btnDisplayCertInfo.Visible = false;
			btnTrust.Visible = false;
			btnSslCheck.Enabled = cbCertificate.Checked;

			if (!cbCertificate.Checked)
			{
				tbCertFile.Text = "";
				tbCertPwd.Text = "";
			}
			else
			{
				string err;
				// CheckCert's result decides the buttons: a value of 0 or more shows the info
				// button, and 1 also shows the trust button. Negative values hide both.
				int valid = Certificates.CheckCert(tbCertFile.Text, tbCertPwd.Text, out err);
				btnDisplayCertInfo.Visible = (valid >= 0);
				btnTrust.Visible = (valid == 1);
			}

			inst_ValueChanged(null, null);
		}

		private void cbSsl_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
			// SSL verification can only be set when an SSL mode other than index 0 is chosen.
			cbSslVerify.Enabled = (cbSsl.SelectedIndex != 0);

			inst_ValueChanged(null, null);
		}

		private void tbCertPwd_TextChanged(System.Object sender, System.EventArgs e)
		{
			inst_ValueChanged(null, null);
		}

		/// <summary>
		/// Pressing Enter in the password box checks the certificate right away. Setting e.Handled
		/// stops the Enter key from going on to the text box.
		/// </summary>
		private void tbCertPwd_KeyPress(System.Object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				string err;
				btnDisplayCertInfo.Visible = false;
				btnTrust.Visible = false;
				int valid = Certificates.CheckCert(tbCertFile.Text, tbCertPwd.Text, out err);
				e.Handled = true;
				// The error box appears for a non-empty err unless the result is 1. In that case
				// err is shown below as a warning, together with the trust button.
				if (err != "" && valid != 1)
					MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);

				btnDisplayCertInfo.Visible = (valid >= 0);
				if (valid == 1)
				{
					btnTrust.Visible = true;
					MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		private void cbSslVerify_CheckedChanged(System.Object sender, System.EventArgs e)
		{
			inst_ValueChanged(null, null);
		}

		/// <summary>
		/// With integrated security (SSPI) the login and password are not used, so their boxes are
		/// disabled.
		/// </summary>
		private void cbDBRepoSSPI_CheckedChanged(System.Object sender, System.EventArgs e)
		{
			tbDBRepoLogin.Enabled = !cbDBRepoSSPI.Checked;
			tbDBRepoPwd.Enabled = !cbDBRepoSSPI.Checked;

			inst_ValueChanged(null, null);
		}

		private void cbDBCliSSPI_CheckedChanged(System.Object sender, System.EventArgs e)
		{
			tbDBCliLogin.Enabled = !cbDBCliSSPI.Checked;
			tbDBCliPwd.Enabled = !cbDBCliSSPI.Checked;
			inst_ValueChanged(null, null);
		}

		/// <summary>
		/// Shows or hides the repository connection fields to match the chosen server type, and
		/// resets the port, server list, database and extra connection string. With nothing
		/// selected, the port becomes 1 and the server-specific fields are hidden.
		/// </summary>
		private void cbDBRepoType_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
			bool isEmbedded = false;
			bool showPort = false;
			bool showDatabase = false;
			bool showListDB = false;
			int portnum = 1;
			List<string> serverlst = new List<string>();

			if (cbDBRepoType.SelectedItem != null)
			{
				DBServer dbs = (DBServer) cbDBRepoType.SelectedItem;
				isEmbedded = dbs.IsEmbededServer();
				portnum = dbs.DefaultPort;
				showPort = dbs.DoShowPort;
				showDatabase = dbs.DoShowdatabase;
				showListDB = dbs.DoShowListdatabase;
				serverlst = GetServerList(dbs);
			}

			// Compacting is offered only for embedded servers, and embedded servers hide every
			// network and credential field.
			btnCompact.Visible = isEmbedded;

			lbDBRepoServer.Visible = !isEmbedded;
			cbDBRepoServer.Visible = !isEmbedded;
			lbDBRepoPortNum.Visible = showPort && !isEmbedded;
			nudDBRepoPortNum.Visible = showPort && !isEmbedded;
			cbDBRepoSSPI.Visible = !isEmbedded;
			lbDBRepoLogin.Visible = !isEmbedded;
			tbDBRepoLogin.Visible = !isEmbedded;
			lbDBRepoPwd.Visible = !isEmbedded;
			tbDBRepoPwd.Visible = !isEmbedded;

			cbDBRepoDatabase.Visible = showDatabase && !isEmbedded;
			lbDBRepoDatabase.Visible = showDatabase && !isEmbedded;
			btnDBRepoListdatabase.Visible = showListDB && !isEmbedded;
			btnInitRepo.Visible = cbDBRepoType.SelectedItem != null;
			btnRepoTest.Visible = cbDBRepoType.SelectedItem != null;

			lbDBRepoSchema.Visible = !isEmbedded;
			cbDBRepoSchema.Visible = !isEmbedded;
			lbDBRepoAddConnString.Visible = !isEmbedded;
			tbDBRepoAddConnString.Visible = !isEmbedded;

			cbDBRepoDatabase.Text = "";
			cbDBRepoServer.Items.Clear();
			for (int i = 0; i < serverlst.Count; i++)
				cbDBRepoServer.Items.Add(serverlst[i]);

			// portnum must lie within the NumericUpDown's Minimum and Maximum, or setting Value
			// throws.
			nudDBRepoPortNum.Value = portnum;
			cbDBRepoDatabase.Items.Clear();

			tbDBRepoAddConnString.Text = "";
		}

		/// <summary>
		/// Client version of the type change. It has no embedded case, so visibility depends only
		/// on the server type's flags.
		/// </summary>
		private void cbDBCliType_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
			bool showPort = false;
			bool showDatabase = false;
			bool showListDB = false;
			int portnum = 1;
			List<string> serverlst = new List<string>();

			if (cbDBCliType.SelectedItem != null)
			{
				DBServer dbs = (DBServer) cbDBCliType.SelectedItem;
				portnum = dbs.DefaultPort;
				showPort = dbs.DoShowPort;
				showDatabase = dbs.DoShowdatabase;
				showListDB = dbs.DoShowListdatabase;
				serverlst = GetServerList(dbs);
			}

			lbDBCliPortNum.Visible = showPort;
			nudDBCliPortNum.Visible = showPort;

			cbDBCliDatabase.Visible = showDatabase;
			lbDBCliDatabase.Visible = showDatabase;
			btnDBCliListdatabase.Visible = showListDB;
			btnCliTest.Visible = cbDBCliType.SelectedItem != null;

			cbDBCliDatabase.Text = "";
			cbDBCliServer.Items.Clear();
			for (int i = 0; i < serverlst.Count; i++)
				cbDBCliServer.Items.Add(serverlst[i]);

			nudDBCliPortNum.Value = portnum;
			cbDBCliDatabase.Items.Clear();
		}

		/// <summary>
		/// Creates a new instance through a name dialog and then a wizard. It does nothing once
		/// InstList holds nbinst instances.
		/// </summary>
		private void tsmiNewInstance_Click(System.Object sender, System.EventArgs e)
		{
			if (InstList.Count >= nbinst)
				return;

			using (frmInstanceName frmInstName = new frmInstanceName(BaseDir, InstList))
			{
				if (frmInstName.ShowDialog() == DialogResult.OK)
				{
					string instname = frmInstName.tbInstName.Text;
					using (frmInstWiz frmWiz = new frmInstWiz(this, instname))
					{
						for (int i = 0; i < cbNetworkInterface.Items.Count; i++)
							frmWiz.cbNetworkInterface.Items.Add(cbNetworkInterface.Items[i]);

						// Setting SelectedIndex to 0 needs at least one network interface item
						// copied from the main form.
						frmWiz.cbNetworkInterface.SelectedIndex = 0;

						List<int> ports = new List<int>();
						for (int i = 0; i < InstList.Count; i++)
							ports.Add(InstList[i].Config.ServerPort);

						// Raises the wizard port until no existing instance uses it. For example,
						// with instances on 8000 and 8001 and a default of 8000, it settles on
						// 8002.
						while (ports.IndexOf(Convert.ToInt32(frmWiz.nudPortNum.Value)) != -1)
							frmWiz.nudPortNum.Value += 1;

						for (int i = 0; i < cbDBRepoType.Items.Count; i++)
							frmWiz.cbDBRepoType.Items.Add(cbDBRepoType.Items[i]);

						for (int i = 0; i < cbDBCliType.Items.Count; i++)
							frmWiz.cbDBCliType.Items.Add(cbDBCliType.Items[i]);

						// Wizard defaults are a polling interval of 30 and 60 days of polling
						// logs. All five file log levels are checked, but only error and warning
						// for the event log.
						frmWiz.nudPollingInt.Value = 30;
						frmWiz.nudMaxPollingLogDays.Value = 60;

						frmWiz.clbLogLevel.SetItemChecked(IDX_LL_ERR, true);
						frmWiz.clbLogLevel.SetItemChecked(IDX_LL_WARN, true);
						frmWiz.clbLogLevel.SetItemChecked(IDX_LL_INFO, true);
						frmWiz.clbLogLevel.SetItemChecked(IDX_LL_TIME, true);
						frmWiz.clbLogLevel.SetItemChecked(IDX_LL_DBG, true);

						frmWiz.clbEventLogLevel.SetItemChecked(IDX_LL_ERR, true);
						frmWiz.clbEventLogLevel.SetItemChecked(IDX_LL_WARN, true);

						if (frmWiz.ShowDialog() == DialogResult.OK)
						{
							int pos = -1;
							int i2 = 0;

							// Scans BaseDir's subfolders to find where the new instance's folder
							// falls among existing ones. i2 advances past each folder that has
							// Env.xml and matches the next InstList name, so pos becomes the
							// insertion index.
							DirectoryInfo cine = new DirectoryInfo(BaseDir);
							foreach (DirectoryInfo dtmp in cine.GetDirectories())
							{
								if (dtmp.Name == instname)
								{
									pos = i2;
									break;
								}

								if (dtmp.GetFiles("Env.xml").Length == 1 && dtmp.Name == InstList[i2].Name)
									i2 += 1;
							}

							try
							{
								// LoadAndSaveEnvXml returns the version text shown in the list's
								// second column, and Env.xml is then read into the new instance's
								// configuration.
								string version = LoadAndSaveEnvXml(BaseDir + "\\" + instname);
								GTEnvConfig gt = new GTEnvConfig(BaseDir + "\\" + instname + "\\Env.xml");
								Instance inst = new Instance(instname, gt);

								// A folder that was not found, or an index past the end, appends
								// the instance. Otherwise it is inserted at pos, and lvMain below
								// makes the same choice so the two lists stay aligned.
								if (pos == -1 || i2 > InstList.Count)
									InstList.Add(inst);
								else
									InstList.Insert(pos, inst);

								ListViewItem lvi = new ListViewItem(instname);
								lvi.SubItems.Add(version);
								lvi.ImageIndex = 0;

								// Each instance gets its own UDP listener on its server port. The
								// listener is kept in the item's Tag so deletion can stop it.
								UDPListener lnr = new UDPListener(this, instname, gt.ServerPort);
								lnr.StartListener();

								lvi.Tag = lnr;

								if (pos == -1 || i2 > InstList.Count)
									lvMain.Items.Add(lvi);
								else
								{
									lvMain.Items.Insert(pos, lvi);
									// An insertion at or before the edited index moves the edited
									// instance down one place, so EditedInstIndx follows it.
									if (pos <= EditedInstIndx)
										EditedInstIndx += 1;
								}

								// Switching to Details and back to SmallIcon makes the list view
								// lay out its items again with the new one in place.
								lvMain.View = View.Details;
								lvMain.View = View.SmallIcon;
								Checkinst();
								using (frmLicense frmLic = new frmLicense(this))
									frmLic.ShowDialog();
							}
							catch
							{ }

						}
					}
				}
			}
		}

		private void tsmiSaveConf_Click(System.Object sender, System.EventArgs e)
		{
			SaveInst();
		}

		private void tsmiReloadConf_Click(System.Object sender, System.EventArgs e)
		{
			// Loads the edited instance again by index and then rechecks the licence.
			LoadInstance(EditedInstIndx);
			CheckLicense();
		}

		/// <summary>
		/// Deletes the edited instance after confirmation and under its lock. A running service is
		/// removed first, then Env.xml, the UDP listener, the InstList entry and the list item are
		/// removed, and the form's edit state is reset.
		/// </summary>
		private void tsmiDelConf_Click(System.Object sender, System.EventArgs e)
		{
			if (GetCurrentInstance() == null)
				return;

			string err = "";
			int i = -1;
			ResourceManager rs = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

			if (MessageBox.Show(string.Format(rs.GetString("strInstDelConf"), EditedInstName),
						MsgBCap, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
			{
				Cursor curs = SetWaitCursor();
				if (LockUnlockGt(EditedInstName, true))
				{
					int iusr = IsServiceInstalledAndRunning(EditedInstName);
					try
					{
						// The service is removed only when IsServiceInstalledAndRunning returns 1.
						// RemoveService results 0 and 22 count as success, and any other value
						// fills err, which stops the deletion.
						if (iusr == 1)
						{
							switch (RemoveService(EditedInstName, out err))
							{
								case 0:
								case 22:
									break;
								default:
									if (err == "")
										err = rs.GetString("strServUninstKO");
									else
										err = string.Format(rs.GetString("strServUninstKO2"), err);
									break;
							}
						}

						if (err == "")
						{
							File.Delete(BaseDir + "\\" + EditedInstName + "\\Env.xml");
							gbDet.Visible = false;
							i = EditedInstIndx;

							//remove UDP Listener
							UDPListener lnr = (UDPListener)lvMain.Items[EditedInstIndx].Tag;
							if (lnr != null)
							{
								lnr.StoptListener();
								lnr = null;
							}

							// Removing at the same index from InstList and lvMain keeps the two
							// collections parallel.
							InstList.RemoveAt(EditedInstIndx);
							lvMain.Items[EditedInstIndx].Remove();
							// The unlock must come before EditedInstName is cleared, because it
							// uses that name.
							LockUnlockGt(EditedInstName, false);
							EditedInstIndx = -1;
							EditedInstName = "";
							InstModifyed = false;
							tsmiSaveConf.Enabled = false;
							tsmiReloadConf.Enabled = false;
							tsmiDelConf.Enabled = false;
							tsmiExploreDir.Enabled = false;
							tsmiSaveConf.Visible = false;
							tsmiReloadConf.Visible = false;
							tsmiDelConf.Visible = false;
							tsmiExploreDir.Visible = false;
						}
						else
							err = string.Format(rs.GetString("strInstDelKO"), EditedInstName, err);
					}
					catch (Exception exn)
					{
						err = string.Format(rs.GetString("strInstDelKO"), EditedInstName, exn.Message);
					}
				}
				else
					err = string.Format(rs.GetString("strInstDelKO2"), EditedInstName);

				Cursor.Current = curs;

				if (err != "")
					MessageBox.Show(err, MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
				else
					if (lvMain.Items.Count > 0)
					{
						// After deletion the same index is loaded if it still exists, or else the
						// last item. For example, deleting index 2 of 3 items leaves 2 items, so
						// index 1 is loaded.
						if (i < lvMain.Items.Count)
							LoadInstance(i);
						else
							LoadInstance(lvMain.Items.Count - 1);
						CheckLicense();
					}
			}
			rs.ReleaseAllResources();
			// Checkinst runs whether the deletion succeeded, failed or was cancelled.
			Checkinst();
		}
	}
}
