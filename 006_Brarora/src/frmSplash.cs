using System;
using System.Reflection;
using System.Windows.Forms;

namespace Brarora
{
	/// <summary>
	/// Borderless window shown by frmMain while it starts. frmMain shows it in its constructor and
	/// calls FadeOutAndClose from its Shown event, before the licence check, so the check's message
	/// boxes are never hidden behind it.
	/// </summary>
	public partial class frmSplash : Form
	{
		/// <summary>Opacity removed at each tick of tmrFade: 10 ticks of 40 ms, under half a second.</summary>
		private const double FADE_STEP = 0.1;

		public frmSplash()
		{
			InitializeComponent();

			// lblVersion holds a format in the resources, "Version {0}".
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			lblVersion.Text = string.Format(lblVersion.Text, version);

			// The picture is optional: without Properties/Resources.resx the splash shows its
			// texts only.
			try
			{
				pbLogo.Image = Brarora.Properties.Resources.BraroRaPNG;
			}
			catch (Exception)
			{
				pbLogo.Visible = false;
			}
		}

		/// <summary>
		/// Fades the window out and then closes it. It returns at once: the fading runs on a
		/// timer of the UI thread, so frmMain goes on with its start-up meanwhile. A window whose
		/// system cannot fade (no compositing) just closes at the end of the same delay.
		/// </summary>
		public void FadeOutAndClose()
		{
			if (IsDisposed)
			{
				return;
			}
			tmrFade.Start();
		}

		private void tmrFade_Tick(object sender, EventArgs e)
		{
			double opacity = Opacity - FADE_STEP;
			if (opacity > 0.05)
			{
				Opacity = opacity;
				return;
			}
			tmrFade.Stop();
			Close();
		}
	}
}
