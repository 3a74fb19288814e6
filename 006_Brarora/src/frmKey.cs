using System;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;
using System.Xml.Linq;
using Soldebex.GT;

namespace Brarora
{
	/// <summary>
	/// Licence installation (menu Key > Install). The exchange with Soldebex runs in frmLicMan:
	/// its first step shows the identification of this computer to send (fingerprint and log id
	/// of the installed licence), its second step takes the key received back and decodes it.
	/// frmKey opens it, checks the decoded licence against this computer, shows it, and on OK
	/// hands its fields to frmMain, which writes the licence through GTUtils.exe.
	/// frmMain sets btnOk.Visible (GTUtils.exe present) and reads back cbReinitInstLic, sName,
	/// sDateEnd, sPubCom, nInst, InstLimits and logid.
	/// </summary>
	public partial class frmKey : Form
	{
		// Element names of the licence XML, as LicenceManager writes and reads them.
		private const string XML_LIC_NAME = "LN";
		private const string XML_LIC_FP = "FP";
		private const string XML_LIC_LOGID = "LID";
		private const string XML_LIC_DAYEND = "DayEnd";
		private const string XML_LIC_PUBCOM = "PubCom";
		private const string XML_LIC_NINST = "nInst";
		private const string XML_LIC_INSTS = "Insts";
		private const string XML_LIC_INST = "Inst";
		/// <summary>OLE day number beyond which LicenceManager treats an end date as unlimited.</summary>
		private const int UNLIMITED_OADATE = 72685;

		private const string BEGIN_REQUEST = "----- BEGIN GTLIC DATA1 SEND -----";
		private const string END_REQUEST = "----- END GTLIC DATA1 SEND -----";

		private readonly string m_FingerPrint;
		private readonly int m_CurrentLogid;
		/// <summary>Format of lblInstCount, read from the form's resources.</summary>
		private readonly string m_InstCountFmt;
		/// <summary>Key text last pasted in frmLicMan, given back to it when it is opened again.</summary>
		private string m_KeyText;

		/// <summary>Licence holder's name.</summary>
		public string sName { get; private set; }
		/// <summary>Last valid day, as a short date of the current culture (frmMain parses it back).</summary>
		public string sDateEnd { get; private set; }
		/// <summary>Licence comment.</summary>
		public string sPubCom { get; private set; }
		/// <summary>Number of instance slots.</summary>
		public int nInst { get; private set; }
		/// <summary>Limits of each instance slot, nInst entries.</summary>
		public Licence.InstLim[] InstLimits { get; private set; }
		/// <summary>Log id of the new licence.</summary>
		public int logid { get; private set; }

		/// <param name="AFingerPrint">fingerprint of this computer, which the key must carry</param>
		/// <param name="ALogid">log id of the installed licence, 0 when there is none</param>
		public frmKey(string AFingerPrint, int ALogid)
		{
			InitializeComponent();
			m_FingerPrint = AFingerPrint ?? "";
			m_CurrentLogid = ALogid;
			m_InstCountFmt = lblInstCount.Text;
			ClearLicence();
		}

		/// <summary>
		/// The identification sent to Soldebex: this computer's fingerprint and the log id of the
		/// licence installed now.
		/// </summary>
		private string RequestText()
		{
			return BEGIN_REQUEST + "\r\n"
				+ XML_LIC_FP + "=" + m_FingerPrint + "\r\n"
				+ XML_LIC_LOGID + "=" + m_CurrentLogid.ToString(CultureInfo.InvariantCulture) + "\r\n"
				+ END_REQUEST;
		}

		/// <summary>
		/// Opens the identification/key exchange at once. Without GTUtils.exe (btnOk hidden by
		/// frmMain) the key cannot be installed from here: the dialog says so and waits.
		/// </summary>
		private void frmKey_Shown(object sender, EventArgs e)
		{
			if (!btnOk.Visible)
			{
				ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
				lblInfo.Text = resmgr.GetString("strLiccantinstall");
				resmgr.ReleaseAllResources();
				return;
			}
			btnKey.PerformClick();
		}

