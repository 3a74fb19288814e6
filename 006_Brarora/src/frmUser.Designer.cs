namespace Brarora
{
	partial class frmUser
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmUser));
			this.lblLogin = new System.Windows.Forms.Label();
			this.tbLogin = new System.Windows.Forms.TextBox();
			this.lblPwd = new System.Windows.Forms.Label();
			this.tbPwd = new System.Windows.Forms.TextBox();
			this.btnGenerate = new System.Windows.Forms.Button();
			this.lblfname = new System.Windows.Forms.Label();
			this.tbfname = new System.Windows.Forms.TextBox();
			this.lbllname = new System.Windows.Forms.Label();
			this.tblname = new System.Windows.Forms.TextBox();
			this.lblIdent = new System.Windows.Forms.Label();
			this.tbIdent = new System.Windows.Forms.TextBox();
			this.lblEmail = new System.Windows.Forms.Label();
			this.tbEmail = new System.Windows.Forms.TextBox();
			this.lblPriv = new System.Windows.Forms.Label();
			this.cbPriv = new System.Windows.Forms.ComboBox();
			this.checkMustChangePwd = new System.Windows.Forms.CheckBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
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
			this.tbLogin.TextChanged += new System.EventHandler(this.Field_Changed);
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
			this.tbPwd.TextChanged += new System.EventHandler(this.Field_Changed);
			// 
			// btnGenerate
			// 
			resources.ApplyResources(this.btnGenerate, "btnGenerate");
			this.btnGenerate.Name = "btnGenerate";
			this.btnGenerate.UseVisualStyleBackColor = true;
			this.btnGenerate.Click += new System.EventHandler(this.btnGenerate_Click);
			// 
			// lblfname
			// 
			resources.ApplyResources(this.lblfname, "lblfname");
			this.lblfname.Name = "lblfname";
			// 
			// tbfname
			// 
			resources.ApplyResources(this.tbfname, "tbfname");
			this.tbfname.Name = "tbfname";
			// 
			// lbllname
			// 
			resources.ApplyResources(this.lbllname, "lbllname");
			this.lbllname.Name = "lbllname";
			// 
			// tblname
			// 
			resources.ApplyResources(this.tblname, "tblname");
			this.tblname.Name = "tblname";
			// 
			// lblIdent
			// 
			resources.ApplyResources(this.lblIdent, "lblIdent");
			this.lblIdent.Name = "lblIdent";
			// 
			// tbIdent
			// 
			resources.ApplyResources(this.tbIdent, "tbIdent");
			this.tbIdent.Name = "tbIdent";
			// 
			// lblEmail
			// 
			resources.ApplyResources(this.lblEmail, "lblEmail");
			this.lblEmail.Name = "lblEmail";
			// 
			// tbEmail
			// 
			resources.ApplyResources(this.tbEmail, "tbEmail");
			this.tbEmail.Name = "tbEmail";
			// 
			// lblPriv
			// 
			resources.ApplyResources(this.lblPriv, "lblPriv");
			this.lblPriv.Name = "lblPriv";
			// 
			// cbPriv
			// 
			this.cbPriv.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbPriv.FormattingEnabled = true;
			resources.ApplyResources(this.cbPriv, "cbPriv");
			this.cbPriv.Name = "cbPriv";
			this.cbPriv.SelectedIndexChanged += new System.EventHandler(this.Field_Changed);
			// 
			// checkMustChangePwd
			// 
			resources.ApplyResources(this.checkMustChangePwd, "checkMustChangePwd");
			this.checkMustChangePwd.Name = "checkMustChangePwd";
			this.checkMustChangePwd.UseVisualStyleBackColor = true;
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
			// frmUser
			// 
			this.AcceptButton = this.btnOk;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.checkMustChangePwd);
			this.Controls.Add(this.cbPriv);
			this.Controls.Add(this.lblPriv);
			this.Controls.Add(this.tbEmail);
			this.Controls.Add(this.lblEmail);
			this.Controls.Add(this.tbIdent);
			this.Controls.Add(this.lblIdent);
			this.Controls.Add(this.tblname);
			this.Controls.Add(this.lbllname);
			this.Controls.Add(this.tbfname);
			this.Controls.Add(this.lblfname);
			this.Controls.Add(this.btnGenerate);
			this.Controls.Add(this.tbPwd);
			this.Controls.Add(this.lblPwd);
			this.Controls.Add(this.tbLogin);
			this.Controls.Add(this.lblLogin);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmUser";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmUser_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label lblLogin;
		private System.Windows.Forms.Label lblPwd;
		private System.Windows.Forms.Button btnGenerate;
		private System.Windows.Forms.Label lblfname;
		private System.Windows.Forms.Label lbllname;
		private System.Windows.Forms.Label lblIdent;
		private System.Windows.Forms.Label lblEmail;
		private System.Windows.Forms.Label lblPriv;
		private System.Windows.Forms.ComboBox cbPriv;
		private System.Windows.Forms.Button btnCancel;
		protected internal System.Windows.Forms.TextBox tbLogin;
		protected internal System.Windows.Forms.TextBox tbPwd;
		protected internal System.Windows.Forms.TextBox tbfname;
		protected internal System.Windows.Forms.TextBox tblname;
		protected internal System.Windows.Forms.TextBox tbIdent;
		protected internal System.Windows.Forms.TextBox tbEmail;
		protected internal System.Windows.Forms.CheckBox checkMustChangePwd;
		protected internal System.Windows.Forms.Button btnOk;
	}
}
