/*
 * Dialog that asks for a new instance name. Each text change revalidates the name and enables OK
 * only for a usable one. Clicking OK rejects names already on disk or too close to an existing
 * instance, and otherwise sets DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Resources;
using System.Windows.Forms;

namespace Brarora
{
	public partial class frmInstanceName : Form {
		#region private members
		private readonly String BaseDir;
		private List<Instance> m_InsList;
		/// <summary>
		/// btnOk_Click subtracts the three-character GT prefix from this limit, leaving 5
		/// characters that must differ between instances.
		/// </summary>
		private const Int32 MAX_LOG_NAMECHARS = 8;
		#endregion

		#region Constructor & Windows Form Designer generated code

		public frmInstanceName(String ABaseDir, List<Instance> AInstList)
		{
			InitializeComponent();

			BaseDir = ABaseDir;
			m_InsList = AInstList;
		}

		#endregion

		private void tbInstName_TextChanged(object sender, EventArgs e)
		{
			// Empty text or leading or trailing blanks fail at once. After that, each character
			// must be printable ASCII (codes 33 to 127) and must not be a file-name-invalid
			// character.
			Boolean result = (tbInstName.Text.Length != 0) && (tbInstName.Text == tbInstName.Text.Trim());
			if (result)
			{
				string ins = tbInstName.Text;
				for (int i = 0; i < ins.Length; i++)
				{
					char c = ins[i];
					// '\' is refused too: Mono's invalid file name characters lack it, and it
					// separates the folders of every path built with the name.
					result = (Convert.ToInt32(c) > 32) && (Convert.ToInt32(c) < 128) && (c != '\\');
					if (!result)
					{
						break;
					}

					foreach (char ic in Path.GetInvalidFileNameChars())
					{
						if (c == ic)
						{
							result = false;
							break;
						}
					}

					if (!result)
					{
						break;
					}
				}
			}
			btnOk.Enabled = result;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			String ins = tbInstName.Text;
			ResourceManager resman = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			// An Env.xml already under BaseDir\name means the instance exists.
			if (File.Exists(BaseDir + "\\" + ins + "\\Env.xml"))
			{
				MessageBox.Show(resman.GetString("strInstExist"), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
				resman.ReleaseAllResources();
				return;
			}

			Int32 maxInsNameChars = MAX_LOG_NAMECHARS - "GT ".Length;
			// Only the first 5 characters are compared, case-insensitively, with existing names.
			// Prod01 clashes with PROD02 because both start with Prod0, while names shorter than 5
			// characters skip this check.
			if (ins.Length >= maxInsNameChars)
			{
				String lInstName = ins.Substring(0, maxInsNameChars);
				foreach (Instance inst in m_InsList)
				{
					if (inst.Name.StartsWith(lInstName, StringComparison.InvariantCultureIgnoreCase))
					{
						MessageBox.Show(string.Format(resman.GetString("strEventInstExist"), maxInsNameChars, lInstName, MAX_LOG_NAMECHARS, "GT ".Length, "GT "), "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
						resman.ReleaseAllResources();
						return;
					}
				}
			}

			DialogResult = DialogResult.OK;
			resman.ReleaseAllResources();
		}
	}
}
