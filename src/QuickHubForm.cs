/*
 * Shows a borderless, topmost pop-up card with quick actions, session details and printer status,
 * plus the hover-highlighted list row it uses. QuickHubForm only stores the callbacks it is given
 * and wires them to child controls. Almost every clickable item closes the card first and then
 * runs its callback; the auto-start toggle reports its new state and leaves the card open.
 * Dropping an image file onto the card goes to the drop callback. Losing focus also closes the
 * card unless DisableAutoCloseOnDeactivate is set. OnHandleCreated records whether rounded window
 * chrome was applied, and OnPaint reads that flag to decide whether to draw its own border.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro {
    // 首页列表行：左图标 / 文字 / 右灰字，悬停时圆角高亮
    public class HubListRow : ModernControl {
        private string _iconKind;
        private string _title;
        private string _rightText;
        /// <summary>
        /// Set by the mouse enter and leave handlers and read by OnPaint to choose the highlight
        /// background and the icon colour.
        /// </summary>
        private bool _hover = false;

        /// <summary>
        /// A null or empty rightText is allowed; OnPaint then skips the grey right-hand text.
        /// </summary>
        public HubListRow(string iconKind, string title, string rightText) {
            _iconKind = iconKind;
            _title = title;
            _rightText = rightText;
            this.Height = Dpi.S(38);
            this.Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) {
            _hover = true;
            // Invalidate forces a repaint so the highlight appears straight away.
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Theme2026.SetupCrisp(e.Graphics);
            if (_hover) {
                // The rectangle is inset one pixel at the top and bottom and is one pixel narrower
                // than the control, so the rounded fill stays inside the client area.
                using (GraphicsPath path = Theme2026.RoundedRect(new RectangleF(0, 1, this.Width - 1, this.Height - 2), Dpi.F(9))) {
                    using (SolidBrush br = new SolidBrush(Theme2026.SurfaceHover)) {
                        e.Graphics.FillPath(br, path);
                    }
                }
            }
            float iconSz = Dpi.F(15);
            // The icon is centred vertically. With a Height of 38 and an iconSz of 15, its top is
            // at (38 - 15) / 2 = 11.5. Hovering switches its colour from SubInk to TealEnd.
            Theme2026.DrawIcon(e.Graphics, _iconKind, new RectangleF(Dpi.F(10), (this.Height - iconSz) / 2f, iconSz, iconSz), _hover ? Theme2026.TealEnd : Theme2026.SubInk, 1.5f);

            using (Font f = Dpi.Font(12.8f)) {
                using (Font f2 = Dpi.Font(11.5f)) {
                    using (SolidBrush brInk = new SolidBrush(Theme2026.Ink))
                    using (SolidBrush brSub = new SolidBrush(Theme2026.MutedInk)) {
                        using (StringFormat sf = Theme2026.LeftCenterEllipsis()) {
                            using (StringFormat sfr = Theme2026.RightCenterNoWrap()) {
                                // The title starts just right of the icon and is truncated with an
                                // ellipsis when it is too long for its box.
                                e.Graphics.DrawString(_title, f, brInk, new RectangleF(Dpi.F(33), 0, this.Width - Dpi.F(112), this.Height), sf);
                                if (!string.IsNullOrEmpty(_rightText)) {
                                    // The right text is right-aligned in an 86-wide box that ends
                                    // 10 scaled units before the right edge.
                                    e.Graphics.DrawString(_rightText, f2, brSub, new RectangleF(this.Width - Dpi.F(96), 0, Dpi.F(86), this.Height), sfr);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // ==========================================
    // 悬浮轻量首页功能卡
    // ==========================================
    public class QuickHubForm : Form {
        private AgentSession _session;
        private RecentCaptureInfo _recent;
        private HubDropZoneCard _dropCard;
        /// <summary>
        /// Set by OnHandleCreated from ApplyCardWindowChrome. When it is false, OnPaint draws its
        /// own rounded border.
        /// </summary>
        private bool _isWin11Dwm = false;

        private Action _onSnip, _onWin, _onPickFile;
        private Action<string> _onDropFile;
        private Action<string> _onOpenConfirm;
        private Action _onOpenWatchFolder, _onPrintCfg, _onRelogin, _onCheckUpdate;
        private Action<bool> _onAutoStart;
        private bool _autoStart;
        /// <summary>
        /// When true, the card stays open after it loses activation. Callers can use this while
        /// another window takes focus.
        /// </summary>
        public bool DisableAutoCloseOnDeactivate = false;
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // 0x00020000 is the Win32 CS_DROPSHADOW class style. It is added only when
                // IsWin11OrLater returns false, so those systems get a shadow from the window
                // class.
                if (!Theme2026.IsWin11OrLater()) cp.ClassStyle |= 0x00020000; // Win7/8：系统投影
                return cp;
            }
        }

        /// <summary>
        /// Apart from _onCheckUpdate, which is null-checked below, every callback is invoked
        /// directly when its control is used.
        /// </summary>
        public QuickHubForm(AgentSession session, RecentCaptureInfo recent, bool autoStart, Action onSnip, Action onWin, Action onPickFile, Action<string> onDropFile, Action<string> onOpenConfirm, Action onOpenWatchFolder, Action onPrintCfg, Action onRelogin, Action onCheckUpdate, Action<bool> onAutoStart) {
            _session = session; _recent = recent; _autoStart = autoStart;
            _onSnip = onSnip; _onWin = onWin; _onPickFile = onPickFile;
            _onDropFile = onDropFile; _onOpenConfirm = onOpenConfirm;
            _onOpenWatchFolder = onOpenWatchFolder; _onPrintCfg = onPrintCfg;
            _onRelogin = onRelogin; _onCheckUpdate = onCheckUpdate;
            _onAutoStart = onAutoStart;
            // Autoscaling is off, so every position and size below is used exactly as the Dpi
            // helpers compute it.
            this.AutoScaleMode = AutoScaleMode.None;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.DoubleBuffered = true;
            this.BackColor = Color.White;
            this.Size = Dpi.Size(336, 508);
            this.AllowDrop = true; // 允许直接拖入批量影像

            // 右上角关闭按钮
            CloseCircleButton btnClose = new CloseCircleButton();
            // Places the close button 42 scaled units in from the right edge, measured from the
            // form width already set above.
            btnClose.Location = new Point(this.Width - Dpi.S(42), Dpi.S(16));
            btnClose.Click += delegate (object sender, EventArgs e) { this.Close(); };
            this.Controls.Add(btnClose);

            // 快捷操作卡片
            HubActionTile tileSnip = new HubActionTile("框选截屏", "拖框识别处方单", "Alt+Q", "snip", true);
            tileSnip.Location = Dpi.Pt(18, 76);
            // The card closes before the callback runs, so a screen capture starts with the card
            // already gone.
            tileSnip.Click += delegate (object sender, EventArgs e) { this.Close(); _onSnip(); };

            HubActionTile tileWin = new HubActionTile("抓 HIS 窗口", "一键抓取当前窗口", "Alt+W", "window", false);
            tileWin.Location = Dpi.Pt(173, 76);
            tileWin.Click += delegate (object sender, EventArgs e) { this.Close(); _onWin(); };

            // 最近批次 / 拖放卡片
            _dropCard = new HubDropZoneCard(_recent);
            _dropCard.Location = Dpi.Pt(18, 184);
            // If a recent capture has a DraftId, that draft is opened in the confirmation view.
            // Otherwise, including when _recent is null, the file picker opens.
            _dropCard.Click += delegate (object sender, EventArgs e) { 
                this.Close(); 
                if (_recent != null && !string.IsNullOrEmpty(_recent.DraftId)) _onOpenConfirm(_recent.DraftId);
                else _onPickFile();
            };

            SoftPillButton btnPort = new SoftPillButton("配置", true);
            // This position falls inside the printer board that OnPaint draws at (18, 250), sized
            // 300 by 56.
            btnPort.Location = Dpi.Pt(250, 265);
            btnPort.Click += delegate (object sender, EventArgs e) {
                this.Close();
                _onPrintCfg();
            };

            // 打开住院处方确认台
            HubListRow row1 = new HubListRow("browser", "打开住院处方确认台", "浏览器 ›");
            row1.Location = Dpi.Pt(14, 316);
            row1.Width = Dpi.S(308);
            row1.Click += delegate (object sender, EventArgs e) { 
                this.Close(); 
                // An empty string is passed here, unlike the drop card, which passes the recent
                // capture's DraftId.
                _onOpenConfirm(""); 
            };

            // 打印设置与环境诊断
            HubListRow row2 = new HubListRow("printer", "打印设置与环境诊断", "配置/诊断 ›");
            row2.Location = Dpi.Pt(14, 355);
            row2.Width = Dpi.S(308);
            row2.Click += delegate (object sender, EventArgs e) { 
                this.Close(); 
                _onPrintCfg(); 
            };

            // 使用说明
            HubListRow row3 = new HubListRow("book", "使用说明与配置指南", "查看 ›");
            row3.Location = Dpi.Pt(14, 394);
            row3.Width = Dpi.S(308);
            row3.Click += delegate (object sender, EventArgs e) {
                this.Close();
                // The guide window is created fresh on each click and is not owned by this card,
                // so it stays open after the card closes.
                UsageGuideForm g = new UsageGuideForm();
                g.Show();
                g.Activate();
            };

            // 开机自动启动 Row
            Label lblAuto = new Label {
                Text = "开机自动启动",
                Location = Dpi.Pt(47, 440),
                AutoSize = true,
                ForeColor = Theme2026.Ink,
                Font = Dpi.Font(12.8f),
                BackColor = Color.Transparent
            };
            ModernToggle togAuto = new ModernToggle { 
                Checked = _autoStart, 
                Location = Dpi.Pt(274, 437)
            };
            // Only the new checked state is forwarded. The card stays open and does not change
            // _autoStart itself.
            togAuto.Toggled += delegate (object sender, EventArgs e) {
                _onAutoStart(togAuto.Checked);
            };

            Label lblRelogin = new Label {
                Text = "切换医院账号",
                Location = Dpi.Pt(20, 480),
                AutoSize = true,
                ForeColor = Theme2026.SubInk,
                Font = Dpi.Font(12f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // Hover swaps the label's colour, standing in for a link-style highlight.
            lblRelogin.MouseEnter += delegate { lblRelogin.ForeColor = Theme2026.TealEnd; };
            lblRelogin.MouseLeave += delegate { lblRelogin.ForeColor = Theme2026.SubInk; };
            lblRelogin.Click += delegate (object sender, EventArgs e) {
                this.Close();
                _onRelogin();
            };

            Label lblCheckUpdate = new Label {
                Text = "检查更新 (v2.3)",
                AutoSize = true,
                ForeColor = Theme2026.TealEnd,
                Font = Dpi.Font(12f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // Centres the label horizontally. PreferredWidth is measured from its text and font,
            // so it works before the label is added to the form.
            lblCheckUpdate.Location = new Point((this.Width - lblCheckUpdate.PreferredWidth) / 2, Dpi.S(480));
            lblCheckUpdate.MouseEnter += delegate { lblCheckUpdate.ForeColor = Theme2026.TealStart; };
            lblCheckUpdate.MouseLeave += delegate { lblCheckUpdate.ForeColor = Theme2026.TealEnd; };
            lblCheckUpdate.Click += delegate (object sender, EventArgs e) {
                this.Close();
                if (_onCheckUpdate != null) _onCheckUpdate();
            };

            Label lblExit = new Label {
                Text = "退出助手",
                AutoSize = true,
                ForeColor = Theme2026.Danger,
                Font = Dpi.Font(12f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // Right-aligns the label 20 scaled units from the right edge, on the same row as the
            // other footer labels.
            lblExit.Location = new Point(this.Width - Dpi.S(20) - lblExit.PreferredWidth, Dpi.S(480));
            lblExit.Click += delegate (object sender, EventArgs e) {
                this.Close();
                // The card closes first, then Application.Exit ends the application's message
                // loops.
                Application.Exit();
            };

            this.Controls.Add(tileSnip);
            this.Controls.Add(tileWin);
            this.Controls.Add(_dropCard);
            this.Controls.Add(btnPort);
            this.Controls.Add(row1);
            this.Controls.Add(row2);
            this.Controls.Add(row3);
            this.Controls.Add(lblAuto);
            this.Controls.Add(togAuto);
            this.Controls.Add(lblRelogin);
            this.Controls.Add(lblCheckUpdate);
            this.Controls.Add(lblExit);

            // 绑定拖拽接收文件事件
            this.DragEnter += new DragEventHandler(OnHubDragEnter);
            // Clears the drop card highlight when a drag leaves without dropping.
            this.DragLeave += delegate (object sender, EventArgs e) { _dropCard.SetDragActive(false); };
            this.DragDrop += new DragEventHandler(OnHubDragDrop);
            // Clicking anywhere outside the card deactivates it, which closes it unless the flag
            // is set.
            this.Deactivate += delegate (object sender, EventArgs e) { if (!DisableAutoCloseOnDeactivate) this.Close(); };
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Runs once the window handle exists, because window chrome can only be applied to a
            // real handle.
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16f); // 卡片 16px 圆角
        }

        private void OnHubDragEnter(object sender, DragEventArgs e) {
            // Only drags that contain an image file are accepted, as a copy; anything else shows
            // the no-drop cursor and leaves the card unhighlighted.
            if (FloatingPillForm.ExtractFirstImageFile(e.Data) != null) {
                e.Effect = DragDropEffects.Copy;
                _dropCard.SetDragActive(true);
            } else e.Effect = DragDropEffects.None;
        }

        private void OnHubDragDrop(object sender, DragEventArgs e) {
            // The highlight is cleared first. If no image path can be extracted, nothing else
            // happens and the card stays open.
            _dropCard.SetDragActive(false);
            string filePath = FloatingPillForm.ExtractFirstImageFile(e.Data);
            if (!string.IsNullOrEmpty(filePath)) {
                this.Close();
                _onDropFile(filePath);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Theme2026.SetupCrisp(e.Graphics);
            
            // Fills the top 68 scaled units with a vertical gradient from PorcelainTop to white,
            // behind the emblem and the session text.
            RectangleF bgGradRect = new RectangleF(0, 0, this.Width, Dpi.F(68));
            using (LinearGradientBrush grad = new LinearGradientBrush(bgGradRect, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical)) {
                e.Graphics.FillRectangle(grad, bgGradRect);
            }
            Theme2026.DrawBrandEmblem(e.Graphics, Dpi.RectF(18, 16, 38, 38), Dpi.F(11));

            // Empty session names fall back to fixed placeholder text, so the header is never
            // blank.
            string tName = string.IsNullOrEmpty(_session.TenantName) ? "示例住院医院" : _session.TenantName;
            string dName = string.IsNullOrEmpty(_session.Nickname) ? "诊室医生" : _session.Nickname;

            using (Font fTitle = Dpi.Font(13.8f, FontStyle.Bold))
            using (Font fSub = Dpi.Font(11.5f))
            using (SolidBrush brTitle = new SolidBrush(Theme2026.Ink))
            using (SolidBrush brSub = new SolidBrush(Theme2026.SubInk))
            using (SolidBrush brDot = new SolidBrush(Theme2026.Emerald)) {
                using (StringFormat sf = Theme2026.LeftCenterEllipsis()) {
                    e.Graphics.DrawString(tName, fTitle, brTitle, Dpi.RectF(66, 15, 222, 21), sf);
                    e.Graphics.FillEllipse(brDot, Dpi.F(67), Dpi.F(42), Dpi.F(7), Dpi.F(7));
                    // The green dot and the "online" suffix are drawn as fixed text, whatever the
                    // session state.
                    e.Graphics.DrawString(dName + " · 云端在线", fSub, brSub, Dpi.RectF(79, 37, 206, 18), sf);
                }
            }

            // 打印机监听卡片：透传时列出出纸打印机，否则列出监听范围
            RectangleF pBoardRect = Dpi.RectF(18, 250, 300, 56);
            // Draws the printer board's rounded background behind the "configure" pill button
            // placed at (250, 265).
            using (GraphicsPath pBoardPath = Theme2026.RoundedRect(pBoardRect, Dpi.F(12)))
            using (SolidBrush pBoardBr = new SolidBrush(Theme2026.SurfaceSoft))
            using (Pen pBoardPen = new Pen(Theme2026.Border, Dpi.F(1))) {
                e.Graphics.FillPath(pBoardBr, pBoardPath);
                e.Graphics.DrawPath(pBoardPen, pBoardPath);
            }
            // The status dot is green when watching is enabled and muted when it is not.
            using (SolidBrush brDot = new SolidBrush(_session.WatchEnabled ? Theme2026.Emerald : Theme2026.MutedInk)) {
                e.Graphics.FillEllipse(brDot, Dpi.F(30), Dpi.F(266), Dpi.F(7.5f), Dpi.F(7.5f));
            }

            using (Font fState = Dpi.Font(12.2f, FontStyle.Bold))
            using (Font fDetail = Dpi.Font(11))
            using (SolidBrush brState = new SolidBrush(Theme2026.Ink))
            using (SolidBrush brDetail = new SolidBrush(Theme2026.SubInk))
            using (StringFormat sf = Theme2026.LeftCenterEllipsis()) {
                // Checked on every repaint. When a virtual printer is installed, its pass-through
                // wording takes priority over the watch state.
                bool virtInst = VirtualPrinterManager.IsVirtualPrinterInstalled();
                string stateTxt = virtInst ? "示例透传通道就绪" : (_session.WatchEnabled ? "实体打印机监听中" : "打印监听已暂停");
                // With a virtual printer, this shows the forward target, or archive-only text if
                // no target is set. Without one, it shows the locked printer name, or the
                // all-printers scope if the name is empty.
                string portTxt = virtInst
                    ? (string.IsNullOrEmpty(_session.ForwardPrinterName) ? "仅抓单存档 · 可在配置绑定出纸机" : "透传至：" + _session.ForwardPrinterName)
                    : (string.IsNullOrEmpty(_session.MonitoredPrinterName) ? "范围：本机全部打印机（队列+防跳屏）" : "已锁定：" + _session.MonitoredPrinterName);
                e.Graphics.DrawString(stateTxt, fState, brState, Dpi.RectF(43, 259, 198, 20), sf);
                e.Graphics.DrawString(portTxt, fDetail, brDetail, Dpi.RectF(30, 281, 212, 18), sf);
            }

            // 开机自动启动 Row 图标
            Theme2026.DrawIcon(e.Graphics, "bolt", Dpi.RectF(24, 441, 15, 15), Theme2026.SubInk, 1.5f);

            // Separation Line
            using (Pen lpLine = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1))) {
                // This separator at 470 sits just above the footer labels placed at 480.
                e.Graphics.DrawLine(lpLine, Dpi.F(18), Dpi.F(470), this.Width - Dpi.F(18), Dpi.F(470));
            }

            // 淡边框（仅在未启用 Win11 窗口圆角时绘制）
            if (!_isWin11Dwm) {
                using (Pen lpBorder = new Pen(Theme2026.Border, Dpi.F(1))) {
                    // The half-pixel offset aligns the one-pixel pen with pixel edges, and the 16
                    // radius matches the corner radius requested in OnHandleCreated.
                    using (GraphicsPath lpPath = Theme2026.RoundedRect(new RectangleF(0.5f, 0.5f, this.Width - 1.5f, this.Height - 1.5f), Dpi.F(16))) {
                        e.Graphics.DrawPath(lpBorder, lpPath);
                    }
                }
            }
        }
    }
}
