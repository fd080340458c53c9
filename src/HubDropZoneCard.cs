/*
 * Renders a one-row card with two looks. When a recent capture with a non-empty DraftId exists and
 * no drag is in progress, it shows that capture's name, summary and time next to an open link on
 * the right. Otherwise it draws a dashed drop target whose text and colors change while a drag is
 * over it. Outside code pushes the drag state in through SetDragActive, and hover comes from mouse
 * enter and leave. Both only invalidate, and OnPaint reads them. The recent info is fixed at
 * construction, because there is no setter.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class HubDropZoneCard : ModernControl
    {
        /// <summary>
        /// May be null. Null, or a null or empty DraftId, makes OnPaint draw the drop-target look
        /// instead of the recent card.
        /// </summary>
        private RecentCaptureInfo _recent;
        private bool _hover;
        private bool _dragActive;

        public HubDropZoneCard(RecentCaptureInfo recent)
        {
            _recent = recent;
            Size = Dpi.Size(300, 56);
            Cursor = Cursors.Hand;
        }

        public void SetDragActive(bool active)
        {
            // Skips the repaint when repeated drag events report a state that has not changed.
            if (_dragActive != active)
            {
                _dragActive = active;
                Invalidate();
            }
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
            bool hasRecent = _recent != null && !string.IsNullOrEmpty(_recent.DraftId);

            // An active drag wins over a recent capture, so while a file is dragged over the card
            // it always shows the drop target.
            if (hasRecent && !_dragActive)
            {
                Color bg = _hover ? Theme2026.WarmAccentSoft : Theme2026.WarmPorcelain;
                using (GraphicsPath p = Theme2026.RoundedRect(r, Dpi.F(12f)))
                using (SolidBrush b = new SolidBrush(bg)) using (Pen pn = new Pen(Theme2026.WarmAccentBorder, Dpi.F(1f)))
                {
                    e.Graphics.FillPath(b, p);
                    e.Graphics.DrawPath(pn, p);
                }
                using (SolidBrush dot = new SolidBrush(Theme2026.Emerald))
                {
                    // The 7-unit status dot sits at x 14 to 21, just left of the title text, which
                    // starts at x 26.
                    e.Graphics.FillEllipse(dot, Dpi.F(14f), Dpi.F(16f), Dpi.F(7f), Dpi.F(7f));
                }
                using (Font fT = Dpi.Font(12.2f, FontStyle.Bold))
                using (Font fS = Dpi.Font(11f))
                using (SolidBrush bT = new SolidBrush(Theme2026.Ink))
                using (SolidBrush sk = new SolidBrush(Theme2026.SubInk))
                using (SolidBrush bw = new SolidBrush(Theme2026.WarmAccentInk))
                using (StringFormat sf = Theme2026.LeftCenterEllipsis())
                using (StringFormat sfR = Theme2026.RightCenterNoWrap())
                {
                    // The left text rects end at x 226 and 229, before the right-aligned link rect
                    // that begins at 230, so the two never overlap.
                    e.Graphics.DrawString("最近捕获 · " + _recent.PetName, fT, bT, Dpi.RectF(26, 9, 200, 19), sf);
                    // If Summary or TimeText is null, C# concatenation treats it as empty, so this
                    // line still draws without throwing.
                    e.Graphics.DrawString(_recent.Summary + " · " + _recent.TimeText, fS, sk, Dpi.RectF(14, 30, 215, 17), sf);
                    // This rect spans the full 56-unit card height, so the link text is centered
                    // vertically in the card, not in a text line.
                    e.Graphics.DrawString("打开 ›", fT, bw, Dpi.RectF(230, 0, 58, 56), sfR);
                }
            }
            else
            {
                Color bg = _dragActive ? Theme2026.TealSoft : (_hover ? Theme2026.SurfaceHover : Theme2026.SurfaceSoft);
                Color bd = _dragActive ? Theme2026.TealStart : Theme2026.BorderStrong;
                using (GraphicsPath p = Theme2026.RoundedRect(r, Dpi.F(12f)))
                using (SolidBrush b = new SolidBrush(bg))
                using (Pen pn = new Pen(bd, Dpi.F(1.1f)))
                {
                    // The dash style must be set before DrawPath. It is what makes the drop target
                    // look different from the solid-bordered recent card.
                    pn.DashStyle = DashStyle.Dash;
                    e.Graphics.FillPath(b, p);
                    e.Graphics.DrawPath(pn, p);
                }
                Theme2026.DrawIcon(e.Graphics, "image", Dpi.RectF(14f, 18f, 20f, 20f), _dragActive ? Theme2026.TealEnd : Theme2026.SubInk, 1.55f);
                using (Font fT = Dpi.Font(12.2f, FontStyle.Bold))
                using (Font fS = Dpi.Font(11f))
                using (SolidBrush bT = new SolidBrush(_dragActive ? Theme2026.TealEnd : Theme2026.Ink))
                using (SolidBrush sk = new SolidBrush(Theme2026.SubInk))
                using (StringFormat sf = Theme2026.LeftCenterEllipsis())
                {
                    // Each drag state picks its own title and subline, and both are drawn at x 42,
                    // to the right of the 20-unit icon at x 14.
                    string t = _dragActive ? "松开鼠标立即开始 AI 识别" : "拖入或选择处方单图片测试";
                    string s = _dragActive ? "支持讯德 / 瑞派打印单 PNG、JPG 图片" : "支持直接拖拽本地处方图到此处或悬浮球";
                    e.Graphics.DrawString(t, fT, bT, Dpi.RectF(42, 9, 246, 19), sf);
                    e.Graphics.DrawString(s, fS, sk, Dpi.RectF(42, 30, 246, 17), sf);
                }
            }
        }
    }
}
