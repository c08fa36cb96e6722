using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace JumpWinClient.CustomControls
{
    /// <summary>
    /// Paints its whole face in OnPaint and tracks mouse hover to draw a highlight.
    /// </summary>
    class RoundedButton : Button
    {
        // Slight custom roundbutton
        bool m_isEntered = false;
        float m_fontSize;
        float m_fontXPosition;
        float m_fontYPosition;

        public float FontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        /// <summary>
        /// Text is drawn at TextXPosition/TextYPosition in client coordinates, not centered. Both
        /// default to 0.
        /// </summary>
        public float TextXPosition
        {
            get { return m_fontXPosition; }
            set { m_fontXPosition = value; }
        }

        public float TextYPosition
        {
            get { return m_fontYPosition; }
            set { m_fontYPosition = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public RoundedButton()
            : base()
        {
            // Turn on double buffering, each paint event only gets called once
            SetStyle(ControlStyles.UserPaint, true);
            // UserPaint hands all drawing to OnPaint; ResizeRedraw repaints the rounded shape
            // after any size change.
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            // Together with AllPaintingInWmPaint, background and face are drawn off-screen in one
            // pass, which avoids flicker.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            // Not opaque, so the background is still painted beneath the partly transparent fill.
            SetStyle(ControlStyles.Opaque, false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // Save Hardware Settings to local variable to 'undo' at the end
            SmoothingMode sm = g.SmoothingMode;

            // enable Anti-Alias for the border
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Set up Client rectangle
            Rectangle rect = this.ClientRectangle;
            // One pixel less so the right and bottom pen strokes fall inside the client area: a
            // 75x23 button gives a border from 0..74 by 0..22.
            rect.Width -= 1;
            rect.Height -= 1;

            // Draw the border
            using (GraphicsPath gp = CreateRoundRectangle(rect, 4))
            {
                // Fill border based on activity
                Color penColor = Color.DarkSlateBlue;
                if (this.Enabled == false)
                {
                    penColor = Color.DarkGray;
                }

                using (Pen p = new Pen(penColor))
                {
                    g.DrawPath(p, gp);
                }
            }

            // Setup to relfect more skeuomorphism
            rect.X += 1;
            // Inset one pixel on each side so the fill sits inside the border: 74x22 at 0,0
            // becomes 72x20 at 1,1.
            rect.Y += 1;
            rect.Width -= 2;
            rect.Height -= 2;

            // Fill rectangle with lightblue as background
            using (GraphicsPath gp = CreateRoundRectangle(rect, 2))
            {
                // Background color changes if active or not
                int alpha = 204;
                // When enabled, the fill has alpha 204 of 255 (80%) so the background shows
                // through; when disabled, it is fully opaque gray.
                Color nonActiveLightBlue = Color.LightSkyBlue;
                if (this.Enabled == false)
                {
                    alpha = 255;
                    nonActiveLightBlue = Color.LightGray;
                }

                // Choose background color    
                using (Brush br = new SolidBrush(Color.FromArgb(alpha, nonActiveLightBlue)))
                {
                    g.FillPath(br, gp);
                }
            }

            // Highlight the button with a gradient while the mouse is over it
            if ((m_isEntered == true) && (this.Enabled == true))
            {
                // The clip keeps the gradient inside the rounded inner shape.
                using (GraphicsPath gp = CreateRoundRectangle(rect, 2))
                {
                    // Set clip
                    g.SetClip(gp, CombineMode.Intersect);

                    // Create 'translucent' gradient
                    using (GraphicsPath gp1 = CreateRoundRectangle(rect, 2))
                    {
                        using (PathGradientBrush brush = new PathGradientBrush(gp1))
                        {
                            // Special gdi draw function to establish gradient of translucent brush color to transparency
                            int alpha = 255;
                            // The gradient runs from opaque white at the center of the bounds to
                            // fully transparent at the edge.
                            RectangleF bounds = gp1.GetBounds();
                            PointF point = new PointF((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
                            brush.CenterPoint = point;
                            brush.CenterColor = Color.FromArgb(alpha, Color.White);
                            Color[] colors = { Color.FromArgb(0, Color.LightSteelBlue) };
                            brush.SurroundColors = colors;
                            g.FillPath(brush, gp1);
                        }
                    }

                    // Reset clip
                    g.ResetClip();
                }
            }

            // Draw DarkBlue Button text
            DrawTextOnButton(g);

            // Reset smoothing 
            g.SmoothingMode = sm;
        }

        /// <summary>
        /// Draws text onto Button
        /// </summary>
        private void DrawTextOnButton(Graphics g)
        {
            Brush brush = Brushes.DarkBlue;
            if (this.Enabled == false)
            {
                brush = Brushes.DarkGray;
            }
            // The position is fixed and the text is not measured, so longer text or a larger font
            // is not re-centered.
            g.DrawString(this.Text, this.Font, brush, TextXPosition, TextYPosition);
        }

        private void DrawShapeBackground(Graphics g)
        {
            // Set up Client rectangle
            Rectangle rect = this.ClientRectangle;

            rect.Width += 3;
            rect.Height += 3;

            GraphicsPath gp = CreateRoundRectangle(rect, 2);

            // Create gradient matching parents white vertical gradient
            using (LinearGradientBrush brushWhiteVert = 
                new LinearGradientBrush(rect, Color.LightGray, Color.LightGray, 0.0F))
            {
                // Gamma and wraptile to create smoother roundbutton
                brushWhiteVert.GammaCorrection = true;
                brushWhiteVert.WrapMode = WrapMode.Tile;
                g.FillPath(brushWhiteVert, gp);
            }

            // Create region from Graphic Path
            Region rgn = new Region(gp);

            // Use region in conjunction with rectangle clientarea
            this.Region = rgn;
        }

        private void DrawBorder(Graphics g)
        {
            // Set up Client rectangle
            Rectangle rect = this.ClientRectangle;

            rect.Width += 3;
            rect.Height -= 3;

            // Draw the border
            using (GraphicsPath gp = CreateRoundRectangle(rect, 2))
            {
                using (Pen p = new Pen(Color.Gray))
                {
                    g.DrawPath(p, gp);
                }
            }
        }

        /// <summary> 
        /// Input rectangle, Output CreateeRoundRectangleShape
        /// </summary>
        private static GraphicsPath CreateRoundRectangle(Rectangle rectangle, int radius)
        {
            // The path runs clockwise from the top-left corner. Width and height should be at
            // least twice the radius, or the corner arcs overlap.
            GraphicsPath path = new GraphicsPath();

            int left = rectangle.Left;
            int top = rectangle.Top;
            int width = rectangle.Width;
            int height = rectangle.Height;

            // Each corner arc is drawn in a square of twice the radius, e.g. radius 4 gives an 8x8
            // box.
            int radDiameter = radius << 1;

            // top left corner, a quarter arc from 180 degrees
            path.AddArc(left, top, radDiameter, radDiameter, 180, 90);

            // upper line
            path.AddLine(left + radius, top, left + width - radius, top);

            // upper top corner right
            path.AddArc(left + width - radDiameter, top, radDiameter, radDiameter, 270, 90);

            //right line
            path.AddLine(left + width, top + radius, left + width, top + height - radius);

            //bottom right corner
            path.AddArc(left + width - radDiameter, top + height - radDiameter, radDiameter, radDiameter, 0, 90);

            // lower line
            path.AddLine(left + width - radius, top + height, left + radius, top + height);

            // bottom left corner
            path.AddArc(left, top + height - radDiameter, radDiameter, radDiameter, 90, 90);

            //left line
            path.AddLine(left, top + height - radius, left, top + radius);

            // Ends Figure
            path.CloseFigure();
            // The caller owns the returned path and must dispose it; the callers here use using
            // blocks.
            return path;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // The hover flag is read in OnPaint; the base call still raises MouseEnter.
            m_isEntered = true;
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            m_isEntered = false;
            base.OnMouseLeave(e);
        }
    }
}
