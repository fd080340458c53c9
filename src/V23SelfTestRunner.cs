using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace PriteTro
{
    /// <summary>
    /// --self-test：打印环境自检（命令行，由 VirtualPrinterManager.HandleCliArgsIfPresent 路由）。
    ///
    /// Rule: the program exists to capture what the HIS prints, and it has four ways to get a
    /// print job: the pass-through virtual printer (already installed), creating it (needs an
    /// XPS driver), reading the system spool folder, and watching the queues of the installed
    /// printers. The self-test passes (OK, exit 0) when printer enumeration itself works and at
    /// least one of those four ways is available. It fails (ERR, exit 1) when enumerating the
    /// printers throws (the spooler is unreachable, so neither the settings dialog nor the
    /// monitor can list printers) or when no way to capture a print job is left; the ERR text
    /// lists every check that failed. Missing optional ways on an OK run are still named in the
    /// summary, so the result file always tells the whole picture.
    /// </summary>
    public static class V23SelfTestRunner
    {
        /// <summary>
        /// Writes "OK:&lt;summary&gt;" or "ERR:&lt;what failed&gt;" to resultFile (UTF-8, only when
        /// it is not empty), logs the same under [SELFTEST] and returns 0 or 1. Never throws.
        /// </summary>
        public static int RunAll(string resultFile)
        {
            bool ok;
            string msg;
            try
            {
                ok = Run(out msg);
            }
            catch (Exception ex)
            {
                ok = false;
                msg = "自检异常: " + ex.Message;
            }

            // 与其他命令行指令写结果文件的方式完全一致（UTF-8，OK:/ERR: 前缀）。
            if (!string.IsNullOrEmpty(resultFile))
            {
                try { File.WriteAllText(resultFile, (ok ? "OK:" : "ERR:") + msg, Encoding.UTF8); } catch { }
            }
            PrintDiagLog.Write("SELFTEST", (ok ? "OK: " : "ERR: ") + msg);
            return ok ? 0 : 1;
        }

        private static bool Run(out string msg)
        {
            PrintAuditReport audit = PrintDiagnostics.RunAudit();

            // Printers the monitor could watch: the .NET list (what WinSpoolPrintMonitor and the
            // settings dialog use) plus the winspool level-2 list (what the audit uses).
            var printers = new List<string>();
            string enumError = "";
            try
            {
                foreach (string p in PrinterSettings.InstalledPrinters)
                    if (!string.IsNullOrEmpty(p) && !printers.Contains(p)) printers.Add(p);
            }
            catch (Exception ex)
            {
                enumError = ex.Message;
            }
            List<NativeWinSpoolV23.PRINTER_INFO_2> spoolList = NativeWinSpoolV23.EnumAllPrinters();
            for (int i = 0; i < spoolList.Count; i++)
            {
                string n = spoolList[i].pPrinterName;
                if (!string.IsNullOrEmpty(n) && !printers.Contains(n)) printers.Add(n);
            }
            string def = NativeWinSpoolV23.ReadDefaultPrinterName();

            bool hasXps = !string.IsNullOrEmpty(audit.AvailableXpsDriver);
            bool anyWay = audit.VirtualPrinterInstalled || hasXps || audit.SpoolDirReadable || printers.Count > 0;

            var failed = new List<string>();
            if (!string.IsNullOrEmpty(enumError)) failed.Add("枚举打印机失败: " + enumError);
            // 四种抓单方式都不可用时，下面的明细逐项写明（未安装 / 无 / 不可读 / 0 台）。
            if (!anyWay) failed.Add("没有可用的抓单方式");

            string details =
                "可监听打印机 " + printers.Count + " 台（默认：" + (string.IsNullOrEmpty(def) ? "无" : def) + "）；"
                + "易宠处方打印机：" + (audit.VirtualPrinterInstalled ? "已安装（驱动 " + audit.VirtualPrinterDriver + "）" : "未安装") + "；"
                + "XPS 驱动：" + (hasXps ? audit.AvailableXpsDriver : "无") + "；"
                + "队列直采：" + (audit.SpoolDirReadable ? "可读" : "不可读");

            if (failed.Count > 0)
            {
                msg = "打印环境自检未通过：" + string.Join("；", failed.ToArray()) + "。" + details;
                return false;
            }
            msg = "打印环境自检通过：" + details;
            return true;
        }
    }
}
