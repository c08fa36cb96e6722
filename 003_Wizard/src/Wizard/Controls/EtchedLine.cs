using System.Drawing;
using System.Windows.Forms;

namespace Wizard.Controls
{
	/// <summary>
	/// An etched separator line, a dark and a light line drawn along the chosen edge.
	/// </summary>
	public class EtchedLine : Control
	{
		private EtchEdge _edge = EtchEdge.Top;

		public EtchEdge Edge
		{
			get
			{
				return this._edge;
			}
			set
			{
				this._edge = value;
				this.Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int y = (this._edge == EtchEdge.Top) ? 0 : this.Height - 2;
			e.Graphics.DrawLine(SystemPens.ControlDark, 0, y, this.Width, y);
			e.Graphics.DrawLine(SystemPens.ControlLightLight, 0, y + 1, this.Width, y + 1);
		}
	}
}
