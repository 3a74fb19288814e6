/*
 * Runs a two-step dialog: first it shows a read-only identifier, then it lets the user paste a key
 * block, which is decrypted each time the text changes. The step field drives both button handlers
 * and ValidateKey, which ignores text changes outside step 1. The decrypted text is stored in
 * sxmlout. The Next/Validate button is enabled in step 1 only when the block between the two
 * marker lines decodes from Base64 and a decryptor can be built. Going back saves the edited key
 * into keyin and puts idin back in the box, and going forward restores keyin.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using System.Text;
using System.Resources;

namespace Brarora
{
    public class frmLicMan : System.Windows.Forms.Form
    {
        /// <summary>
        /// Marker lines around the key payload. The payload runs from the first begin marker to the
        /// last end marker, so any text outside them is ignored.
        /// </summary>
        private const string sbegindata2 = "----- BEGIN GTLIC DATA2 RECV -----";
        private const string ssenddata2 = "----- END GTLIC DATA2 RECV -----";
        private string aLicName;
        protected internal string idin, keyin;
        protected internal string sxmlout;
        /// <summary>
        /// Is 0 while the identifier is shown and 1 while the key is edited. ValidateKey does
        /// nothing unless this is 1.
        /// </summary>
        private int step;
        /// <summary>
        /// Set to 0 when the user finishes from step 1; no other code here writes it.
        /// </summary>
        protected internal int upcheck;

        private System.ComponentModel.IContainer components = null;
        protected internal System.Windows.Forms.TextBox tbLicMan;
        private System.Windows.Forms.Button btnCancel;
        protected internal System.Windows.Forms.Button btnPrev;
        private System.Windows.Forms.Button btnNextOk;
        private System.Windows.Forms.Label lblLicMan;

        public frmLicMan(string LicName)
            : base()
        {
            InitializeComponent();
            aLicName = LicName;
        }

        private void frmLicMan_Load(object sender, System.EventArgs e)
        {
            ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                typeof(frmMain).Assembly);
            btnNextOk.Text = resLanguage.GetString("strNext");
            this.Text = string.Format(resLanguage.GetString("strLicManId"), aLicName);
            lblLicMan.Text = resLanguage.GetString("strLicManIdlbl");
            // Starting at step 0 means any text change before Next is pressed skips validation.
            step = 0;
            resLanguage.ReleaseAllResources();
        }

        private void btnNext_Click(object sender, System.EventArgs e)
        {
            if (step == 0)
            {
                ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                    typeof(frmMain).Assembly);
                btnNextOk.Text = resLanguage.GetString("strValidate");
                this.Text = string.Format(resLanguage.GetString("strLicManKey"), aLicName);
                lblLicMan.Text = resLanguage.GetString("strLicManKeylbl");
                resLanguage.ReleaseAllResources();
                // step must be 1 before Text is assigned below, because that assignment raises
                // TextChanged. That event runs ValidateKey on the restored key and sets the button
                // state.
                step = 1;
                tbLicMan.Text = keyin;
                tbLicMan.ReadOnly = false;
                btnPrev.Visible = true;
            }
            else
            {
                // fin!
                upcheck = 0;
                Close();
            }
        }

        private void btnPrev_Click(object sender, System.EventArgs e)
        {
            ResourceManager resLanguage = new ResourceManager("Brarora.WiFoStrings",
                typeof(frmMain).Assembly);
            btnNextOk.Text = resLanguage.GetString("strNext");
            btnNextOk.Enabled = true;
            this.Text = string.Format(resLanguage.GetString("strLicManId"), aLicName);
            lblLicMan.Text = resLanguage.GetString("strLicManIdlbl");
            step = 0;
            // Saves the edited key before the box is overwritten, so Next can restore it. step is
            // already 0 here, so the TextChanged raised by the next line skips validation. The
            // Enabled = true above undoes the disabling done in step 1.
            keyin = tbLicMan.Text;
            tbLicMan.Text = idin;
            tbLicMan.ReadOnly = true;
            tbLicMan.Focus();
            btnPrev.Visible = false;
            resLanguage.ReleaseAllResources();
        }

        private void tbLicMan_TextChanged(object sender, System.EventArgs e)
        {
            ValidateKey();
        }

        private void ValidateKey()
        {
            string sdata2enc = "";
            string skey = "";
            string siv = "";
            int p1 = -1;
            int p2 = -1;
            Rijndael myRijndael = null;
            if (step == 1)
            {
                // Disabled first, so every path below that does not reach the enabling line leaves
                // the button off, including the swallowed exception.
                btnNextOk.Enabled = false;
                p1 = tbLicMan.Text.IndexOf(sbegindata2);
                p2 = tbLicMan.Text.LastIndexOf(ssenddata2);
                if ((p1 != -1) & (p2 != -1))
                {
                    // Example: with the begin marker at index 0 (34 characters long) and the end
                    // marker at index 100, the payload is the 66 characters from index 34 to index
                    // 99.
                    string s = tbLicMan.Text.Substring(p1 + sbegindata2.Length,
                        p2 - p1 - sbegindata2.Length);
                    // Line breaks and spaces are removed so that a block wrapped or indented when
                    // pasted decodes as one Base64 string.
                    s = s.Replace("\r", "");
                    s = s.Replace("\n", "");
                    s = s.Replace(" ", "");
                    myRijndael = Rijndael.Create();
                    myRijndael.BlockSize = 256;
                    myRijndael.KeySize = 256;
                    myRijndael.Mode = CipherMode.CBC;
                    myRijndael.Padding = PaddingMode.Zeros;
                    // The first 43 characters are the key and the next 43 are the IV, each missing
                    // its final '=' pad. Forty-three characters plus '=' decode to 32 bytes,
                    // matching the 256-bit KeySize and BlockSize. Everything after character 86 is
                    // the ciphertext, so the payload must be longer than 86 characters.
                    if (s.Length > 2 * 43)        // (longueur clé cryptée & iv cryptée)
                    {
                        skey = s.Substring(0, 43) + "=";
                        siv = s.Substring(43, 43) + "=";
                        sdata2enc = s.Substring(2 * 43);
                        try
                        {
                            byte[] dataenc = Convert.FromBase64String(sdata2enc);
                            myRijndael.Key = Convert.FromBase64String(skey);
                            myRijndael.IV = Convert.FromBase64String(siv);
                            ICryptoTransform decryptor = myRijndael.CreateDecryptor(
                                myRijndael.Key, myRijndael.IV);
                            MemoryStream msDecrypt = new MemoryStream(dataenc);
                            CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor,
                                CryptoStreamMode.Read);
                            // Zero padding never makes the plaintext longer than the ciphertext,
                            // so a buffer of the ciphertext's size is filled by one Read call.
                            byte[] dataxmlout = new byte[dataenc.Length];
                            int lxmlout = -1;
                            try
                            {
                                lxmlout = csDecrypt.Read(dataxmlout, 0, dataxmlout.Length);
                            }
                            catch
                            {
                                // -1 marks a failed decryption, and sxmlout then keeps its earlier
                                // value.
                                lxmlout = -1;
                            }
                            // You'll have to dispose the crypto object!
                            msDecrypt.Close();
                            csDecrypt.Close();
                            decryptor.Dispose();
                            msDecrypt.Dispose();
                            csDecrypt.Dispose();
                            if (lxmlout != -1)
                            {
                                // Removing every NUL strips the zero padding, and it also drops
                                // any NUL inside the decrypted text itself.
                                sxmlout = System.Text.Encoding.UTF8.GetString(dataxmlout, 0,
                                    lxmlout);
                                // remove trailing zeros (from padding)
                                sxmlout = sxmlout.Replace("\0", "");
                            }
                            btnNextOk.Enabled = true;
                        }
                        catch
                        {
                        }
                    }
                    // Reached whenever both markers were found, whether the payload was too short
                    // or decoding failed.
                    myRijndael.Clear();
                }
            }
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
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(frmLicMan));
            this.tbLicMan = new System.Windows.Forms.TextBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnPrev = new System.Windows.Forms.Button();
            this.btnNextOk = new System.Windows.Forms.Button();
            this.lblLicMan = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // tbLicMan
            // 
            this.tbLicMan.AcceptsReturn = true;
            resources.ApplyResources(this.tbLicMan, "tbLicMan");
            this.tbLicMan.Name = "tbLicMan";
            this.tbLicMan.TextChanged += new System.EventHandler(this.tbLicMan_TextChanged);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnPrev
            // 
            resources.ApplyResources(this.btnPrev, "btnPrev");
            this.btnPrev.Name = "btnPrev";
            this.btnPrev.UseVisualStyleBackColor = true;
            this.btnPrev.Click += new System.EventHandler(this.btnPrev_Click);
            // 
            // btnNextOk
            // 
            resources.ApplyResources(this.btnNextOk, "btnNextOk");
            this.btnNextOk.Name = "btnNextOk";
            this.btnNextOk.UseVisualStyleBackColor = true;
            this.btnNextOk.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // lblLicMan
            // 
            resources.ApplyResources(this.lblLicMan, "lblLicMan");
            this.lblLicMan.Name = "lblLicMan";
            // 
            // frmLicMan
            // 
            this.AcceptButton = this.btnNextOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.lblLicMan);
            this.Controls.Add(this.btnNextOk);
            this.Controls.Add(this.btnPrev);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.tbLicMan);
            this.Name = "frmLicMan";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.frmLicMan_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
