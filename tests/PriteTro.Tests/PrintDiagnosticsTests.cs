using System;
using System.Drawing.Printing;
using System.IO;
using System.Text.RegularExpressions;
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
                int rc = VirtualPrinterManager.HandleCliArgsIfPresent(new[] { "--self-test", "--result-file=" + tmp });
                Assert.True(rc == 0 || rc == 1, "exit code " + rc);
                string text = File.ReadAllText(tmp);
                Assert.StartsWith(rc == 0 ? "OK:" : "ERR:", text);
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
            if (!r.VirtualPrinterInstalled) Assert.Equal("", r.VirtualPrinterDriver);
        }

        // One dated line with the tag is appended to the log under %LocalAppData%\PriteTro.
        [Fact]
        public void DiagLogAppendsDatedLineWithTag()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriteTro", "print-diag.log");
            string marker = Guid.NewGuid().ToString("N");
            PrintDiagLog.Write("UNITTEST", "first " + marker);
            PrintDiagLog.Write("UNITTEST", "second\n" + marker);

            string[] lines = File.ReadAllLines(log);
            Assert.True(lines.Length >= 2);
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[UNITTEST\] first " + marker + "$"), lines[lines.Length - 2]);
            // A message with a line break still takes one line.
            Assert.EndsWith("[UNITTEST] second " + marker, lines[lines.Length - 1]);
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
                Assert.True(text.Length > (rc == 0 ? 3 : 4), "the result carries a message");
                Assert.False(VirtualPrinterManager.IsVirtualPrinterInstalled());
            }
            finally { File.Delete(tmp); }
        }
    }
}
