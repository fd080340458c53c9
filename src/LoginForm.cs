/*
 * Shows a borderless login dialog that collects a phone number, a password and an optional server
 * address, then calls EvbeVoApi.Login on a thread-pool thread and closes with DialogResult.OK when
 * the call returns no message. Two fields, _serverExpanded and _errorMessage, drive the layout:
 * any change to either must be followed by RelayoutVertical and Invalidate. RelayoutVertical moves
 * the login button, the footer and the window height, and OnPaint draws the error bar at the same
 * logical Y, so the two methods must agree on the 292/372 base offsets. OnHandleCreated records
 * whether ApplyCardWindowChrome succeeded, and that result chooses between a rounded Region with a
 * hand-drawn border and neither.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>
    /// 自绘登录窗口，
    /// 含银灰瓷白平滑顶部拖拽条与圆形悬停自绘 hover 关闭按钮。
    /// Win11 走 DWM 自绘原生圆角 + 磨砂阴影；非 Win11 时降级为系统投影 + 圆角 Region（保 Win7/Win10 可用）。
    /// </summary>
    public class LoginForm : Form
    {
        private ModernTextBox _boxPhone;
        private ModernTextBox _boxPass;
        private ModernTextBox _boxServer;
        private Label _lblServerTitle;
        private ModernButton _btnLogin;
        private Label _lblToggleServer;
        private Label _lblFooterRight;

        private bool _serverExpanded = false;
        private bool _isWin11Dwm;
        private AgentSession _session;
        private string _errorMessage = "";

        /// <summary>
        /// Read when the window handle is created; when IsWin11OrLater is false, the class
        /// drop-shadow flag is added so the borderless window still casts a shadow.
        /// </summary>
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

        public LoginForm(AgentSession session)
        {
            _session = session;
            // Automatic scaling is off because every size, position and font below goes through
            // the Dpi helpers.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            DoubleBuffered = true;
            // Only the width of this size lasts: RelayoutVertical, called at the end of the
            // constructor, overwrites Height.
            Size = Dpi.Size(420, 446);

            CloseCircleButton closeBtn = new CloseCircleButton();
            // Placed relative to Width, so it depends on Size having been set on the line above.
            closeBtn.Location = new Point(Width - Dpi.S(44), Dpi.S(16));
            closeBtn.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(closeBtn);

            Label lblPhone = new Label
            {
                Text = "医院账号手机号",
                Location = Dpi.Pt(32, 122),
                AutoSize = true,
                ForeColor = Theme2026.Ink,
                Font = Dpi.Font(12.5f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            _boxPhone = new ModernTextBox("请输入 11 位医院账号手机号", false, "phone");
            _boxPhone.Location = Dpi.Pt(32, 146);
            _boxPhone.Width = Dpi.S(356);
            _boxPhone.InputText = session.Phone;

            Label lblPass = new Label
            {
                Text = "登录密码",
                Location = Dpi.Pt(32, 206),
                AutoSize = true,
                ForeColor = Theme2026.Ink,
                Font = Dpi.Font(12.5f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            _boxPass = new ModernTextBox("请输入医院账号登录密码", true, "lock");
            _boxPass.Location = Dpi.Pt(32, 230);
            _boxPass.Width = Dpi.S(356);
            // 回车提交
            _boxPass.InnerBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key press keeps the inner text box from also handling Return
                    // once the login has been triggered.
                    e.SuppressKeyPress = true;
                    TriggerLogin();
                }
            };

            _lblServerTitle = new Label
            {
                Text = "云端服务器地址（默认无需修改）",
                Location = Dpi.Pt(32, 290),
                AutoSize = true,
                ForeColor = Theme2026.SubInk,
                Font = Dpi.Font(12f),
                BackColor = Color.Transparent,
                Visible = false
            };
            _boxServer = new ModernTextBox("https://cloud.clinic-sync.example", false, "globe");
            _boxServer.Location = Dpi.Pt(32, 314);
            _boxServer.Width = Dpi.S(356);
            // The server box starts hidden, but TriggerLogin reads its text whether or not the
            // panel is expanded.
            _boxServer.InputText = session.ServerUrl;
            _boxServer.Visible = false;

            // This caption is restored word for word when a login attempt finishes.
            _btnLogin = new ModernButton("登录并绑定当前诊室", true);
            _btnLogin.Size = Dpi.Size(356, 46);
            _btnLogin.Click += delegate { TriggerLogin(); };

            _lblToggleServer = new Label
            {
                Text = "切换服务器",
                AutoSize = true,
                ForeColor = Theme2026.SubInk,
                Font = Dpi.Font(12f),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            // Invalidate is needed because OnPaint draws the chevron in the label's current
            // ForeColor, so the form must repaint on hover.
            _lblToggleServer.MouseEnter += delegate { _lblToggleServer.ForeColor = Theme2026.TealEnd; Invalidate(); };
            _lblToggleServer.MouseLeave += delegate { _lblToggleServer.ForeColor = Theme2026.SubInk; Invalidate(); };
            _lblToggleServer.Click += delegate { ToggleServerPanel(); };

            _lblFooterRight = new Label
            {
                Text = "本地加密 · Win7–Win11",
                AutoSize = true,
                ForeColor = Theme2026.MutedInk,
                Font = Dpi.Font(11.5f),
                BackColor = Color.Transparent
            };

            Controls.Add(lblPhone);
            Controls.Add(_boxPhone);
            Controls.Add(lblPass);
            Controls.Add(_boxPass);
            Controls.Add(_lblServerTitle);
            Controls.Add(_boxServer);
            Controls.Add(_btnLogin);
            Controls.Add(_lblToggleServer);
            Controls.Add(_lblFooterRight);

            // Runs before the handle exists, so this first pass sets positions and height but
            // skips the rounded Region.
            RelayoutVertical();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // When this returns true, RelayoutVertical stops applying a Region and OnPaint stops
            // drawing its own border.
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16);
        }

        /// <summary>静态预览图用：直接注入错误条（会自动重排布局）。</summary>
        public void SetErrorForPreview(string msg)
        {
            // A null message becomes empty, which hides the error bar and removes its reserved
            // space.
            _errorMessage = msg ?? "";
            RelayoutVertical();
            Invalidate();
        }

        /// <summary>静态预览图用：直接展开服务器区。</summary>
        public void ExpandServerForPreview()
        {
            // Only expands: calling it while the panel is already open does nothing.
            if (!_serverExpanded)
            {
                ToggleServerPanel();
            }
        }

        private void ToggleServerPanel()
        {
            _serverExpanded = !_serverExpanded;
            _lblServerTitle.Visible = _serverExpanded;
            _boxServer.Visible = _serverExpanded;
            _lblToggleServer.Text = _serverExpanded ? "收起服务器" : "切换服务器";
            RelayoutVertical();
            Invalidate();
        }

        /// <summary>
        /// Computes positions in logical units before scaling. Collapsed with no error: yLoginBtn
        /// 292, button at 300, footer at 364, height 402. Adding an error gives 334, 342, 406 and
        /// 444; expanding the server panel as well gives 414, 422, 486 and 524.
        /// </summary>
        private void RelayoutVertical()
        {
            int yLoginBtn = _serverExpanded ? 372 : 292;
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                yLoginBtn += 42; // 错误条占 34px 高 + 8px 间距（逻辑坐标）
            }
            _btnLogin.Location = Dpi.Pt(32, yLoginBtn + 8);

            int footerY = yLoginBtn + 72;
            _lblToggleServer.Location = Dpi.Pt(32, footerY);
            // Right-aligns the footer label with a 32-unit margin; PreferredWidth is used because
            // the AutoSize label may not have resized yet.
            _lblFooterRight.Location = new Point(Width - Dpi.S(32) - _lblFooterRight.PreferredWidth, Dpi.S(footerY));
            Height = Dpi.S(footerY + 38);

            // The Region is rebuilt after every height change because its rounded shape is sized
            // to the window.
            if (IsHandleCreated && !_isWin11Dwm)
            {
                Theme2026.ApplyRoundRegion(this, Dpi.S(16));
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only presses in the top 104 logical units start a drag. Releasing capture and
            // sending a caption button-down lets Windows run its own window-move loop.
            if (e.Button == MouseButtons.Left && e.Y < Dpi.S(104))
            {
                NativeWin32.ReleaseCapture();
                NativeWin32.SendMessage(Handle, 0xA1, 2, 0); // WM_NCLBUTTONDOWN, HTCAPTION
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);

            // The gradient band is 112 units tall and runs a little past the separator drawn at
            // 102.
            RectangleF topBarRect = new RectangleF(0, 0, Width, Dpi.F(112f));
            using (LinearGradientBrush topGradient = new LinearGradientBrush(
                topBarRect, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(topGradient, topBarRect);
            }

            Theme2026.DrawBrandEmblem(e.Graphics, Dpi.RectF(32, 30, 48, 48), Dpi.F(13f));

            using (Font titleFont = Dpi.Font(19f, FontStyle.Bold))
            using (Font tagFont = Dpi.LatinFont(10.5f, FontStyle.Bold))
            using (Font subFont = Dpi.Font(12.2f))
            using (SolidBrush titleBrush = new SolidBrush(Theme2026.Ink))
            using (SolidBrush subBrush = new SolidBrush(Theme2026.SubInk))
            using (SolidBrush pillFill = new SolidBrush(Theme2026.TealSoft))
            using (SolidBrush tagBrush = new SolidBrush(Theme2026.TealEnd))
            using (Pen pillPen = new Pen(Theme2026.TealBorder, Dpi.F(1f)))
            using (StringFormat centerFmt = Theme2026.CenterAll())
            {
                string brandTitle = "安诊诊室助手";
                e.Graphics.DrawString(brandTitle, titleFont, titleBrush, Dpi.F(92), Dpi.F(30));
                SizeF titleSize = e.Graphics.MeasureString(brandTitle, titleFont);
                // The pill's X comes from the measured title width, so it follows the title at any
                // scale, with a 6-unit gap.
                RectangleF pillRect = new RectangleF(Dpi.F(92) + titleSize.Width + Dpi.F(6), Dpi.F(34), Dpi.F(64), Dpi.F(20));
                using (GraphicsPath pillPath = Theme2026.RoundedRect(pillRect, pillRect.Height / 2f))
                {
                    e.Graphics.FillPath(pillFill, pillPath);
                    e.Graphics.DrawPath(pillPen, pillPath);
                }
                e.Graphics.DrawString("HIS 2.2", tagFont, tagBrush, pillRect, centerFmt);

                e.Graphics.DrawString("适配各类医院 HIS · 点打印 0.5 秒流式同步住院部", subFont, subBrush, Dpi.F(93), Dpi.F(60));
            }

            using (Pen borderPen = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1f)))
            {
                e.Graphics.DrawLine(borderPen, Dpi.F(32), Dpi.F(102), Width - Dpi.F(32), Dpi.F(102));
            }

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                // Must match the base Y in RelayoutVertical. The 34-unit bar fits inside the 42
                // units added there, above the button's extra 8-unit offset.
                int errY = _serverExpanded ? 372 : 292;
                RectangleF errBar = Dpi.RectF(32, errY, 356, 34);
                using (GraphicsPath errPath = Theme2026.RoundedRect(errBar, Dpi.F(9f)))
                using (SolidBrush errBg = new SolidBrush(Theme2026.DangerSoft))
                using (Pen errBorder = new Pen(Theme2026.DangerBorder, Dpi.F(1f)))
                using (Font errFont = Dpi.Font(12f))
                using (SolidBrush errBrush = new SolidBrush(Theme2026.Danger))
                using (StringFormat leftFmt = Theme2026.LeftCenterEllipsis())
                {
                    e.Graphics.FillPath(errBg, errPath);
                    e.Graphics.DrawPath(errBorder, errPath);
                    Theme2026.DrawIcon(e.Graphics, "alert", Dpi.RectF(42, errY + 9, 16, 16), Theme2026.Danger, 1.7f);
                    // The text area starts right of the 16-unit icon and trims with an ellipsis,
                    // so long server messages stay on one line.
                    e.Graphics.DrawString(_errorMessage, errFont, errBrush, Dpi.RectF(64, errY, 316, 34), leftFmt);
                }
            }

            // 服务器切换小图标
            float chevronSize = Dpi.F(12f);
            // Recomputed on every paint because the label's width changes when its text switches
            // between the two captions.
            float chevronX = _lblToggleServer.Right + Dpi.F(2f);
            float chevronY = _lblToggleServer.Top + (_lblToggleServer.Height - chevronSize) / 2f;
            Theme2026.DrawIcon(e.Graphics, _serverExpanded ? "chevron-up" : "chevron-down",
                new RectangleF(chevronX, chevronY, chevronSize, chevronSize),
                _lblToggleServer.ForeColor, 1.55f);

            // 底部安全标识
            float shieldSize = Dpi.F(13.5f);
            // The shield sits 4 units left of the footer label and is centred on it vertically.
            float shieldX = _lblFooterRight.Left - shieldSize - Dpi.F(4);
            float shieldY = _lblFooterRight.Top + (_lblFooterRight.Height - shieldSize) / 2f;
            Theme2026.DrawIcon(e.Graphics, "shield", new RectangleF(shieldX, shieldY, shieldSize, shieldSize),
                Theme2026.MutedInk, 1.4f);

            if (!_isWin11Dwm)
            {
                using (Pen clientBorder = new Pen(Theme2026.Border, Dpi.F(1f)))
                {
                    // The half-pixel inset keeps the 1-pixel border inside the client area instead
                    // of clipping at the edges.
                    RectangleF clientRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
                    using (GraphicsPath clientPath = Theme2026.RoundedRect(clientRect, Dpi.F(16f)))
                    {
                        e.Graphics.DrawPath(clientBorder, clientPath);
                    }
                }
            }
        }

        private void TriggerLogin()
        {
            // The button stays disabled while a login runs; Enter must not queue a second one.
            if (!_btnLogin.Enabled) return;

            // The phone and server text are trimmed but the password is not, so leading and
            // trailing spaces in a password are sent as typed.
            string server = _boxServer.InputText.Trim();
            string phone = _boxPhone.InputText.Trim();
            string pwd = _boxPass.InputText;

            // Only phone and password are required; an empty server string is still passed to
            // Login unchanged.
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(pwd))
            {
                _errorMessage = "请输入完整的医院账号手机号和登录密码";
                RelayoutVertical();
                Invalidate();
                return;
            }

            // Disabling the button here is what makes the guard at the top turn away repeat
            // presses of Enter.
            _btnLogin.Enabled = false;
            _btnLogin.Text = "正在验证医院账号...";
            _errorMessage = "";
            RelayoutVertical();
            Invalidate();

            // The worker closes over the local copies of the field values rather than the
            // controls, so it never reads UI state off the UI thread.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                try
                {
                    err = EvbeVoApi.Login(_session, server, phone, pwd);
                }
                catch (Exception ex)
                {
                    // Any exception becomes a prefixed message, so failures follow the same path
                    // as an error returned by Login.
                    err = "连接失败：" + ex.Message;
                }

                // BeginInvoke marshals back to the UI thread, which is the only place controls are
                // touched. A null or empty result means success.
                // A window closed while the request ran has no handle left, and BeginInvoke
                // throws; the answer is then dropped.
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // The button is re-enabled in both branches, so a failed attempt can be
                        // retried at once.
                        _btnLogin.Enabled = true;
                        _btnLogin.Text = "登录并绑定当前诊室";

                        if (string.IsNullOrEmpty(err))
                        {
                            // Setting DialogResult before Close is what lets the caller see OK
                            // from ShowDialog.
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        else
                        {
                            _errorMessage = err;
                            RelayoutVertical();
                            Invalidate();
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }
    }
}
