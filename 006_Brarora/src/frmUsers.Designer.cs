namespace Brarora
{
    partial class frmUsers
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmUsers));
            this.dgvUsers = new System.Windows.Forms.DataGridView();
            this.cmsUSers = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiModifyUser = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiDeleteUser = new System.Windows.Forms.ToolStripMenuItem();
            this.msUsers = new System.Windows.Forms.MenuStrip();
            this.mntsmiNewUser = new System.Windows.Forms.ToolStripMenuItem();
            this.mntsmiModifyUser = new System.Windows.Forms.ToolStripMenuItem();
            this.mntsmiDeleteUser = new System.Windows.Forms.ToolStripMenuItem();
            this.mntsmiUnlockUser = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.tsslAdm = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslDev = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslGest = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslUser = new System.Windows.Forms.ToolStripStatusLabel();
            this.ColId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColMustChangePwd = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColLogin = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColFirstName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColLastName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColIdent = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColEmail = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColPriv = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.ColLicence = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColLocked = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dgvUsers)).BeginInit();
            this.cmsUSers.SuspendLayout();
            this.msUsers.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgvUsers
            // 
            this.dgvUsers.AllowUserToAddRows = false;
            this.dgvUsers.AllowUserToDeleteRows = false;
            this.dgvUsers.AllowUserToOrderColumns = true;
            this.dgvUsers.AllowUserToResizeRows = false;
            resources.ApplyResources(this.dgvUsers, "dgvUsers");
            this.dgvUsers.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvUsers.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvUsers.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColId,
            this.ColMustChangePwd,
            this.ColLogin,
            this.ColFirstName,
            this.ColLastName,
            this.ColIdent,
            this.ColEmail,
            this.ColPriv,
            this.ColLicence,
            this.ColLocked});
            this.dgvUsers.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgvUsers.MultiSelect = false;
            this.dgvUsers.Name = "dgvUsers";
            this.dgvUsers.RowHeadersVisible = false;
            this.dgvUsers.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvUsers.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvUsers_CellDoubleClick);
            this.dgvUsers.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvUsers_CellMouseEnter);
            this.dgvUsers.SelectionChanged += new System.EventHandler(this.dgvUsers_SelectionChanged);
            // 
            // cmsUSers
            // 
            this.cmsUSers.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiModifyUser,
            this.tsmiDeleteUser});
            this.cmsUSers.Name = "cmsUSers";
            this.cmsUSers.ShowItemToolTips = false;
            resources.ApplyResources(this.cmsUSers, "cmsUSers");
            this.cmsUSers.Opening += new System.ComponentModel.CancelEventHandler(this.cmsUSers_Opening);
            // 
            // tsmiModifyUser
            // 
            this.tsmiModifyUser.Name = "tsmiModifyUser";
            resources.ApplyResources(this.tsmiModifyUser, "tsmiModifyUser");
            this.tsmiModifyUser.Click += new System.EventHandler(this.mntsmiModifyUser_Click);
            // 
            // tsmiDeleteUser
            // 
            this.tsmiDeleteUser.Name = "tsmiDeleteUser";
            resources.ApplyResources(this.tsmiDeleteUser, "tsmiDeleteUser");
            this.tsmiDeleteUser.Click += new System.EventHandler(this.mntsmiDeleteUser_Click);
            // 
            // msUsers
            // 
            this.msUsers.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mntsmiNewUser,
            this.mntsmiModifyUser,
            this.mntsmiDeleteUser,
            this.mntsmiUnlockUser});
            resources.ApplyResources(this.msUsers, "msUsers");
            this.msUsers.Name = "msUsers";
            // 
            // mntsmiNewUser
            // 
            resources.ApplyResources(this.mntsmiNewUser, "mntsmiNewUser");
            this.mntsmiNewUser.Name = "mntsmiNewUser";
            this.mntsmiNewUser.Click += new System.EventHandler(this.mntsmiNewUser_Click);
            // 
            // mntsmiModifyUser
            // 
            resources.ApplyResources(this.mntsmiModifyUser, "mntsmiModifyUser");
            this.mntsmiModifyUser.Name = "mntsmiModifyUser";
            this.mntsmiModifyUser.Click += new System.EventHandler(this.mntsmiModifyUser_Click);
            // 
            // mntsmiDeleteUser
            // 
            resources.ApplyResources(this.mntsmiDeleteUser, "mntsmiDeleteUser");
            this.mntsmiDeleteUser.Name = "mntsmiDeleteUser";
            this.mntsmiDeleteUser.Click += new System.EventHandler(this.mntsmiDeleteUser_Click);
            // 
            // mntsmiUnlockUser
            // 
            resources.ApplyResources(this.mntsmiUnlockUser, "mntsmiUnlockUser");
            this.mntsmiUnlockUser.Name = "mntsmiUnlockUser";
            this.mntsmiUnlockUser.Click += new System.EventHandler(this.mntsmiUnlockUser_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslAdm,
            this.tsslDev,
            this.tsslGest,
            this.tsslUser});
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            // 
            // tsslAdm
            // 
            this.tsslAdm.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsslAdm.Name = "tsslAdm";
            resources.ApplyResources(this.tsslAdm, "tsslAdm");
            // 
            // tsslDev
            // 
            this.tsslDev.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsslDev.Name = "tsslDev";
            resources.ApplyResources(this.tsslDev, "tsslDev");
            // 
            // tsslGest
            // 
            this.tsslGest.Name = "tsslGest";
            resources.ApplyResources(this.tsslGest, "tsslGest");
            // 
            // tsslUser
            // 
            this.tsslUser.Name = "tsslUser";
            resources.ApplyResources(this.tsslUser, "tsslUser");
            // 
            // ColId
            // 
            resources.ApplyResources(this.ColId, "ColId");
            this.ColId.Name = "ColId";
            // 
            // ColMustChangePwd
            // 
            resources.ApplyResources(this.ColMustChangePwd, "ColMustChangePwd");
            this.ColMustChangePwd.Name = "ColMustChangePwd";
            // 
            // ColLogin
            // 
            resources.ApplyResources(this.ColLogin, "ColLogin");
            this.ColLogin.Name = "ColLogin";
            this.ColLogin.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // ColFirstName
            // 
            resources.ApplyResources(this.ColFirstName, "ColFirstName");
            this.ColFirstName.Name = "ColFirstName";
            // 
            // ColLastName
            // 
            resources.ApplyResources(this.ColLastName, "ColLastName");
            this.ColLastName.Name = "ColLastName";
            // 
            // ColIdent
            // 
            resources.ApplyResources(this.ColIdent, "ColIdent");
            this.ColIdent.Name = "ColIdent";
            // 
            // ColEmail
            // 
            resources.ApplyResources(this.ColEmail, "ColEmail");
            this.ColEmail.Name = "ColEmail";
            // 
            // ColPriv
            // 
            resources.ApplyResources(this.ColPriv, "ColPriv");
            this.ColPriv.Name = "ColPriv";
            this.ColPriv.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // ColLicence
            // 
            resources.ApplyResources(this.ColLicence, "ColLicence");
            this.ColLicence.Name = "ColLicence";
            // 
            // ColLocked
            // 
            this.ColLocked.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            resources.ApplyResources(this.ColLocked, "ColLocked");
            this.ColLocked.Name = "ColLocked";
            this.ColLocked.ReadOnly = true;
            this.ColLocked.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.ColLocked.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // frmUsers
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.msUsers);
            this.Controls.Add(this.dgvUsers);
            this.MainMenuStrip = this.msUsers;
            this.MinimizeBox = false;
            this.Name = "frmUsers";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmUsers_FormClosing);
            this.Load += new System.EventHandler(this.frmUsers_Load);
            this.Shown += new System.EventHandler(this.frmUsers_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.dgvUsers)).EndInit();
            this.cmsUSers.ResumeLayout(false);
            this.msUsers.ResumeLayout(false);
            this.msUsers.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ContextMenuStrip cmsUSers;
        private System.Windows.Forms.DataGridView dgvUsers;
        private System.Windows.Forms.ToolStripMenuItem tsmiDeleteUser;
        private System.Windows.Forms.ToolStripMenuItem tsmiModifyUser;
        private System.Windows.Forms.MenuStrip msUsers;
        private System.Windows.Forms.ToolStripMenuItem mntsmiNewUser;
        private System.Windows.Forms.ToolStripMenuItem mntsmiModifyUser;
        private System.Windows.Forms.ToolStripMenuItem mntsmiDeleteUser;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel tsslAdm;
        private System.Windows.Forms.ToolStripStatusLabel tsslDev;
        private System.Windows.Forms.ToolStripStatusLabel tsslGest;
        private System.Windows.Forms.ToolStripStatusLabel tsslUser;
        private System.Windows.Forms.ToolStripMenuItem mntsmiUnlockUser;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColId;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColMustChangePwd;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColLogin;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColFirstName;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColLastName;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColIdent;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColEmail;
        private System.Windows.Forms.DataGridViewComboBoxColumn ColPriv;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColLicence;
        private System.Windows.Forms.DataGridViewCheckBoxColumn ColLocked;
    }
}
