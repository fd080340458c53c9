/*
 * Shows a small topmost card in the bottom-right corner of the primary screen's working area
 * without taking focus. The accent colour selects the soft background and the icon: Danger and
 * Amber show an alert icon, and any other colour shows a check on the emerald soft tint. Clicking
 * runs the optional action, ignoring any exception it throws, and closes the card; otherwise a
 * WinForms timer closes it after 4600 ms. The static ShowToast helpers create the card and show it
 * modelessly.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>
    /// 右下角秒弹的医生确认台 / 错误 Toast 卡片。
    /// Win11 走 DWM 自绘原生圆角 + 磨砂阴影；非 Win11 时降级为系统投影 + 自绘圆角描边（保 Win7/Win10 可用）。
    /// 点击即跳转医生确认；停留 4.6 秒后自动消散。
    /// </summary>
    public class ToastBannerForm : Form
    {
        private string _title;
        private string _body;
        private Color _accent;
        private Color _accentSoft;
        private string _iconKind;
        private Action _onClickAction;
        private bool _isWin11Dwm;
        private System.Windows.Forms.Timer _timer;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (!Theme2026.IsWin11OrLater())
                {
                    cp.ClassStyle |= 0x20000; // CS_DROPSHADOW
                }
                return cp;
            }
        }

        /// <summary>
        /// Returning true makes the card appear without taking focus from the window the user is
        /// working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        public ToastBannerForm(string title, string body, Color accent, Action onClickAction)
        {
            _title = title;
            _body = body;
            _accent = accent;
            _onClickAction = onClickAction;

            if (accent == Theme2026.Danger) { _accentSoft = Theme2026.DangerSoft; _iconKind = "alert"; }
            else if (accent == Theme2026.Amber) { _accentSoft = Theme2026.AmberSoft; _iconKind = "alert"; }
            else { _accentSoft = Theme2026.EmeraldSoft; _iconKind = "check"; }

            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            BackColor = Color.White;
            Size = Dpi.Size(366, 86);
            Cursor = Cursors.Hand;

            // Needs Size to be set first; the card sits 20 logical units from the right and bottom
            // edges of the working area, which leaves out the taskbar.
            Rectangle workArea = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(workArea.Right - Width - Dpi.S(20), workArea.Bottom - Height - Dpi.S(20));

            Click += delegate
            {
                if (_onClickAction != null)
                {
                    // A throwing action is ignored so the card still closes.
                    try { _onClickAction(); } catch { }
                }
                Close();
            };

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 4600;
            // A WinForms timer ticks on the UI thread, so Close can be called here directly; Stop
            // runs first so it never fires twice.
            _timer.Tick += delegate
            {
                _timer.Stop();
                Close();
            };
            _timer.Start();
            // A toast closed early by a click releases its timer with it.
            FormClosed += delegate { _timer.Dispose(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);

            if (!_isWin11Dwm)
            {
                RectangleF bgRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
                using (GraphicsPath outline = Theme2026.RoundedRect(bgRect, Dpi.F(14f)))
                using (Pen borderPen = new Pen(Theme2026.Border, Dpi.F(1f)))
                {
                    e.Graphics.FillPath(Brushes.White, outline);
                    e.Graphics.DrawPath(borderPen, outline);
                }
            }
            else
            {
                // With DWM chrome the window shape comes from the system, so a plain white fill is
                // enough.
                e.Graphics.Clear(Color.White);
            }

            RectangleF iconBg = Dpi.RectF(16, 22, 36, 36);
            using (SolidBrush softBrush = new SolidBrush(_accentSoft))
            {
                e.Graphics.FillEllipse(softBrush, iconBg);
            }
            Theme2026.DrawIcon(e.Graphics, _iconKind, Dpi.RectF(25, 31, 18, 18), _accent, 2f);

            using (Font titleFont = Dpi.Font(13.5f, FontStyle.Bold))
            using (Font bodyFont = Dpi.Font(12f))
            using (SolidBrush titleBrush = new SolidBrush(Theme2026.Ink))
            using (SolidBrush bodyBrush = new SolidBrush(Theme2026.SubInk))
            using (StringFormat singleFmt = Theme2026.LeftCenterEllipsis())
            using (StringFormat dualFmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter })
            {
                e.Graphics.DrawString(_title, titleFont, titleBrush, Dpi.RectF(64, 15, 286, 22), singleFmt);
                e.Graphics.DrawString(_body, bodyFont, bodyBrush, Dpi.RectF(64, 39, 286, 36), dualFmt);
            }
        }

        public static void ShowToast(string title, string body, Color accent, Action onClickAction)
        {
            // Shown modelessly with no owner; the card stays alive until a click or the timer
            // closes it.
            ToastBannerForm toast = new ToastBannerForm(title, body, accent, onClickAction);
            toast.Show();
        }

        public static void ShowToast(string title, string body, Color accent)
        {
            ShowToast(title, body, accent, null);
        }
    }
}
