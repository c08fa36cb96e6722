using System.Windows.Forms;

namespace JumpWinClient.CustomControls
{
    /// <summary>
    /// This class defines a transparent label, 
    /// a label that can be drawn on top of other objects
    /// </summary>
    class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            // Double buffering is off because buffered painting would cover the controls behind
            // instead of letting them show through.
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, false);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // use WS_EX_TRANSPARENT style so the controls behind stay visible
                cp.ExStyle |= 0x20;
                return cp;
            }
        }

        /// <summary>
        /// The background is left unpainted so the parent's pixels stay visible behind the text.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // do nothing
        }
    }

    /// <summary>
    /// This class defines a transparent panel, 
    /// a panel that is drawn above its container and whose
    /// background will not be displayed
    /// </summary>
    class TransparentPanel : Panel
    {
        public TransparentPanel()
        {
            // Unbuffered for the same reason as TransparentLabel.
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, false);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // use WS_EX_TRANSPARENT style so the controls behind stay visible
                cp.ExStyle |= 0x20;
                return cp;
            }
        }

        /// <summary>
        /// No background is painted, so the container stays visible.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            //do nothing
        }
    }

    /// <summary>
    ///  This class defines clickable transparent Links
    /// </summary>
    class TransparentLink : LinkLabel
    {
        public TransparentLink()
        {
            // Unbuffered for the same reason as TransparentLabel.
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, false);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // use WS_EX_TRANSPARENT style so the controls behind stay visible
                cp.ExStyle |= 0x20;
                return cp;
            }
        }

        /// <summary>
        /// No background is painted, so only the link text covers what lies behind.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            //do nothing
        }
    }
}
