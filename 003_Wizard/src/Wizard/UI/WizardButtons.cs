using System;


namespace Wizard.UI {

	/// <summary>
	/// Indicates the visibility of the buttons
	/// </summary>
	[Flags]
	public enum WizardButtons {

		/// <summary>
		/// No buttons
		/// </summary>
		None = 0x00000000,

		/// <summary>
		/// The back button
		/// </summary>
		Back = 0x00000001,

		/// <summary>
		/// The next button
		/// </summary>
		Next = 0x00000002,

		/// <summary>
		/// The finish button
		/// </summary>
		Finish = 0x00000004,
	}
}
