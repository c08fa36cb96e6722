using System.ComponentModel;
using System.Windows.Forms;

namespace Wizard.UI
{
	/// <summary>
	/// One page of a WizardForm. The form raises SetActive when it shows the page, WizardNext
	/// when Next is pressed on it and QueryCancel when Cancel is.
	/// </summary>
	public class WizardPage : UserControl
	{
		public event CancelEventHandler SetActive;
		public event WizardPageEventHandler WizardNext;
		public event CancelEventHandler QueryCancel;

		/// <summary>
		/// The wizard the page is shown in; null until it is first shown.
		/// </summary>
		public WizardForm GetWizard()
		{
			return (WizardForm)this.ParentForm;
		}

		public void SetWizardButtons(WizardButtons buttons)
		{
			this.GetWizard().SetWizardButtons(buttons);
		}

		public void EnableCancelButton(bool enable)
		{
			this.GetWizard().EnableCancelButton(enable);
		}

		internal void OnSetActive(CancelEventArgs e)
		{
			if (this.SetActive != null)
			{
				this.SetActive(this, e);
			}
		}

		internal void OnWizardNext(WizardPageEventArgs e)
		{
			if (this.WizardNext != null)
			{
				this.WizardNext(this, e);
			}
		}

		internal void OnQueryCancel(CancelEventArgs e)
		{
			if (this.QueryCancel != null)
			{
				this.QueryCancel(this, e);
			}
		}
	}
}
