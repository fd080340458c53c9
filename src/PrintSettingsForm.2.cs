/*
 * Shows a borderless preferences dialog that edits three AgentSession fields: whether printing is
 * watched, which printer is monitored, and whether the confirmation view opens automatically. The
 * constructor loads the current values into two toggles and a dropdown. Only the save button
 * writes them back and calls SessionStore.Save; cancel and the close button leave the session as
 * it was. The first dropdown entry stands for "all printers" and is converted to and from an empty
 * MonitoredPrinterName. All placement uses fixed logical coordinates, and the separator lines in
 * OnPaint are placed to fall between the rows AddSettingRow creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>
    /// 诊室偏好设置窗口 —— 2026 撞色白净全自绘风格，
    /// 包含银灰瓷白平滑顶部拖拽条与圆形悬停自绘 hover 关闭按钮。
    /// Win11 走 DWM 自绘原生圆角 + 磨砂阴影；非 Win11 时降级为系统投影 + 自绘圆角描边（保 Win7/Win10 可用）。
    /// </summary>
    public class PrintSettingsForm : Form
    {
        private ModernToggle _togWatch;
        private ModernDropdown _ddPrinters;
        private ModernToggle _togBrowser;
        private bool _isWin11Dwm;
        private AgentSession _session;

        /// <summary>
        /// When IsWin11OrLater is false, adds the class drop-shadow flag so the borderless window
        /// keeps a system shadow.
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

        public PrintSettingsForm(AgentSession session)
        {
            _session = session;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            DoubleBuffered = true;
            // The height is fixed; nothing in this form relays it out afterwards.
            Size = Dpi.Size(486, 392);

            CloseCircleButton closeBtn = new CloseCircleButton();
            closeBtn.Location = new Point(Width - Dpi.S(46), Dpi.S(18));
            closeBtn.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(closeBtn);

            // First row at logical Y 92; the toggle is returned through the out parameter straight
            // into its field.
            AddSettingRow("开启实体打印机自动监听", "医生在任何 HIS 点打印存档时自动同步，不影响原纸张出纸", 92, out _togWatch, session.WatchEnabled);

            _ddPrinters = new ModernDropdown("选择要监听的诊室打印机");
            _ddPrinters.Location = Dpi.Pt(28, 148);
            _ddPrinters.Size = Dpi.Size(430, 44);

            List<string> printerItems = new List<string>();
            printerItems.Add("自动监听本机全部打印机（推荐 · 零配置）");
            // Any error while enumerating printers is swallowed, and the list keeps only the
            // entries added so far.
            try
            {
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    // Empty names and repeated names are skipped, so each printer appears once.
                    if (!string.IsNullOrEmpty(printerName) && !printerItems.Contains(printerName))
                    {
                        printerItems.Add(printerName);
                    }
                }
            }
            catch { }

            // An empty saved name selects the all-printers entry; a non-empty name is selected as
            // it stands.
            string currentSelected = string.IsNullOrEmpty(session.MonitoredPrinterName) ? "自动监听本机全部打印机（推荐 · 零配置）" : session.MonitoredPrinterName;
            // A saved printer that is no longer installed is appended, so the dropdown still shows
            // the stored choice instead of silently changing it.
            if (!printerItems.Contains(currentSelected))
            {
                printerItems.Add(currentSelected);
            }
            _ddPrinters.SetItems(printerItems, currentSelected);

            Label migrateHint = new Label
            {
                Text = "仅捕获当前电脑（" + Environment.MachineName + "）发起的打印，多诊室共享打印机绝不串单",
                Location = Dpi.Pt(30, 199),
                AutoSize = true,
                ForeColor = Theme2026.MutedInk,
                Font = Dpi.Font(11f),
                BackColor = Color.Transparent
            };

            // Second row at logical Y 242, below the dropdown, the hint and the separator at 228.
            AddSettingRow("点打印后秒弹确认台（流式极速模式）", "0.5 秒秒开左侧原单对照，右侧 AI 约 3 秒流式填好医嘱", 242, out _togBrowser, session.AutoOpenBrowser);

            ModernButton btnCancel = new ModernButton("取消", false);
            btnCancel.Size = Dpi.Size(96, 40);
            btnCancel.Location = Dpi.Pt(236, 330);
            btnCancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            ModernButton btnSave = new ModernButton("保存配置", true);
            btnSave.Size = Dpi.Size(118, 40);
            btnSave.Location = Dpi.Pt(340, 330);
            btnSave.Click += delegate
            {
                _session.WatchEnabled = _togWatch.Checked;
                // A null selection is treated as empty, which is then stored as an empty name.
                string chosen = _ddPrinters.SelectedItem ?? "";
                // Selecting the all-printers entry stores an empty string; any other name is
                // trimmed before saving.
                _session.MonitoredPrinterName = (chosen == "自动监听本机全部打印机（推荐 · 零配置）") ? "" : chosen.Trim();
                _session.AutoOpenBrowser = _togBrowser.Checked;
                // Persisted before closing, so the saved state is already written when the caller
                // sees OK.
                SessionStore.Save(_session);
                DialogResult = DialogResult.OK;
                Close();
            };

            Controls.Add(_ddPrinters);
            Controls.Add(migrateHint);
            Controls.Add(btnCancel);
            Controls.Add(btnSave);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16);
        }

        /// <summary>
        /// Builds one row from the given logical Y: the title at Y, the subtitle 22 units lower,
        /// and the toggle at X 416, 8 units below Y. For example, Y 92 puts the subtitle at 114 and
        /// the toggle at 100.
        /// </summary>
        private void AddSettingRow(string title, string sub, int yLogical, out ModernToggle toggle, bool initial)
        {
            Label lblTitle = new Label
            {
                Text = title,
                Location = Dpi.Pt(28, yLogical),
                AutoSize = true,
                ForeColor = Theme2026.Ink,
                Font = Dpi.Font(13.5f, FontStyle.Bold),
                BackColor = Color.Transparent
            };

            Label lblSub = new Label
            {
                Text = sub,
                Location = Dpi.Pt(28, yLogical + 22),
                AutoSize = true,
                ForeColor = Theme2026.SubInk,
                Font = Dpi.Font(11.8f),
                BackColor = Color.Transparent
            };

            toggle = new ModernToggle();
            toggle.Checked = initial;
            toggle.Location = Dpi.Pt(416, yLogical + 8);

            Controls.Add(lblTitle);
            Controls.Add(lblSub);
            Controls.Add(toggle);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Presses in the top 76 logical units drag the window through a caption button-down,
            // as in the header.
            if (e.Button == MouseButtons.Left && e.Y < Dpi.S(76))
            {
                NativeWin32.ReleaseCapture();
                NativeWin32.SendMessage(Handle, 0xA1, 2, 0); // WM_NCLBUTTONDOWN, HTCAPTION
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);

            // The header gradient is 78 units tall and ends just below the separator at 76.
            RectangleF headerRect = new RectangleF(0, 0, Width, Dpi.F(78f));
            using (LinearGradientBrush headGradient = new LinearGradientBrush(
                headerRect, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(headGradient, headerRect);
            }

            RectangleF printerIconBg = Dpi.RectF(28, 22, 36, 36);
            using (GraphicsPath iconPath = Theme2026.RoundedRect(printerIconBg, Dpi.F(10f)))
            using (SolidBrush iconFill = new SolidBrush(Theme2026.TealSoft))
            using (Pen iconBorder = new Pen(Theme2026.TealBorder, Dpi.F(1f)))
            {
                e.Graphics.FillPath(iconFill, iconPath);
                e.Graphics.DrawPath(iconBorder, iconPath);
            }
            Theme2026.DrawIcon(e.Graphics, "printer", Dpi.RectF(37, 31, 18, 18), Theme2026.TealEnd, 1.6f);

            using (Font headTitleFont = Dpi.Font(16.5f, FontStyle.Bold))
            using (Font headSubFont = Dpi.Font(11.8f))
            using (SolidBrush headTitleBrush = new SolidBrush(Theme2026.Ink))
            using (SolidBrush headSubBrush = new SolidBrush(Theme2026.SubInk))
            {
                e.Graphics.DrawString("诊室打印自动同步设置", headTitleFont, headTitleBrush, Dpi.F(76), Dpi.F(20));
                e.Graphics.DrawString("直接监听医院实体打印机队列 · 零目录配置 · 秒弹流式核对", headSubFont, headSubBrush, Dpi.F(76), Dpi.F(44));
            }

            using (Pen borderPen = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1f)))
            {
                // Separators at 76, 228 and 314 divide the header, the printer section, the
                // browser row and the button bar that starts at 330.
                e.Graphics.DrawLine(borderPen, Dpi.F(28), Dpi.F(76), Width - Dpi.F(28), Dpi.F(76));
                e.Graphics.DrawLine(borderPen, Dpi.F(28), Dpi.F(228), Width - Dpi.F(28), Dpi.F(228));
                e.Graphics.DrawLine(borderPen, Dpi.F(28), Dpi.F(314), Width - Dpi.F(28), Dpi.F(314));
            }

            // The hand-drawn rounded border is used only when ApplyCardWindowChrome did not report
            // success.
            if (!_isWin11Dwm)
            {
                using (Pen clientBorder = new Pen(Theme2026.Border, Dpi.F(1f)))
                {
                    RectangleF clientRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
                    using (GraphicsPath clientPath = Theme2026.RoundedRect(clientRect, Dpi.F(16f)))
                    {
                        e.Graphics.DrawPath(clientBorder, clientPath);
                    }
                }
            }
        }
    }
}
