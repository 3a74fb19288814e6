using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brarora
{
	/// <summary>
	/// "About" box of the Help menu: product, version, the licence's remaining validity and the
	/// memory figures. frmMain passes its DaysLeft: -1 without a valid licence, 99999 for a
	/// licence without end date, else the days left (0 = last valid day).
	/// </summary>
	public partial class frmAbout : Form
	{
		/// <summary>Days left that LicenceManager gives to a licence without end date.</summary>
		private const int UNLIMITED_DAYS = 99999;

		private readonly int m_DaysLeft;

		public frmAbout(int ADaysLeft)
		{
			InitializeComponent();
			m_DaysLeft = ADaysLeft;
		}

		private void frmAbout_Load(object sender, EventArgs e)
		{
			ResourceManager resmgr = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

			string about = resmgr.GetString("strAbout") ?? "";
			this.Text = about.Contains("{0") ? string.Format(about, frmMain.MsgBCap) : about;
			lblVersion.Text = string.Format(lblVersion.Text, Assembly.GetExecutingAssembly().GetName().Version);

			if (m_DaysLeft < 0)
			{
				lblLicence.Text = resmgr.GetString("strNoLicInst");
			}
			else if (m_DaysLeft >= UNLIMITED_DAYS)
			{
				lblLicence.Text = resmgr.GetString("strAboutLicValPerm");
			}
			else
			{
				// {0} = last valid day, {1} = number of days left.
				DateTime dateEnd = DateTime.Now.Date.AddDays(m_DaysLeft);
				lblLicence.Text = Fill(resmgr.GetString("strAboutLicValUntil"), dateEnd.ToLongDateString(), m_DaysLeft);
			}

			// {0} = the figure with its unit, e.g. "52 MB".
			long used;
			using (System.Diagnostics.Process me = System.Diagnostics.Process.GetCurrentProcess())
			{
				used = me.WorkingSet64;
			}
			lblUsedMem.Text = Fill(resmgr.GetString("strUsedMem"), AsMegaBytes(used));
			long total = GetTotalPhysicalMemory();
			if (total > 0)
			{
				lblTotMem.Text = Fill(resmgr.GetString("strTotMem"), AsMegaBytes(total));
			}
			else
			{
				lblTotMem.Visible = false;
			}
			resmgr.ReleaseAllResources();

			try
			{
				pbLogo.Image = Brarora.Properties.Resources.prodAbout;
			}
			catch (Exception)
			{
				pbLogo.Visible = false;
			}
		}

		/// <summary>
		/// Formats AText with AArgs when it holds a placeholder; otherwise the arguments follow the
		/// text after a space. A missing text (null) gives the arguments alone.
		/// </summary>
		private static string Fill(string AText, params object[] AArgs)
		{
			if (AText == null)
			{
				AText = "";
			}
			if (AText.Contains("{0"))
			{
				return string.Format(AText, AArgs);
			}
			return (AText + " " + (AArgs.Length > 0 ? Convert.ToString(AArgs[0]) : "")).Trim();
		}

		private static string AsMegaBytes(long ABytes)
		{
			return string.Format("{0:N0} MB", ABytes / (1024 * 1024));
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct MEMORYSTATUSEX
		{
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

		/// <summary>
		/// Physical memory of the computer in bytes, 0 when unknown: GlobalMemoryStatusEx on
		/// Windows, /proc/meminfo ("MemTotal: n kB") under Mono on Linux.
		/// </summary>
		private static long GetTotalPhysicalMemory()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				try
				{
					MEMORYSTATUSEX status = new MEMORYSTATUSEX();
					status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
					if (GlobalMemoryStatusEx(ref status))
					{
						return (long)status.ullTotalPhys;
					}
				}
				catch (Exception)
				{
				}
				return 0;
			}
			try
			{
				foreach (string line in File.ReadAllLines("/proc/meminfo"))
				{
					if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
					{
						string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						long kb;
						if (parts.Length >= 2 && long.TryParse(parts[1], out kb))
						{
							return kb * 1024;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return 0;
		}
	}
}
