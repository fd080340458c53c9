/*
 * Shows a borderless modal dialog that edits an AgentSession. The constructor builds every control
 * at fixed logical positions, then RefreshControlsState fills both printer dropdowns, the status
 * label and the button states from a fresh print audit. The setup, remove and spool-access buttons
 * each run an elevated command line through VirtualPrinterManager, show a toast, and refresh the
 * controls again; setup and remove also save the session if the call succeeds. Save copies the
 * toggles and dropdown choices into the session, persists it with SessionStore and closes with OK.
 * Cancel only closes, so session changes the action buttons already made stay in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PriteTro
{
    public class PrintSettingsForm : Form
    {
        private ModernDropdown _ddForwardPrinter;
        private ModernToggle _togSetDefault;
        private ModernButton _btnSetupVirtual;
        private ModernButton _btnRemoveVirtual;
        private Label _lblVirtualStatus;
        private ModernToggle _togWatch;
        private ModernDropdown _ddPrinters;
        private ModernToggle _togBrowser;
        private ModernToggle _togAutoUpdate;
        private ModernButton _btnSpoolAccess;
        private ModernButton _btnDiag;
        /// <summary>
        /// Shared with the caller and changed in place, so the caller sees action-button changes
        /// even after Cancel.
        /// </summary>
        private AgentSession _session;
        /// <summary>
        /// Set in OnHandleCreated from ApplyCardWindowChrome. When it is true, OnPaint skips
        /// drawing its own rounded border.
        /// </summary>
        private bool _isWin11Dwm;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // WinForms reads CreateParams when it creates the window handle, so this check
                // takes effect once per handle. Changing it later does nothing until the handle is
                // recreated.
                if (!Theme2026.IsWin11OrLater())
                {
                    cp.ClassStyle |= 0x00020000;
                }
                return cp;
            }
        }

        public PrintSettingsForm(AgentSession session)
        {
            _session = session;
            // Every size and position is already scaled through Dpi, so WinForms autoscaling is
            // turned off to keep them as computed.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            DoubleBuffered = true;
            Size = Dpi.Size(530, 610);

            var btnClose = new CloseCircleButton
            {
                Location = new Point(Width - Dpi.S(46), Dpi.S(18))
            };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnClose);

            var label = new Label
            {
                Text = "方案 A：易宠透传虚拟打印机（推荐 · 通吃汉思/共享机/热敏）",
                Location = Dpi.Pt(28, 88),
                AutoSize = true,
                ForeColor = Theme2026.Ink,
                Font = Dpi.Font(13.2f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            _lblVirtualStatus = new Label
            {
                Text = "",
                Location = Dpi.Pt(28, 111),
                AutoSize = true,
                ForeColor = Theme2026.SubInk,
                Font = Dpi.Font(11.4f),
                BackColor = Color.Transparent
            };

            // Physical forward printer dropdown
            _ddForwardPrinter = new ModernDropdown("选择透传出纸的实体打印机");
            _ddForwardPrinter.Location = Dpi.Pt(28, 136);
            _ddForwardPrinter.Size = Dpi.Size(474, 42);

            // AddSettingRow adds its labels and toggle to Controls at once and assigns the out
            // field. The other controls are only added near the end of the constructor.
            AddSettingRow("同时设为本机默认打印机（HIS 无需改配置）", "勾选后所有医院系统默认点确定即可先抓后打，不改动其他小票机可不勾", 188, out _togSetDefault, session.VirtualPrinterSetAsDefault);

            _btnSetupVirtual = new ModernButton("一键创建易宠打印机", true);
            _btnSetupVirtual.Size = Dpi.Size(176, 36);
            _btnSetupVirtual.Location = Dpi.Pt(28, 240);
            _btnSetupVirtual.Font = Dpi.Font(12.2f, FontStyle.Bold);
            _btnSetupVirtual.Click += (s, e) => OnClickSetupVirtual();

            _btnRemoveVirtual = new ModernButton("卸载并恢复原默认机", false);
            _btnRemoveVirtual.Size = Dpi.Size(160, 36);
            _btnRemoveVirtual.Location = Dpi.Pt(214, 240);
            _btnRemoveVirtual.Font = Dpi.Font(12.0f);
            _btnRemoveVirtual.Click += (s, e) => OnClickRemoveVirtual();

            // The setting rows sit at logical y 188, 298, 442 and 494. Each row puts its subtitle
            // 21 units lower and its toggle 8 units lower, at x 460.
            AddSettingRow("开启实体打印机自动监听", "医生在任何 HIS 点打印存档时自动同步，不影响原纸张出纸", 298, out _togWatch, session.WatchEnabled);

            _ddPrinters = new ModernDropdown("选择要监听的诊室打印机");
            _ddPrinters.Location = Dpi.Pt(28, 348);
            _ddPrinters.Size = Dpi.Size(474, 42);

            _btnSpoolAccess = new ModernButton("开启队列直采权限", false);
            _btnSpoolAccess.Size = Dpi.Size(156, 34);
            _btnSpoolAccess.Location = Dpi.Pt(28, 398);
            _btnSpoolAccess.Font = Dpi.Font(11.8f);
            _btnSpoolAccess.Click += (s, e) => OnClickEnableSpoolAccess();

            _btnDiag = new ModernButton("打印环境诊断", false);
            _btnDiag.Size = Dpi.Size(128, 34);
            _btnDiag.Location = Dpi.Pt(194, 398);
            _btnDiag.Font = Dpi.Font(11.8f);
            _btnDiag.Click += (s, e) =>
            {
                // The audit is rerun after the diagnostics dialog closes, so the status label and
                // buttons match the printer state at that moment.
                using (var f = new PrintDiagnosticsForm()) { f.ShowDialog(this); }
                RefreshControlsState();
            };

            var btnUsage = new ModernButton("使用说明", false);
            btnUsage.Size = Dpi.Size(104, 34);
            btnUsage.Location = Dpi.Pt(332, 398);
            btnUsage.Font = Dpi.Font(11.8f);
            btnUsage.Click += (s, e) => { using (var f = new UsageGuideForm()) { f.ShowDialog(this); } };

            AddSettingRow("点打印后秒弹确认台（流式极速模式）", "0.5 秒秒开左侧原单对照，右侧 AI 约 3 秒流式填好医嘱", 442, out _togBrowser, session.AutoOpenBrowser);
            AddSettingRow("自动检测并无感升级官网最新版", "仅替换并核验官方 SHA-256 签名版本，医院无需重新安装", 494, out _togAutoUpdate, session.AutoUpdateEnabled);

            var btnCancel = new ModernButton("取消", false);
            btnCancel.Size = Dpi.Size(96, 40); btnCancel.Location = Dpi.Pt(280, 554);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            var btnSave = new ModernButton("保存配置", true);
            btnSave.Size = Dpi.Size(118, 40); btnSave.Location = Dpi.Pt(384, 554);
            btnSave.Click += (s, e) =>
            {
                _session.WatchEnabled = _togWatch.Checked;
                var selPrinter = _ddPrinters.SelectedItem ?? "";
                // The auto-monitor entry is stored as an empty name. RefreshControlsState maps an
                // empty name back to that entry, so the choice survives a reopen.
                _session.MonitoredPrinterName = selPrinter == "自动监听本机全部打印机（推荐 · 零配置）" ? "" : selPrinter.Trim();
                string selForward = _ddForwardPrinter.SelectedItem ?? "";
                // The forward printer is only overwritten by a real selection. An empty, utility or
                // "no physical printer" hint selection keeps the previous ForwardPrinterName and
                // AutoForwardPrint; the hint must match the text RefreshControlsState adds.
                if (!string.IsNullOrEmpty(selForward) && !VirtualPrinterManager.IsUtilityPrinter(selForward)
                    && selForward != "（未检测到实体打印机，可先仅抓单）")
                {
                    _session.ForwardPrinterName = selForward.Trim();
                    _session.AutoForwardPrint = true;
                }
                _session.VirtualPrinterSetAsDefault = _togSetDefault.Checked;
                _session.AutoOpenBrowser = _togBrowser.Checked;
                _session.AutoUpdateEnabled = _togAutoUpdate.Checked;
                // The session is written to the store before the dialog closes with OK, so the
                // caller gets a saved session.
                SessionStore.Save(_session);
                DialogResult = DialogResult.OK;
                Close();
            };

            Controls.Add(label); Controls.Add(_lblVirtualStatus);
            Controls.Add(_ddForwardPrinter); Controls.Add(_btnSetupVirtual); Controls.Add(_btnRemoveVirtual);
            Controls.Add(_ddPrinters); Controls.Add(_btnSpoolAccess); Controls.Add(_btnDiag); Controls.Add(btnUsage);
            Controls.Add(btnCancel); Controls.Add(btnSave);

            // This runs last because it writes into controls that all have to exist first.
            RefreshControlsState();
        }

        private void RefreshControlsState()
        {
            // The audit and the printer listing run again on every refresh, on the UI thread,
            // before any control is updated.
            var report = PrintDiagnostics.RunAudit();
            var physicals = VirtualPrinterManager.GetPhysicalPrinters();
            // The placeholder hint is added only when no physical printer is found. Save and
            // OnClickSetupVirtual compare against this exact text to ignore it.
            if (physicals.Count == 0) physicals.Add("（未检测到实体打印机，可先仅抓单）");
            var def = VirtualPrinterManager.PickDefaultPhysicalForwardPrinter(_session);
            _ddForwardPrinter.SetItems(physicals, def);

            var monPrinters = new List<string>();
            monPrinters.Add("自动监听本机全部打印机（推荐 · 零配置）");
            try
            {
                // Enumeration errors are swallowed. The list then holds only the auto entry, plus
                // the saved name added below.
                foreach (string p in PrinterSettings.InstalledPrinters)
                    if (!string.IsNullOrEmpty(p) && !monPrinters.Contains(p)) monPrinters.Add(p);
            }
            catch { }
            string curMon = string.IsNullOrEmpty(_session.MonitoredPrinterName)
                ? "自动监听本机全部打印机（推荐 · 零配置）"
                : _session.MonitoredPrinterName;
            // A saved printer that is no longer installed is still added, so it stays selected and
            // a Save does not silently replace it.
            if (!monPrinters.Contains(curMon)) monPrinters.Add(curMon);
            _ddPrinters.SetItems(monPrinters, curMon);

            if (report.VirtualPrinterInstalled)
            {
                _lblVirtualStatus.Text = "状态：已安装【易宠处方打印机】 · 驱动 " + report.VirtualPrinterDriver;
                _lblVirtualStatus.ForeColor = Theme2026.TealEnd;
                _btnSetupVirtual.Text = "更新透传设置";
                _btnRemoveVirtual.Enabled = true;
            }
            else
            {
                // When not installed, the message depends on whether the audit found an XPS
                // driver: an empty AvailableXpsDriver picks the first text.
                _lblVirtualStatus.Text = string.IsNullOrEmpty(report.AvailableXpsDriver)
                    ? "状态：未安装（系统缺少 XPS 驱动，请使用下方队列直采或快捷键）"
                    : "状态：未安装（一键创建后自动透传至原实体机，不漏单、不截错图）";
                _lblVirtualStatus.ForeColor = Theme2026.WarmAccentInk;
                _btnSetupVirtual.Text = "一键创建易宠打印机";
                _btnRemoveVirtual.Enabled = false;
            }

            if (report.SpoolDirReadable)
            {
                _btnSpoolAccess.Text = "队列直采权限已就绪";
                _btnSpoolAccess.Enabled = false;
            }
            else
            {
                _btnSpoolAccess.Text = "开启队列直采权限";
                _btnSpoolAccess.Enabled = true;
            }
        }

        private void OnClickSetupVirtual()
        {
            // The current default is read before the elevated call, which may make the virtual
            // printer the default when the set-default toggle is on. Utility printers are not
            // recorded as the original.
            string orig = NativeWinSpoolV23.ReadDefaultPrinterName();
            if (!string.IsNullOrEmpty(orig) && !VirtualPrinterManager.IsUtilityPrinter(orig))
                _session.OriginalDefaultPrinterName = orig;

            string selFwd = _ddForwardPrinter.SelectedItem ?? "";
            // Forward target: the dropdown choice if it is a real printer (not the hint), else the
            // recorded original default. If neither is set, the name stays as it was.
            if (!string.IsNullOrEmpty(selFwd) && !VirtualPrinterManager.IsUtilityPrinter(selFwd)
                && selFwd != "（未检测到实体打印机，可先仅抓单）")
                _session.ForwardPrinterName = selFwd.Trim();
            else if (!string.IsNullOrEmpty(_session.OriginalDefaultPrinterName))
                _session.ForwardPrinterName = _session.OriginalDefaultPrinterName;
            // Follows whether any forward name ended up set. For example, with no real printer
            // chosen, no recorded original default and no earlier name, the name stays empty and
            // this becomes false.
            _session.AutoForwardPrint = !string.IsNullOrEmpty(_session.ForwardPrinterName);

            bool setDefault = _togSetDefault.Checked;
            // The set-default flag is added only when the toggle is on, giving either one argument
            // or two.
            string args = "--setup-virtual-printer" + (setDefault ? " --set-default" : "");
            string msg;
            // The session fields set above stay changed in memory even if this call fails. They
            // are saved only on success or by a later Save.
            bool ok = VirtualPrinterManager.RunElevatedCli(args, out msg);
            if (ok)
            {
                _session.VirtualPrinterEnabled = true;
                _session.VirtualPrinterSetAsDefault = setDefault;
                _session.WatchEnabled = true;
                // The watch toggle is updated along with the session, so a later Save does not
                // switch WatchEnabled back off.
                _togWatch.Checked = true;
                SessionStore.Save(_session);
                ToastBannerForm.ShowToast("易宠透传打印机已就绪", msg + (string.IsNullOrEmpty(_session.ForwardPrinterName) ? "" : " · 自动透传至 " + _session.ForwardPrinterName), Theme2026.Emerald);
            }
            else
            {
                ToastBannerForm.ShowToast("创建透传打印机未完成", msg, Theme2026.Danger);
            }
            // The refresh runs after success and failure alike, so the status label and buttons
            // match the new audit.
            RefreshControlsState();
        }

        private void OnClickRemoveVirtual()
        {
            // The restore target comes from the same picker that chooses the default forward
            // printer. An empty result sends no restore argument at all.
            string first = VirtualPrinterManager.PickDefaultPhysicalForwardPrinter(_session);
            string fallback = string.IsNullOrEmpty(first) ? "" : " --restore-default=\"" + first + "\"";
            string args = "--remove-virtual-printer" + fallback;
            string msg;
            bool ok = VirtualPrinterManager.RunElevatedCli(args, out msg);
            if (ok)
            {
                _session.VirtualPrinterEnabled = false;
                _session.VirtualPrinterSetAsDefault = false;
                SessionStore.Save(_session);
                ToastBannerForm.ShowToast("已恢复系统打印机", msg, Theme2026.TealStart);
            }
            else
            {
                ToastBannerForm.ShowToast("卸载未完成", msg, Theme2026.Danger);
            }
            RefreshControlsState();
        }

        private void OnClickEnableSpoolAccess()
        {
            string msg;
            bool ok = VirtualPrinterManager.RunElevatedCli("--enable-spool-access", out msg);
            // This changes no session fields. Success or failure only picks the toast title and
            // color, and the refresh then updates the spool button.
            ToastBannerForm.ShowToast(ok ? "队列直采已授权" : "授权未完成", msg, ok ? Theme2026.Emerald : Theme2026.Amber);
            RefreshControlsState();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // This runs after base.OnHandleCreated, so the handle exists when the window chrome is
            // applied.
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16);
        }

        /// <summary>
        /// yLogical is a logical y coordinate. The title, the subtitle 21 below it and the toggle 8
        /// below it are all placed through Dpi.Pt.
        /// </summary>
        private void AddSettingRow(string title, string sub, int yLogical, out ModernToggle toggle, bool initial)
        {
            var lblT = new Label { Text = title, Location = Dpi.Pt(28, yLogical), AutoSize = true, ForeColor = Theme2026.Ink, Font = Dpi.Font(13.0f, FontStyle.Bold), BackColor = Color.Transparent };
            var lblS = new Label { Text = sub, Location = Dpi.Pt(28, yLogical + 21), AutoSize = true, ForeColor = Theme2026.SubInk, Font = Dpi.Font(11.3f), BackColor = Color.Transparent };
            toggle = new ModernToggle { Checked = initial, Location = Dpi.Pt(460, yLogical + 8) };
            Controls.Add(lblT); Controls.Add(lblS); Controls.Add(toggle);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Left presses above the header divider at logical 76 are passed to the native window
            // with ReleaseCapture and SendMessage. Presses lower down get only the normal base
            // handling.
            if (e.Button == MouseButtons.Left && e.Y < Dpi.S(76))
            {
                NativeWin32.ReleaseCapture();
                NativeWin32.SendMessage(this.Handle, 0xA1, 0x2, 0);
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            // The gradient fills only the 78-unit header band. The rest of the form keeps its
            // white BackColor.
            RectangleF topR = new RectangleF(0, 0, Width, Dpi.F(78f));
            using (LinearGradientBrush bg = new LinearGradientBrush(topR, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical)) e.Graphics.FillRectangle(bg, topR);

            var icoR = Dpi.RectF(28, 22, 36, 36);
            using (GraphicsPath pIco = Theme2026.RoundedRect(icoR, Dpi.F(10)))
            using (SolidBrush bIco = new SolidBrush(Theme2026.TealSoft)) using (Pen pnIco = new Pen(Theme2026.TealBorder, Dpi.F(1f)))
            { e.Graphics.FillPath(bIco, pIco); e.Graphics.DrawPath(pnIco, pIco); }
            Theme2026.DrawIcon(e.Graphics, "printer", Dpi.RectF(37, 31, 18, 18), Theme2026.TealEnd, 1.6f);

            using (Font fT = Dpi.Font(16.5f, FontStyle.Bold)) using (Font fS = Dpi.Font(11.8f))
            using (SolidBrush bK = new SolidBrush(Theme2026.Ink)) using (SolidBrush bSk = new SolidBrush(Theme2026.SubInk))
            {
                e.Graphics.DrawString("诊室打印自动同步设置（v2.3）", fT, bK, Dpi.F(76), Dpi.F(20));
                e.Graphics.DrawString("透传虚拟打印机 + EMF/XPS 队列直采 + 一键环境诊断", fS, bSk, Dpi.F(76), Dpi.F(44));
            }
            // The dividers sit at 76, 286 and 542. The one at 286 falls between the setup buttons,
            // which end at 276, and the watch row at 298. The one at 542 sits above the footer
            // buttons at 554.
            using (Pen lineP = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1f))) { e.Graphics.DrawLine(lineP, Dpi.F(28), Dpi.F(76), Width - Dpi.F(28), Dpi.F(76)); e.Graphics.DrawLine(lineP, Dpi.F(28), Dpi.F(286), Width - Dpi.F(28), Dpi.F(286)); e.Graphics.DrawLine(lineP, Dpi.F(28), Dpi.F(542), Width - Dpi.F(28), Dpi.F(542)); }

            // The form draws its own rounded border only when ApplyCardWindowChrome reported
            // false.
            if (!_isWin11Dwm) {
                using (Pen bp = new Pen(Theme2026.Border, Dpi.F(1f))) using (GraphicsPath wp = Theme2026.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi.F(16f))) e.Graphics.DrawPath(bp, wp);
            }
        }
    }
}
