using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using Soldebex.GT;

namespace Brarora
{
	/// <summary>
	/// Edits the password policy of an instance: "forgotten password", lockout after failed
	/// logins, lifetime, previous passwords, login and dictionary checks, and the syntax rules
	/// (PasswordChecker) of the users and of the administrators. The policy given to the
	/// constructor is changed only by OK, after the rules have been checked; the callers then mark
	/// their instance as modified.
	/// </summary>
	public partial class frmPasswordPolicy : Form
	{
		/// <summary>Longest password length offered.</summary>
		private const int MAX_PWD_LEN = 128;
		/// <summary>Shortest password length, as PasswordChecker.LoadFromXml enforces it.</summary>
		private const int MIN_PWD_LEN = 4;

		private readonly PasswordPolicy m_Policy;
		private readonly CheckerControls m_UserCtrls;
		private readonly CheckerControls m_AdminCtrls;

		/// <summary>The controls of one PasswordChecker, one set per tab page.</summary>
		private class CheckerControls
		{
			public TabPage Page;
			public NumericUpDown MinLen, MaxLen, Minus, Majus, Num, Symbol;
			public TextBox Chars, Symbols;
			public Label LblMinLen, LblMaxLen, LblMinus, LblMajus, LblNum, LblSymbol;

			public void Load(PasswordChecker AChecker)
			{
				// The maximum first: it bounds the minimum.
				SetValue(MaxLen, AChecker.MaximumLength);
				SetValue(MinLen, AChecker.MinimumLength);
				SetValue(Minus, AChecker.MinimumMinusCount);
				SetValue(Majus, AChecker.MinimumMajusCount);
				SetValue(Num, AChecker.MinimumNumCount);
				SetValue(Symbol, AChecker.MinimumSymbolCount);
				Chars.Text = AChecker.MinusChars ?? "";
				Symbols.Text = AChecker.Symbols ?? "";
			}

			public void Save(PasswordChecker AChecker)
			{
				AChecker.MinimumLength = (int)MinLen.Value;
				AChecker.MaximumLength = (int)MaxLen.Value;
				AChecker.MinimumMinusCount = (int)Minus.Value;
				AChecker.MinimumMajusCount = (int)Majus.Value;
				AChecker.MinimumNumCount = (int)Num.Value;
				AChecker.MinimumSymbolCount = (int)Symbol.Value;
				AChecker.MinusChars = Chars.Text;
				AChecker.Symbols = Symbols.Text;
			}

			/// <summary>
			/// Adds to AErrors one line per rule that no password could meet, each line starting
			/// with the tab page's name. The texts are in the form's resources.
			/// </summary>
			public void Check(ComponentResourceManager AFormRes, List<string> AErrors)
			{
				string prefix = Page.Text + ": ";
				string chars = Chars.Text;
				string symbols = Symbols.Text;

				// PasswordChecker counts a character as lower case when it is in the list and as
				// upper case when it is in the upper-cased list, so the list may hold lower-case
				// letters only, none of them a symbol too.
				bool lettersOk = true;
				bool hasUpper = false;
				foreach (char c in chars)
				{
					if (!char.IsLower(c) || symbols.IndexOf(c) >= 0)
					{
						lettersOk = false;
					}
					if (char.ToUpperInvariant(c) != c)
					{
						hasUpper = true;
					}
				}
				if (!lettersOk || (Minus.Value > 0 && chars.Length == 0) || (Majus.Value > 0 && !hasUpper))
				{
					AErrors.Add(prefix + AFormRes.GetString("msgLetters"));
				}

				bool symbolsOk = symbols.Length != 0 || Symbol.Value == 0;
				foreach (char c in symbols)
				{
					if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))
					{
						symbolsOk = false;
					}
				}
				if (!symbolsOk)
				{
					AErrors.Add(prefix + AFormRes.GetString("msgSymbols"));
				}

				if (Minus.Value + Majus.Value + Num.Value + Symbol.Value > MaxLen.Value)
				{
					AErrors.Add(prefix + AFormRes.GetString("msgTooManyRequired"));
				}
			}

