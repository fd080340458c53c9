/*
 * A small pill-shaped button whose Accent flag picks either a teal palette or a neutral white one,
 * with a separate fill while the pointer is over it. It tracks hover and paints itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class SoftPillButton : ModernControl
    {
        private bool _hover;
        /// <summary>
        /// A public field that is read on each paint, so a new value shows only after the control
        /// repaints.
        /// </summary>
        public bool Accent;

        public SoftPillButton(string text, bool accent)
        {
            Text = text;
            Accent = accent;
            Cursor = Cursors.Hand;
            Size = Dpi.Size(56, 28);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Hover changes only the fill, while the border and text colours depend on Accent
            // alone.
            Color fillColor = Accent ? (_hover ? Theme2026.TealSoftHover : Theme2026.TealSoft) : (_hover ? Theme2026.SurfaceHover : Color.White);
            Color borderColor = Accent ? Theme2026.TealBorder : Theme2026.Border;
            Color textColor = Accent ? Theme2026.TealEnd : Theme2026.SubInk;
            using (GraphicsPath path = Theme2026.RoundedRect(r, r.Height / 2f))
            using (SolidBrush fill = new SolidBrush(fillColor))
            using (Pen border = new Pen(borderColor, Dpi.F(1f)))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }
            // The label font is created and disposed on every paint, not taken from the Font
            // property, so setting Font does not change the label.
            using (Font f = Dpi.Font(11.5f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(textColor))
            using (StringFormat sf = Theme2026.CenterAll())
            {
                e.Graphics.DrawString(Text, f, b, new RectangleF(0, 0, Width, Height), sf);
            }
        }
    }
}
