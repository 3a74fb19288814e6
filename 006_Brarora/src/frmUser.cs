using System;
using System.Collections.Generic;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Soldebex.GT;

namespace Brarora
{
	/// <summary>
	/// Data of one user of an instance's repository, for frmUsers (new user or modification).
	/// The dialog only collects the data: frmUsers fills the fields of an existing user, and after
	/// OK writes the user through User.InsertDB or UpdateDB, checks the licence and sends the
	/// welcome mail. The privileges offered depend on the licence: administrator and developer
	/// are listed only when frmUsers allows them.
	/// </summary>
	public partial class frmUser : Form
	{
		/// <summary>Length of a generated password when the policy allows it.</summary>
		private const int GENERATED_PWD_LEN = 12;
		private const string DIGITS = "0123456789";

		private readonly Instance m_Instance;
		private readonly bool m_IsNew;

		/// <param name="AInstance">instance whose repository holds the user (its password policy is used by Generate)</param>
		/// <param name="AIsNew">true for a new user: a password is then required</param>
		/// <param name="AAdmEnabled">the administrator privilege may be chosen</param>
		/// <param name="ADevEnabled">the developer privilege may be chosen</param>
		public frmUser(Instance AInstance, bool AIsNew, bool AAdmEnabled, bool ADevEnabled)
		{
			InitializeComponent();
			m_Instance = AInstance;
			m_IsNew = AIsNew;

			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			this.Text = resmgr.GetString(AIsNew ? "strNewUser" : "strEditUser");
			lblLogin.Text = resmgr.GetString("strLogin");
			lblPwd.Text = resmgr.GetString("strPasswd");
			lblEmail.Text = resmgr.GetString("strEmailAdd");
			btnGenerate.Text = resmgr.GetString("strGenerate");

			cbPriv.Items.Add(new PrivilegeWrapper(UserPrivilege.REPLIER, resmgr.GetString("strReplier")));
			cbPriv.Items.Add(new PrivilegeWrapper(UserPrivilege.VALIDATOR, resmgr.GetString("strValidator")));
			cbPriv.Items.Add(new PrivilegeWrapper(UserPrivilege.MANAGER, resmgr.GetString("strManager")));
			if (ADevEnabled)
			{
				cbPriv.Items.Add(new PrivilegeWrapper(UserPrivilege.DEVELOPER, resmgr.GetString("strDev")));
			}
			if (AAdmEnabled)
			{
				cbPriv.Items.Add(new PrivilegeWrapper(UserPrivilege.ADMIN, resmgr.GetString("strAdmin")));
			}
			resmgr.ReleaseAllResources();

			// A new user starts as replier, the lowest privilege.
			cbPriv.SelectedIndex = 0;
			UpdateOk();
		}

		/// <summary>
		/// Selects APriv. A privilege that is not offered (licence full) leaves no selection, so
		/// OK stays disabled until one that is offered is chosen.
		/// </summary>
		public void SetSelected(UserPrivilege APriv)
		{
			cbPriv.SelectedIndex = -1;
			for (int i = 0; i < cbPriv.Items.Count; i++)
			{
				if (((PrivilegeWrapper)cbPriv.Items[i]).Privilege == APriv)
				{
					cbPriv.SelectedIndex = i;
					break;
				}
			}
			UpdateOk();
		}

		/// <summary>The privilege chosen; REPLIER when none is selected.</summary>
		public UserPrivilege GetSelected()
		{
			PrivilegeWrapper selected = cbPriv.SelectedItem as PrivilegeWrapper;
			return selected == null ? UserPrivilege.REPLIER : selected.Privilege;
		}

		/// <summary>
		/// OK needs a login and a privilege, and for a new user a password. For a modification
		/// an empty password keeps the current one (User.UpdateDB changes it only when given).
		/// </summary>
		private void UpdateOk()
		{
			btnOk.Enabled = tbLogin.Text.Trim().Length != 0
				&& cbPriv.SelectedIndex >= 0
				&& (!m_IsNew || tbPwd.Text.Length != 0);
		}

		private void Field_Changed(object sender, EventArgs e)
		{
			UpdateOk();
		}

