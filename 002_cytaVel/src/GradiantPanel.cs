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
        }

        public GradiantPanel(IContainer container)
        {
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
    }
}
