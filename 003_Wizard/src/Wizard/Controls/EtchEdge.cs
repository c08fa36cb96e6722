using System.Drawing.Design;
using System.Windows.Forms;


namespace Wizard.Controls {
	/// <summary>
	/// The edge to etch
	/// </summary>
	public enum EtchEdge {

		/// <summary>
		/// The top
		/// </summary>
		Top,

		/// <summary>
		/// The bottom
		/// </summary>
		Bottom
	}
}