		/// <summary>
		/// frmUsers may enable OK itself after filling the fields: the dialog still does not close
		/// with OK while a required field is missing, so a privilege no longer offered is never
		/// replaced silently.
		/// </summary>
		private void frmUser_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (DialogResult != DialogResult.OK)
			{
				return;
			}
			if (cbPriv.SelectedIndex < 0)
			{
				e.Cancel = true;
				cbPriv.Focus();
			}
			else if (tbLogin.Text.Trim().Length == 0)
			{
				e.Cancel = true;
				tbLogin.Focus();
			}
			else if (m_IsNew && tbPwd.Text.Length == 0)
			{
				e.Cancel = true;
				tbPwd.Focus();
			}
			else if (tbPwd.Text.Length != 0)
			{
				string errmsg = CheckPassword(tbPwd.Text);
				if (errmsg != null)
				{
					MessageBox.Show(errmsg, frmMain.MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					e.Cancel = true;
					tbPwd.Focus();
				}
			}
		}

		private PasswordPolicy GetPolicy()
		{
			return (m_Instance != null && m_Instance.Config != null) ? m_Instance.Config.PasswordPolicy : null;
		}

		/// <summary>
		/// Checks the password against the instance's syntax rules for the chosen privilege, the
		/// way the server does (PasswordChecker.CheckPwd), and returns what it lacks, or null when
		/// it passes. The server's other checks (dictionary, login, previous passwords, lifetime)
		/// are reported by frmUsers when it stores the password.
		/// </summary>
		private string CheckPassword(string APwd)
		{
			PasswordPolicy policy = GetPolicy();
			if (policy == null || !policy.EnableConstraints)
			{
				return null;
			}
			PasswordChecker checker = policy.PasswordCheckerForPrivilege(GetSelected());
			string lower = checker.MinusChars ?? "";
			string upper = lower.ToUpperInvariant();
			string symbols = checker.Symbols ?? "";
			int nbLower = 0, nbUpper = 0, nbDigits = 0, nbSymbols = 0;
			foreach (char c in APwd)
			{
				// Same order as the server: a character counts for its first class only.
				if (lower.IndexOf(c) >= 0)
					++nbLower;
				else if (upper.IndexOf(c) >= 0)
					++nbUpper;
				else if (c >= '0' && c <= '9')
					++nbDigits;
				else if (symbols.IndexOf(c) >= 0)
					++nbSymbols;
			}

			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			List<string> lines = new List<string>();
			if (APwd.Length < checker.MinimumLength)
				lines.Add(resmgr.GetString("strPwdConstraintsErrorMinLen"));
			if (APwd.Length > checker.MaximumLength)
				lines.Add(resmgr.GetString("strPwdConstraintsErrorMaxLen"));
			if (nbLower < checker.MinimumMinusCount)
				lines.Add(resmgr.GetString("strPwdConstraintsErrorMinusRequired"));
			if (nbUpper < checker.MinimumMajusCount)
				lines.Add(resmgr.GetString("strPwdConstraintsErrorMajusRequired"));
			if (nbDigits < checker.MinimumNumCount)
				lines.Add(resmgr.GetString("strPwdConstraintsErrorNumRequired"));
			if (nbSymbols < checker.MinimumSymbolCount)
				lines.Add(resmgr.GetString("strPwdConstraintsErrorSymbolRequired") + " " + resmgr.GetString("strPwdConstraintsErrorSymbols") + " " + symbols);
			string prefix = resmgr.GetString("strPwdConstraintsErrorPrefix");
			resmgr.ReleaseAllResources();

			if (lines.Count == 0)
			{
				return null;
			}
			return prefix + "\r\n- " + string.Join("\r\n- ", lines.ToArray());
		}

		/// <summary>
		/// Fills tbPwd with a random password that meets the instance's rules for the chosen
		/// privilege, and shows it so that it can be passed on.
		/// </summary>
		private void btnGenerate_Click(object sender, EventArgs e)
		{
			PasswordPolicy policy = GetPolicy();
			UserPrivilege priv = GetSelected();
			PasswordChecker checker = (policy != null && policy.EnableConstraints) ? policy.PasswordCheckerForPrivilege(priv) : new PasswordChecker();

			string pwd = null;
			// A random draw may contain the login or a dictionary word: draw again, a few times.
			for (int attempt = 0; attempt < 20; attempt++)
			{
				string candidate = GeneratePassword(checker);
				if (IsAccepted(policy, priv, candidate))
				{
					pwd = candidate;
					break;
				}
			}
			if (pwd == null)
			{
				return;
			}
			tbPwd.UseSystemPasswordChar = false;
			tbPwd.Text = pwd;
		}

