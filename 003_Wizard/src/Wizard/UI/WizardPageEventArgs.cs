/*
 * Cancelable event arguments that also carry the name of the page to switch to.
 */
using System.ComponentModel;

namespace Wizard.UI
{
	public class WizardPageEventArgs : CancelEventArgs
	{
		private string _newPage;

		public string NewPage
		{
			get
			{
				return this._newPage;
			}
			set
			{
				this._newPage = value;
			}
		}
	}
}
