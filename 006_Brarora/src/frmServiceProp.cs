using System;
using System.Resources;
using System.Windows.Forms;

namespace Brarora
{
	/// <summary>
	/// Properties of the Windows service that frmMain installs for an instance through
	/// "GTServer.exe -i|-ia": start mode (cbAutostart) and account (rbLocalSystem, or tbLogin and
	/// tbPwd). frmMain reads the controls back after OK.
	/// </summary>
	public partial class frmServiceProp : Form
	{
		public frmServiceProp()
		{
			InitializeComponent();
		}

		private void frmServiceProp_Load(object sender, EventArgs e)
		{
			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			lblLogin.Text = resmgr.GetString("strLogin");
			lblPwd.Text = resmgr.GetString("strPasswd");
			resmgr.ReleaseAllResources();
			UpdateControls();
		}

		private void rbAccount_CheckedChanged(object sender, EventArgs e)
		{
			UpdateControls();
		}

		private void tbLogin_TextChanged(object sender, EventArgs e)
		{
			UpdateControls();
		}

		/// <summary>
		/// The account fields are editable only for "this account", and OK then needs a login.
		/// LocalSystem needs nothing more.
		/// </summary>
		private void UpdateControls()
		{
			bool account = rbAccount.Checked;
			tbLogin.Enabled = account;
			tbPwd.Enabled = account;
			lblLogin.Enabled = account;
			lblPwd.Enabled = account;
			btnOk.Enabled = !account || tbLogin.Text.Trim().Length != 0;
		}
	}
}