			public void SetTexts(ResourceManager AResMgr)
			{
				LblMinLen.Text = AResMgr.GetString("strPwdConstraintsMinLen");
				LblMaxLen.Text = AResMgr.GetString("strPwdConstraintsMaxLen");
				LblMinus.Text = AResMgr.GetString("strPwdConstraintsMinusRequired");
				LblMajus.Text = AResMgr.GetString("strPwdConstraintsMajusRequired");
				LblNum.Text = AResMgr.GetString("strPwdConstraintsNumRequired");
				LblSymbol.Text = AResMgr.GetString("strPwdConstraintsSymbolRequired");
			}
		}

		public frmPasswordPolicy(PasswordPolicy APolicy)
		{
			InitializeComponent();
			m_Policy = APolicy;

			m_UserCtrls = new CheckerControls
			{
				Page = tpUsers,
				MinLen = nudMinLenU, MaxLen = nudMaxLenU, Minus = nudMinusU, Majus = nudMajusU, Num = nudNumU, Symbol = nudSymbolU,
				Chars = tbCharsU, Symbols = tbSymbolsU,
				LblMinLen = lblMinLenU, LblMaxLen = lblMaxLenU, LblMinus = lblMinusU, LblMajus = lblMajusU, LblNum = lblNumU, LblSymbol = lblSymbolU
			};
			m_AdminCtrls = new CheckerControls
			{
				Page = tpAdmins,
				MinLen = nudMinLenA, MaxLen = nudMaxLenA, Minus = nudMinusA, Majus = nudMajusA, Num = nudNumA, Symbol = nudSymbolA,
				Chars = tbCharsA, Symbols = tbSymbolsA,
				LblMinLen = lblMinLenA, LblMaxLen = lblMaxLenA, LblMinus = lblMinusA, LblMajus = lblMajusA, LblNum = lblNumA, LblSymbol = lblSymbolA
			};

			foreach (NumericUpDown nud in new NumericUpDown[] { nudMinLenU, nudMaxLenU, nudMinLenA, nudMaxLenA })
			{
				nud.Minimum = MIN_PWD_LEN;
				nud.Maximum = MAX_PWD_LEN;
			}
			foreach (NumericUpDown nud in new NumericUpDown[] { nudMinusU, nudMajusU, nudNumU, nudSymbolU, nudMinusA, nudMajusA, nudNumA, nudSymbolA })
			{
				nud.Minimum = 0;
				nud.Maximum = MAX_PWD_LEN;
			}
			nudLockFailedAttempts.Minimum = PasswordPolicy.MIN_FAILED_ATTEMPTS;
			nudLockFailedAttempts.Maximum = 100;
			nudMinLifeTime.Minimum = PasswordPolicy.DEF_MINIMAL_LIFETIME_DAYS;
			nudMinLifeTime.Maximum = PasswordPolicy.MAX_MINIMAL_LIFETIME_DAYS;
			nudMaxLifeTime.Minimum = PasswordPolicy.MIN_MAXIMAL_LIFETIME_DAYS;
			nudMaxLifeTime.Maximum = PasswordPolicy.MAX_MAXIMAL_LIFETIME_DAYS;
			nudPreviousPwd.Minimum = PasswordPolicy.MIN_PREVIOUS_PASSWORD_CHECKS;
			nudPreviousPwd.Maximum = PasswordPolicy.MAX_PREVIOUS_PASSWORD_CHECKS;
		}

		private void frmPasswordPolicy_Load(object sender, EventArgs e)
		{
			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			gbConstraints.Text = resmgr.GetString("strPwdConstraintsInst");
			cbConstraints.Text = resmgr.GetString("strPwdConstraintsCheckboxInst");
			m_UserCtrls.SetTexts(resmgr);
			m_AdminCtrls.SetTexts(resmgr);
			resmgr.ReleaseAllResources();

			cbEnableForgot.Checked = m_Policy.EnableForgot;
			cbLockFailedAttempts.Checked = m_Policy.EnableLockFailedAttempts;
			SetValue(nudLockFailedAttempts, m_Policy.LockFailedAttemptsCount);
			cbLifeTime.Checked = m_Policy.EnableLifeTime;
			SetValue(nudMaxLifeTime, m_Policy.MaximalLifeTimeDays);
			SetValue(nudMinLifeTime, m_Policy.MinimalLifeTimeDays);
			cbPreviousPwd.Checked = m_Policy.EnablePreviousPasswordsChecks;
			SetValue(nudPreviousPwd, m_Policy.PreviousPasswordsChecksCount);
			cbCheckLogin.Checked = m_Policy.EnableCheckVsLogin;
			cbDictionary.Checked = m_Policy.EnableDictionary;
			tbDictionary.Text = m_Policy.DictionaryFilePath ?? "";
			cbConstraints.Checked = m_Policy.EnableConstraints;
			m_UserCtrls.Load(m_Policy.PasswordChecker);
			m_AdminCtrls.Load(m_Policy.AdminPasswordChecker);

			UpdateControls();
		}

		/// <summary>Sets a value brought into the control's range, so an odd stored value cannot throw.</summary>
		private static void SetValue(NumericUpDown ANud, decimal AValue)
		{
			ANud.Value = Math.Max(ANud.Minimum, Math.Min(ANud.Maximum, AValue));
		}

		private void UpdateControls()
		{
			nudLockFailedAttempts.Enabled = cbLockFailedAttempts.Checked;
			lblLockFailedAttempts.Enabled = cbLockFailedAttempts.Checked;
			nudMinLifeTime.Enabled = cbLifeTime.Checked;
			nudMaxLifeTime.Enabled = cbLifeTime.Checked;
			lblMinLifeTime.Enabled = cbLifeTime.Checked;
			lblMaxLifeTime.Enabled = cbLifeTime.Checked;
			nudPreviousPwd.Enabled = cbPreviousPwd.Checked;
			tbDictionary.Enabled = cbDictionary.Checked;
			btnDictionary.Enabled = cbDictionary.Checked;
			tcConstraints.Enabled = cbConstraints.Checked;
		}

		private void cbOption_CheckedChanged(object sender, EventArgs e)
		{
			UpdateControls();
		}

		/// <summary>
		/// The minimum lifetime may not pass the maximum (PasswordPolicy.LoadFromXml would reset it
		/// to 0), so its upper bound follows the maximum.
		/// </summary>
		private void nudMaxLifeTime_ValueChanged(object sender, EventArgs e)
		{
			nudMinLifeTime.Maximum = Math.Min(PasswordPolicy.MAX_MINIMAL_LIFETIME_DAYS, nudMaxLifeTime.Value);
		}

		/// <summary>The minimum length may not pass the maximum length of the same tab.</summary>
		private void nudMaxLenU_ValueChanged(object sender, EventArgs e)
		{
			nudMinLenU.Maximum = nudMaxLenU.Value;
		}

		private void nudMaxLenA_ValueChanged(object sender, EventArgs e)
		{
			nudMinLenA.Maximum = nudMaxLenA.Value;
		}

		private void btnDictionary_Click(object sender, EventArgs e)
		{
			if (tbDictionary.Text.Length != 0)
			{
				try
				{
					ofdDictionary.InitialDirectory = Path.GetDirectoryName(tbDictionary.Text);
					ofdDictionary.FileName = Path.GetFileName(tbDictionary.Text);
				}
				catch (ArgumentException)
				{
				}
			}
			if (ofdDictionary.ShowDialog(this) == DialogResult.OK)
			{
				tbDictionary.Text = ofdDictionary.FileName;
			}
		}

		private void btnDefaultsU_Click(object sender, EventArgs e)
		{
			m_UserCtrls.Load(new PasswordChecker());
		}

		private void btnDefaultsA_Click(object sender, EventArgs e)
		{
			m_AdminCtrls.Load(new PasswordChecker());
		}

		/// <summary>
		/// Checks the rules, then copies every control into the policy and closes with OK. The
		/// syntax rules are checked only when they are in force; the dictionary file must exist
		/// when the dictionary is used, because the server reads it at every password change.
		/// </summary>
		private void btnOk_Click(object sender, EventArgs e)
		{
			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			try
			{
				if (cbConstraints.Checked)
				{
					ComponentResourceManager formRes = new ComponentResourceManager(typeof(frmPasswordPolicy));
					List<string> errors = new List<string>();
					m_UserCtrls.Check(formRes, errors);
					m_AdminCtrls.Check(formRes, errors);
					formRes.ReleaseAllResources();
					if (errors.Count != 0)
					{
						string msg = resmgr.GetString("strPwdConstraintsError") + "\r\n\r\n" + string.Join("\r\n", errors.ToArray());
						MessageBox.Show(msg, frmMain.MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}
				if (cbDictionary.Checked && (tbDictionary.Text.Trim().Length == 0 || !File.Exists(tbDictionary.Text.Trim())))
				{
					MessageBox.Show(resmgr.GetString("strParamNotFull"), frmMain.MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
					tbDictionary.Focus();
					return;
				}
			}
			finally
			{
				resmgr.ReleaseAllResources();
			}

			m_Policy.EnableForgot = cbEnableForgot.Checked;
			m_Policy.EnableLockFailedAttempts = cbLockFailedAttempts.Checked;
			m_Policy.LockFailedAttemptsCount = (int)nudLockFailedAttempts.Value;
			m_Policy.EnableLifeTime = cbLifeTime.Checked;
			// The maximum first: the minimum's setter accepts 0 to 1000 whatever the maximum.
			m_Policy.MaximalLifeTimeDays = (int)nudMaxLifeTime.Value;
			m_Policy.MinimalLifeTimeDays = (int)nudMinLifeTime.Value;
			m_Policy.EnablePreviousPasswordsChecks = cbPreviousPwd.Checked;
			m_Policy.PreviousPasswordsChecksCount = (int)nudPreviousPwd.Value;
			m_Policy.EnableCheckVsLogin = cbCheckLogin.Checked;
			m_Policy.EnableDictionary = cbDictionary.Checked;
			m_Policy.DictionaryFilePath = tbDictionary.Text.Trim();
			m_Policy.EnableConstraints = cbConstraints.Checked;
			m_UserCtrls.Save(m_Policy.PasswordChecker);
			m_AdminCtrls.Save(m_Policy.AdminPasswordChecker);

			DialogResult = DialogResult.OK;
		}
	}
}
