using System.Drawing;
using System.Windows.Forms;
using Wizard.Controls;

namespace Wizard.UI
{
	/// <summary>
	/// The title and subtitle across the top of an InternalWizardPage, etched along its bottom.
	/// </summary>
	public class WizardBanner : UserControl
	{
		private Label titleLabel;
		private Label subtitleLabel;
		private EtchedLine etchedLine;

		public WizardBanner()
		{
			this.InitializeComponent();
		}

		public string Title
		{
			get
			{
				return this.titleLabel.Text;
			}
			set
			{
				this.titleLabel.Text = value;
			}
		}

		public string Subtitle
		{
			get
			{
				return this.subtitleLabel.Text;
			}
			set
			{
				this.subtitleLabel.Text = value;
			}
		}

		private void InitializeComponent()
		{
			this.titleLabel = new Label();
			this.subtitleLabel = new Label();
			this.etchedLine = new EtchedLine();
			base.SuspendLayout();
			this.titleLabel.Font = new Font(this.Font, FontStyle.Bold);
			this.titleLabel.Location = new Point(16, 12);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new Size(430, 16);
			this.subtitleLabel.Location = new Point(32, 32);
			this.subtitleLabel.Name = "subtitleLabel";
			this.subtitleLabel.Size = new Size(414, 26);
			this.etchedLine.Dock = DockStyle.Bottom;
			this.etchedLine.Edge = EtchEdge.Bottom;
			this.etchedLine.Name = "etchedLine";
			this.etchedLine.Size = new Size(465, 2);
			this.BackColor = SystemColors.Window;
			base.Controls.Add(this.titleLabel);
			base.Controls.Add(this.subtitleLabel);
			base.Controls.Add(this.etchedLine);
			this.Name = "WizardBanner";
			base.Size = new Size(465, 64);
			base.ResumeLayout(false);
		}
	}
}
