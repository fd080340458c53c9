/*
 * Draws a fixed-size clickable tile with a rounded background, a white icon box, a hotkey badge at
 * the top right, and a title and subtitle below. Mouse enter and leave only flip `_hover` and
 * invalidate, and OnPaint reads that flag on the next paint. `_accent` switches every color
 * between the teal set and the neutral surface set. All offsets are logical units passed through
 * Dpi, so the layout scales with that helper.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class HubActionTile : ModernControl
    {
        private string _title;
        private string _subtitle;
        private string _hotkey;
        private string _iconKind;
        /// <summary>
        /// Set only in the constructor, so a tile keeps its palette for its whole life.
        /// </summary>
        private bool _accent;
        private bool _hover;

        public HubActionTile(string title, string subtitle, string hotkey, string iconKind, bool accent)
        {
            _title = title;
            _subtitle = subtitle;
            _hotkey = hotkey;
            _iconKind = iconKind;
            _accent = accent;
            // The paint offsets assume this 145x96 logical size: the badge starts at x 86 and is
            // 47 wide, so it ends at 133 and leaves a 12-unit right margin.
            Size = Dpi.Size(145, 96);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            // Invalidate queues a repaint, so the hover colors show at once instead of waiting for
            // some unrelated paint.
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
            // The half-unit inset and the 1.5 shrink keep the 1-wide border stroke inside the
            // client area. For a 145-pixel width the path runs from x 0.5 to 144.0.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // There are four combinations: accent or neutral, each with a hover and a resting
            // fill. The border on the next line follows the same split.
            Color backColor = _accent ? (_hover ? Theme2026.TealSoftHover : Theme2026.TealSoft) : (_hover ? Theme2026.SurfaceHover : Theme2026.SurfaceSoft);
            Color borderColor = _accent ? (_hover ? Theme2026.TealStart : Theme2026.TealBorder) : (_hover ? Theme2026.BorderStrong : Theme2026.Border);

            using (GraphicsPath p = Theme2026.RoundedRect(r, Dpi.F(13f)))
            using (SolidBrush b = new SolidBrush(backColor)) using (Pen pn = new Pen(borderColor, Dpi.F(1f)))
            {
                e.Graphics.FillPath(b, p);
                e.Graphics.DrawPath(pn, p);
            }

            // Icon rounded box
            RectangleF icoR = Dpi.RectF(12f, 12f, 32f, 32f);
            using (GraphicsPath pIco = Theme2026.RoundedRect(icoR, Dpi.F(9f)))
            using (SolidBrush bIco = new SolidBrush(Color.White))
            using (Pen pnIco = new Pen(_accent ? Theme2026.TealBorder : Theme2026.Border, Dpi.F(1f)))
            {
                e.Graphics.FillPath(bIco, pIco);
                e.Graphics.DrawPath(pnIco, pIco);
            }
            // The 18-unit glyph rect at 19,19 is centered in the 32-unit box at 12,12, since both
            // centers are at 28.
            Theme2026.DrawIcon(e.Graphics, _iconKind, Dpi.RectF(19f, 19f, 18f, 18f), _accent ? Theme2026.TealEnd : Theme2026.Ink, 1.65f);

            // Hotkey subtle badge
            RectangleF badgeR = Dpi.RectF(86f, 15f, 47f, 22f);
            using (GraphicsPath pB = Theme2026.RoundedRect(badgeR, Dpi.F(6f)))
            using (SolidBrush bB = new SolidBrush(Color.White)) using (Pen pnB = new Pen(_accent ? Theme2026.TealBorder : Theme2026.Border, Dpi.F(1f)))
            using (Font fK = Dpi.LatinFont(10.5f, FontStyle.Bold)) using (SolidBrush bK = new SolidBrush(_accent ? Theme2026.TealEnd : Theme2026.SubInk)) using (StringFormat sfC = Theme2026.CenterAll())
            {
                e.Graphics.FillPath(bB, pB);
                e.Graphics.DrawPath(pnB, pB);
                // Drawing into badgeR with the centering format places the hotkey text in the
                // middle of the badge, both across and down.
                e.Graphics.DrawString(_hotkey, fK, bK, badgeR, sfC);
            }

            using (Font fTitle = Dpi.Font(13.5f, FontStyle.Bold))
            using (Font fSub = Dpi.Font(11.0f))
            using (SolidBrush bTitle = new SolidBrush(Theme2026.Ink))
            using (SolidBrush bSub = new SolidBrush(Theme2026.SubInk))
            {
                // The title and subtitle are drawn at points, not into rects, so nothing wraps
                // them. Long text runs on and is cut off only at the control's edge.
                e.Graphics.DrawString(_title, fTitle, bTitle, Dpi.F(13f), Dpi.F(52f));
                e.Graphics.DrawString(_subtitle, fSub, bSub, Dpi.F(13f), Dpi.F(72f));
            }
        }
    }
}
