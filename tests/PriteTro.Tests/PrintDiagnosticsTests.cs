/*
 * Checks the print side through the same entry points the program uses. The --self-test and
 * --remove-virtual-printer commands go through HandleCliArgsIfPresent with their result files, and
 * the audit is compared against VirtualPrinterManager. The diagnostics dialog's rows are compared
 * with lpstat output, and the settings dialog must persist its toggles and forward printer only on
 * save. Several tests read and write the stored session through SessionStore, and one expects the
 * HIS-Printer and Forward-Printer queues to exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriteTro;
using Xunit;

namespace PriteTro.Tests
{
    public class PrintDiagnosticsTests
    {
        // --self-test through the program's own CLI routing: the exit code and the result file
        // agree, and with a printer to watch (the stand-ins' HIS-Printer) the self-test passes.
        [Fact]
        public void SelfTestWritesResultFileMatchingExitCode()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "st_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // --result-file names where the command writes its result line; exit code 0 must
                // pair with an OK: line and 1 with an ERR: line.
                int rc = VirtualPrinterManager.HandleCliArgsIfPresent(new[] { "--self-test", "--result-file=" + tmp });
                Assert.True(rc == 0 || rc == 1, "exit code " + rc);
                string text = File.ReadAllText(tmp);
                Assert.StartsWith(rc == 0 ? "OK:" : "ERR:", text);
                // With at least one installed printer to watch, the self-test must pass.
                if (PrinterSettings.InstalledPrinters.Count > 0) Assert.Equal(0, rc);
            }
            finally { File.Delete(tmp); }
        }

        // The audit reports what VirtualPrinterManager itself sees.
        [Fact]
        public void AuditAgreesWithVirtualPrinterManager()
        {
            PrintAuditReport r = PrintDiagnostics.RunAudit();
            Assert.Equal(VirtualPrinterManager.IsVirtualPrinterInstalled(), r.VirtualPrinterInstalled);
            Assert.Equal(VirtualPrinterManager.FindAvailableXpsDriver(), r.AvailableXpsDriver);
            // With no virtual printer there is no driver to report, so the field must be empty
            // rather than null.
            if (!r.VirtualPrinterInstalled) Assert.Equal("", r.VirtualPrinterDriver);
        }

        // The diagnostics dialog, opened from the settings' 打印环境诊断 button, names the spooler's
        // default printer and counts and names its queues (the ones stubs/up.sh makes).
        [Fact]
        public void DiagnosticsDialogRowsAgreeWithSpooler()
        {
            Dictionary<string, string> rows = new Dictionary<string, string>();
            using (PrintSettingsForm settings = new PrintSettingsForm(SessionStore.Load()))
            using (Timer t = new Timer { Interval = 200 })
            {
                settings.Show();
                t.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (!(open is PrintDiagnosticsForm)) continue;
                        // _rows is private; each row's public Title and Detail fields become one
                        // key and one value.
                        foreach (object r in LoginTests.Field<IEnumerable>(open, "_rows"))
                            rows[(string)r.GetType().GetField("Title").GetValue(r)] = (string)r.GetType().GetField("Detail").GetValue(r);
                        open.Close();
                        break;
                    }
                };
                t.Start();
                LoginTests.Field<ModernButton>(settings, "_btnDiag").PerformClickForTest();
            }
            // lpstat -d prints the default after a colon; for example, "system default
            // destination: HIS-Printer" gives HIS-Printer, which the dialog must show in a row
            // title.
            string def = Regex.Match(Kit.Run("lpstat", "-d"), @":\s*(\S+)").Groups[1].Value;
            Assert.Contains("默认打印机：" + def, rows.Keys);
            // lpstat -e lists one queue name per line, and their count must match the number in
            // the printer-count row title.
            List<string> queues = new List<string>(Kit.Run("lpstat", "-e").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("HIS-Printer", queues);
            Assert.Contains("Forward-Printer", queues);
            string shown = rows["实体打印机：共 " + queues.Count + " 台"];
            // The row's detail joins names with '、'; both lists are sorted, so only the set of
            // names is compared.
            Assert.Equal(queues.OrderBy(q => q), shown.Split('、').OrderBy(q => q));
        }

        // Saving the settings dialog keeps every toggle and the forward printer picked from its menu; cancel
        // keeps none.
        [Theory]
        [InlineData("保存配置", true)]
        [InlineData("取消", false)]
        public void SettingsDialogSavesOnlyOnSave(string button, bool saved)
        {
            AgentSession session = SessionStore.Load();
            // Known starting values are saved first so every flip can be told apart afterwards:
            // the three true toggles become false and set-as-default becomes true.
            session.WatchEnabled = true; session.AutoOpenBrowser = true; session.AutoUpdateEnabled = true;
            session.ForwardPrinterName = ""; session.AutoForwardPrint = false; session.VirtualPrinterSetAsDefault = false;
            SessionStore.Save(session);
            using (PrintSettingsForm form = new PrintSettingsForm(session))
            {
                form.Show();
                foreach (string toggle in new[] { "_togWatch", "_togBrowser", "_togAutoUpdate", "_togSetDefault" })
                    LoginTests.Field<ModernToggle>(form, toggle).PerformClickForTest();
                ModernDropdown forward = LoginTests.Field<ModernDropdown>(form, "_ddForwardPrinter");
                forward.PerformClickForTest();
                // The dropdown's open menu is looked up as the ToolStrip with an empty name;
                // clicking its Forward-Printer item selects that printer.
                ToolStrip menu = ToolStripManager.FindToolStrip("");
                foreach (ToolStripItem item in menu.Items)
                    if (item.Text == "Forward-Printer") item.PerformClick();
                // Lets the menu close and the selection be handled before checking.
                Application.DoEvents();
                Assert.Equal("Forward-Printer", forward.SelectedItem);
                Assert.Null(ToolStripManager.FindToolStrip("")); // the closed menu is released
                foreach (Control c in form.Controls)
                    if (c is ModernButton && c.Text == button) c.PerformClickForTest();
            }
            AgentSession reloaded = SessionStore.Load();
            Assert.Equal(!saved, reloaded.WatchEnabled);
            Assert.Equal(!saved, reloaded.AutoOpenBrowser);
            Assert.Equal(!saved, reloaded.AutoUpdateEnabled);
            Assert.Equal(saved, reloaded.VirtualPrinterSetAsDefault);
            // After save, AutoForwardPrint is expected true although no toggle was clicked for it,
            // so picking a forward printer alone sets it. After cancel, everything keeps the
            // values saved at the start.
            Assert.Equal(saved ? "Forward-Printer" : "", reloaded.ForwardPrinterName);
            Assert.Equal(saved, reloaded.AutoForwardPrint);
        }

        // The CLI result-file round trip: the file the elevated re-run writes matches its exit code.
        [Fact]
        public void RemoveVirtualPrinterCliWritesResultFile()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "rm_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                int rc = VirtualPrinterManager.HandleCliArgsIfPresent(new[] { "--remove-virtual-printer", "--result-file=" + tmp });
                Assert.True(rc == 0 || rc == 1, "exit code " + rc);
                string text = File.ReadAllText(tmp);
                Assert.StartsWith(rc == 0 ? "OK:" : "ERR:", text);
                // More than the three or four characters of the prefix means a message follows it.
                Assert.True(text.Length > (rc == 0 ? 3 : 4), "the result carries a message");
                // Whatever the exit code, no virtual printer may remain installed afterwards.
                Assert.False(VirtualPrinterManager.IsVirtualPrinterInstalled());
            }
            finally { File.Delete(tmp); }
        }
    }
}
