/*
 * Shows a borderless, topmost quick-action panel built from three owner-drawn controls, plus a
 * header and a print-watch status box that the form paints itself. HubActionTile, HubDropZoneCard
 * and HubListRow keep a hover flag, set by mouse enter and leave, and repaint with matching
 * colours. QuickHubForm lays everything out in logical pixels scaled by Dpi and stores the
 * callbacks passed to its constructor. Click actions close the panel before running their
 * callback. Dragging an image anywhere over the form switches the drop card into its drop-prompt
 * look through SetDragActive. Losing activation closes the panel unless
 * DisableAutoCloseOnDeactivate is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>诊室控制台快捷动作磁片。</summary>
    public class HubActionTile : ModernControl
    {
        /// <summary>
        /// These are set only in the constructor and have no setters, so a tile's text and icon are
        /// fixed once it is built.
        /// </summary>
        private string _title, _subtitle, _hotkey, _iconKind;
        /// <summary>
        /// _accent picks the teal palette instead of the neutral one; _hover picks the hover shade
        /// within that palette.
        /// </summary>
        private bool _accent, _hover;

        public HubActionTile(string title, string subtitle, string hotkey, string iconKind, bool accent)
        {
            _title = title; _subtitle = subtitle; _hotkey = hotkey; _iconKind = iconKind; _accent = accent;
            // Every coordinate in OnPaint assumes this 145×96 logical size. For example, the
            // hotkey badge spans x 86 to 133, which leaves the same 12-unit right margin as the
            // icon card's left inset.
            this.Size = Dpi.Size(145, 96);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Invalidate forces OnPaint to rerun with the new hover colours. The base call keeps
        /// MouseEnter and MouseLeave raised for outside handlers.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme2026.SetupCrisp(g);

            // Offsetting by half a pixel centres the 1-pixel stroke on pixel rows. Subtracting 1.5
            // keeps the right and bottom edges of the stroke inside the client area.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // The four cases are: accent with hover gives TealSoftHover, accent alone gives
            // TealSoft, hover alone gives SurfaceHover, and neither gives SurfaceSoft. The border
            // on the next line follows the same pattern.
            Color bg = _accent ? (_hover ? Theme2026.TealSoftHover : Theme2026.TealSoft) : (_hover ? Theme2026.SurfaceHover : Theme2026.SurfaceSoft);
            Color bd = _accent ? (_hover ? Theme2026.TealStart : Theme2026.TealBorder) : (_hover ? Theme2026.BorderStrong : Theme2026.Border);

            using (var path = Theme2026.RoundedRect(rect, Dpi.F(13)))
            using (var b = new SolidBrush(bg))
            using (var pen = new Pen(bd, Dpi.F(1)))
            {
                g.FillPath(b, path);
                g.DrawPath(pen, path);
            }

            // 图标容器
            RectangleF cardRect = Dpi.RectF(12, 12, 32, 32);
            // The icon below is centred in this 32×32 card: (32 − 18) / 2 = 7, so the icon starts
            // at 12 + 7 = 19.
            using (var cardPath = Theme2026.RoundedRect(cardRect, Dpi.F(9)))
            using (var cardBrush = new SolidBrush(_accent ? Color.White : Color.White))
            using (var cardPen = new Pen(_accent ? Theme2026.TealBorder : Theme2026.Border, Dpi.F(1)))
            {
                g.FillPath(cardBrush, cardPath);
                g.DrawPath(cardPen, cardPath);
            }
            // The icon is drawn after the card is filled, so it sits on top of the white
            // background.
            Theme2026.DrawIcon(g, _iconKind, Dpi.RectF(19, 19, 18, 18), (_accent ? Theme2026.TealEnd : Theme2026.Ink), drawScale: 1.65f);

            // 快捷键徽章
            var hkRect = Dpi.RectF(86, 15, 47, 22);
            using (var hkPath = Theme2026.RoundedRect(hkRect, Dpi.F(6)))
            using (var hkBrush = new SolidBrush(Color.White))
            using (var hkPen = new Pen(_accent ? Theme2026.TealBorder : Theme2026.Border, Dpi.F(1)))
            {
                // Fonts, brushes and formats are created on each paint and disposed by the using
                // blocks, so nothing is held between repaints.
                using (var hf = Dpi.LatinFont(10.5f, FontStyle.Bold))
                using (var hBrush = new SolidBrush(_accent ? Theme2026.TealEnd : Theme2026.SubInk))
                using (var hc = Theme2026.CenterAll())
                {
                    // The badge is filled, outlined, then given its text; reversing the order
                    // would paint over the hotkey label.
                    g.FillPath(hkBrush, hkPath);
                    g.DrawPath(hkPen, hkPath);
                    g.DrawString(_hotkey, hf, hBrush, hkRect, hc);
                }
            }

            using (var fT = Dpi.Font(13.5f, FontStyle.Bold))
            using (var fS = Dpi.Font(11f))
            using (var tBrush = new SolidBrush(Theme2026.Ink))
            using (var sBrush = new SolidBrush(Theme2026.SubInk))
            {
                // The title at y 52 and the subtitle at y 72 sit below the icon card, which ends
                // at 12 + 32 = 44.
                g.DrawString(_title, fT, tBrush, Dpi.F(13), Dpi.F(52));
                g.DrawString(_subtitle, fS, sBrush, Dpi.F(13), Dpi.F(72));
            }
        }
    }

    /// <summary>拖入/最近捕获区承载条带。</summary>
    public class HubDropZoneCard : ModernControl
    {
        /// <summary>
        /// Decides which of the two layouts OnPaint draws; it may be null.
        /// </summary>
        private RecentCaptureInfo _recent;
        private bool _hover;
        private bool _dragActive;

        public HubDropZoneCard(RecentCaptureInfo recent)
        {
            _recent = recent;
            this.Size = Dpi.Size(300, 56);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Repaints only when the state actually changes, so repeated calls from the form's drag
        /// handlers with the same value cost nothing.
        /// </summary>
        public void SetDragActive(bool active)
        {
            if (_dragActive != active)
            {
                _dragActive = active;
                Invalidate();
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme2026.SetupCrisp(g);

            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // A recent capture counts only if it has a non-empty DraftId. The form's click handler
            // applies the same test, so the "打开" label matches what a click does.
            bool hasRecent = _recent != null && !string.IsNullOrEmpty(_recent.DraftId);

            // An active drag overrides the recent-capture view, so the drop prompt always shows
            // while an image is held over the panel.
            if (hasRecent && !_dragActive)
            {
                Color bg = _hover ? Theme2026.WarmAccentSoft : Theme2026.WarmPorcelain;
                using (var path = Theme2026.RoundedRect(rect, Dpi.F(12)))
                using (var b = new SolidBrush(bg))
                using (var pen = new Pen(Theme2026.WarmAccentBorder, Dpi.F(1)))
                {
                    g.FillPath(b, path);
                    g.DrawPath(pen, path);
                }

                // 在线状态点
                using (var greenDot = new SolidBrush(Theme2026.Emerald))
                {
                    g.FillEllipse(greenDot, Dpi.F(14), Dpi.F(16), Dpi.F(7), Dpi.F(7));
                }

                using (var fNp = Dpi.Font(12.2f, FontStyle.Bold))
                using (var fSp = Dpi.Font(11f))
                using (var npBrush = new SolidBrush(Theme2026.Ink))
                using (var spBrush = new SolidBrush(Theme2026.SubInk))
                using (var actionBrush = new SolidBrush(Theme2026.WarmAccentInk))
                using (var sfL = Theme2026.LeftCenterEllipsis())
                using (var sfR = Theme2026.RightCenterNoWrap())
                {
                    // The left text boxes end near x 226 to 229, and the action text starts at
                    // 230. The ellipsis format trims long pet names or summaries instead of
                    // letting them run under "打开 ›".
                    g.DrawString("最近捕获 · " + _recent.PetName, fNp, npBrush, Dpi.RectF(26, 9, 200, 19), sfL);
                    g.DrawString(_recent.Summary + " · " + _recent.TimeText, fSp, spBrush, Dpi.RectF(14, 30, 215, 17), sfL);
                    // This box spans the card's full 56-unit height, so the right-centre format
                    // vertically centres the action text.
                    g.DrawString("打开 ›", fNp, actionBrush, Dpi.RectF(230, 0, 58, 56), sfR);
                }
            }
            else
            {
                // While dragging, the card turns teal with a teal border. Otherwise it uses the
                // neutral surface, with a hover shade.
                Color bg = _dragActive ? Theme2026.TealSoft : (_hover ? Theme2026.SurfaceHover : Theme2026.SurfaceSoft);
                Color bd = _dragActive ? Theme2026.TealStart : Theme2026.BorderStrong;

                using (var path = Theme2026.RoundedRect(rect, Dpi.F(12)))
                using (var b = new SolidBrush(bg))
                using (var pen = new Pen(bd, Dpi.F(1.1f)))
                {
                    // The dash style must be set before DrawPath; it marks the card as a drop
                    // target.
                    pen.DashStyle = DashStyle.Dash;
                    g.FillPath(b, path);
                    g.DrawPath(pen, path);
                }

                Theme2026.DrawIcon(g, "image", Dpi.RectF(14, 18, 20, 20), _dragActive ? Theme2026.TealEnd : Theme2026.SubInk, drawScale: 1.55f);

                using (var fNp = Dpi.Font(12.2f, FontStyle.Bold))
                using (var fSp = Dpi.Font(11f))
                using (var npBrush = new SolidBrush(_dragActive ? Theme2026.TealEnd : Theme2026.Ink))
                using (var spBrush = new SolidBrush(Theme2026.SubInk))
                using (var sfL = Theme2026.LeftCenterEllipsis())
                {
                    // The two text pairs switch on _dragActive. One pair tells the user to release
                    // the mouse to start recognition; the other invites dropping or picking a
                    // file.
                    string mainText = _dragActive ? "松开鼠标立即开始 AI 识别" : "拖入或选择处方单图片测试";
                    string subText = _dragActive ? "支持讯德 / 瑞派打印单 PNG、JPG 图片" : "支持直接拖拽本地处方图到此处或悬浮球";
                    g.DrawString(mainText, fNp, npBrush, Dpi.RectF(42, 9, 246, 19), sfL);
                    g.DrawString(subText, fSp, spBrush, Dpi.RectF(42, 30, 246, 17), sfL);
                }
            }
        }
    }

    /// <summary>轻量列表行。</summary>
    public class HubListRow : ModernControl
    {
        /// <summary>
        /// _rightText is optional; OnPaint skips it when it is null or empty.
        /// </summary>
        private string _iconKind, _title, _rightText;
        private bool _hover;

        public HubListRow(string iconKind, string title, string rightText)
        {
            _iconKind = iconKind; _title = title; _rightText = rightText;
            // Only the height is set here; the caller must set Width, because the text boxes in
            // OnPaint are measured from it.
            Height = Dpi.S(38);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme2026.SetupCrisp(g);

            if (_hover)
            {
                // The hover fill starts at y 1 and is 2 units shorter than the row. Rows 38 tall
                // placed 39 apart therefore keep a visible gap between their highlights.
                using (var path = Theme2026.RoundedRect(new RectangleF(0, 1, Width - 1, Height - 2), Dpi.F(9)))
                using (var bgBrush = new SolidBrush(Theme2026.SurfaceHover))
                {
                    g.FillPath(bgBrush, path);
                }
            }

            float iSize = Dpi.F(15);
            // The icon is centred vertically: with a 38-unit row and a 15-unit icon, its top is at
            // (38 − 15) / 2 = 11.5.
            RectangleF iR = new RectangleF(Dpi.F(10), (Height - iSize) / 2, iSize, iSize);
            Theme2026.DrawIcon(g, _iconKind, iR, _hover ? Theme2026.TealEnd : Theme2026.SubInk, drawScale: 1.5f);

            using (var fT = Dpi.Font(12.8f))
            using (var fR = Dpi.Font(11.5f))
            using (var tBrush = new SolidBrush(Theme2026.Ink))
            using (var rBrush = new SolidBrush(Theme2026.MutedInk))
            using (var tsf = Theme2026.LeftCenterEllipsis())
            using (var rsf = Theme2026.RightCenterNoWrap())
            {
                // The title box runs from x 33 with a width of Width − 112. For the form's
                // 308-wide rows, that is 196 units.
                g.DrawString(_title, fT, tBrush, new RectangleF(Dpi.F(33), 0, Width - Dpi.F(112), Height), tsf);
                if (!string.IsNullOrEmpty(_rightText))
                {
                    // The right text is right-aligned in an 86-wide box that ends 10 units (96 −
                    // 86) before the row's right edge.
                    g.DrawString(_rightText, fR, rBrush, new RectangleF(Width - Dpi.F(96), 0, Dpi.F(86), Height), rsf);
                }
            }
        }
    }

    /// <summary>诊室控制台快捷面板。</summary>
    public class QuickHubForm : Form
    {
        /// <summary>
        /// Read on every paint for the tenant, nickname and watch state, so a repaint shows the
        /// session's current values.
        /// </summary>
        private AgentSession _session;
        private RecentCaptureInfo _recent;
        private HubDropZoneCard _dropCard;
        /// <summary>
        /// Set in OnHandleCreated. When it is false, OnPaint draws its own rounded frame.
        /// </summary>
        private bool _isWin11Dwm;

        private Action _onSnip, _onWin, _onPickFile, _onPrintCfg, _onRelogin;
        private Action<string> _onDropFile, _onOpenConfirm;
        private Action _onOpenWatchFolder;
        private Action<bool> _onAutoStart;
        private bool _autoStart;

        /// <summary>
        /// When true, losing activation leaves the panel open; otherwise the Deactivate handler
        /// closes it.
        /// </summary>
        public bool DisableAutoCloseOnDeactivate = false;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Before Windows 11 the window asks for the class drop-shadow style. CreateParams
                // is read when the handle is created, so it applies from the first show.
                if (!Theme2026.IsWin11OrLater())
                {
                    cp.ClassStyle |= 0x20000; // CS_DROPSHADOW
                }
                return cp;
            }
        }

        public QuickHubForm(
            AgentSession session,
            RecentCaptureInfo recent,
            bool autoStart,
            Action onSnip,
            Action onWin,
            Action onPickFile,
            Action<string> onDropFile,
            Action<string> onOpenConfirm,
            Action onOpenWatchFolder,
            Action onPrintCfg,
            Action onRelogin,
            Action<bool> onAutoStart)
        {
            _session = session;
            _recent = recent;
            _autoStart = autoStart;
            _onSnip = onSnip;
            _onWin = onWin;
            _onPickFile = onPickFile;
            _onDropFile = onDropFile;
            _onOpenConfirm = onOpenConfirm;
            _onOpenWatchFolder = onOpenWatchFolder;
            _onPrintCfg = onPrintCfg;
            _onRelogin = onRelogin;
            _onAutoStart = onAutoStart;

            // Automatic scaling is turned off because every size and position already goes through
            // Dpi; WinForms scaling would apply on top of it.
            this.AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            this.DoubleBuffered = true;
            this.BackColor = Color.White;
            // The layout below assumes this 336×470 logical size. The close button is placed from
            // the scaled Width, so this line must come first.
            this.Size = Dpi.Size(336, 470);
            this.AllowDrop = true;

            // 右上角关闭控件
            var btnX = new CloseCircleButton();
            btnX.Location = new System.Drawing.Point(this.Width - Dpi.S(42), Dpi.S(16));
            btnX.Click += (s, e) => Close();
            this.Controls.Add(btnX);

            // 双快捷动作磁片
            var tileSnip = new HubActionTile("框选截屏", "拖框识别处方单", "Alt+Q", "snip", true);
            tileSnip.Location = Dpi.Pt(18, 76);
            // The panel closes before the callback runs. Because the form is TopMost, this keeps
            // it from staying over whatever the action opens.
            tileSnip.Click += (s, e) => { Close(); _onSnip(); };

            var tileWin = new HubActionTile("抓 HIS 窗口", "一键抓取当前窗口", "Alt+W", "window", false);
            tileWin.Location = Dpi.Pt(173, 76);
            tileWin.Click += (s, e) => { Close(); _onWin(); };

            // 拖拽 / 最近捕获区
            _dropCard = new HubDropZoneCard(_recent);
            _dropCard.Location = Dpi.Pt(18, 184);
            // This uses the same DraftId test the card uses for its look: open the recent draft if
            // there is one, otherwise pick a file.
            _dropCard.Click += (s, e) => {
                Close();
                if (_recent != null && !string.IsNullOrEmpty(_recent.DraftId))
                {
                    _onOpenConfirm(_recent.DraftId);
                }
                else
                {
                    _onPickFile();
                }
            };

            // 打印配置快捷入口
            var btnPCfg = new SoftPillButton("配置", true);
            // The button at y 265 sits inside the status box that OnPaint draws from y 250 to 306.
            // Moving either one means moving the other.
            btnPCfg.Location = Dpi.Pt(250, 265);
            btnPCfg.Click += (s, e) => { Close(); _onPrintCfg(); };

            // 业务列表
            var rowConfirm = new HubListRow("browser", "打开住院处方确认台", "浏览器 ›");
            rowConfirm.Location = Dpi.Pt(14, 316);
            rowConfirm.Width = Dpi.S(308);
            // Passing an empty string opens the confirmation page without choosing a draft.
            rowConfirm.Click += (s, e) => { Close(); _onOpenConfirm(""); };

            var rowPrinter = new HubListRow("printer", "选择监听的诊室打印机", "打印设置 ›");
            rowPrinter.Location = Dpi.Pt(14, 355);
            rowPrinter.Width = Dpi.S(308);
            rowPrinter.Click += (s, e) => { Close(); _onPrintCfg(); };

            // 底部设置行
            var lblAuto = new Label
            {
                Text = "开机自动启动",
                Location = Dpi.Pt(47, 401),
                AutoSize = true,
                ForeColor = Theme2026.Ink,
                Font = Dpi.Font(12.8f),
                BackColor = Color.Transparent
            };

            var togAuto = new ModernToggle
            {
                Checked = _autoStart,
                Location = Dpi.Pt(274, 398)
            };
            // Reports the toggle's new state straight to the caller and does not close the panel.
            togAuto.Toggled += (s, e) => _onAutoStart(togAuto.Checked);

            var lblRelogin = new Label
            {
                Text = "切换医院账号",
                Location = Dpi.Pt(20, 441),
                AutoSize = true,
                ForeColor = Theme2026.SubInk,
                Font = Dpi.Font(12f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            lblRelogin.MouseEnter += (s, e) => lblRelogin.ForeColor = Theme2026.TealEnd;
            lblRelogin.MouseLeave += (s, e) => lblRelogin.ForeColor = Theme2026.SubInk;
            lblRelogin.Click += (s, e) => { Close(); _onRelogin(); };

            var lblQuit = new Label
            {
                Text = "退出助手",
                AutoSize = true,
                ForeColor = Theme2026.Danger,
                Font = Dpi.Font(12f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // With AutoSize, PreferredWidth gives the text width before layout, so the label's
            // right edge ends 20 units from the form's edge.
            lblQuit.Location = new System.Drawing.Point(this.Width - Dpi.S(20) - lblQuit.PreferredWidth, Dpi.S(441));
            lblQuit.Click += (s, e) => { Close(); Application.Exit(); };

            this.Controls.Add(tileSnip);
            this.Controls.Add(tileWin);
            this.Controls.Add(_dropCard);
            this.Controls.Add(btnPCfg);
            this.Controls.Add(rowConfirm);
            this.Controls.Add(rowPrinter);
            this.Controls.Add(lblAuto);
            this.Controls.Add(togAuto);
            this.Controls.Add(lblRelogin);
            this.Controls.Add(lblQuit);

            // 整窗拖放
            this.DragEnter += new DragEventHandler(OnHubDragEnter);
            // Clears the drop prompt when the drag leaves. DragDrop clears it too, so the card
            // never stays highlighted.
            this.DragLeave += (s, e) => _dropCard.SetDragActive(false);
            this.DragDrop += new DragEventHandler(OnHubDragDrop);

            // Any loss of focus, such as clicking elsewhere, closes the panel unless the public
            // flag is set.
            Deactivate += (s, e) => { if (!DisableAutoCloseOnDeactivate) Close(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Window chrome needs a real handle, so it is applied here. The returned flag tells
            // OnPaint whether to draw its own border.
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16);
        }

        private void OnHubDragEnter(object sender, DragEventArgs e)
        {
            // Only data that yields an image file is accepted. Leaving Effect as None refuses the
            // drop, so DragDrop is not raised for other content.
            if (FloatingPillForm.ExtractFirstImageFile(e.Data) != null)
            {
                e.Effect = DragDropEffects.Copy;
                _dropCard.SetDragActive(true);
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void OnHubDragDrop(object sender, DragEventArgs e)
        {
            // The highlight is cleared before anything else, so the card is reset even when no
            // image path is found.
            _dropCard.SetDragActive(false);
            string path = FloatingPillForm.ExtractFirstImageFile(e.Data);
            // The path is extracted again from the dropped data. If it comes back empty, the panel
            // stays open and nothing is called.
            if (!string.IsNullOrEmpty(path))
            {
                Close();
                _onDropFile(path);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme2026.SetupCrisp(g);

            // 1. 顶部渐变背景区
            var topRect = new RectangleF(0, 0, this.Width, Dpi.F(68));
            // A vertical gradient fills the 68-unit header behind the emblem and names, fading to
            // the form's white background.
            using (var grad = new LinearGradientBrush(topRect, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical))
            {
                g.FillRectangle(grad, topRect);
            }

            // 2. 品牌徽章
            Theme2026.DrawBrandEmblem(g, Dpi.RectF(18, 16, 38, 38), Dpi.F(11));

            // 3. 绘制医院名 · 使用者
            string hospName = string.IsNullOrEmpty(_session.TenantName) ? "易宠住院医院" : _session.TenantName;
            // Empty tenant or nickname values fall back to fixed display text, so the header never
            // shows blank lines.
            string nameStr = string.IsNullOrEmpty(_session.Nickname) ? "诊室医生" : _session.Nickname;

            using (var fHosp = Dpi.Font(13.8f, FontStyle.Bold))
            using (var fNik = Dpi.Font(11.5f))
            using (var hBrush = new SolidBrush(Theme2026.Ink))
            using (var nBrush = new SolidBrush(Theme2026.SubInk))
            using (var greenDot = new SolidBrush(Theme2026.Emerald))
            using (var sf = Theme2026.LeftCenterEllipsis())
            {
                g.DrawString(hospName, fHosp, hBrush, Dpi.RectF(66, 15, 222, 21), sf);

                // 在线状态绿点
                g.FillEllipse(greenDot, Dpi.F(67), Dpi.F(42), Dpi.F(7), Dpi.F(7));
                g.DrawString(nameStr + " · 云端在线", fNik, nBrush, Dpi.RectF(79, 37, 206, 18), sf);
            }

            // 4. 打印监听状态栏
            var boxRect = Dpi.RectF(18, 250, 300, 56);
            using (var boxPath = Theme2026.RoundedRect(boxRect, Dpi.F(12)))
            using (var boxBrush = new SolidBrush(Theme2026.SurfaceSoft))
            using (var boxPen = new Pen(Theme2026.Border, Dpi.F(1)))
            {
                g.FillPath(boxBrush, boxPath);
                g.DrawPath(boxPen, boxPath);
            }

            // 监听状态点
            using (var indBrush = new SolidBrush(_session.WatchEnabled ? Theme2026.Emerald : Theme2026.MutedInk))
            {
                // The dot is green when watching is enabled and muted otherwise, matching the
                // status text below it.
                g.FillEllipse(indBrush, Dpi.F(30), Dpi.F(266), Dpi.F(7.5f), Dpi.F(7.5f));
            }

            using (var fWp = Dpi.Font(12.2f, FontStyle.Bold))
            using (var fSp = Dpi.Font(11f))
            using (var wpBrush = new SolidBrush(Theme2026.Ink))
            using (var spBrush = new SolidBrush(Theme2026.SubInk))
            using (var sfL = Theme2026.LeftCenterEllipsis())
            {
                string wp = _session.WatchEnabled ? "实体打印机监听中" : "打印监听已暂停";
                // An empty printer name is shown as watching all local printers; otherwise the
                // locked printer's name is shown.
                string sp = string.IsNullOrEmpty(_session.MonitoredPrinterName) ? "范围：本机全部打印机（零配置）" : "已锁定：" + _session.MonitoredPrinterName;
                g.DrawString(wp, fWp, wpBrush, Dpi.RectF(43, 259, 198, 20), sfL);
                g.DrawString(sp, fSp, spBrush, Dpi.RectF(30, 281, 212, 18), sfL);
            }

            // 5. 开机自启行图标
            Theme2026.DrawIcon(g, "bolt", Dpi.RectF(24, 402, 15, 15), Theme2026.SubInk, drawScale: 1.50f);

            // 底部分隔线
            using (var divPen = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1)))
            {
                // The divider at y 431 separates the auto-start row from the account and quit
                // links at y 441.
                g.DrawLine(divPen, Dpi.F(18), Dpi.F(431), this.Width - Dpi.F(18), Dpi.F(431));
            }

            // The frame is drawn only when Windows 11 window chrome was not applied; otherwise the
            // system already draws the rounded window edge.
            if (!_isWin11Dwm)
            {
                using (var framePen = new Pen(Theme2026.Border, Dpi.F(1)))
                using (var path = Theme2026.RoundedRect(new RectangleF(0.5f, 0.5f, this.Width - 1.5f, this.Height - 1.5f), Dpi.F(16)))
                {
                    g.DrawPath(framePen, path);
                }
            }
        }
    }
}
