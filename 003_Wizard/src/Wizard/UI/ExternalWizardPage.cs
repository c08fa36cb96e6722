/*
 * A wizard page with a sidebar docked on the left, 165 pixels wide on a 465 by 350 page, whose
 * background image is loaded from resources.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard.UI
{
	public class ExternalWizardPage : WizardPage
	{
		public WizardSidebar Sidebar;

		private IContainer components;

		public ExternalWizardPage()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(ExternalWizardPage));
			this.Sidebar = new WizardSidebar();
			base.SuspendLayout();
			this.Sidebar.BackgroundImage = (Image)resources.GetObject("Sidebar.BackgroundImage");
			this.Sidebar.Dock = DockStyle.Left;
			this.Sidebar.Location = new Point(0, 0);
			this.Sidebar.Name = "Sidebar";
			this.Sidebar.Size = new Size(165, 350);
			this.Sidebar.TabIndex = 0;
			this.BackColor = SystemColors.Window;
			base.Controls.Add(this.Sidebar);
			this.Name = "ExternalWizardPage";
			base.Size = new Size(465, 350);
			base.ResumeLayout(false);
		}
	}
}
