/*
 * Shows the current licence and a grid with one row per licensed instance slot, and lets the user
 * assign an unlicensed instance to an empty slot or free an occupied one. Load fills the labels
 * and adds nInst rows, taking each slot's name from the registry but keeping it only if the
 * owner's InstList holds that name with the same Licindx. nbInstNoLic, the count of InstList
 * entries with Licindx -1, gates the assign button and menu. Assigning picks a name through
 * frmInstSel, writes it with frmMain.UpdateReg, then updates the grid, InstList and calls
 * CheckLicense.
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
    public class frmLicense : System.Windows.Forms.Form
    {
        /// <summary>
        /// Owner form whose InstList is read here and whose Licindx entries are changed after
        /// successful assignments and removals.
        /// </summary>
        frmMain MyfrmMain;
        /// <summary>
        /// Number of owner instances with Licindx -1. It is computed in Load only when iCheck is 0,
        /// decremented after each assignment, and incremented after a removal only when iCheck is
        /// 0. While it is 0, assigning is not offered.
        /// </summary>
        int nbInstNoLic = 0;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblLicid;
        private System.Windows.Forms.Label lblValidUntil;
        private System.Windows.Forms.DataGridView dgvInstLimit;
        private System.Windows.Forms.ContextMenuStrip cmsLicense;
        private System.Windows.Forms.ToolStripMenuItem tsmiLicAffectInst;
        private System.Windows.Forms.Button btnLicAffectInst;
        private System.Windows.Forms.ToolStripMenuItem tsmiLicRemoveInst;
        private System.Windows.Forms.Label lblLicCom;
        private System.Windows.Forms.Label lblInstalledOn;
        private DataGridViewTextBoxColumn ColId;
        private DataGridViewTextBoxColumn ColInstName;
        private DataGridViewTextBoxColumn ColAdm;
        private DataGridViewTextBoxColumn ColDev;
        private DataGridViewTextBoxColumn ColGest;
        private DataGridViewTextBoxColumn ColVal;
        private DataGridViewCheckBoxColumn ColAuto;
        private DataGridViewTextBoxColumn ColRep;
        private DataGridViewTextBoxColumn ColQst;
        private DataGridViewTextBoxColumn ColXls;

        public frmLicense(frmMain AfrmMain)
        {
            InitializeComponent();

            this.MyfrmMain = AfrmMain;
        }

        private void frmLicense_Load(object sender, System.EventArgs e)
        {
            // Turned off first; its state is set again after loading, whether or not loading
            // succeeded.
            btnLicAffectInst.Enabled = false;

            string val;
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            // These defaults describe the no-licence case and remain if licence retrieval throws
            // or yields no end date.
            this.lblLicid.Text = rm.GetString("strNoLicInst");
            lblLicCom.Text = "";
            lblInstalledOn.Text = "";
            lblValidUntil.Text = "";

            Soldebex.GT.Licence VzLic = null;
            try
            {
                DateTime vzDtEndLic = DateTime.MinValue;
                // A failure here is swallowed and leaves vzDtEndLic at MinValue, which the next
                // test treats as no licence.
                try
                {
                    VzLic = LicenceManager.GetLicenceInf();
                    vzDtEndLic = VzLic.DateEnd;
                }
                catch
                {
                }

                if (vzDtEndLic != DateTime.MinValue)
                {
                    this.lblLicid.Text = rm.GetString("strLicKey") + VzLic.Name;
                    lblLicCom.Text = VzLic.PubCom;
                    lblInstalledOn.Text = string.Format(rm.GetString("strLicInstOn"), VzLic.InstDate.ToLocalTime().ToLongDateString(), VzLic.InstDate.ToLocalTime().ToShortTimeString());
                    // The end date as an OLE Automation day count, rounded by Convert.ToInt32, is
                    // compared with a fixed day count. Later dates are shown as permanent, earlier
                    // ones as a date.
                    if (Convert.ToInt32(vzDtEndLic.ToOADate()) > 72685)
                        lblValidUntil.Text = rm.GetString("strLicValPerm");
                    else
                        lblValidUntil.Text = string.Format(rm.GetString("strLicValUntil"), VzLic.DateEnd.ToLocalTime().ToLongDateString());

                    // Rows.Add(int) appends that many empty rows, so i runs from 0 to nInst-1 and
                    // indexes InstLimits with the same range.
                    this.dgvInstLimit.Rows.Add(VzLic.nInst);
                    for (int i = 0; i < dgvInstLimit.Rows.Count; i++)
                    {
                        // Slot numbers are shown one-based; the assign and remove actions read
                        // this text back and subtract one.
                        dgvInstLimit.Rows[i].Cells["ColId"].Value = (i + 1).ToString();
                        // If this key is missing, key is null and OpenSubKey throws. The outer
                        // catch then stops filling the remaining rows.
                        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Soldebex\\GTServer"))
                        {
                            RegistryKey subkeyInst = key.OpenSubKey("Instances");
                            if (subkeyInst == null)
                                val = "";
                            else
                                val = Convert.ToString(subkeyInst.GetValue("Inst" + i.ToString()));
                        }

                        // A registry name survives only if InstList has that name with Licindx
                        // equal to this slot. For example, if Inst1 holds "A" but A has Licindx 0,
                        // the row shows empty.
                        if (val != "")
                        {
                            int iIndx = -1;
                            for (int j = 0; j < MyfrmMain.InstList.Count; j++)
                                if (MyfrmMain.InstList[j].Name == val)
                                {
                                    if (MyfrmMain.InstList[j].Licindx != i) val = "";
                                    iIndx = j;
                                    break;
                                }

                            if (iIndx == -1) val = "";
                        }

                        dgvInstLimit.Rows[i].Cells["ColInstName"].Value = val;
                        // Every row carries the same menu; its Opening handler decides which item
                        // is visible.
                        dgvInstLimit.Rows[i].ContextMenuStrip = cmsLicense;
                        dgvInstLimit.Rows[i].Cells["ColAdm"].Value = VzLic.InstLimits[i].nAdmin;
                        dgvInstLimit.Rows[i].Cells["ColDev"].Value = VzLic.InstLimits[i].nDev;
                        dgvInstLimit.Rows[i].Cells["ColVal"].Value = VzLic.InstLimits[i].nVal;
                        dgvInstLimit.Rows[i].Cells["ColGest"].Value = VzLic.InstLimits[i].nGest;
                        dgvInstLimit.Rows[i].Cells["ColAuto"].Value = (VzLic.InstLimits[i].nAuto > 0);
                        // A negative limit is shown as ∞, and zero or more as the number; the two
                        // limits below follow the same rule.
                        if (VzLic.InstLimits[i].nRep >= 0)
                            dgvInstLimit.Rows[i].Cells["ColRep"].Value = VzLic.InstLimits[i].nRep;
                        else
                            dgvInstLimit.Rows[i].Cells["ColRep"].Value = "∞";
                        if (VzLic.InstLimits[i].nQst >= 0)
                            dgvInstLimit.Rows[i].Cells["ColQst"].Value = VzLic.InstLimits[i].nQst;
                        else
                            dgvInstLimit.Rows[i].Cells["ColQst"].Value = "∞";
                        if (VzLic.InstLimits[i].nXls >= 0)
                            dgvInstLimit.Rows[i].Cells["ColXls"].Value = VzLic.InstLimits[i].nXls;
                        else
                            dgvInstLimit.Rows[i].Cells["ColXls"].Value = "∞";
                    }
                    // Removes the selection made while adding rows, so no slot starts out
                    // selected.
                    dgvInstLimit.ClearSelection();
                }
            }
            catch
            {
            }
            rm.ReleaseAllResources();

            // Unlicensed instances are counted only when iCheck is 0; otherwise the count stays 0
            // and the assign button stays off.
            if (MyfrmMain.iCheck == 0)
                for (int i = 0; i < MyfrmMain.InstList.Count; i++)
                    if (MyfrmMain.InstList[i].Licindx == -1) this.nbInstNoLic += 1;

            btnLicAffectInst.Enabled = (nbInstNoLic > 0);
        }

        /// <summary>
        /// Requires exactly one selected row. An empty slot shows only the assign item, and only
        /// while unlicensed instances exist. An occupied slot shows only the remove item, and only
        /// if Ctrl alone is held, since ModifierKeys must equal Keys.Control exactly. Every other
        /// case cancels the menu.
        /// </summary>
        private void cmsLicense_Opening(object sender, CancelEventArgs e)
        {
            if (dgvInstLimit.SelectedRows.Count != 1)
                e.Cancel = true;
            else
            {
                if (dgvInstLimit.SelectedRows[0].Cells["ColInstName"].Value == null || dgvInstLimit.SelectedRows[0].Cells["ColInstName"].Value.ToString() == "")
                {
                    if (this.nbInstNoLic == 0)
                        e.Cancel = true;
                    else
                    {
                        this.tsmiLicAffectInst.Visible = true;
                        this.tsmiLicRemoveInst.Visible = false;
                    }
                }
                else
                {
                    if (ModifierKeys == Keys.Control)
                    {
                        this.tsmiLicAffectInst.Visible = false;
                        this.tsmiLicRemoveInst.Visible = true;
                    }
                    else
                        e.Cancel = true;
                }
            }
        }

        private void btnLicAffectInst_Click(object sender, System.EventArgs e)
        {
            LicAffectInst();
        }

        private void tsmiLicAffectInst_Click(object sender, EventArgs e)
        {
            LicAffectInst();
        }

        /// <summary>
        /// A right-click selects the row under the pointer before the menu opens, so the Opening
        /// handler and the menu actions act on that row. RowIndex -1 is the header and is ignored.
        /// </summary>
        private void dgvInstLimit_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                dgvInstLimit.ClearSelection();
                dgvInstLimit.Rows[e.RowIndex].Selected = true;
            }
        }

        /// <summary>
        /// The button is enabled only for a single selected row whose name cell is non-null and
        /// empty while nbInstNoLic is above zero.
        /// </summary>
        private void dgvInstLimit_SelectionChanged(object sender, EventArgs e)
        {
            btnLicAffectInst.Enabled = false;
            if ((dgvInstLimit.SelectedRows.Count == 1) && (dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColInstName"].Value != null))
                btnLicAffectInst.Enabled = (dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColInstName"].Value.ToString() == "") && (this.nbInstNoLic > 0);
        }

        /// <summary>
        /// Offers only InstList entries with Licindx -1. Local state changes only after UpdateReg
        /// returns 0.
        /// </summary>
        private void LicAffectInst()
        {
            Cursor SaveCur;
            SaveCur = Cursor.Current;

            if (dgvInstLimit.SelectedRows.Count == 1)
            {
                string ErrMessage;
                // ColId holds one-based text, so "2" gives slot index 1 for both the dialog label
                // and UpdateReg.
                int iLicIndx = Convert.ToInt32(dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColId"].Value) - 1;
                frmInstSel FInstSel = new frmInstSel(iLicIndx);

                string strInst;
                for (int i = 0; i < MyfrmMain.InstList.Count; i++)
                    if (MyfrmMain.InstList[i].Licindx == -1) FInstSel.cbInst.Items.Add(MyfrmMain.InstList[i].Name);

                if (FInstSel.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    strInst = FInstSel.cbInst.SelectedItem.ToString();

                    // The wait cursor covers only the UpdateReg call and is restored before any
                    // message box is shown.
                    Cursor.Current = Cursors.WaitCursor;
                    int iRes = frmMain.UpdateReg(iLicIndx, strInst, this.Handle, out ErrMessage);
                    Cursor.Current = SaveCur;

                    if (iRes == 0)
                    {
                        nbInstNoLic -= 1;
                        dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColInstName"].Value = strInst;
                        for (int i = 0; i < MyfrmMain.InstList.Count; i++)
                            if (MyfrmMain.InstList[i].Name == strInst)
                            {
                                // The grid row index equals ColId minus one, because Load numbers
                                // rows in order.
                                MyfrmMain.InstList[i].Licindx = dgvInstLimit.SelectedRows[0].Index;
                                break;
                            }
                        // Called only after the grid and InstList hold the new assignment.
                        MyfrmMain.CheckLicense();
                        btnLicAffectInst.Enabled = false;
                    }
                    else
                    {
                        // If UpdateReg returns no message text, a localized generic failure text
                        // is shown instead.
                        if (ErrMessage == "")
                        {
                            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                            ErrMessage = rm.GetString("strLicInstAssignKO");
                            rm.ReleaseAllResources();
                        }
                        MessageBox.Show(ErrMessage, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Frees the selected slot by passing a fixed string to UpdateReg in place of an instance
        /// name. On success, the matching InstList entry goes back to Licindx -1 and the cell is
        /// emptied.
        /// </summary>
        private void tsmiLicRemoveInst_Click(object sender, EventArgs e)
        {
            Cursor SaveCur;
            SaveCur = Cursor.Current;

            if (dgvInstLimit.SelectedRows.Count == 1)
            {
                string ErrMessage;
                int iLicIndx = Convert.ToInt32(dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColId"].Value) - 1;

                Cursor.Current = Cursors.WaitCursor;
                int iRes = frmMain.UpdateReg(iLicIndx, "\\\\", this.Handle, out ErrMessage);
                Cursor.Current = SaveCur;

                if (iRes == 0)
                {
                    // Matching uses the cell's current name, so it has to run before the cell is
                    // cleared below.
                    for (int i = 0; i < MyfrmMain.InstList.Count; i++)
                        if (MyfrmMain.InstList[i].Name == dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColInstName"].Value.ToString())
                        {
                            MyfrmMain.InstList[i].Licindx = -1;
                            break;
                        }

                    // The counter grows only when iCheck is 0, in line with how Load counts.
                    if (MyfrmMain.iCheck == 0)
                        nbInstNoLic += 1;

                    dgvInstLimit.Rows[dgvInstLimit.SelectedRows[0].Index].Cells["ColInstName"].Value = "";
                    MyfrmMain.CheckLicense();
                    // The button is enabled here without checking nbInstNoLic.
                    btnLicAffectInst.Enabled = true;
                }
                else
                {
                    if (ErrMessage == "")
                    {
                        System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                        ErrMessage = rm.GetString("strLicInstUnAssignKO");
                        rm.ReleaseAllResources();
                    }
                    MessageBox.Show(ErrMessage, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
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
        /// The grid is read-only, single full-row select and does not allow user-added rows, so
        /// rows come only from Load. Cells are looked up elsewhere by column Name strings, so
        /// renaming a column's Name breaks those lookups.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmLicense));
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle6 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle7 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle8 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle9 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle10 = new DataGridViewCellStyle();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblLicid = new System.Windows.Forms.Label();
            this.lblValidUntil = new System.Windows.Forms.Label();
            this.dgvInstLimit = new System.Windows.Forms.DataGridView();
            this.ColId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColInstName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColAdm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColDev = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColGest = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColVal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColAuto = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.ColRep = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColQst = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColXls = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cmsLicense = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiLicAffectInst = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiLicRemoveInst = new System.Windows.Forms.ToolStripMenuItem();
            this.btnLicAffectInst = new System.Windows.Forms.Button();
            this.lblLicCom = new System.Windows.Forms.Label();
            this.lblInstalledOn = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvInstLimit)).BeginInit();
            this.cmsLicense.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // lblLicid
            // 
            resources.ApplyResources(this.lblLicid, "lblLicid");
            this.lblLicid.Name = "lblLicid";
            // 
            // lblValidUntil
            // 
            resources.ApplyResources(this.lblValidUntil, "lblValidUntil");
            this.lblValidUntil.Name = "lblValidUntil";
            // 
            // dgvInstLimit
            // 
            this.dgvInstLimit.AllowUserToAddRows = false;
            this.dgvInstLimit.AllowUserToDeleteRows = false;
            this.dgvInstLimit.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvInstLimit.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dgvInstLimit.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvInstLimit.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColId,
            this.ColInstName,
            this.ColAdm,
            this.ColDev,
            this.ColGest,
            this.ColVal,
            this.ColAuto,
            this.ColRep,
            this.ColQst,
            this.ColXls});
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgvInstLimit.DefaultCellStyle = dataGridViewCellStyle2;
            resources.ApplyResources(this.dgvInstLimit, "dgvInstLimit");
            this.dgvInstLimit.MultiSelect = false;
            this.dgvInstLimit.Name = "dgvInstLimit";
            this.dgvInstLimit.ReadOnly = true;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvInstLimit.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dgvInstLimit.RowHeadersVisible = false;
            this.dgvInstLimit.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvInstLimit.CellMouseDown += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dgvInstLimit_CellMouseDown);
            this.dgvInstLimit.SelectionChanged += new System.EventHandler(this.dgvInstLimit_SelectionChanged);
            // 
            // ColId
            // 
            this.ColId.FillWeight = 10F;
            resources.ApplyResources(this.ColId, "ColId");
            this.ColId.Name = "ColId";
            this.ColId.ReadOnly = true;
            // 
            // ColInstName
            // 
            this.ColInstName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.ColInstName.FillWeight = 230F;
            resources.ApplyResources(this.ColInstName, "ColInstName");
            this.ColInstName.Name = "ColInstName";
            this.ColInstName.ReadOnly = true;
            // 
            // ColAdm
            // 
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColAdm.DefaultCellStyle = dataGridViewCellStyle4;
            this.ColAdm.FillWeight = 10F;
            resources.ApplyResources(this.ColAdm, "ColAdm");
            this.ColAdm.Name = "ColAdm";
            this.ColAdm.ReadOnly = true;
            // 
            // ColDev
            // 
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColDev.DefaultCellStyle = dataGridViewCellStyle5;
            this.ColDev.FillWeight = 10F;
            resources.ApplyResources(this.ColDev, "ColDev");
            this.ColDev.Name = "ColDev";
            this.ColDev.ReadOnly = true;
            // 
            // ColGest
            // 
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColGest.DefaultCellStyle = dataGridViewCellStyle6;
            this.ColGest.FillWeight = 10F;
            resources.ApplyResources(this.ColGest, "ColGest");
            this.ColGest.Name = "ColGest";
            this.ColGest.ReadOnly = true;
            // 
            // ColVal
            // 
            dataGridViewCellStyle7.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColVal.DefaultCellStyle = dataGridViewCellStyle7;
            this.ColVal.FillWeight = 10F;
            resources.ApplyResources(this.ColVal, "ColVal");
            this.ColVal.Name = "ColVal";
            this.ColVal.ReadOnly = true;
            // 
            // ColAuto
            // 
            this.ColAuto.FillWeight = 10F;
            resources.ApplyResources(this.ColAuto, "ColAuto");
            this.ColAuto.Name = "ColAuto";
            this.ColAuto.ReadOnly = true;
            // 
            // ColRep
            // 
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColRep.DefaultCellStyle = dataGridViewCellStyle8;
            this.ColRep.FillWeight = 10F;
            resources.ApplyResources(this.ColRep, "ColRep");
            this.ColRep.Name = "ColRep";
            this.ColRep.ReadOnly = true;
            this.ColRep.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.ColRep.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // ColQst
            // 
            dataGridViewCellStyle9.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColQst.DefaultCellStyle = dataGridViewCellStyle9;
            this.ColQst.FillWeight = 10F;
            resources.ApplyResources(this.ColQst, "ColQst");
            this.ColQst.Name = "ColQst";
            this.ColQst.ReadOnly = true;
            // 
            // ColXls
            // 
            dataGridViewCellStyle10.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ColXls.DefaultCellStyle = dataGridViewCellStyle10;
            this.ColXls.FillWeight = 10F;
            resources.ApplyResources(this.ColXls, "ColXls");
            this.ColXls.Name = "ColXls";
            this.ColXls.ReadOnly = true;
            // 
            // cmsLicense
            // 
            this.cmsLicense.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiLicAffectInst,
            this.tsmiLicRemoveInst});
            this.cmsLicense.Name = "cmsLicense";
            this.cmsLicense.ShowImageMargin = false;
            resources.ApplyResources(this.cmsLicense, "cmsLicense");
            this.cmsLicense.Opening += new System.ComponentModel.CancelEventHandler(this.cmsLicense_Opening);
            // 
            // tsmiLicAffectInst
            // 
            this.tsmiLicAffectInst.Name = "tsmiLicAffectInst";
            resources.ApplyResources(this.tsmiLicAffectInst, "tsmiLicAffectInst");
            this.tsmiLicAffectInst.Click += new System.EventHandler(this.tsmiLicAffectInst_Click);
            // 
            // tsmiLicRemoveInst
            // 
            this.tsmiLicRemoveInst.Name = "tsmiLicRemoveInst";
            resources.ApplyResources(this.tsmiLicRemoveInst, "tsmiLicRemoveInst");
            this.tsmiLicRemoveInst.Click += new System.EventHandler(this.tsmiLicRemoveInst_Click);
            // 
            // btnLicAffectInst
            // 
            resources.ApplyResources(this.btnLicAffectInst, "btnLicAffectInst");
            this.btnLicAffectInst.Name = "btnLicAffectInst";
            this.btnLicAffectInst.UseVisualStyleBackColor = true;
            this.btnLicAffectInst.Click += new System.EventHandler(this.btnLicAffectInst_Click);
            // 
            // lblLicCom
            // 
            resources.ApplyResources(this.lblLicCom, "lblLicCom");
            this.lblLicCom.Name = "lblLicCom";
            // 
            // lblInstalledOn
            // 
            resources.ApplyResources(this.lblInstalledOn, "lblInstalledOn");
            this.lblInstalledOn.Name = "lblInstalledOn";
            // 
            // frmLicense
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblInstalledOn);
            this.Controls.Add(this.lblLicCom);
            this.Controls.Add(this.dgvInstLimit);
            this.Controls.Add(this.btnLicAffectInst);
            this.Controls.Add(this.lblLicid);
            this.Controls.Add(this.lblValidUntil);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLicense";
            this.Load += new System.EventHandler(this.frmLicense_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgvInstLimit)).EndInit();
            this.cmsLicense.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
