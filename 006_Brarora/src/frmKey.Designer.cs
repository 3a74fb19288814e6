namespace Brarora
{
	partial class frmKey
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmKey));
			this.lblInfo = new System.Windows.Forms.Label();
			this.btnKey = new System.Windows.Forms.Button();
			this.gbLicence = new System.Windows.Forms.GroupBox();
			this.lblLicName = new System.Windows.Forms.Label();
			this.lblValid = new System.Windows.Forms.Label();
			this.lblInstCount = new System.Windows.Forms.Label();
			this.lblPubCom = new System.Windows.Forms.Label();
			this.cbReinitInstLic = new System.Windows.Forms.CheckBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.gbLicence.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblInfo
			// 
			resources.ApplyResources(this.lblInfo, "lblInfo");
			this.lblInfo.Name = "lblInfo";
			// 
			// btnKey
			// 
			resources.ApplyResources(this.btnKey, "btnKey");
			this.btnKey.Name = "btnKey";
			this.btnKey.UseVisualStyleBackColor = true;
			this.btnKey.Click += new System.EventHandler(this.btnKey_Click);
			// 
			// gbLicence
			// 
			this.gbLicence.Controls.Add(this.lblPubCom);
			this.gbLicence.Controls.Add(this.lblInstCount);
			this.gbLicence.Controls.Add(this.lblValid);
			this.gbLicence.Controls.Add(this.lblLicName);
			resources.ApplyResources(this.gbLicence, "gbLicence");
			this.gbLicence.Name = "gbLicence";
			this.gbLicence.TabStop = false;
			// 
			// lblLicName
			// 
			resources.ApplyResources(this.lblLicName, "lblLicName");
			this.lblLicName.Name = "lblLicName";
			// 
			// lblValid
			// 
			resources.ApplyResources(this.lblValid, "lblValid");
			this.lblValid.Name = "lblValid";
			// 
			// lblInstCount
			// 
			resources.ApplyResources(this.lblInstCount, "lblInstCount");
			this.lblInstCount.Name = "lblInstCount";
			// 
			// lblPubCom
			// 
			resources.ApplyResources(this.lblPubCom, "lblPubCom");
			this.lblPubCom.Name = "lblPubCom";
			// 
			// cbReinitInstLic
			// 
			resources.ApplyResources(this.cbReinitInstLic, "cbReinitInstLic");
			this.cbReinitInstLic.Name = "cbReinitInstLic";
			this.cbReinitInstLic.UseVisualStyleBackColor = true;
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
			// frmKey
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.cbReinitInstLic);
			this.Controls.Add(this.gbLicence);
			this.Controls.Add(this.btnKey);
			this.Controls.Add(this.lblInfo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmKey";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Shown += new System.EventHandler(this.frmKey_Shown);
			this.gbLicence.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Button btnKey;
		private System.Windows.Forms.GroupBox gbLicence;
		private System.Windows.Forms.Label lblLicName;
		private System.Windows.Forms.Label lblValid;
		private System.Windows.Forms.Label lblInstCount;
		private System.Windows.Forms.Label lblPubCom;
		private System.Windows.Forms.Button btnCancel;
		protected internal System.Windows.Forms.CheckBox cbReinitInstLic;
		protected internal System.Windows.Forms.Button btnOk;
	}
}
