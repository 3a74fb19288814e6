/*
 * A modal picker dialog: the caller fills cbInst with names, calls ShowDialog, and reads
 * cbInst.SelectedItem when the result is OK. The selection handler enables the Ok button. For
 * non-admin users, Ok gets a trailing ellipsis, and on newer Windows it also gets a custom window
 * message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using Soldebex.GT;
using Microsoft.Win32;

namespace Brarora
{
    public class frmInstSel : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblInstSel;

        /// <summary>
        /// Exposed as protected internal so a caller in the same assembly can fill Items before
        /// showing the dialog and read SelectedItem afterwards.
        /// </summary>
        protected internal System.Windows.Forms.ComboBox cbInst;

        /// <summary>
        /// Instindx is zero-based and the label shows it plus one, so 0 is shown as 1 in the
        /// localized format string.
        /// </summary>
        public frmInstSel(int Instindx)
        {
            InitializeComponent();

            if (frmMain.IsVistaOrMore && !frmMain.UserIsAdmin)
            {
                // Affichage du bouton "Ok" sous la forme d’un bouton avec le bouclier d’Windows Vista (appel d’élévation).
                btnOk.FlatStyle = FlatStyle.System;
                frmMain.SendMessage(btnOk.Handle, 0x160C, 0, 0xFFFFFFFF);
            }

            if (!frmMain.UserIsAdmin)
                btnOk.Text += "...";

            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            lblInstSel.Text = string.Format(rm.GetString("strInstSellbl"), Instindx + 1);
            rm.ReleaseAllResources();
        }

        private void cbInst_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnOk.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AcceptButton and CancelButton map Enter and Esc to Ok and Cancel, and those buttons'
        /// DialogResult values close the dialog with OK or Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmInstSel));
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.cbInst = new System.Windows.Forms.ComboBox();
            this.lblInstSel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // btnOk
            //
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            //
            // btnCancel
            //
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // cbInst
            //
            resources.ApplyResources(this.cbInst, "cbInst");
            this.cbInst.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbInst.FormattingEnabled = true;
            this.cbInst.Name = "cbInst";
            this.cbInst.SelectedIndexChanged += new System.EventHandler(this.cbInst_SelectedIndexChanged);
            //
            // lblInstSel
            //
            this.lblInstSel.AutoEllipsis = true;
            resources.ApplyResources(this.lblInstSel, "lblInstSel");
            this.lblInstSel.Name = "lblInstSel";
            //
            // frmInstSel
            //
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.lblInstSel);
            this.Controls.Add(this.cbInst);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmInstSel";
            this.ResumeLayout(false);
        }
    }
}
