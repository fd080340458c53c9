/*
 * Draws a round close button as a cross of two round-capped lines, and fills a circle behind the
 * cross while the pointer is over it. Enter and leave set and clear the hover flag, and each
 * change calls Invalidate so OnPaint redraws with the darker stroke and the circle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class CloseCircleButton : ModernControl
    {
        private bool _hover;

        public CloseCircleButton()
        {
            Size = Dpi.Size(30, 30);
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

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            if (_hover)
            {
                using (SolidBrush b = new SolidBrush(Theme2026.SurfaceHover))
                {
                    e.Graphics.FillEllipse(b, Dpi.F(1), Dpi.F(1), Width - Dpi.F(2.5f), Height - Dpi.F(2.5f));
                }
            }

            // m is the same inset on all four sides, so the two diagonals cross at the control's
            // centre.
            float m = Dpi.F(10f);
            using (Pen p = new Pen(_hover ? Theme2026.Ink : Theme2026.SubInk, Dpi.F(1.6f)))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                e.Graphics.DrawLine(p, m, m, Width - m, Height - m);
                e.Graphics.DrawLine(p, Width - m, m, m, Height - m);
            }
        }
    }
}
