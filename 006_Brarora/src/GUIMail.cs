/*
 * Builds and reads back the settings editors for the mail back ends, each pairing a GTMail object
 * with a column of WinForms label and input rows. GUIMail owns the mail object and the ParamsCtrls
 * list; each subclass's CreateAndInsertParamControls first calls its base, which clears the list
 * and adds the e-mail row at index 0, then appends its own rows in a fixed order and lays them
 * out. LoadSettingsFromParamControls walks the same rows by index, so the IDX_ constants in each
 * subclass must match that order. GUIMailFactory maps class names read from XML to these
 * subclasses and builds the lists of senders and retrievers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.Reflection;
using Soldebex.GT;
using Soldebex.GT.Processes;
using System.Windows.Forms;
using System.Resources;
using System.Drawing;

namespace Brarora {

	/// <summary>
	/// Base editor for one mail configuration; the subclass constructor must set m_Mail, since
	/// every member here uses it without a null check.
	/// </summary>
	public abstract class GUIMail {
		protected GTMail m_Mail;
		/// <summary>
		/// Rows in display order; index 0 is always the e-mail address row added by the base
		/// CreateAndInsertParamControls.
		/// </summary>
		public readonly List<ParamControlQuad> ParamsCtrls = new List<ParamControlQuad>();

		public GUIMail() {}

		public GTMail Mail {
			get { return m_Mail; }
		}

		public override string ToString() {
			return m_Mail.ToString();
		}

		/// <summary>
		/// Copies another mail's settings into m_Mail, but only when both have exactly the same
		/// runtime type; a derived or sibling type throws with the localised strMailTypeKO message.
		/// </summary>
		public void AssignMail(GTMail AMail) {
			if (AMail.GetType() != m_Mail.GetType()) {
				ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
				string msg = RM.GetString("strMailTypeKO");
				RM.ReleaseAllResources();
				throw new Exception(msg);
			}
			m_Mail.Assign(AMail);
		}

		/// <summary>
		/// Starts the row list from empty, so calling it again on the same container replaces the
		/// list but not controls already added to the container. It adds no layout here; each
		/// subclass positions every row once its own rows are appended.
		/// </summary>
		public virtual void CreateAndInsertParamControls(ContainerControl AContainer, int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			ParamsCtrls.Clear();
			ParamControlQuad pcEmailAdd = CreateParamControl(AContainer, typeof(TextBox), null);
			ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
			pcEmailAdd.Lbl.Text = RM.GetString("strEmailAdd");
			RM.ReleaseAllResources();
			pcEmailAdd.Edit.Text = m_Mail.EMailAddr;
			ParamsCtrls.Add(pcEmailAdd);
		}

		/// <summary>
		/// Copies the e-mail row back into m_Mail and reports false for an empty address; overrides
		/// call this first and stop when it fails.
		/// </summary>
		public virtual bool LoadSettingsFromParamControls()
		{
			ParamControlQuad pc = ParamsCtrls[0];
			m_Mail.EMailAddr = pc.Edit.Text;
			return !String.IsNullOrEmpty(m_Mail.EMailAddr);
		}

		/// <summary>
		/// One row: a caption, the main input, and an optional extra pair (a caption plus a combo
		/// box, or a browse button with no caption).
		/// </summary>
		public class ParamControlQuad {
			public Label		Lbl;
			public Control		Edit;
			public Label		AddLbl;
			public Control		AddCtrl;
		}

		/***  Protected members ***/

		protected ParamControlQuad CreateParamControl(ContainerControl AContainer, Type EditClass, Type AddEditClass) {
			// Controls are created hidden with layout suspended; SetParamControlsPosition places
			// them and resumes layout.
			ParamControlQuad pcq = new ParamControlQuad();
			pcq.Lbl = new Label();
			pcq.Lbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			pcq.Lbl.AutoSize = true;
			pcq.Lbl.Visible = false;
			pcq.Lbl.SuspendLayout();
			// EditClass must be a Control type with a public parameterless constructor, or the
			// cast or creation throws.
			pcq.Edit = (Control) Activator.CreateInstance(EditClass);
			pcq.Edit.Width = EDIT_WIDTH;
			pcq.Edit.Visible = false;
			pcq.Edit.SuspendLayout();
			AContainer.Controls.Add(pcq.Lbl);
			AContainer.Controls.Add(pcq.Edit);
			if (AddEditClass != null) {
				pcq.AddCtrl = (Control) Activator.CreateInstance(AddEditClass);
				// A button sits flush against the edit and takes its width from the edit, so with
				// an edit height of 20 the button is 26 wide and the edit shrinks to 174, keeping
				// the row at EDIT_WIDTH.
				if (pcq.AddCtrl is Button) {
					pcq.AddCtrl.Width = pcq.Edit.Height + 6;
					pcq.AddCtrl.Text = "...";
					pcq.Edit.Width = EDIT_WIDTH - pcq.AddCtrl.Width;
				} else {
					pcq.AddLbl = new Label();
					pcq.AddLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
					pcq.AddLbl.Visible = false;
					pcq.AddLbl.SuspendLayout();
					AContainer.Controls.Add(pcq.AddLbl);
					// Any other extra control gets its own caption, and the edit is narrowed to 40
					// to leave room for caption and control on the same line.
					pcq.Edit.Width = 40;
				}
				pcq.AddCtrl.Visible = false;
				pcq.AddCtrl.SuspendLayout();
				AContainer.Controls.Add(pcq.AddCtrl);
			}
			return pcq;
		}

		/// <summary>
		/// Places row i at Y_LABEL + i*DY and raises each edit by DY_EDIT so its text lines up with
		/// the caption; for example Y_LABEL 10, DY 30, DY_EDIT 3 puts row 1's caption at 40 and its
		/// edit at 37. Edits get odd tab indexes and extra controls the even ones after them, so
		/// tabbing goes row by row.
		/// </summary>
		protected void SetParamControlsPosition(int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			int yy = Y_LABEL;
			for (int i = 0; i < ParamsCtrls.Count; i++) {
				ParamControlQuad pcq = ParamsCtrls[i];
				pcq.Lbl.Left = X_LABEL;
				pcq.Lbl.Top = yy;
				pcq.Edit.Left = X_EDIT;
				pcq.Edit.Top = yy - DY_EDIT;
				pcq.Edit.TabIndex = 2 * i + 1;
				pcq.Lbl.ResumeLayout();
				pcq.Edit.ResumeLayout();
				if (pcq.AddLbl != null) {
					// Set here rather than at creation, so the caption's Width below is its
					// measured text width.
					pcq.AddLbl.AutoSize = true;
					pcq.AddLbl.Left = pcq.Edit.Left + pcq.Edit.Width + 12;
					pcq.AddLbl.Top = yy;
					pcq.AddLbl.ResumeLayout();
				}
				if (pcq.AddCtrl != null) {
					if (pcq.AddCtrl is Button) {
						pcq.AddCtrl.Left = pcq.Edit.Left + pcq.Edit.Width;
						pcq.AddCtrl.Top = yy - DY_EDIT - 2;
					}
					else {
						// Combo goes 12 pixels past the extra caption, which itself starts 12
						// pixels past the 40-wide edit.
						pcq.AddCtrl.Left = pcq.AddLbl.Left + pcq.AddLbl.Width + 12;
						pcq.AddCtrl.Top = yy - DY_EDIT;
					}
					// Stretches the extra control to the right edge of the edit column, X_EDIT +
					// EDIT_WIDTH; for a button this reproduces the width set in
					// CreateParamControl.
					pcq.AddCtrl.Width = X_EDIT + EDIT_WIDTH - pcq.AddCtrl.Left;
					pcq.AddCtrl.TabIndex = 2 * i + 2;
					pcq.AddCtrl.ResumeLayout();
				}
				yy += DY;
			}
		}

		public const int EDIT_WIDTH = 200;

	}

	/*********************************************************************************************/

	internal sealed class GUIMailFactory {
		/// <summary>
		/// Set once the registry is filled, so repeated Init calls do not add duplicate keys.
		/// </summary>
		private static bool m_Initialized;
		private static readonly Dictionary<string, Type> m_MailClasses = new Dictionary<string, Type>();

		private static void Init()
		{
			if (m_Initialized)
				return;
			// Keys are the ClassName values accepted in XML; their order is the order
			// GetNewListOfRetrievers tries them.
			m_MailClasses.Add("SMTP", typeof(GUIMailSMTP));
			m_MailClasses.Add("POP", typeof(GUIMailPOP));
			m_MailClasses.Add("IMAP", typeof(GUIMailIMAP));
			m_MailClasses.Add("VIM", typeof(GUIMailVIM));
			m_MailClasses.Add("NOTES", typeof(GUIMailNotes));
			m_MailClasses.Add("Outlook", typeof(GUIMailEMAPI));
			m_Initialized = true;
		}

		/// <summary>
		/// Returns null for a missing root or an empty or absent ClassName, throws with
		/// strMailClassKO for an unknown name, and otherwise lets the new mail object read the rest
		/// of the element.
		/// </summary>
		public static GUIMail GetFromXml(XElement ARoot)
		{
			if (ARoot == null)
				return null;
			XElement xeClassName = ARoot.Element("ClassName");
			if (xeClassName == null || String.IsNullOrEmpty(xeClassName.Value))
				return null;
			Init();
			String classname = xeClassName.Value;
			// The older name EMAPI is read as Outlook so files saved with it still load.
			if (classname == "EMAPI")
				classname = "Outlook";
			Type t;
			if (!m_MailClasses.TryGetValue(classname, out t)) {
				ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
				string msg = RM.GetString("strMailClassKO");
				RM.ReleaseAllResources();
				throw new Exception(String.Format(msg, classname));
			}
			GUIMail gm = (GUIMail) Activator.CreateInstance(t);
			gm.Mail.FromXml(ARoot);
			return gm;
		}

		public static GUIMail GetFromXml(string AFileName)
		{
			using (XmlReader reader = XmlReader.Create(AFileName)) {
				return GetFromXml(XElement.Load(reader));
			}
		}

		public static List<GUIMail> GetNewListOfSenders()
		{
			Init();
			return new List<GUIMail> { new GUIMailSMTP() };
		}

		/// <summary>
		/// Creates one instance of every registered class and keeps only those whose mail object
		/// implements IMailRetriever.
		/// </summary>
		public static List<GUIMail> GetNewListOfRetrievers()
		{
			Init();
			List<GUIMail> list = new List<GUIMail>();
			foreach (KeyValuePair<string, Type> kv in m_MailClasses) {
				GUIMail gm = (GUIMail) Activator.CreateInstance(kv.Value);
				if (gm.Mail is IMailRetriever)
					list.Add(gm);
			}
			return list;
		}

	}

	/***** CLASSES *******/


	abstract class GUIMailPopImapSmtp : GUIMail {
		/// <summary>
		/// Row indexes after the inherited e-mail row at 0; they follow the Add order in
		/// CreateAndInsertParamControls.
		/// </summary>
		const int IDX_LOGIN		= 1;
		const int IDX_PASS		= 2;
		const int IDX_SERVER	= 3;
		const int IDX_PORT		= 4;
		const int IDX_TIMEOUT	= 5;

		/// <summary>
		/// Keeps the port box in step with the security choice by filling it with the mail object's
		/// default port for the new mode.
		/// </summary>
		private void OnSSLComboChange(object sender, EventArgs e)
		{
			ComboBox cb = (ComboBox) sender;
			GTMailPopImapSmtp m = (GTMailPopImapSmtp) m_Mail;
			// The SMTP combo has only None and TLS, so any non-zero index means TLS; the other
			// protocols' combo index is cast straight to the enum.
			if (this is GUIMailSMTP)
				m.SSLMode = (cb.SelectedIndex > 0) ? GTMailPopImapSmtp.SecurityMode.TLS : GTMailPopImapSmtp.SecurityMode.None;
			else
				m.SSLMode = (GTMailPopImapSmtp.SecurityMode)cb.SelectedIndex;
			ParamsCtrls[IDX_PORT].Edit.Text = m.DefaultPort().ToString();
		}

		public override void CreateAndInsertParamControls(ContainerControl AContainer, int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			base.CreateAndInsertParamControls(AContainer, X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
			GTMailPopImapSmtp m = (GTMailPopImapSmtp) m_Mail;
			ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());

			ParamControlQuad pcLogin = CreateParamControl(AContainer, typeof(TextBox), null);
			pcLogin.Lbl.Text = RM.GetString("strLogin");
			pcLogin.Edit.Text = m.Login;

			ParamControlQuad pcPassWd = CreateParamControl(AContainer, typeof(TextBox), null);
			pcPassWd.Lbl.Text = RM.GetString("strPasswd");
			// Password is stored encrypted and decrypted only for display;
			// LoadSettingsFromParamControls encrypts it again.
			pcPassWd.Edit.Text = EncryptionHelper.Decrypt(m.Password);
			((TextBox)pcPassWd.Edit).PasswordChar = '*';

			ParamControlQuad pcSrv = CreateParamControl(AContainer, typeof(TextBox), null);
			pcSrv.Lbl.Text = RM.GetString("strSrv");
			pcSrv.Edit.Text = m.Server;

			// The port row carries the security combo as its extra control, so both are read
			// through IDX_PORT.
			ParamControlQuad pcPort = CreateParamControl(AContainer, typeof(TextBox), typeof(ComboBox));
			pcPort.Lbl.Text = RM.GetString("strPort");
			pcPort.AddLbl.Text = RM.GetString("strSSL");
			pcPort.Edit.Text = m.Port.ToString();
			ComboBox cmb = (ComboBox)pcPort.AddCtrl;
			cmb.DropDownStyle = ComboBoxStyle.DropDownList;
			cmb.Items.Add(RM.GetString("strNone"));
			if (this is GUIMailSMTP) {
				cmb.Items.Add("TLS");
				cmb.SelectedIndex = (m.SSLMode == GTMailPopImapSmtp.SecurityMode.None) ? 0 : 1;
			} else {
				cmb.Items.Add("SSL/TLS");
				cmb.Items.Add("STARTTLS");
				cmb.Items.Add("Auto");
				cmb.SelectedIndex = (int)m.SSLMode;
			}
			// Hooked after the initial SelectedIndex is set, so filling the form does not
			// overwrite a stored port with the default.
			cmb.SelectedValueChanged += new EventHandler(OnSSLComboChange);

			ParamControlQuad pcTO = CreateParamControl(AContainer, typeof(TextBox), null);
			pcTO.Lbl.Text = RM.GetString("strTimeOut");
			pcTO.Edit.Text = m.TimeOut.ToString();

			RM.ReleaseAllResources();

			ParamsCtrls.Add(pcLogin);
			ParamsCtrls.Add(pcPassWd);
			ParamsCtrls.Add(pcSrv);
			ParamsCtrls.Add(pcPort);
			ParamsCtrls.Add(pcTO);

			SetParamControlsPosition(X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
		}

		/// <summary>
		/// Fields are written in order and it returns false at the first failure, so m_Mail may be
		/// left partly updated. A port or timeout that does not parse returns false straight away.
		/// </summary>
		public override bool LoadSettingsFromParamControls()
		{
			if(! base.LoadSettingsFromParamControls())
				return false;
			GTMailPopImapSmtp m = (GTMailPopImapSmtp) m_Mail;
			m.Login = ParamsCtrls[IDX_LOGIN].Edit.Text;
			m.Password = EncryptionHelper.Encrypt(ParamsCtrls[IDX_PASS].Edit.Text);
			m.Server = ParamsCtrls[IDX_SERVER].Edit.Text;
			if (! int.TryParse(ParamsCtrls[IDX_PORT].Edit.Text, out m.Port))
				return false;
			if (this is GUIMailSMTP)
				m.SSLMode = (((ComboBox)ParamsCtrls[IDX_PORT].AddCtrl).SelectedIndex > 0) ? GTMailPopImapSmtp.SecurityMode.TLS : GTMailPopImapSmtp.SecurityMode.None;
			else
				m.SSLMode = (GTMailPopImapSmtp.SecurityMode)((ComboBox)ParamsCtrls[IDX_PORT].AddCtrl).SelectedIndex;
			if (! int.TryParse(ParamsCtrls[IDX_TIMEOUT].Edit.Text, out m.TimeOut))
				return false;
			// SMTP may have an empty login; POP and IMAP require one. All need a server and a
			// positive port and timeout.
			if (this is GUIMailSMTP)
				return m.Port > 0 && m.TimeOut > 0 && !String.IsNullOrEmpty(m.Server);
			else
				return !String.IsNullOrEmpty(m.Login) && !String.IsNullOrEmpty(m.Server) && m.Port > 0 && m.TimeOut > 0;
		}
	}

	class GUIMailSMTP : GUIMailPopImapSmtp {
		public GUIMailSMTP() {
			m_Mail = new GTMailSMTP();
		}
	}

	class GUIMailPOP : GUIMailPopImapSmtp {
		public GUIMailPOP() {
			m_Mail = new GTMailPOP();
		}
	}

	class GUIMailIMAP : GUIMailPopImapSmtp {
		public GUIMailIMAP() {
			m_Mail = new GTMailIMAP();
		}

		public override void CreateAndInsertParamControls(ContainerControl AContainer, int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			// Base rows are already laid out by the base call; the mailbox row is appended last
			// and layout runs again over every row.
			base.CreateAndInsertParamControls(AContainer, X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
			GTMailIMAP m = (GTMailIMAP) m_Mail;

			ParamControlQuad pcMailBox = CreateParamControl(AContainer, typeof(TextBox), null);
			ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
			pcMailBox.Lbl.Text = RM.GetString("strMailBox");
			RM.ReleaseAllResources();
			pcMailBox.Edit.Text = m.MailBox;
			ParamsCtrls.Add(pcMailBox);

			SetParamControlsPosition(X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
		}

		public override bool LoadSettingsFromParamControls()
		{
			if(! base.LoadSettingsFromParamControls())
				return false;
			GTMailIMAP m = (GTMailIMAP) m_Mail;
			// Mailbox is read as the last row, index 6 after the e-mail row and five inherited
			// rows.
			ParamControlQuad pcMailBox = ParamsCtrls[ParamsCtrls.Count - 1];
			m.MailBox = pcMailBox.Edit.Text;
			return !String.IsNullOrEmpty(m.MailBox);
		}
	}

	class GUIMailVIM : GUIMail {
		const int IDX_LOGIN		= 1;
		const int IDX_PASS		= 2;
		const int IDX_DIR		= 3;

		/// <summary>
		/// Accepts a folder only when it contains vim32.dll; otherwise shows strVim32KO and leaves
		/// the stored path and the read-only box unchanged.
		/// </summary>
		private void OnButtonClick(object sender, EventArgs e)
		{
			using (FolderBrowserDialog FB = new FolderBrowserDialog()) {
				GTMailVIM m = (GTMailVIM)m_Mail;
				if (FB.ShowDialog() == DialogResult.OK) {
					string path = FB.SelectedPath;
					if (!File.Exists(path + "\\vim32.dll")) {
						ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
						string msg = RM.GetString("strVim32KO");
						RM.ReleaseAllResources();
						MessageBox.Show(msg);
						return;
					}
					m.VimDir = path;
					ParamsCtrls[IDX_DIR].Edit.Text = m.VimDir;
				}
			}
		}

		public GUIMailVIM() {
			m_Mail = new GTMailVIM();
		}

		public override void CreateAndInsertParamControls(ContainerControl AContainer, int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			base.CreateAndInsertParamControls(AContainer, X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
			GTMailVIM m = (GTMailVIM) m_Mail;
			ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());

			ParamControlQuad pcLogin = CreateParamControl(AContainer, typeof(TextBox), null);
			pcLogin.Lbl.Text = RM.GetString("strLogin");
			pcLogin.Edit.Text = m.Login;

			ParamControlQuad pcPassWd = CreateParamControl(AContainer, typeof(TextBox), null);
			pcPassWd.Lbl.Text = RM.GetString("strPasswd");
			pcPassWd.Edit.Text = EncryptionHelper.Decrypt(m.Password);
			((TextBox)pcPassWd.Edit).PasswordChar = '*';

			// Path is read-only so it can only be changed through the browse button and its DLL
			// check.
			ParamControlQuad pcVimDir = CreateParamControl(AContainer, typeof(TextBox), typeof(Button));
			pcVimDir.Lbl.Text = RM.GetString("strVimPath");
			pcVimDir.Edit.Text = m.VimDir;
			((TextBox)pcVimDir.Edit).ReadOnly = true;
			((Button)pcVimDir.AddCtrl).MouseClick += OnButtonClick;

			RM.ReleaseAllResources();

			ParamsCtrls.Add(pcLogin);
			ParamsCtrls.Add(pcPassWd);
			ParamsCtrls.Add(pcVimDir);

			SetParamControlsPosition(X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
		}

		public override bool LoadSettingsFromParamControls()
		{
			if(! base.LoadSettingsFromParamControls())
				return false;
			GTMailVIM m = (GTMailVIM) m_Mail;
			m.Login = ParamsCtrls[IDX_LOGIN].Edit.Text;
			m.Password = EncryptionHelper.Encrypt(ParamsCtrls[IDX_PASS].Edit.Text);
			m.VimDir = ParamsCtrls[IDX_DIR].Edit.Text;
			return !String.IsNullOrEmpty(m.VimDir) && !String.IsNullOrEmpty(m.Login);
		}
	}

	/// <summary>
	/// Row 1 holds the INI file path even though its constant is IDX_LOGIN; both the INI browser
	/// and LoadSettingsFromParamControls use that index.
	/// </summary>
	class GUIMailNotes : GUIMail {
		const int IDX_LOGIN		= 1;
		const int IDX_PASS		= 2;
		const int IDX_DIR		= 3;

		private void OnButtonClick(object sender, EventArgs e)
		{
			using (FolderBrowserDialog FB = new FolderBrowserDialog()) {
				if (FB.ShowDialog() == DialogResult.OK) {
					GTMailNotes m = (GTMailNotes)m_Mail;
					string path = FB.SelectedPath;
					// Folder is accepted only if nnotes.dll is found in it.
					if (!File.Exists(path + "\\nnotes.dll")) {
						ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
						MessageBox.Show(RM.GetString("strNotesKO"));
						RM.ReleaseAllResources();
						return;
					}
					m.NotesDir = path;
					ParamsCtrls[IDX_DIR].Edit.Text = m.NotesDir;
				}
			}
		}

		/// <summary>
		/// Only an existing file can be chosen; the chosen path goes to the mail object and to the
		/// read-only row at index 1.
		/// </summary>
		private void OnButtonINIClick(object sender, EventArgs e)
		{
			using (OpenFileDialog FB = new OpenFileDialog()) {
				FB.DefaultExt = "INI";
				FB.CheckFileExists = true;
				if (FB.ShowDialog() == DialogResult.OK) {
					GTMailNotes m = (GTMailNotes)m_Mail;
					m.NotesIni = FB.FileName;
					ParamsCtrls[IDX_LOGIN].Edit.Text = m.NotesIni;
				}
			}
		}


		public GUIMailNotes() {
			m_Mail = new GTMailNotes();
		}

		public override void CreateAndInsertParamControls(ContainerControl AContainer, int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			base.CreateAndInsertParamControls(AContainer, X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
			GTMailNotes m = (GTMailNotes)m_Mail;
			ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());

			ParamControlQuad pcLogin = CreateParamControl(AContainer, typeof(TextBox), typeof(Button));
			pcLogin.Lbl.Text = RM.GetString("strInifile");
			pcLogin.Edit.Text = m.NotesIni;
			((TextBox)pcLogin.Edit).ReadOnly = true;
			pcLogin.AddCtrl.MouseClick += OnButtonINIClick;

			ParamControlQuad pcPassWd = CreateParamControl(AContainer, typeof(TextBox), null);
			pcPassWd.Lbl.Text = RM.GetString("strPasswd");
			// Reads the password through the base Mail property; it is re-encrypted on load like
			// the other back ends.
			pcPassWd.Edit.Text = EncryptionHelper.Decrypt(Mail.Password);
			((TextBox)pcPassWd.Edit).PasswordChar = '*';

			ParamControlQuad pcNotesDir = CreateParamControl(AContainer, typeof(TextBox), typeof(Button));
			pcNotesDir.Lbl.Text = RM.GetString("strNotesPath");
			pcNotesDir.Edit.Text = m.NotesDir;
			((TextBox)pcNotesDir.Edit).ReadOnly = true;
			pcNotesDir.AddCtrl.MouseClick += OnButtonClick;

			RM.ReleaseAllResources();

			ParamsCtrls.Add(pcLogin);
			ParamsCtrls.Add(pcPassWd);
			ParamsCtrls.Add(pcNotesDir);

			SetParamControlsPosition(X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
		}

		public override bool LoadSettingsFromParamControls()
		{
			if(! base.LoadSettingsFromParamControls())
				return false;
			GTMailNotes m = (GTMailNotes)m_Mail;
			m.NotesIni = ParamsCtrls[IDX_LOGIN].Edit.Text;
			m.Password = EncryptionHelper.Encrypt(ParamsCtrls[IDX_PASS].Edit.Text);
			m.NotesDir = ParamsCtrls[IDX_DIR].Edit.Text;
			return !String.IsNullOrEmpty(m.NotesDir) && ! String.IsNullOrEmpty(m.NotesIni);
		}
	}

	/// <summary>
	/// Outlook profile editor; the factory registers it under Outlook and also accepts EMAPI.
	/// </summary>
	class GUIMailEMAPI : GUIMail {
		const int IDX_LOGIN		= 1;

		public GUIMailEMAPI() {
			m_Mail = new GTMailEMAPI();
		}

		public override void CreateAndInsertParamControls(ContainerControl AContainer, int X_LABEL, int X_EDIT, int Y_LABEL, int DY_EDIT, int DY)
		{
			base.CreateAndInsertParamControls(AContainer, X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
			GTMailEMAPI m = (GTMailEMAPI) m_Mail;

			ParamControlQuad pcProfile = CreateParamControl(AContainer, typeof(TextBox), null);
			ResourceManager RM = new ResourceManager("Brarora.WiFoStrings", Assembly.GetExecutingAssembly());
			pcProfile.Lbl.Text = RM.GetString("strProfile");
			RM.ReleaseAllResources();
			pcProfile.Edit.Text = m.Profile;
			ParamsCtrls.Add(pcProfile);

			SetParamControlsPosition(X_LABEL, X_EDIT, Y_LABEL, DY_EDIT, DY);
		}

		public override bool LoadSettingsFromParamControls()
		{
			if(! base.LoadSettingsFromParamControls())
				return false;
			GTMailEMAPI m = (GTMailEMAPI) m_Mail;
			// Index 1 holds the profile row, the only row added after the e-mail address.
			m.Profile = ParamsCtrls[IDX_LOGIN].Edit.Text;
			return !String.IsNullOrEmpty(m.Profile);
		}

	}
}
