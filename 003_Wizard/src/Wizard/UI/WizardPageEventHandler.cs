namespace Wizard.UI {
	/// <summary>
	/// Handles an event raised by a wizard page
	/// </summary>
	public delegate void WizardPageEventHandler(
		object sender,
		WizardPageEventArgs e
	);
}
