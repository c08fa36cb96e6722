using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Wizard.Controls;

namespace Wizard.UI
{
	/// <summary>
	/// The wizard window: shows one page of Pages at a time above the Back, Next, Finish and
	/// Cancel buttons. It starts on the first page; pages may add more while it runs.
	/// </summary>
	public class WizardForm : Form
	{
		private List<WizardPage> _pages = new List<WizardPage>();
		private Stack<WizardPage> _history = new Stack<WizardPage>();
		private WizardPage _activePage;
		private bool _finished;

		private EtchedLine etchedLine;
		private Button backButton;
		private Button nextButton;
		private Button finishButton;
		private Button cancelButton;

		public WizardForm()
		{
			this.InitializeComponent();
		}

		public IList<WizardPage> Pages
		{
			get
			{
				return this._pages;
			}
		}

		/// <summary>
		/// Enables Back and Next as asked; Finish, when asked, takes the place of Next.
		/// </summary>
		public void SetWizardButtons(WizardButtons buttons)
		{
			this.backButton.Enabled = (buttons & WizardButtons.Back) != 0;
			this.nextButton.Enabled = (buttons & WizardButtons.Next) != 0;
			this.finishButton.Visible = (buttons & WizardButtons.Finish) != 0;
			this.nextButton.Visible = !this.finishButton.Visible;
		}

		public void EnableCancelButton(bool enable)
		{
			this.cancelButton.Enabled = enable;
		}

		/// <summary>
		/// Does what a click on the button does.
		/// </summary>
		public void PressButton(WizardButtons button)
		{
			if (button == WizardButtons.Back)
			{
				this.backButton_Click(this, EventArgs.Empty);
			}
			else if (button == WizardButtons.Next)
			{
				this.nextButton_Click(this, EventArgs.Empty);
			}
			else if (button == WizardButtons.Finish)
			{
				this.finishButton_Click(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Shows the page of that name, the one added last when several share it.
		/// </summary>
		public void SetActivePage(string name)
		{
			for (int index = this._pages.Count - 1; index >= 0; index--)
			{
				if (this._pages[index].Name == name)
				{
					this.ActivatePage(this._pages[index]);
					return;
				}
			}
		}

		private void ActivatePage(WizardPage page)
		{
			if (this._activePage != null)
			{
				this._activePage.Visible = false;
			}
			if (!base.Controls.Contains(page))
			{
				page.Location = new Point(0, 0);
				base.Controls.Add(page);
			}
			this._activePage = page;
			page.Visible = true;
			page.OnSetActive(new CancelEventArgs());
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (this._pages.Count > 0)
			{
				this.ActivatePage(this._pages[0]);
			}
		}

		private void backButton_Click(object sender, EventArgs e)
		{
			if (this._history.Count > 0)
			{
				this.ActivatePage(this._history.Pop());
			}
		}

		/// <summary>
		/// The page may change NewPage, preset to the page that follows it, or cancel the move.
		/// </summary>
		private void nextButton_Click(object sender, EventArgs e)
		{
			WizardPageEventArgs args = new WizardPageEventArgs();
			int index = this._pages.IndexOf(this._activePage);
			if (index + 1 < this._pages.Count)
			{
				args.NewPage = this._pages[index + 1].Name;
			}
			this._activePage.OnWizardNext(args);
			if (!args.Cancel && args.NewPage != null)
			{
				this._history.Push(this._activePage);
				this.SetActivePage(args.NewPage);
			}
		}

		private void finishButton_Click(object sender, EventArgs e)
		{
			this._finished = true;
			base.Close();
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			base.Close();
		}

		/// <summary>
		/// Cancel and the close box both ask the page through QueryCancel; Finish does not.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!this._finished && this._activePage != null)
			{
				this._activePage.OnQueryCancel(e);
			}
			base.OnFormClosing(e);
		}

		private void InitializeComponent()
		{
			this.etchedLine = new EtchedLine();
			this.backButton = new Button();
			this.nextButton = new Button();
			this.finishButton = new Button();
			this.cancelButton = new Button();
			base.SuspendLayout();
			this.etchedLine.Edge = EtchEdge.Top;
			this.etchedLine.Location = new Point(0, 350);
			this.etchedLine.Name = "etchedLine";
			this.etchedLine.Size = new Size(465, 8);
			this.backButton.Location = new Point(206, 362);
			this.backButton.Name = "backButton";
			this.backButton.Size = new Size(75, 23);
			this.backButton.Text = "< &Back";
			this.backButton.Click += new EventHandler(this.backButton_Click);
			this.nextButton.Location = new Point(281, 362);
			this.nextButton.Name = "nextButton";
			this.nextButton.Size = new Size(75, 23);
			this.nextButton.Text = "&Next >";
			this.nextButton.Click += new EventHandler(this.nextButton_Click);
			this.finishButton.Location = new Point(281, 362);
			this.finishButton.Name = "finishButton";
			this.finishButton.Size = new Size(75, 23);
			this.finishButton.Text = "&Finish";
			this.finishButton.Visible = false;
			this.finishButton.Click += new EventHandler(this.finishButton_Click);
			this.cancelButton.Location = new Point(377, 362);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			base.ClientSize = new Size(465, 395);
			base.Controls.Add(this.etchedLine);
			base.Controls.Add(this.backButton);
			base.Controls.Add(this.nextButton);
			base.Controls.Add(this.finishButton);
			base.Controls.Add(this.cancelButton);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			this.Name = "WizardForm";
			base.StartPosition = FormStartPosition.CenterScreen;
			base.ResumeLayout(false);
		}
	}
}
