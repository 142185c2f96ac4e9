/*
 * A Panel that paints a shadowed, rounded, gradient-filled shape with an optional image. Every
 * property setter stores its value and calls Invalidate, so a change is seen at the next paint.
 * OnPaint sizes one rectangle, which leaves room for the shadow, and asks _GetShape for the
 * outline twice: once moved by the shadow offset and once in place. Double buffering and
 * ResizeRedraw make a resize repaint the whole panel without flicker.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// A panel with a gradient background, a rounded border, a shadow and an optional image.
    /// </summary>
    public class GradiantPanel : Panel
    {
        private Color _BorderColor = Color.DarkGray;
        private int _BorderWidth = 1;
        private LinearGradientMode _GradiantMode = LinearGradientMode.Vertical;
        private Color _GradientStartColor = Color.White;
        private Color _GradientEndColor = Color.White;
        private Image _Image = null;
        private Point _ImageLocation = new Point(4, 4);
        private bool _ImageRightToLeft = false;
        private Size _ImageSize = new Size(16, 16);
        private int _RoundCornerRadius = 0;
        private Color _ShadowColor = Color.White;
        private int _ShadowOffSet = 0;

        public GradiantPanel()
        {
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
        }

        public GradiantPanel(IContainer container)
            : this()
        {
            // Adding the panel to the container lets the container dispose it along with its other
            // components.
            container.Add(this);
        }

        public Color BorderColor { get { return this._BorderColor; } set { this._BorderColor = value; this.Invalidate(); } }
        public int BorderWidth { get { return this._BorderWidth; } set { this._BorderWidth = value; this.Invalidate(); } }
        public LinearGradientMode GradiantMode { get { return this._GradiantMode; } set { this._GradiantMode = value; this.Invalidate(); } }
        public Color GradientStartColor { get { return this._GradientStartColor; } set { this._GradientStartColor = value; this.Invalidate(); } }
        public Color GradientEndColor { get { return this._GradientEndColor; } set { this._GradientEndColor = value; this.Invalidate(); } }
        public Image Image { get { return this._Image; } set { this._Image = value; this.Invalidate(); } }
        public Point ImageLocation { get { return this._ImageLocation; } set { this._ImageLocation = value; this.Invalidate(); } }
        public bool ImageRightToLeft { get { return this._ImageRightToLeft; } set { this._ImageRightToLeft = value; this.Invalidate(); } }
        public Size ImageSize { get { return this._ImageSize; } set { this._ImageSize = value; this.Invalidate(); } }
        public int RoundCornerRadius { get { return this._RoundCornerRadius; } set { this._RoundCornerRadius = value; this.Invalidate(); } }
        public Color ShadowColor { get { return this._ShadowColor; } set { this._ShadowColor = value; this.Invalidate(); } }
        public int ShadowOffSet { get { return this._ShadowOffSet; } set { this._ShadowOffSet = value; this.Invalidate(); } }

        /// <summary>
        /// Paints, over the background: the shadow (the panel's shape moved right and down by
        /// ShadowOffSet), the shape itself filled from GradientStartColor to GradientEndColor in
        /// GradiantMode and outlined BorderWidth wide in BorderColor, corners rounded by
        /// RoundCornerRadius, then Image at ImageLocation in ImageSize (ImageLocation.X counts
        /// from the right edge when ImageRightToLeft).
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // This raises the Paint event first, so anything the event's handlers draw ends up
            // beneath the shape drawn after it.
            base.OnPaint(e);
            // The shadow offset is taken off both sides so the moved shadow still fits. The -1
            // keeps the right and bottom edges on pixels the panel has. Example: a 100×50 panel
            // with ShadowOffSet 3 gives a 96×46 rectangle, and the shadow copy spans x 3 to 99.
            Rectangle rect = new Rectangle(0, 0, this.Width - this._ShadowOffSet - 1, this.Height - this._ShadowOffSet - 1);
            // This skips painting when the shadow offset is as large as the panel. It also keeps
            // the rectangle nonempty for the gradient brush below, which does not accept an empty
            // rectangle.
            if ((rect.Width <= 0) || (rect.Height <= 0))
            {
                return;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A zero or negative offset draws no shadow. The shape then uses the full panel less
            // one pixel.
            if (this._ShadowOffSet > 0)
            {
                Rectangle shadow = rect;
                shadow.Offset(this._ShadowOffSet, this._ShadowOffSet);
                using (GraphicsPath path = this._GetShape(shadow))
                using (SolidBrush brush = new SolidBrush(this._ShadowColor))
                {
                    g.FillPath(brush, path);
                }
            }
            using (GraphicsPath path = this._GetShape(rect))
            {
                // The gradient runs across the unshadowed rectangle, so both colours reach the
                // edges of the shape itself.
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, this._GradientStartColor, this._GradientEndColor, this._GradiantMode))
                {
                    g.FillPath(brush, path);
                }
                if (this._BorderWidth > 0)
                {
                    using (Pen pen = new Pen(this._BorderColor, this._BorderWidth))
                    {
                        // Inset alignment asks GDI+ to draw the pen width inward from the path,
                        // rather than half of it outside the shape.
                        pen.Alignment = PenAlignment.Inset;
                        g.DrawPath(pen, path);
                    }
                }
            }
            if (this._Image != null)
            {
                // Example with right-to-left: a panel 200 wide, ImageLocation.X 4 and an image 16
                // wide give x = 180, so the image ends 4 pixels from the right edge. The Y
                // coordinate is used as given in both cases.
                int x = this._ImageRightToLeft ? this.Width - this._ImageLocation.X - this._ImageSize.Width : this._ImageLocation.X;
                g.DrawImage(this._Image, new Rectangle(new Point(x, this._ImageLocation.Y), this._ImageSize));
            }
        }

        /// <summary>The rectangle with its corners rounded by RoundCornerRadius (at most half a side).</summary>
        private GraphicsPath _GetShape(Rectangle rect)
        {
            GraphicsPath path = new GraphicsPath();
            // The diameter is capped by the shorter side so the arcs never overlap. Example:
            // radius 10 on a 96×46 rectangle gives 20, while radius 40 gives 46, which makes the
            // short ends full half-circles.
            int diameter = System.Math.Min(2 * this._RoundCornerRadius, System.Math.Min(rect.Width, rect.Height));
            // A radius of zero or below gives a plain rectangle.
            if (diameter <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }
            // The four corner arcs go clockwise from the top-left. GraphicsPath joins each arc to
            // the one before it with a straight line, and CloseFigure adds the last edge back to
            // the first arc.
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
