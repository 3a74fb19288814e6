/*
 * Shows a dialog for editing one mail configuration, either an outgoing sender or an incoming
 * retriever depending on the flag passed to ShowForm. ShowForm gets a fresh list of GUIMail
 * entries and creates all of their parameter controls on the form at once. It then relies on
 * cbSelectMail_SelectedIndexChanged to show only the selected entry's controls and to resize the
 * form through AdjustToContent. OK and Test both copy the name and the parameter controls into the
 * selected entry's Mail before acting. Test then runs either an SMTP send or an external retrieval
 * run. The constructor scales the layout offsets from 96 DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Resources;
using Soldebex.GT;
using Soldebex.GT.Processes;
using Soldebex.GT.SMTP;

namespace Brarora
{
    public class frmMailSettings : Form
    {
        /// <summary>
        /// Pixel offsets at 96 DPI that the constructor rescales. X_EDIT is where edit controls
        /// start, DY is the row pitch, and DY_EDIT is how far an edit sits above its label.
        /// </summary>
        private int X_LABEL = 6, X_EDIT = 119, Y_LABEL = 10;
        private int DY_EDIT = 3, DY = 32;
        private List<GUIMail> m_Mails;
        private GUIMail m_SelectedMail;
        /// <summary>
        /// Put into an empty first parameter whose label equals the localized e-mail address
        /// string.
        /// </summary>
        protected internal string m_DefEmail = "";
        /// <summary>
        /// Copied from ShowForm's flag. It picks the test path in btnTest_Click.
        /// </summary>
        private bool m_Senders;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox cbSelectMail;
        private System.Windows.Forms.Label lblSelectMail;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnTest;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtName;

        public frmMailSettings()
            : base()
        {
            float x = 96.0f, y = 96.0f;
            using (Graphics g = CreateGraphics())
            {
                x = g.DpiX;
                y = g.DpiY;
            }
            // Example: at 144 DPI, X_EDIT becomes 119*144/96 = 178.5, which Convert.ToInt32 rounds
            // to the even value 178, and DY becomes 48.
            X_LABEL = Convert.ToInt32(x * X_LABEL / 96f);
            X_EDIT = Convert.ToInt32(x * X_EDIT / 96f);
            Y_LABEL = Convert.ToInt32(y * Y_LABEL / 96f);
            DY_EDIT = Convert.ToInt32(y * DY_EDIT / 96f);
            DY = Convert.ToInt32(y * DY / 96f);
            InitializeComponent();
        }

        public DialogResult ShowForm(GTMail AMail, string AExeDirectory, bool ASenders)
        {
            m_Senders = ASenders;
            // ExeDirectory is set on the type itself, so it applies to later ExternProcess calls,
            // including the one in DoTestRetriever.
            ExternProcess.ExeDirectory = AExeDirectory;
            ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                typeof(frmMain).Assembly);
            if (ASenders)
                m_Mails = GUIMailFactory.GetNewListOfSenders();
            else
                m_Mails = GUIMailFactory.GetNewListOfRetrievers();
            // Sorts by display text so the combo box lists entries alphabetically; string.Compare
            // uses the current culture.
            m_Mails.Sort(delegate (GUIMail g1, GUIMail g2)
                { return string.Compare(g1.ToString(), g2.ToString()); }
            );

            lblName.Left = X_LABEL;
            lblName.Top = Y_LABEL;
            lblName.Text = resLanguage.GetString("strName");
            txtName.Left = X_EDIT;
            txtName.Top = Y_LABEL - DY_EDIT;
            txtName.Width = 200;

            lblSelectMail.Left = X_LABEL;
            lblSelectMail.Top = Y_LABEL + DY;
            lblSelectMail.Text = resLanguage.GetString("strType");
            cbSelectMail.Left = X_EDIT;
            cbSelectMail.Top = Y_LABEL + DY - DY_EDIT;
            cbSelectMail.Width = 200;
            // Senders cannot change type. The loop below selects every sender in turn, so the last
            // one in sorted order ends up selected and every sender receives AMail's settings when
            // AMail is not null.
            if (ASenders)
                cbSelectMail.Enabled = false;
            int yMax = 0;
            foreach (GUIMail g in m_Mails)
            {
                cbSelectMail.Items.Add(g);
                // For retrievers, only an entry whose Mail has the same runtime type as AMail is
                // selected and given its settings. With AMail null, nothing is selected.
                if (ASenders || ((AMail != null) && (g.Mail.GetType() == AMail.GetType())))
                {
                    if (AMail != null)
                        g.AssignMail(AMail);
                    cbSelectMail.SelectedItem = g;
                    txtName.Text = g.Mail.Name;
                }
                // All entries place their controls in the same area starting at the third row.
                // cbSelectMail_SelectedIndexChanged later hides every entry's controls except the
                // selected one's.
                g.CreateAndInsertParamControls(this, X_LABEL, X_EDIT, Y_LABEL + 2 * DY, DY_EDIT, DY);
                // yMax ends as the lowest label top across all entries, so the first layout fits
                // the longest parameter list.
                foreach (GUIMail.ParamControlQuad pcq in g.ParamsCtrls)
                    if (pcq.Lbl.Top > yMax)
                        yMax = pcq.Lbl.Top;
                // Compares against the localized label text, so the default address is used only
                // when the first label is exactly that resource string.
                if ((g.ParamsCtrls.Count > 0) &&
                    (g.ParamsCtrls[0].Lbl.Text == resLanguage.GetString("strEmailAdd")) &&
                    (g.ParamsCtrls[0].Edit.Text == ""))
                    g.ParamsCtrls[0].Edit.Text = m_DefEmail;
            }
            btnOk.TabIndex = 200;
            btnCancel.TabIndex = 201;
            btnTest.TabIndex = 202;
            btnOk.Text = "OK";
            btnCancel.Text = resLanguage.GetString("strCancel");
            btnTest.Text = resLanguage.GetString("strTest");
            // Example: at 96 DPI with the lowest label at 138, the buttons sit at 170. The client
            // area is then 12+119+200 = 331 wide and 170+23+6 = 199 high.
            btnOk.Top = DY + yMax;
            btnOk.Left = X_LABEL;
            btnCancel.Top = btnOk.Top;
            btnCancel.Left = btnOk.Left + btnOk.Width + X_LABEL;
            this.ClientSize = new System.Drawing.Size(2 * X_LABEL + X_EDIT + 200,
                btnCancel.Top + btnCancel.Height + X_LABEL);
            btnTest.Top = btnOk.Top;
            // Right-aligns Test with the end of the 200-pixel edit column.
            btnTest.Left = X_LABEL + X_EDIT + 200 - btnTest.Width;

            // Hides the other entries' controls and fits the form now; the Shown handler repeats
            // this.
            cbSelectMail_SelectedIndexChanged(null, null);
            this.ActiveControl = txtName;

            resLanguage.ReleaseAllResources();
            // Modal. OK is returned only when btnOk_Click sets DialogResult after its checks pass,
            // and Cancel comes from btnCancel.
            return ShowDialog();
        }

        /// <summary>
        /// Set by the selection handler and by OK and Test. After an OK result, its Mail holds the
        /// name and the parameters loaded from the controls.
        /// </summary>
        public GUIMail SelectedMail { get { return m_SelectedMail; } }

        /// <summary>
        /// Sends one test message to the address configured in the selected Mail. Any exception
        /// becomes a false result, with its message as the output.
        /// </summary>
        private bool DoTestSender(out string AOutput)
        {
            SMTPSender sender = new SMTPSender(m_SelectedMail.Mail);
            SMTPSender.Item item = new SMTPSender.Item();
            ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                typeof(frmMain).Assembly);
            item.Subject = resLanguage.GetString("strMailTestSubject");
            item.BodyText = resLanguage.GetString("strMailTestBody");
            resLanguage.ReleaseAllResources();
            item.To = m_SelectedMail.Mail.EMailAddr;
            item.Id = "0";
            item.Entity = "! Test mail !";
            sender.Items.Add(item);
            AOutput = "";
            try
            {
                return sender.SendForTest(out AOutput);
            }
            catch (Exception e)
            {
                AOutput = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs retrieval in an external process against a new temporary folder, with mail deletion
        /// turned off and only subjects containing the given text. Parameters go out and the result
        /// comes back through two temporary files.
        /// </summary>
        private bool DoTestRetriever(out string AOutput)
        {
            string directory = Path.GetTempPath() + @"\" + StringUtils.GetTmpName();
            IOUtils.CreateDirectory(directory, false);
            CalGetMail getMail = new CalGetMail(directory, m_SelectedMail.Mail);
            getMail.StopOnError = false;
            getMail.DeleteMails = false;
            getMail.SubjectContains = "Soldebex";
            string parameterFileName = Path.GetTempFileName();
            string resultFileName = Path.GetTempFileName();
            getMail.SaveToXml(parameterFileName);
            try
            {
                bool b;
                try
                {
                    // Exit code 0 counts as success. The result file is read either way, so its
                    // text can explain a failure.
                    b = ExternProcess.RunCalGetMail(parameterFileName, resultFileName) == 0;
                }
                catch (Exception e)
                {
                    // Returning from here still runs the finally below, so the temporary files and
                    // folder are removed.
                    AOutput = e.Message;
                    return false;
                }
                // Uses the system ANSI code page unless a byte-order mark in the file says
                // otherwise.
                using (TextReader rdr = new StreamReader(resultFileName,Encoding.Default,true))
                    AOutput = rdr.ReadToEnd();
                return b;
            }
            finally
            {
                Soldebex.GT.IOUtils.DeleteFile(parameterFileName);
                Soldebex.GT.IOUtils.DeleteFile(resultFileName);
                Soldebex.GT.IOUtils.DeleteDirectory(directory);
            }
        }

        /// <summary>
        /// Moves the three buttons just below the lowest visible control and sets the client height
        /// to fit, keeping the width.
        /// </summary>
        private void AdjustToContent(GUIMail m)
        {
            if (m == null)
            {
                this.SuspendLayout();
                // With no selection, the buttons go directly under the combo box.
                int dy = Y_LABEL + cbSelectMail.Top + cbSelectMail.Height;
                btnOk.Top = dy;
                btnCancel.Top = dy;
                btnTest.Top = dy;
                ClientSize = new System.Drawing.Size(ClientSize.Width, 
                    btnOk.Top + btnOk.Height + Y_LABEL);
                this.ResumeLayout();
            }
            else
            {
                List<GUIMail.ParamControlQuad> l =
                    new List<GUIMail.ParamControlQuad>(m.ParamsCtrls);
                // Sorts a copy by Edit.Top in descending order, so the first visible edit found is
                // the lowest one and ParamsCtrls keeps its own order.
                l.Sort(delegate (GUIMail.ParamControlQuad left, GUIMail.ParamControlQuad right)
                {
                    return right.Edit.Top - left.Edit.Top;
                });
                foreach (GUIMail.ParamControlQuad m1 in l)
                    if (m1.Edit.Visible)
                    {
                        this.SuspendLayout();
                        // Example: an edit at top 138 with height 20 and Y_LABEL 10 puts the
                        // buttons at 168 and makes the client height 168+23+10 = 201.
                        int dy = Y_LABEL + m1.Edit.Top + m1.Edit.Height;
                        btnOk.Top = dy;
                        btnCancel.Top = dy;
                        btnTest.Top = dy;
                        ClientSize = new System.Drawing.Size(ClientSize.Width,
                            btnOk.Top + btnOk.Height + Y_LABEL);
                        this.ResumeLayout();
                        break;
                    }
            }
        }

        private void cbSelectMail_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_SelectedMail = (GUIMail)cbSelectMail.SelectedItem;
            // Toggles every entry's controls, so an entry's parameters are visible only while it
            // is the selected item. With nothing selected, all of them are hidden.
            foreach (GUIMail m in cbSelectMail.Items)
            {
                bool b = m == m_SelectedMail;
                foreach (GUIMail.ParamControlQuad p in m.ParamsCtrls)
                {
                    p.Lbl.Visible = b;
                    p.Edit.Visible = b;
                    if (p.AddLbl != null)
                        p.AddLbl.Visible = b;
                    if (p.AddCtrl != null)
                        p.AddCtrl.Visible = b;
                }
            }
            AdjustToContent(m_SelectedMail);
        }
        
        /// <summary>
        /// On failure the form stays open. Only the DialogResult assignment at the end closes the
        /// modal dialog.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            m_SelectedMail = (GUIMail)cbSelectMail.SelectedItem;
            if (m_SelectedMail == null)
                return;
            if (string.IsNullOrEmpty(txtName.Text))
            {
                ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                    typeof(frmMain).Assembly);
                MessageBox.Show(resLanguage.GetString("strNameNeeded"), 
                    resLanguage.GetString("strMSBCaption"),                    
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                resLanguage.ReleaseAllResources();
                return;
            }
            m_SelectedMail.Mail.Name = txtName.Text;
            // A false result keeps the dialog open with an error, even though the name above has
            // already been written to Mail.
            if (!m_SelectedMail.LoadSettingsFromParamControls())
            {
                ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                    typeof(frmMain).Assembly);
                MessageBox.Show(resLanguage.GetString("strParamNotFull"),
                    resLanguage.GetString("strMSBCaption"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                resLanguage.ReleaseAllResources();
                return;
            }
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Repeats OK's checks so the test uses the current text, then runs the test with a wait
        /// cursor and the button disabled.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            m_SelectedMail = (GUIMail)cbSelectMail.SelectedItem;
            if (m_SelectedMail == null)
                return;
            if (string.IsNullOrEmpty(txtName.Text))
            {
                ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                    typeof(frmMain).Assembly);
                MessageBox.Show(resLanguage.GetString("strNameNeeded"),
                    resLanguage.GetString("strMSBCaption"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                resLanguage.ReleaseAllResources();
                return;
            }
            m_SelectedMail.Mail.Name = txtName.Text;
            if (!m_SelectedMail.LoadSettingsFromParamControls())
            {
                ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                    typeof(frmMain).Assembly);
                MessageBox.Show(resLanguage.GetString("strParamNotFull"),
                    resLanguage.GetString("strMSBCaption"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                resLanguage.ReleaseAllResources();
                return;
            }
            // The earlier cursor and the button are restored in finally, even if the test or the
            // message box throws.
            Cursor currentCursor = Cursor;
            this.Cursor = Cursors.WaitCursor;
            btnTest.Enabled = false;
            try
            {
                string output;
                bool result = m_Senders ? DoTestSender(out output) : DoTestRetriever(out output);
                ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                       typeof(frmMain).Assembly);
                if (!result)
                    MessageBox.Show(resLanguage.GetString("strMailtestKO") + output, 
                        resLanguage.GetString("strMSBCaption"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    MessageBox.Show(resLanguage.GetString("strMailTestSuccess"), 
                        resLanguage.GetString("strMSBCaption"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                resLanguage.ReleaseAllResources();
            }
            finally
            {
                btnTest.Enabled = true;
                this.Cursor = currentCursor;
            }
        }

        /// <summary>
        /// Runs the visibility and size pass again once the form is displayed.
        /// </summary>
        private void frmMailSettings_Shown(object sender, EventArgs e)
        {
            cbSelectMail_SelectedIndexChanged(null, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cbSelectMail = new System.Windows.Forms.ComboBox();
            this.lblSelectMail = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnTest = new System.Windows.Forms.Button();
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // cbSelectMail
            // 
            this.cbSelectMail.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSelectMail.FormattingEnabled = true;
            this.cbSelectMail.Location = new System.Drawing.Point(180, 43);
            this.cbSelectMail.Name = "cbSelectMail";
            this.cbSelectMail.Size = new System.Drawing.Size(226, 21);
            this.cbSelectMail.TabIndex = 1;
            this.cbSelectMail.SelectedIndexChanged += new System.EventHandler(this.cbSelectMail_SelectedIndexChanged);
            // 
            // lblSelectMail
            // 
            this.lblSelectMail.AutoSize = true;
            this.lblSelectMail.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblSelectMail.Location = new System.Drawing.Point(25, 46);
            this.lblSelectMail.Name = "lblSelectMail";
            this.lblSelectMail.Size = new System.Drawing.Size(79, 13);
            this.lblSelectMail.TabIndex = 1;
            this.lblSelectMail.Text = "lblSelectMail";
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(12, 277);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "button1";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(93, 277);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "button2";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnTest
            // 
            this.btnTest.Location = new System.Drawing.Point(331, 277);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(75, 23);
            this.btnTest.TabIndex = 4;
            this.btnTest.Text = "button3";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F,
                System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblName.Location = new System.Drawing.Point(25, 9);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(52, 13);
            this.lblName.TabIndex = 5;
            this.lblName.Text = "lblName";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(180, 6);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(226, 20);
            this.txtName.TabIndex = 0;
            // 
            // frmMailSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(418, 312);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.btnTest);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblSelectMail);
            this.Controls.Add(this.cbSelectMail);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMailSettings";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "frmMailSettings";
            this.Shown += new System.EventHandler(this.frmMailSettings_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
