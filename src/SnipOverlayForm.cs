/*
 * Shows a frozen full-screen bitmap under a dark mask on a borderless, topmost form that spans the
 * whole virtual screen, and lets the user drag out a rectangle. The mouse handlers share
 * _dragging, _startPt and _selRect. OnPaint reads _selRect to redraw that area without the mask,
 * with a border, corner dots and a size badge, plus a centred hint pill. On release, a selection
 * of at least 20×20 is cropped from the bitmap into CapturedBitmap and the form closes with OK.
 * Anything smaller, a right click or Escape closes it with Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;   // ← RoundedRect 返回 GraphicsPath，必须引用
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>
    /// 仿微信/钉钉的全屏截图框选蒙层
    /// </summary>
    public class SnipOverlayForm : Form
    {
        /// <summary>
        /// Drawn at client origin (0,0), so client pixel coordinates index this bitmap directly.
        /// That is why _selRect can serve as both the paint source rectangle and the crop
        /// rectangle.
        /// </summary>
        private Bitmap _fullScreen;
        /// <summary>
        /// Anchor corner fixed at mouse down; every move rebuilds the rectangle against it.
        /// </summary>
        private Point _startPt;
        /// <summary>
        /// Normalised selection in client coordinates, with non-negative width and height.
        /// </summary>
        private Rectangle _selRect;
        private bool _dragging;

        /// <summary>
        /// Assigned only on the OK path; a cancelled dialog leaves it untouched.
        /// </summary>
        public Bitmap CapturedBitmap;

        public SnipOverlayForm(Bitmap fullScreen)
        {
            _fullScreen = fullScreen;
            // 全部最终几何由 GDI+ Rectangle / Point 导出；WinForms 默认 Font DPI 缩放会叠加
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = SystemInformation.VirtualScreen;
            TopMost = true;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
            // Escape reaches this handler through KeyPreview.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // 右键任意一个“不想继续了”的动作也能一键退出；
            // 与钉钉/微信对齐 —— 不至于让用户觉得被框住。
            if (e.Button == MouseButtons.Right)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            _dragging = true;
            _startPt = e.Location;
            // A zero-size rectangle keeps OnPaint from drawing the selection until the mouse
            // actually moves.
            _selRect = new Rectangle(e.Location, Size.Empty);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_dragging) return;
            // Min/Abs normalise a drag in any direction: start (100,80) and cursor (40,200) give
            // x=40, y=80, w=60, h=120.
            int x = Math.Min(_startPt.X, e.X);
            int y = Math.Min(_startPt.Y, e.Y);
            int w = Math.Abs(e.X - _startPt.X);
            int h = Math.Abs(e.Y - _startPt.Y);
            _selRect = new Rectangle(x, y, w, h);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            // The 20-pixel minimum turns a plain click or tiny drag into a cancel rather than a
            // sliver of an image.
            if (_selRect.Width >= 20 && _selRect.Height >= 20)
            {
                var full = new Rectangle(0, 0, _fullScreen.Width, _fullScreen.Height);
                // Clips the selection to the bitmap, since the form can be larger than the image;
                // the clipped size is checked against 20 again.
                var cropRect = Rectangle.Intersect(_selRect, full);
                if (cropRect.Width >= 20 && cropRect.Height >= 20)
                {
                    // 用 Clone(Rectangle, PixelFormat) 输出「与全屏截图同格式」的子位图
                    CapturedBitmap = _fullScreen.Clone(cropRect, _fullScreen.PixelFormat);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
            }
            // Every release that doesn't produce a crop ends here, so any finished drag closes the
            // form.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            e.Graphics.DrawImage(_fullScreen, 0, 0);
            // Alpha 115 of 255 darkens the whole client area while leaving the screenshot visible.
            using (Brush maskBrush = new SolidBrush(Color.FromArgb(115, 15, 23, 42)))
                e.Graphics.FillRectangle(maskBrush, ClientRectangle);

            if (_selRect.Width > 0 && _selRect.Height > 0)
            {
                // Copies the same rectangle from the source on top of the mask, which leaves the
                // selection undimmed.
                e.Graphics.DrawImage(_fullScreen, _selRect, _selRect, GraphicsUnit.Pixel);
                using (Pen borderPen = new Pen(Theme2026.TealHoverStart, Dpi.F(2f)))
                    e.Graphics.DrawRectangle(borderPen, _selRect);

                // 选区 4 角补一圈小白点 + teal 描边
                float cornerSize = Dpi.F(7f);
                float cornerHalf = cornerSize / 2f;
                // Right and Bottom equal Left+Width and Top+Height, matching where DrawRectangle
                // puts the outline's far edges.
                PointF[] corners = new PointF[]
                {
                    new PointF(_selRect.Left , _selRect.Top    ),
                    new PointF(_selRect.Right, _selRect.Top    ),
                    new PointF(_selRect.Left , _selRect.Bottom ),
                    new PointF(_selRect.Right, _selRect.Bottom )
                };
                using (Pen cornerPen = new Pen(Theme2026.TealStart, Dpi.F(1.5f)))
                {
                    foreach (PointF c in corners)
                    {
                        RectangleF dot = new RectangleF(c.X - cornerHalf, c.Y - cornerHalf, cornerSize, cornerSize);
                        e.Graphics.FillEllipse(Brushes.White, dot);
                        e.Graphics.DrawEllipse(cornerPen, dot);
                    }
                }

                string dimText = string.Format("{0} × {1} px", _selRect.Width, _selRect.Height);
                using (Font dimFont = Dpi.LatinFont(11.5f, FontStyle.Bold))
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(228, 15, 23, 42)))
                using (StringFormat sf = Theme2026.CenterAll())
                {
                    SizeF textSize = e.Graphics.MeasureString(dimText, dimFont);
                    float badgeW = textSize.Width + Dpi.F(16f);
                    float badgeH = Dpi.F(24f);
                    float bx = _selRect.Left;
                    // The badge sits above the selection with a gap of Dpi.F(8). If that would
                    // bring it within Dpi.F(12) of the top, it moves inside the selection just
                    // below its top edge instead.
                    float by = _selRect.Top - badgeH - Dpi.F(8f);
                    if (by < Dpi.F(12f)) by = _selRect.Top + Dpi.F(8f);
                    RectangleF badgeRect = new RectangleF(bx, by, badgeW, badgeH);
                    using (GraphicsPath badgePath = Theme2026.RoundedRect(badgeRect, Dpi.F(7f)))
                        e.Graphics.FillPath(bg, badgePath);
                    e.Graphics.DrawString(dimText, dimFont, Brushes.White, badgeRect, sf);
                }
            }

            using (Font help = Dpi.Font(13.5f, FontStyle.Bold))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(230, 15, 23, 42)))
            using (StringFormat sf = Theme2026.CenterAll())
            {
                string tips = "拖动框选 HIS 处方单区域 · 松开 0.5 秒秒开确认台（右键或 ESC 取消）";
                SizeF tipsSize = e.Graphics.MeasureString(tips, help);
                // Centres the pill horizontally with Dpi.F(20) of padding on each side. The radius
                // of half the height gives fully rounded ends.
                RectangleF tipsRect = new RectangleF(
                    (Width - tipsSize.Width) / 2f - Dpi.F(20f),
                    Dpi.F(22f),
                    tipsSize.Width + Dpi.F(40f),
                    Dpi.F(38f));
                using (GraphicsPath tipsPath = Theme2026.RoundedRect(tipsRect, tipsRect.Height / 2f))
                    e.Graphics.FillPath(bg, tipsPath);
                e.Graphics.DrawString(tips, help, Brushes.White, tipsRect, sf);
            }
        }
    }
}
