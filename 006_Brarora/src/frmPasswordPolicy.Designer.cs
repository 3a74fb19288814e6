namespace Brarora
{
	partial class frmPasswordPolicy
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPasswordPolicy));
			this.cbEnableForgot = new System.Windows.Forms.CheckBox();
			this.cbLockFailedAttempts = new System.Windows.Forms.CheckBox();
			this.cbLifeTime = new System.Windows.Forms.CheckBox();
			this.cbPreviousPwd = new System.Windows.Forms.CheckBox();
			this.cbCheckLogin = new System.Windows.Forms.CheckBox();
			this.cbDictionary = new System.Windows.Forms.CheckBox();
			this.nudLockFailedAttempts = new System.Windows.Forms.NumericUpDown();
			this.nudMinLifeTime = new System.Windows.Forms.NumericUpDown();
			this.nudMaxLifeTime = new System.Windows.Forms.NumericUpDown();
			this.nudPreviousPwd = new System.Windows.Forms.NumericUpDown();
			this.lblLockFailedAttempts = new System.Windows.Forms.Label();
			this.lblMinLifeTime = new System.Windows.Forms.Label();
			this.lblMaxLifeTime = new System.Windows.Forms.Label();
			this.tbDictionary = new System.Windows.Forms.TextBox();
			this.btnDictionary = new System.Windows.Forms.Button();
			this.gbConstraints = new System.Windows.Forms.GroupBox();
			this.cbConstraints = new System.Windows.Forms.CheckBox();
			this.tcConstraints = new System.Windows.Forms.TabControl();
			this.tpUsers = new System.Windows.Forms.TabPage();
			this.tpAdmins = new System.Windows.Forms.TabPage();
			this.lblMinLenU = new System.Windows.Forms.Label();
			this.nudMinLenU = new System.Windows.Forms.NumericUpDown();
			this.lblMaxLenU = new System.Windows.Forms.Label();
			this.nudMaxLenU = new System.Windows.Forms.NumericUpDown();
			this.lblMinusU = new System.Windows.Forms.Label();
			this.nudMinusU = new System.Windows.Forms.NumericUpDown();
			this.lblMajusU = new System.Windows.Forms.Label();
			this.nudMajusU = new System.Windows.Forms.NumericUpDown();
			this.lblNumU = new System.Windows.Forms.Label();
			this.nudNumU = new System.Windows.Forms.NumericUpDown();
			this.lblSymbolU = new System.Windows.Forms.Label();
			this.nudSymbolU = new System.Windows.Forms.NumericUpDown();
			this.lblCharsU = new System.Windows.Forms.Label();
			this.tbCharsU = new System.Windows.Forms.TextBox();
			this.lblSymbolsU = new System.Windows.Forms.Label();
			this.tbSymbolsU = new System.Windows.Forms.TextBox();
			this.btnDefaultsU = new System.Windows.Forms.Button();
			this.lblMinLenA = new System.Windows.Forms.Label();
			this.nudMinLenA = new System.Windows.Forms.NumericUpDown();
			this.lblMaxLenA = new System.Windows.Forms.Label();
			this.nudMaxLenA = new System.Windows.Forms.NumericUpDown();
			this.lblMinusA = new System.Windows.Forms.Label();
			this.nudMinusA = new System.Windows.Forms.NumericUpDown();
			this.lblMajusA = new System.Windows.Forms.Label();
			this.nudMajusA = new System.Windows.Forms.NumericUpDown();
			this.lblNumA = new System.Windows.Forms.Label();
			this.nudNumA = new System.Windows.Forms.NumericUpDown();
			this.lblSymbolA = new System.Windows.Forms.Label();
			this.nudSymbolA = new System.Windows.Forms.NumericUpDown();
			this.lblCharsA = new System.Windows.Forms.Label();
			this.tbCharsA = new System.Windows.Forms.TextBox();
			this.lblSymbolsA = new System.Windows.Forms.Label();
			this.tbSymbolsA = new System.Windows.Forms.TextBox();
			this.btnDefaultsA = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.ofdDictionary = new System.Windows.Forms.OpenFileDialog();
			((System.ComponentModel.ISupportInitialize)(this.nudLockFailedAttempts)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinLifeTime)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxLifeTime)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudPreviousPwd)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinLenU)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxLenU)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinusU)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMajusU)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudNumU)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudSymbolU)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinLenA)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxLenA)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinusA)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMajusA)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudNumA)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudSymbolA)).BeginInit();
			this.gbConstraints.SuspendLayout();
			this.tcConstraints.SuspendLayout();
			this.tpUsers.SuspendLayout();
			this.tpAdmins.SuspendLayout();
			this.SuspendLayout();
			// 
			// cbEnableForgot
			// 
			resources.ApplyResources(this.cbEnableForgot, "cbEnableForgot");
			this.cbEnableForgot.Name = "cbEnableForgot";
			this.cbEnableForgot.UseVisualStyleBackColor = true;
			// 
			// cbLockFailedAttempts
			// 
			resources.ApplyResources(this.cbLockFailedAttempts, "cbLockFailedAttempts");
			this.cbLockFailedAttempts.Name = "cbLockFailedAttempts";
			this.cbLockFailedAttempts.UseVisualStyleBackColor = true;
			this.cbLockFailedAttempts.CheckedChanged += new System.EventHandler(this.cbOption_CheckedChanged);
			// 
			// cbLifeTime
			// 
			resources.ApplyResources(this.cbLifeTime, "cbLifeTime");
			this.cbLifeTime.Name = "cbLifeTime";
			this.cbLifeTime.UseVisualStyleBackColor = true;
			this.cbLifeTime.CheckedChanged += new System.EventHandler(this.cbOption_CheckedChanged);
			// 
			// cbPreviousPwd
			// 
			resources.ApplyResources(this.cbPreviousPwd, "cbPreviousPwd");
			this.cbPreviousPwd.Name = "cbPreviousPwd";
			this.cbPreviousPwd.UseVisualStyleBackColor = true;
			this.cbPreviousPwd.CheckedChanged += new System.EventHandler(this.cbOption_CheckedChanged);
			// 
			// cbCheckLogin
			// 
			resources.ApplyResources(this.cbCheckLogin, "cbCheckLogin");
			this.cbCheckLogin.Name = "cbCheckLogin";
			this.cbCheckLogin.UseVisualStyleBackColor = true;
			// 
			// cbDictionary
			// 
			resources.ApplyResources(this.cbDictionary, "cbDictionary");
			this.cbDictionary.Name = "cbDictionary";
			this.cbDictionary.UseVisualStyleBackColor = true;
			this.cbDictionary.CheckedChanged += new System.EventHandler(this.cbOption_CheckedChanged);
			// 
			// nudLockFailedAttempts
			// 
			resources.ApplyResources(this.nudLockFailedAttempts, "nudLockFailedAttempts");
			this.nudLockFailedAttempts.Name = "nudLockFailedAttempts";
			// 
			// nudMinLifeTime
			// 
			resources.ApplyResources(this.nudMinLifeTime, "nudMinLifeTime");
			this.nudMinLifeTime.Name = "nudMinLifeTime";
			// 
			// nudMaxLifeTime
			// 
			resources.ApplyResources(this.nudMaxLifeTime, "nudMaxLifeTime");
			this.nudMaxLifeTime.Name = "nudMaxLifeTime";
			this.nudMaxLifeTime.ValueChanged += new System.EventHandler(this.nudMaxLifeTime_ValueChanged);
			// 
			// nudPreviousPwd
			// 
			resources.ApplyResources(this.nudPreviousPwd, "nudPreviousPwd");
			this.nudPreviousPwd.Name = "nudPreviousPwd";
			// 
			// lblLockFailedAttempts
			// 
			resources.ApplyResources(this.lblLockFailedAttempts, "lblLockFailedAttempts");
			this.lblLockFailedAttempts.Name = "lblLockFailedAttempts";
			// 
			// lblMinLifeTime
			// 
			resources.ApplyResources(this.lblMinLifeTime, "lblMinLifeTime");
			this.lblMinLifeTime.Name = "lblMinLifeTime";
			// 
			// lblMaxLifeTime
			// 
			resources.ApplyResources(this.lblMaxLifeTime, "lblMaxLifeTime");
			this.lblMaxLifeTime.Name = "lblMaxLifeTime";
			// 
			// tbDictionary
			// 
			resources.ApplyResources(this.tbDictionary, "tbDictionary");
			this.tbDictionary.Name = "tbDictionary";
			// 
			// btnDictionary
			// 
			resources.ApplyResources(this.btnDictionary, "btnDictionary");
			this.btnDictionary.Name = "btnDictionary";
			this.btnDictionary.UseVisualStyleBackColor = true;
			this.btnDictionary.Click += new System.EventHandler(this.btnDictionary_Click);
			// 
			// gbConstraints
			// 
			this.gbConstraints.Controls.Add(this.tcConstraints);
			this.gbConstraints.Controls.Add(this.cbConstraints);
			resources.ApplyResources(this.gbConstraints, "gbConstraints");
			this.gbConstraints.Name = "gbConstraints";
			this.gbConstraints.TabStop = false;
			// 
			// cbConstraints
			// 
			resources.ApplyResources(this.cbConstraints, "cbConstraints");
			this.cbConstraints.Name = "cbConstraints";
			this.cbConstraints.UseVisualStyleBackColor = true;
			this.cbConstraints.CheckedChanged += new System.EventHandler(this.cbOption_CheckedChanged);
			// 
			// tcConstraints
			// 
			this.tcConstraints.Controls.Add(this.tpUsers);
			this.tcConstraints.Controls.Add(this.tpAdmins);
			resources.ApplyResources(this.tcConstraints, "tcConstraints");
			this.tcConstraints.Name = "tcConstraints";
			this.tcConstraints.SelectedIndex = 0;
			// 
			// tpUsers
			// 
			this.tpUsers.Controls.Add(this.btnDefaultsU);
			this.tpUsers.Controls.Add(this.tbSymbolsU);
			this.tpUsers.Controls.Add(this.lblSymbolsU);
			this.tpUsers.Controls.Add(this.tbCharsU);
			this.tpUsers.Controls.Add(this.lblCharsU);
			this.tpUsers.Controls.Add(this.nudSymbolU);
			this.tpUsers.Controls.Add(this.lblSymbolU);
			this.tpUsers.Controls.Add(this.nudNumU);
			this.tpUsers.Controls.Add(this.lblNumU);
			this.tpUsers.Controls.Add(this.nudMajusU);
			this.tpUsers.Controls.Add(this.lblMajusU);
			this.tpUsers.Controls.Add(this.nudMinusU);
			this.tpUsers.Controls.Add(this.lblMinusU);
			this.tpUsers.Controls.Add(this.nudMaxLenU);
			this.tpUsers.Controls.Add(this.lblMaxLenU);
			this.tpUsers.Controls.Add(this.nudMinLenU);
			this.tpUsers.Controls.Add(this.lblMinLenU);
			resources.ApplyResources(this.tpUsers, "tpUsers");
			this.tpUsers.Name = "tpUsers";
			this.tpUsers.UseVisualStyleBackColor = true;
			// 
			// tpAdmins
			// 
			this.tpAdmins.Controls.Add(this.btnDefaultsA);
			this.tpAdmins.Controls.Add(this.tbSymbolsA);
			this.tpAdmins.Controls.Add(this.lblSymbolsA);
			this.tpAdmins.Controls.Add(this.tbCharsA);
			this.tpAdmins.Controls.Add(this.lblCharsA);
			this.tpAdmins.Controls.Add(this.nudSymbolA);
			this.tpAdmins.Controls.Add(this.lblSymbolA);
			this.tpAdmins.Controls.Add(this.nudNumA);
			this.tpAdmins.Controls.Add(this.lblNumA);
			this.tpAdmins.Controls.Add(this.nudMajusA);
			this.tpAdmins.Controls.Add(this.lblMajusA);
			this.tpAdmins.Controls.Add(this.nudMinusA);
			this.tpAdmins.Controls.Add(this.lblMinusA);
			this.tpAdmins.Controls.Add(this.nudMaxLenA);
			this.tpAdmins.Controls.Add(this.lblMaxLenA);
			this.tpAdmins.Controls.Add(this.nudMinLenA);
			this.tpAdmins.Controls.Add(this.lblMinLenA);
			resources.ApplyResources(this.tpAdmins, "tpAdmins");
			this.tpAdmins.Name = "tpAdmins";
			this.tpAdmins.UseVisualStyleBackColor = true;
			// 
			// lblMinLenU
			// 
			resources.ApplyResources(this.lblMinLenU, "lblMinLenU");
			this.lblMinLenU.Name = "lblMinLenU";
			// 
			// nudMinLenU
			// 
			resources.ApplyResources(this.nudMinLenU, "nudMinLenU");
			this.nudMinLenU.Name = "nudMinLenU";
			// 
			// lblMaxLenU
			// 
			resources.ApplyResources(this.lblMaxLenU, "lblMaxLenU");
			this.lblMaxLenU.Name = "lblMaxLenU";
			// 
			// nudMaxLenU
			// 
			resources.ApplyResources(this.nudMaxLenU, "nudMaxLenU");
			this.nudMaxLenU.Name = "nudMaxLenU";
			this.nudMaxLenU.ValueChanged += new System.EventHandler(this.nudMaxLenU_ValueChanged);
			// 
			// lblMinusU
			// 
			resources.ApplyResources(this.lblMinusU, "lblMinusU");
			this.lblMinusU.Name = "lblMinusU";
			// 
			// nudMinusU
			// 
			resources.ApplyResources(this.nudMinusU, "nudMinusU");
			this.nudMinusU.Name = "nudMinusU";
			// 
			// lblMajusU
			// 
			resources.ApplyResources(this.lblMajusU, "lblMajusU");
			this.lblMajusU.Name = "lblMajusU";
			// 
			// nudMajusU
			// 
			resources.ApplyResources(this.nudMajusU, "nudMajusU");
			this.nudMajusU.Name = "nudMajusU";
			// 
			// lblNumU
			// 
			resources.ApplyResources(this.lblNumU, "lblNumU");
			this.lblNumU.Name = "lblNumU";
			// 
			// nudNumU
			// 
			resources.ApplyResources(this.nudNumU, "nudNumU");
			this.nudNumU.Name = "nudNumU";
			// 
			// lblSymbolU
			// 
			resources.ApplyResources(this.lblSymbolU, "lblSymbolU");
			this.lblSymbolU.Name = "lblSymbolU";
			// 
			// nudSymbolU
			// 
			resources.ApplyResources(this.nudSymbolU, "nudSymbolU");
			this.nudSymbolU.Name = "nudSymbolU";
			// 
			// lblCharsU
			// 
			resources.ApplyResources(this.lblCharsU, "lblCharsU");
			this.lblCharsU.Name = "lblCharsU";
			// 
			// tbCharsU
			// 
			resources.ApplyResources(this.tbCharsU, "tbCharsU");
			this.tbCharsU.Name = "tbCharsU";
			// 
			// lblSymbolsU
			// 
			resources.ApplyResources(this.lblSymbolsU, "lblSymbolsU");
			this.lblSymbolsU.Name = "lblSymbolsU";
			// 
			// tbSymbolsU
			// 
			resources.ApplyResources(this.tbSymbolsU, "tbSymbolsU");
			this.tbSymbolsU.Name = "tbSymbolsU";
			// 
			// btnDefaultsU
			// 
			resources.ApplyResources(this.btnDefaultsU, "btnDefaultsU");
			this.btnDefaultsU.Name = "btnDefaultsU";
			this.btnDefaultsU.UseVisualStyleBackColor = true;
			this.btnDefaultsU.Click += new System.EventHandler(this.btnDefaultsU_Click);
			// 
			// lblMinLenA
			// 
			resources.ApplyResources(this.lblMinLenA, "lblMinLenA");
			this.lblMinLenA.Name = "lblMinLenA";
			// 
			// nudMinLenA
			// 
			resources.ApplyResources(this.nudMinLenA, "nudMinLenA");
			this.nudMinLenA.Name = "nudMinLenA";
			// 
			// lblMaxLenA
			// 
			resources.ApplyResources(this.lblMaxLenA, "lblMaxLenA");
			this.lblMaxLenA.Name = "lblMaxLenA";
			// 
			// nudMaxLenA
			// 
			resources.ApplyResources(this.nudMaxLenA, "nudMaxLenA");
			this.nudMaxLenA.Name = "nudMaxLenA";
			this.nudMaxLenA.ValueChanged += new System.EventHandler(this.nudMaxLenA_ValueChanged);
			// 
			// lblMinusA
			// 
			resources.ApplyResources(this.lblMinusA, "lblMinusA");
			this.lblMinusA.Name = "lblMinusA";
			// 
			// nudMinusA
			// 
			resources.ApplyResources(this.nudMinusA, "nudMinusA");
			this.nudMinusA.Name = "nudMinusA";
			// 
			// lblMajusA
			// 
			resources.ApplyResources(this.lblMajusA, "lblMajusA");
			this.lblMajusA.Name = "lblMajusA";
			// 
			// nudMajusA
			// 
			resources.ApplyResources(this.nudMajusA, "nudMajusA");
			this.nudMajusA.Name = "nudMajusA";
			// 
			// lblNumA
			// 
			resources.ApplyResources(this.lblNumA, "lblNumA");
			this.lblNumA.Name = "lblNumA";
			// 
			// nudNumA
			// 
			resources.ApplyResources(this.nudNumA, "nudNumA");
			this.nudNumA.Name = "nudNumA";
			// 
			// lblSymbolA
			// 
			resources.ApplyResources(this.lblSymbolA, "lblSymbolA");
			this.lblSymbolA.Name = "lblSymbolA";
			// 
			// nudSymbolA
			// 
			resources.ApplyResources(this.nudSymbolA, "nudSymbolA");
			this.nudSymbolA.Name = "nudSymbolA";
			// 
			// lblCharsA
			// 
			resources.ApplyResources(this.lblCharsA, "lblCharsA");
			this.lblCharsA.Name = "lblCharsA";
			// 
			// tbCharsA
			// 
			resources.ApplyResources(this.tbCharsA, "tbCharsA");
			this.tbCharsA.Name = "tbCharsA";
			// 
			// lblSymbolsA
			// 
			resources.ApplyResources(this.lblSymbolsA, "lblSymbolsA");
			this.lblSymbolsA.Name = "lblSymbolsA";
			// 
			// tbSymbolsA
			// 
			resources.ApplyResources(this.tbSymbolsA, "tbSymbolsA");
			this.tbSymbolsA.Name = "tbSymbolsA";
			// 
			// btnDefaultsA
			// 
			resources.ApplyResources(this.btnDefaultsA, "btnDefaultsA");
			this.btnDefaultsA.Name = "btnDefaultsA";
			this.btnDefaultsA.UseVisualStyleBackColor = true;
			this.btnDefaultsA.Click += new System.EventHandler(this.btnDefaultsA_Click);
			// 
			// btnOk
			// 
			resources.ApplyResources(this.btnOk, "btnOk");
			this.btnOk.Name = "btnOk";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// ofdDictionary
			// 
			resources.ApplyResources(this.ofdDictionary, "ofdDictionary");
			// 
			// frmPasswordPolicy
			// 
			this.AcceptButton = this.btnOk;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.gbConstraints);
			this.Controls.Add(this.btnDictionary);
			this.Controls.Add(this.tbDictionary);
			this.Controls.Add(this.cbDictionary);
			this.Controls.Add(this.cbCheckLogin);
			this.Controls.Add(this.nudPreviousPwd);
			this.Controls.Add(this.cbPreviousPwd);
			this.Controls.Add(this.nudMaxLifeTime);
			this.Controls.Add(this.lblMaxLifeTime);
			this.Controls.Add(this.nudMinLifeTime);
			this.Controls.Add(this.lblMinLifeTime);
			this.Controls.Add(this.cbLifeTime);
			this.Controls.Add(this.lblLockFailedAttempts);
			this.Controls.Add(this.nudLockFailedAttempts);
			this.Controls.Add(this.cbLockFailedAttempts);
			this.Controls.Add(this.cbEnableForgot);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmPasswordPolicy";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler(this.frmPasswordPolicy_Load);
			((System.ComponentModel.ISupportInitialize)(this.nudLockFailedAttempts)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinLifeTime)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxLifeTime)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudPreviousPwd)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinLenU)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxLenU)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinusU)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMajusU)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudNumU)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudSymbolU)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinLenA)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxLenA)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMinusA)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMajusA)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudNumA)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudSymbolA)).EndInit();
			this.tpAdmins.ResumeLayout(false);
			this.tpAdmins.PerformLayout();
			this.tpUsers.ResumeLayout(false);
			this.tpUsers.PerformLayout();
			this.tcConstraints.ResumeLayout(false);
			this.gbConstraints.ResumeLayout(false);
			this.gbConstraints.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.CheckBox cbEnableForgot;
		private System.Windows.Forms.CheckBox cbLockFailedAttempts;
		private System.Windows.Forms.CheckBox cbLifeTime;
		private System.Windows.Forms.CheckBox cbPreviousPwd;
		private System.Windows.Forms.CheckBox cbCheckLogin;
		private System.Windows.Forms.CheckBox cbDictionary;
		private System.Windows.Forms.NumericUpDown nudLockFailedAttempts;
		private System.Windows.Forms.NumericUpDown nudMinLifeTime;
		private System.Windows.Forms.NumericUpDown nudMaxLifeTime;
		private System.Windows.Forms.NumericUpDown nudPreviousPwd;
		private System.Windows.Forms.Label lblLockFailedAttempts;
		private System.Windows.Forms.Label lblMinLifeTime;
		private System.Windows.Forms.Label lblMaxLifeTime;
		private System.Windows.Forms.TextBox tbDictionary;
		private System.Windows.Forms.Button btnDictionary;
		private System.Windows.Forms.GroupBox gbConstraints;
		private System.Windows.Forms.CheckBox cbConstraints;
		private System.Windows.Forms.TabControl tcConstraints;
		private System.Windows.Forms.TabPage tpUsers;
		private System.Windows.Forms.TabPage tpAdmins;
		private System.Windows.Forms.Label lblMinLenU;
		private System.Windows.Forms.NumericUpDown nudMinLenU;
		private System.Windows.Forms.Label lblMaxLenU;
		private System.Windows.Forms.NumericUpDown nudMaxLenU;
		private System.Windows.Forms.Label lblMinusU;
		private System.Windows.Forms.NumericUpDown nudMinusU;
		private System.Windows.Forms.Label lblMajusU;
		private System.Windows.Forms.NumericUpDown nudMajusU;
		private System.Windows.Forms.Label lblNumU;
		private System.Windows.Forms.NumericUpDown nudNumU;
		private System.Windows.Forms.Label lblSymbolU;
		private System.Windows.Forms.NumericUpDown nudSymbolU;
		private System.Windows.Forms.Label lblCharsU;
		private System.Windows.Forms.TextBox tbCharsU;
		private System.Windows.Forms.Label lblSymbolsU;
		private System.Windows.Forms.TextBox tbSymbolsU;
		private System.Windows.Forms.Button btnDefaultsU;
		private System.Windows.Forms.Label lblMinLenA;
		private System.Windows.Forms.NumericUpDown nudMinLenA;
		private System.Windows.Forms.Label lblMaxLenA;
		private System.Windows.Forms.NumericUpDown nudMaxLenA;
		private System.Windows.Forms.Label lblMinusA;
		private System.Windows.Forms.NumericUpDown nudMinusA;
		private System.Windows.Forms.Label lblMajusA;
		private System.Windows.Forms.NumericUpDown nudMajusA;
		private System.Windows.Forms.Label lblNumA;
		private System.Windows.Forms.NumericUpDown nudNumA;
		private System.Windows.Forms.Label lblSymbolA;
		private System.Windows.Forms.NumericUpDown nudSymbolA;
		private System.Windows.Forms.Label lblCharsA;
		private System.Windows.Forms.TextBox tbCharsA;
		private System.Windows.Forms.Label lblSymbolsA;
		private System.Windows.Forms.TextBox tbSymbolsA;
		private System.Windows.Forms.Button btnDefaultsA;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.OpenFileDialog ofdDictionary;
	}
}