		private void btnKey_Click(object sender, EventArgs e)
		{
			string xml = null;
			using (frmLicMan f = new frmLicMan(frmMain.SuiteName))
			{
				f.idin = RequestText();
				f.keyin = m_KeyText;
				f.tbLicMan.Text = f.idin;
				f.tbLicMan.ReadOnly = true;
				f.btnPrev.Visible = false;
				// frmLicMan sets upcheck to 0 when its last step is validated with a decoded key.
				f.upcheck = 1;
				f.ShowDialog(this);
				if (f.upcheck != 0)
				{
					// Cancelled: the licence shown before, if any, stays.
					return;
				}
				m_KeyText = f.tbLicMan.Text;
				xml = f.sxmlout ?? "";
			}

			string errmsg = ReadLicence(xml);
			if (errmsg != null)
			{
				ClearLicence();
				MessageBox.Show(errmsg, frmMain.MsgBCap, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void ClearLicence()
		{
			sName = "";
			sDateEnd = "";
			sPubCom = "";
			nInst = 0;
			InstLimits = new Licence.InstLim[0];
			logid = 0;
			lblLicName.Text = "";
			lblValid.Text = "";
			lblInstCount.Text = "";
			lblPubCom.Text = "";
			btnOk.Enabled = false;
		}

		/// <summary>
		/// Reads the licence decoded from the key and shows it. Returns null when it may be
		/// installed, else the message telling why not: unreadable, for another computer, already
		/// installed (its log id is not above the installed one) or expired.
		/// </summary>
		private string ReadLicence(string AXml)
		{
			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
			try
			{
				string name, pubcom, fp;
				int lid, ninst;
				DateTime dateEnd;
				Licence.InstLim[] limits;
				try
				{
					XElement root = XElement.Parse(AXml);
					name = XmlUtils.ReadXmlEltStr(root, XML_LIC_NAME);
					fp = XmlUtils.ReadXmlEltStr(root, XML_LIC_FP, true);
					lid = XmlUtils.ReadXmlEltInt32(root, XML_LIC_LOGID);
					dateEnd = DateTime.Parse(XmlUtils.ReadXmlEltStr(root, XML_LIC_DAYEND), CultureInfo.InvariantCulture).Date;
					pubcom = XmlUtils.ReadXmlEltStr(root, XML_LIC_PUBCOM, true);
					ninst = XmlUtils.ReadXmlEltInt32(root, XML_LIC_NINST);
					if (name == null || ninst < 0)
					{
						return resmgr.GetString("strLicNotFound");
					}
					limits = new Licence.InstLim[ninst];
					XElement insts = root.Element(XML_LIC_INSTS);
					for (int i = 0; i < ninst; i++)
					{
						XElement xlim = insts.Element(XML_LIC_INST + i.ToString(CultureInfo.InvariantCulture));
						limits[i].nAdmin = XmlUtils.ReadXmlEltInt32(xlim, "nAdmin");
						limits[i].nDev = XmlUtils.ReadXmlEltInt32(xlim, "nDev");
						limits[i].nAuto = XmlUtils.ReadXmlEltInt32(xlim, "nAuto");
						limits[i].nGest = XmlUtils.ReadXmlEltInt32(xlim, "nGest");
						limits[i].nVal = XmlUtils.ReadXmlEltInt32(xlim, "nVal");
						limits[i].nRep = XmlUtils.ReadXmlEltInt32(xlim, "nRep");
						limits[i].nQst = XmlUtils.ReadXmlEltInt32(xlim, "nQST");
						limits[i].nXls = XmlUtils.ReadXmlEltInt32(xlim, "nXLS");
					}
				}
				catch (Exception)
				{
					// Not XML, a missing element or a value that is not a number or a date.
					return resmgr.GetString("strLicNotFound");
				}

				if (fp != m_FingerPrint)
				{
					return resmgr.GetString("strLicNotInstallable");
				}
				if (m_CurrentLogid > 0 && lid <= m_CurrentLogid)
				{
					return resmgr.GetString("strLicAlreadyInstalled");
				}
				bool unlimited = Convert.ToInt32(dateEnd.ToOADate()) > UNLIMITED_OADATE;
				if (!unlimited && dateEnd < DateTime.Now.Date)
				{
					return string.Format(resmgr.GetString("strLicExpiredOn"), dateEnd.ToLongDateString());
				}

				sName = name;
				sDateEnd = dateEnd.ToShortDateString();
				sPubCom = pubcom;
				nInst = ninst;
				InstLimits = limits;
				logid = lid;

				lblLicName.Text = resmgr.GetString("strLicKey") + name;
				lblValid.Text = unlimited ? resmgr.GetString("strLicValPerm") : string.Format(resmgr.GetString("strLicValUntil"), dateEnd.ToLongDateString());
				lblInstCount.Text = string.Format(m_InstCountFmt, ninst);
				lblPubCom.Text = pubcom;
				btnOk.Enabled = true;
				return null;
			}
			finally
			{
				resmgr.ReleaseAllResources();
			}
		}
	}
}
