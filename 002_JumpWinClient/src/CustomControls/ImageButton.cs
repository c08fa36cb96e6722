/*
 * Draws the button_delete resource image stretched over the whole button on each paint, without
 * calling base painting, so no standard button face shows.
 */
using System.Windows.Forms;
using System.Drawing;
using JumpWinClient.Properties;

namespace JumpWinClient.CustomControls
{
    class ImageButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Draw button during OnPaint
            using (Image image = Resources.button_delete)
            {
                e.Graphics.DrawImage(image,0,0,this.Width,this.Height);
            }
        }
    }
}
