/*
 * An on/off switch drawn as a rounded track with a white round knob, which sits at the right end
 * when checked and at the left end when not. A click flips the state, repaints and raises Toggled.
 * Setting Checked in code only repaints and does not raise Toggled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class ModernToggle : ModernControl
    {
        private bool _checked;
        private bool _hover;
        public event EventHandler Toggled;

        public bool Checked { get { return _checked; } set { _checked = value; Invalidate(); } }

        public ModernToggle()
        {
            Size = Dpi.Size(42, 24);
            Cursor = Cursors.Hand;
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

        protected override void OnClick(EventArgs e)
        {
            _checked = !_checked;
            Invalidate();
            if (Toggled != null) Toggled(this, EventArgs.Empty);
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            RectangleF track = new RectangleF(1, 1, Width - 2.5f, Height - 2.5f);
            Color trackColor = _checked
                ? (_hover ? Theme2026.TealHoverStart : Theme2026.TealStart)
                : (_hover ? Color.FromArgb(182, 194, 210) : Color.FromArgb(203, 213, 225));
            // A radius of half the track height turns both ends into semicircles.
            using (GraphicsPath path = Theme2026.RoundedRect(track, track.Height / 2f))
            using (SolidBrush b = new SolidBrush(trackColor))
            {
                e.Graphics.FillPath(b, path);
            }

            float pad = Dpi.F(2.5f);
            // The knob is the track height minus pad at top and bottom, and kX places it pad away
            // from the end that matches the state.
            float kSize = track.Height - pad * 2;
            float kX = _checked ? track.Right - kSize - pad : track.Left + pad;
            float kY = track.Top + pad;

            using (SolidBrush sh = new SolidBrush(Color.FromArgb(28, 15, 23, 42)))
            {
                // A translucent copy shifted down one unit is drawn first, so the white knob
                // covers all of it except a thin shadow along its bottom edge.
                e.Graphics.FillEllipse(sh, kX, kY + Dpi.F(1f), kSize, kSize);
            }
            e.Graphics.FillEllipse(Brushes.White, kX, kY, kSize, kSize);
        }
    }
}
