using System.Drawing;
using System.Windows.Forms;

namespace Wizard.UI
{
	/// <summary>
	/// Wizard page with a banner docked on top; its own controls start below the banner.
	/// </summary>
	public class InternalWizardPage : WizardPage
	{
		public WizardBanner Banner;

		public InternalWizardPage()
		{
			this.InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.Banner = new WizardBanner();
			base.SuspendLayout();
			this.Banner.Dock = DockStyle.Top;
			this.Banner.Location = new Point(0, 0);
			this.Banner.Name = "Banner";
			this.Banner.Size = new Size(465, 64);
			this.Banner.TabIndex = 0;
			base.Controls.Add(this.Banner);
			this.Name = "InternalWizardPage";
			base.Size = new Size(465, 350);
			base.ResumeLayout(false);
		}
	}
}
