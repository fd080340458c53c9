/*
 * Shows a borderless guide window whose four sections of bullet text are measured once in the
 * constructor and painted by hand in OnPaint. The constructor wraps every line with the same font
 * and width that painting uses. It stores each section's title top and each bullet's rectangle,
 * then sizes the window to end just below the last section plus a fixed footer. OnHandleCreated
 * asks Theme2026 for the rounded card chrome and remembers whether it took effect, and OnPaint
 * draws its own border only when it did not. Dragging the header moves the window, and Esc, the
 * close button and the OK button all close it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>
    /// 使用说明与配置指南：登录、抓单、确认、透传打印机四节。
    /// Shown modeless from the quick panel and modal from the print settings; all text is painted
    /// and wrapped by GDI+, and the window height follows the measured text.
    /// </summary>
    public class UsageGuideForm : Form
    {
        /// <summary>
        /// One guide section: Icon is the key handed to Theme2026.DrawIcon, Title is the bold
        /// heading and Lines are the bullets, each wrapped on its own.
        /// </summary>
        private struct Section
        {
            public string Icon;
            public string Title;
            public string[] Lines;
        }

        /// <summary>
        /// Array order is display order, and index i here matches _titleTops[i] and _lineRects[i],
        /// so adding or removing a section needs no other change.
        /// </summary>
        private static readonly Section[] Sections = new Section[]
        {
            new Section { Icon = "lock", Title = "登录医院账号", Lines = new[] {
                "用医院账号手机号和登录密码登录并绑定当前诊室，下次启动自动进入。",
                "服务器地址默认无需修改；医院独立部署时，点登录窗口的「切换服务器」填写地址。",
                "更换账号：在快捷面板点「切换医院账号」。" } },
            new Section { Icon = "snip", Title = "抓取处方单", Lines = new[] {
                "框选截屏（Alt+Q）：拖框选中 HIS 上的处方区域，松开鼠标即上传识别。",
                "抓 HIS 窗口（Alt+W）：一键抓取当前 HIS 窗口。",
                "图片：把 PNG / JPG / BMP 处方图拖到悬浮球或快捷面板上，也可在面板中选择。",
                "打印即抓单：开启「实体打印机自动监听」后，HIS 点打印即自动抓取，照常出纸。" } },
            new Section { Icon = "browser", Title = "在确认台核对处方", Lines = new[] {
                "上传后浏览器自动打开住院处方确认台：左侧原单，右侧 AI 识别的医嘱，核对后确认。",
                "快捷面板「最近捕获」卡片可再次打开该单；「打开住院处方确认台」进入列表。" } },
            new Section { Icon = "printer", Title = "配置易宠透传打印机", Lines = new[] {
                "在「打印设置与环境诊断」选好出纸的实体打印机，点「一键创建易宠打印机」。",
                "HIS 打印到【易宠处方打印机】时先抓单上传，再转发到所选实体打印机出纸。",
                "勾选「同时设为本机默认打印机」后 HIS 无需改配置；卸载时恢复原默认打印机。",
                "「开启队列直采权限」可直读系统打印队列；「打印环境诊断」一次检查驱动、队列与打印机。" } },
        };

        // Layout in logical px.
        private const int FormW = 620;
        /// <summary>
        /// Left edge of titles and bullet text; bullet dots sit 11 px to its left, and text width
        /// is the form width less this and a 30 px right margin.
        /// </summary>
        private const int TextLeft = 68;
        /// <summary>
        /// Header height; it also limits where a press starts a window drag, and section layout
        /// starts 14 px below it.
        /// </summary>
        private const int HeaderH = 76;

        // Measured layout (device px): section title tops and the rectangle of every bullet line.
        private readonly List<float> _titleTops = new List<float>();
        /// <summary>
        /// One array per section, filled only in the constructor; OnPaint draws each bullet into
        /// its stored rectangle, so these heights decide where the wrapped text ends.
        /// </summary>
        private readonly List<RectangleF[]> _lineRects = new List<RectangleF[]>();
        /// <summary>
        /// True when Theme2026.ApplyCardWindowChrome reported success; OnPaint then skips its own
        /// border.
        /// </summary>
        private bool _isWin11Dwm;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The drop-shadow class style is requested only when Theme2026 does not report
                // Windows 11 or later.
                if (!Theme2026.IsWin11OrLater()) cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        public UsageGuideForm()
        {
            // All sizes below are scaled explicitly through Dpi, so automatic form scaling is
            // turned off to keep them from being scaled twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            DoubleBuffered = true;
            Text = "使用说明与配置指南";

            // Measure once with the same font and width that OnPaint uses, so wrapping matches.
            float y = Dpi.F(HeaderH + 14);
            float textW = Dpi.F(FormW - TextLeft - 30);
            // The window has no handle yet, so a 1x1 bitmap supplies a Graphics for measuring;
            // SetupCrisp gives it the same settings as the painting Graphics, so the wraps come
            // out the same.
            using (var bmp = new Bitmap(1, 1)) using (Graphics g = Graphics.FromImage(bmp))
            using (Font fBody = Dpi.Font(12.0f))
            {
                Theme2026.SetupCrisp(g);
                foreach (Section s in Sections)
                {
                    _titleTops.Add(y);
                    // 30 px is the title row, and the first bullet starts below it.
                    y += Dpi.F(30);
                    var rects = new RectangleF[s.Lines.Length];
                    for (int i = 0; i < s.Lines.Length; i++)
                    {
                        // Height of the text wrapped at textW. For example, a line measuring 20.2
                        // high gets a rectangle 22 high (ceiling plus one), and the next line
                        // starts that plus 3 px lower.
                        SizeF sz = g.MeasureString(s.Lines[i], fBody, (int)textW);
                        rects[i] = new RectangleF(Dpi.F(TextLeft), y, textW, (float)Math.Ceiling(sz.Height) + 1);
                        y += rects[i].Height + Dpi.F(3);
                    }
                    _lineRects.Add(rects);
                    // Extra 8 px gap between sections.
                    y += Dpi.F(8);
                }
            }
            // footerTop is where the footer divider lands: OnPaint draws it at Height minus 64 px,
            // and Height is footerTop plus 64 px.
            int footerTop = (int)Math.Ceiling(y);
            Size = new Size(Dpi.S(FormW), footerTop + Dpi.S(64));

            // Placed from Width, so this must come after Size is set.
            var btnClose = new CloseCircleButton { Location = new Point(Width - Dpi.S(46), Dpi.S(18)) };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            var btnOk = new ModernButton("我知道了", true);
            btnOk.Size = Dpi.Size(116, 38);
            // The button sits 28 px from the right edge and 12 px below the footer line.
            btnOk.Location = new Point(Width - Dpi.S(28 + 116), footerTop + Dpi.S(12));
            btnOk.Font = Dpi.Font(12.6f, FontStyle.Bold);
            btnOk.Click += (s, e) => Close();
            Controls.Add(btnOk);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs once the handle exists, because the chrome call needs a real window; the result
            // decides whether OnPaint draws a border.
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16);
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Esc 关闭（模态与非模态一致）；在这里处理，焦点落在按钮上时也生效。
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // 标题栏区域拖动窗口。
            if (e.Button == MouseButtons.Left && e.Y < Dpi.S(HeaderH))
            {
                // The capture taken on mouse-down is released before the message below, so the
                // system can take over the pointer and move the window.
                NativeWin32.ReleaseCapture();
                NativeWin32.SendMessage(this.Handle, 0xA1, 0x2, 0);
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme2026.SetupCrisp(g);
            RectangleF topR = new RectangleF(0, 0, Width, Dpi.F(78f));
            // The header background fades from PorcelainTop to white over the top 78 px.
            using (var bg = new LinearGradientBrush(topR, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical)) g.FillRectangle(bg, topR);

            var icoR = Dpi.RectF(28, 22, 36, 36);
            using (GraphicsPath pIco = Theme2026.RoundedRect(icoR, Dpi.F(10)))
            using (var bIco = new SolidBrush(Theme2026.TealSoft)) using (var pnIco = new Pen(Theme2026.TealBorder, Dpi.F(1f)))
            { g.FillPath(bIco, pIco); g.DrawPath(pnIco, pIco); }
            Theme2026.DrawIcon(g, "book", Dpi.RectF(37, 31, 18, 18), Theme2026.TealEnd, 1.6f);

            using (Font fT = Dpi.Font(16.5f, FontStyle.Bold)) using (Font fS = Dpi.Font(11.8f))
            using (Font fSec = Dpi.Font(13.4f, FontStyle.Bold)) using (Font fBody = Dpi.Font(12.0f))
            using (var bK = new SolidBrush(Theme2026.Ink)) using (var bSk = new SolidBrush(Theme2026.SubInk))
            using (var bDot = new SolidBrush(Theme2026.TealStart))
            using (var lineP = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1f)))
            using (StringFormat sfTitle = Theme2026.LeftCenterEllipsis())
            {
                g.DrawString("使用说明与配置指南", fT, bK, Dpi.F(76), Dpi.F(20));
                g.DrawString("登录 · 抓单 · 确认 · 透传打印机，四步上手", fS, bSk, Dpi.F(76), Dpi.F(44));
                // Header divider at 76 px, the same as HeaderH.
                g.DrawLine(lineP, Dpi.F(28), Dpi.F(76), Width - Dpi.F(28), Dpi.F(76));

                for (int i = 0; i < Sections.Length; i++)
                {
                    // Title tops and bullet rectangles come from the constructor's measuring, so
                    // painting does no layout of its own.
                    float ty = _titleTops[i];
                    // 小节图标：浅青圆角底 + 线性图标。
                    RectangleF box = new RectangleF(Dpi.F(28), ty, Dpi.F(28), Dpi.F(28));
                    using (GraphicsPath pb = Theme2026.RoundedRect(box, Dpi.F(8)))
                    using (var bb = new SolidBrush(Theme2026.TealSoft)) g.FillPath(bb, pb);
                    Theme2026.DrawIcon(g, Sections[i].Icon, new RectangleF(box.X + Dpi.F(5), box.Y + Dpi.F(5), Dpi.F(18), Dpi.F(18)), Theme2026.TealEnd, 1.5f);
                    // Titles were never measured; each gets a single 28 px row and is cut with an
                    // ellipsis when too long.
                    g.DrawString(Sections[i].Title, fSec, bK, new RectangleF(Dpi.F(TextLeft), ty, Width - Dpi.F(TextLeft + 30), Dpi.F(28)), sfTitle);

                    RectangleF[] rects = _lineRects[i];
                    for (int k = 0; k < rects.Length; k++)
                    {
                        // Bullet dot aligned with the first text line.
                        g.FillEllipse(bDot, rects[k].X - Dpi.F(11), rects[k].Y + Dpi.F(7), Dpi.F(4.5f), Dpi.F(4.5f));
                        // Same font and rectangle as in the measuring, so the text wraps exactly
                        // as it did there.
                        g.DrawString(Sections[i].Lines[k], fBody, bSk, rects[k]);
                    }
                }
                // Matches footerTop from the constructor.
                float footer = Height - Dpi.F(64);
                g.DrawLine(lineP, Dpi.F(28), footer, Width - Dpi.F(28), footer);
                g.DrawString("更多问题可在「打印设置」中运行打印环境诊断", fS, bSk, Dpi.F(28), footer + Dpi.F(22));
            }

            if (!_isWin11Dwm)
            {
                using (var bp = new Pen(Theme2026.Border, Dpi.F(1f)))
                using (GraphicsPath wp = Theme2026.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi.F(16f)))
                    g.DrawPath(bp, wp);
            }
        }
    }
}
