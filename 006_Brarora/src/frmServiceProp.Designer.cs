namespace Brarora
{
	partial class frmServiceProp
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmServiceProp));
			this.cbAutostart = new System.Windows.Forms.CheckBox();
			this.gbAccount = new System.Windows.Forms.GroupBox();
			this.rbLocalSystem = new System.Windows.Forms.RadioButton();
			this.rbAccount = new System.Windows.Forms.RadioButton();
			this.lblLogin = new System.Windows.Forms.Label();
			this.tbLogin = new System.Windows.Forms.TextBox();
			this.lblPwd = new System.Windows.Forms.Label();
			this.tbPwd = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.gbAccount.SuspendLayout();
			this.SuspendLayout();
			// 
			// cbAutostart
			// 
			resources.ApplyResources(this.cbAutostart, "cbAutostart");
			this.cbAutostart.Checked = true;
			this.cbAutostart.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbAutostart.Name = "cbAutostart";
			this.cbAutostart.UseVisualStyleBackColor = true;
			// 
			// gbAccount
			// 
			this.gbAccount.Controls.Add(this.tbPwd);
			this.gbAccount.Controls.Add(this.lblPwd);
			this.gbAccount.Controls.Add(this.tbLogin);
			this.gbAccount.Controls.Add(this.lblLogin);
			this.gbAccount.Controls.Add(this.rbAccount);
			this.gbAccount.Controls.Add(this.rbLocalSystem);
			resources.ApplyResources(this.gbAccount, "gbAccount");
			this.gbAccount.Name = "gbAccount";
			this.gbAccount.TabStop = false;
			// 
			// rbLocalSystem
			// 
			resources.ApplyResources(this.rbLocalSystem, "rbLocalSystem");
			this.rbLocalSystem.Checked = true;
			this.rbLocalSystem.Name = "rbLocalSystem";
			this.rbLocalSystem.TabStop = true;
			this.rbLocalSystem.UseVisualStyleBackColor = true;
			// 
			// rbAccount
			// 
			resources.ApplyResources(this.rbAccount, "rbAccount");
			this.rbAccount.Name = "rbAccount";
			this.rbAccount.UseVisualStyleBackColor = true;
			this.rbAccount.CheckedChanged += new System.EventHandler(this.rbAccount_CheckedChanged);
			// 
			// lblLogin
			// 
			resources.ApplyResources(this.lblLogin, "lblLogin");
			this.lblLogin.Name = "lblLogin";
			// 
			// tbLogin
			// 
			resources.ApplyResources(this.tbLogin, "tbLogin");
			this.tbLogin.Name = "tbLogin";
			this.tbLogin.TextChanged += new System.EventHandler(this.tbLogin_TextChanged);
			// 
			// lblPwd
			// 
			resources.ApplyResources(this.lblPwd, "lblPwd");
			this.lblPwd.Name = "lblPwd";
			// 
			// tbPwd
			// 
			resources.ApplyResources(this.tbPwd, "tbPwd");
			this.tbPwd.Name = "tbPwd";
			this.tbPwd.UseSystemPasswordChar = true;
			// 
			// btnOk
			// 
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(this.btnOk, "btnOk");
			this.btnOk.Name = "btnOk";
			this.btnOk.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// frmServiceProp
			// 
			this.AcceptButton = this.btnOk;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.gbAccount);
			this.Controls.Add(this.cbAutostart);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmServiceProp";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler(this.frmServiceProp_Load);
			this.gbAccount.ResumeLayout(false);
			this.gbAccount.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.GroupBox gbAccount;
		private System.Windows.Forms.RadioButton rbAccount;
		private System.Windows.Forms.Label lblLogin;
		private System.Windows.Forms.Label lblPwd;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		protected internal System.Windows.Forms.CheckBox cbAutostart;
		protected internal System.Windows.Forms.RadioButton rbLocalSystem;
		protected internal System.Windows.Forms.TextBox tbLogin;
		protected internal System.Windows.Forms.TextBox tbPwd;
	}
}