		private bool IsAccepted(PasswordPolicy APolicy, UserPrivilege APriv, string APwd)
		{
			string login = tbLogin.Text.Trim();
			if (login.Length != 0 && APwd.IndexOf(login, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return false;
			}
			if (APolicy == null)
			{
				return true;
			}
			try
			{
				return APolicy.CheckSyntaxConstraints(APwd, APriv) && APolicy.CheckDictionaryConstraints(APwd);
			}
			catch (Exception)
			{
				// Unreadable dictionary: the server will say so when the password is stored.
				return APolicy.CheckSyntaxConstraints(APwd, APriv);
			}
		}

		/// <summary>
		/// Draws the required number of characters of each class (lower case from MinusChars,
		/// upper case from their upper-case forms, digits, symbols), completes to the length with
		/// any of them and shuffles, with a cryptographic random generator.
		/// </summary>
		private static string GeneratePassword(PasswordChecker AChecker)
		{
			string lower = AChecker.MinusChars ?? "";
			StringBuilder upperBuilder = new StringBuilder();
			foreach (char c in lower)
			{
				char u = char.ToUpperInvariant(c);
				if (u != c)
				{
					upperBuilder.Append(u);
				}
			}
			string upper = upperBuilder.ToString();
			string symbols = AChecker.Symbols ?? "";

			int required = Math.Max(0, AChecker.MinimumMinusCount) + Math.Max(0, AChecker.MinimumMajusCount)
				+ Math.Max(0, AChecker.MinimumNumCount) + Math.Max(0, AChecker.MinimumSymbolCount);
			int length = Math.Max(Math.Max(GENERATED_PWD_LEN, AChecker.MinimumLength), required);
			if (AChecker.MaximumLength > 0 && length > AChecker.MaximumLength)
			{
				length = Math.Max(AChecker.MaximumLength, required);
			}

			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				List<char> chars = new List<char>();
				AddRandom(rng, chars, lower, AChecker.MinimumMinusCount);
				AddRandom(rng, chars, upper, AChecker.MinimumMajusCount);
				AddRandom(rng, chars, DIGITS, AChecker.MinimumNumCount);
				AddRandom(rng, chars, symbols, AChecker.MinimumSymbolCount);
				string all = lower + upper + DIGITS + symbols;
				AddRandom(rng, chars, all, length - chars.Count);

				// Fisher-Yates shuffle, so the required characters are not grouped at the start.
				for (int i = chars.Count - 1; i > 0; i--)
				{
					int j = RandomIndex(rng, i + 1);
					char tmp = chars[i];
					chars[i] = chars[j];
					chars[j] = tmp;
				}
				return new string(chars.ToArray());
			}
		}

		private static void AddRandom(RandomNumberGenerator ARng, List<char> AChars, string AFrom, int ACount)
		{
			if (AFrom.Length == 0)
			{
				return;
			}
			for (int i = 0; i < ACount; i++)
			{
				AChars.Add(AFrom[RandomIndex(ARng, AFrom.Length)]);
			}
		}

		/// <summary>Uniform index in [0, AMax), without modulo bias.</summary>
		private static int RandomIndex(RandomNumberGenerator ARng, int AMax)
		{
			byte[] buffer = new byte[4];
			uint limit = uint.MaxValue - (uint.MaxValue % (uint)AMax);
			uint value;
			do
			{
				ARng.GetBytes(buffer);
				value = BitConverter.ToUInt32(buffer, 0);
			}
			while (value >= limit);
			return (int)(value % (uint)AMax);
		}

		/// <summary>
		/// A privilege with its caption, as listed in the privilege combo boxes of frmUser and of
		/// frmUsers' grid: the boxes show ToString().
		/// </summary>
		public class PrivilegeWrapper
		{
			private readonly UserPrivilege m_Privilege;
			private readonly string m_Caption;

			public PrivilegeWrapper(UserPrivilege APrivilege, string ACaption)
			{
				m_Privilege = APrivilege;
				m_Caption = ACaption ?? APrivilege.ToString();
			}

			public UserPrivilege Privilege
			{
				get { return m_Privilege; }
			}

			public override string ToString()
			{
				return m_Caption;
			}
		}
	}
}
