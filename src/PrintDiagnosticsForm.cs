using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    /// <summary>
    /// 打印环境诊断对话框：把 PrintDiagnostics.RunAudit 的结果、默认打印机和实体打印机列表
    /// 用白话逐行展示（绿色对勾 = 就绪，琥珀/红色感叹号 = 需处理）。
    /// </summary>
    public class PrintDiagnosticsForm : Form
    {
        // One painted row: icon state, bold title, one line of detail.
        private struct DiagRow
        {
            public bool Ok;
            public Color Tone;
            public string Title;
            public string Detail;
        }

        private readonly List<DiagRow> _rows = new List<DiagRow>();
        private bool _isWin11Dwm;

        // Layout in logical px: header band 0..76, rows from RowTop every RowH, then the footer.
        private const int RowTop = 92;
        private const int RowH = 58;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                if (!Theme2026.IsWin11OrLater())
                {
                    cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                }
                return cp;
            }
        }

        public PrintDiagnosticsForm()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Color.White;
            DoubleBuffered = true;
            Text = "打印环境诊断";

            BuildRows();

            int footerTop = RowTop + _rows.Count * RowH + 8;
            Size = Dpi.Size(500, footerTop + 68);

            // Size is set above, because the close button's X reads Width.
            var btnClose = new CloseCircleButton { Location = new Point(Width - Dpi.S(46), Dpi.S(18)) };
            btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnClose);

            var btnOk = new ModernButton("关闭", true);
            btnOk.Size = Dpi.Size(104, 38);
            btnOk.Location = Dpi.Pt(500 - 28 - 104, footerTop + 14);
            btnOk.Font = Dpi.Font(12.6f, FontStyle.Bold);
            btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnOk);
        }

        private void BuildRows()
        {
            PrintAuditReport a = PrintDiagnostics.RunAudit();

            if (a.VirtualPrinterInstalled)
                Add(true, Theme2026.Emerald, "易宠处方打印机：已安装",
                    "驱动 " + (string.IsNullOrEmpty(a.VirtualPrinterDriver) ? "（未知）" : a.VirtualPrinterDriver) + " · HIS 打印到它即可先抓后打");
            else
                Add(false, Theme2026.Amber, "易宠处方打印机：未安装",
                    "可在打印设置中点「一键创建易宠打印机」");

            bool hasXps = !string.IsNullOrEmpty(a.AvailableXpsDriver);
            if (hasXps)
                Add(true, Theme2026.Emerald, "XPS 驱动：可用", a.AvailableXpsDriver);
            else
                // 已装好透传打印机时缺驱动不影响使用，只作提醒；否则无法创建，标红。
                Add(false, a.VirtualPrinterInstalled ? Theme2026.Amber : Theme2026.Danger, "XPS 驱动：未检测到",
                    "系统缺少 Microsoft XPS Document Writer，无法创建透传打印机");

            if (a.SpoolDirReadable)
                Add(true, Theme2026.Emerald, "打印队列目录：可读", "队列直采（EMF / XPS）已就绪");
            else
                Add(false, Theme2026.Amber, "打印队列目录：不可读",
                    "可在打印设置中点「开启队列直采权限」授权");

            string def = NativeWinSpoolV23.ReadDefaultPrinterName();
            if (string.IsNullOrEmpty(def))
                Add(false, Theme2026.Amber, "默认打印机：未设置", "HIS 点打印时可能需要手动选择打印机");
            else
                Add(true, Theme2026.Emerald, "默认打印机：" + def,
                    string.Equals(def, VirtualPrinterManager.VIRTUAL_PRINTER_NAME, StringComparison.OrdinalIgnoreCase)
                        ? "当前默认为易宠透传打印机，打印即自动抓单"
                        : "HIS 默认点确定时将打印到这台");

            List<string> physicals = VirtualPrinterManager.GetPhysicalPrinters();
            if (physicals.Count == 0)
                Add(false, Theme2026.Danger, "实体打印机：未检测到", "仅可抓单存档，无法透传出纸");
            else
                Add(true, Theme2026.Emerald, "实体打印机：共 " + physicals.Count + " 台",
                    string.Join("、", physicals.ToArray()));
        }

        private void Add(bool ok, Color tone, string title, string detail)
        {
            _rows.Add(new DiagRow { Ok = ok, Tone = tone, Title = title, Detail = detail ?? "" });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _isWin11Dwm = Theme2026.ApplyCardWindowChrome(this, 16);
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Esc 等同右上角关闭。
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // 仅顶部 76px 标题栏可拖动窗口。
            if (e.Button == MouseButtons.Left && e.Y < Dpi.S(76))
            {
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
            using (var bg = new LinearGradientBrush(topR, Theme2026.PorcelainTop, Color.White, LinearGradientMode.Vertical)) g.FillRectangle(bg, topR);

            var icoR = Dpi.RectF(28, 22, 36, 36);
            using (GraphicsPath pIco = Theme2026.RoundedRect(icoR, Dpi.F(10)))
            using (var bIco = new SolidBrush(Theme2026.TealSoft)) using (var pnIco = new Pen(Theme2026.TealBorder, Dpi.F(1f)))
            { g.FillPath(bIco, pIco); g.DrawPath(pnIco, pIco); }
            Theme2026.DrawIcon(g, "shield", Dpi.RectF(37, 31, 18, 18), Theme2026.TealEnd, 1.6f);

            int okCount = 0;
            foreach (DiagRow r in _rows) if (r.Ok) okCount++;

            using (Font fT = Dpi.Font(16.5f, FontStyle.Bold)) using (Font fS = Dpi.Font(11.8f))
            using (var bK = new SolidBrush(Theme2026.Ink)) using (var bSk = new SolidBrush(Theme2026.SubInk))
            {
                g.DrawString("打印环境诊断", fT, bK, Dpi.F(76), Dpi.F(20));
                g.DrawString("共 " + _rows.Count + " 项 · " + okCount + " 项就绪 · 透传打印机 / XPS 驱动 / 队列 / 打印机", fS, bSk, Dpi.F(76), Dpi.F(44));
            }

            using (var lineP = new Pen(Color.FromArgb(241, 245, 249), Dpi.F(1f)))
            using (Font fRow = Dpi.Font(13.0f, FontStyle.Bold)) using (Font fDet = Dpi.Font(11.3f))
            using (var bK = new SolidBrush(Theme2026.Ink)) using (var bSk = new SolidBrush(Theme2026.SubInk))
            using (StringFormat sf = Theme2026.LeftCenterEllipsis())
            {
                g.DrawLine(lineP, Dpi.F(28), Dpi.F(76), Width - Dpi.F(28), Dpi.F(76));
                for (int i = 0; i < _rows.Count; i++)
                {
                    DiagRow r = _rows[i];
                    float y = RowTop + i * RowH;

                    // Status badge: a soft tinted circle with the check or alert icon.
                    RectangleF badge = Dpi.RectF(28, y + 9, 30, 30);
                    Color soft = r.Ok ? Theme2026.EmeraldSoft : (r.Tone == Theme2026.Danger ? Theme2026.DangerSoft : Theme2026.AmberSoft);
                    using (var bb = new SolidBrush(soft)) g.FillEllipse(bb, badge);
                    Theme2026.DrawIcon(g, r.Ok ? "check" : "alert", Dpi.RectF(33, y + 14, 20, 20), r.Tone, 1.8f);

                    g.DrawString(r.Title, fRow, bK, new RectangleF(Dpi.F(72), Dpi.F(y + 4), Width - Dpi.F(72 + 28), Dpi.F(22)), sf);
                    g.DrawString(r.Detail, fDet, bSk, new RectangleF(Dpi.F(72), Dpi.F(y + 26), Width - Dpi.F(72 + 28), Dpi.F(20)), sf);
                    if (i < _rows.Count - 1)
                        g.DrawLine(lineP, Dpi.F(72), Dpi.F(y + RowH - 1), Width - Dpi.F(28), Dpi.F(y + RowH - 1));
                }
                float footer = Dpi.F(RowTop + _rows.Count * RowH + 8);
                g.DrawLine(lineP, Dpi.F(28), footer, Width - Dpi.F(28), footer);
            }

            // 非 DWM 圆角时自绘 1px 描边。
            if (!_isWin11Dwm)
            {
                using (var bp = new Pen(Theme2026.Border, Dpi.F(1f)))
                using (GraphicsPath wp = Theme2026.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi.F(16f)))
                    g.DrawPath(bp, wp);
            }
        }
    }
}
