using System.Windows.Forms;

namespace Wizard.UI
{
	/// <summary>
	/// The panel an ExternalWizardPage docks on its left; it shows its background image.
	/// </summary>
	public class WizardSidebar : Panel
	{
	}
}
