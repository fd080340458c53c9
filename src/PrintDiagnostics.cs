using System;
using System.Collections.Generic;
using System.IO;

namespace PriteTro
{
    /// <summary>打印环境体检结果（只读快照，字段均不为 null）。</summary>
    public sealed class PrintAuditReport
    {
        /// <summary>【易宠处方打印机】已在系统中安装。</summary>
        public bool VirtualPrinterInstalled;
        /// <summary>已安装的易宠处方打印机所用驱动；未安装时为 ""。</summary>
        public string VirtualPrinterDriver = "";
        /// <summary>可用于创建透传打印机的 XPS 驱动名；没有时为 ""。</summary>
        public string AvailableXpsDriver = "";
        /// <summary>系统打印队列目录（spool\PRINTERS）可以被当前用户列出。</summary>
        public bool SpoolDirReadable;
    }

    /// <summary>
    /// 打印环境诊断：虚拟打印机、XPS 驱动、队列直采目录。
    /// Used by the settings dialog (status line), the diagnostics dialog and the --self-test command.
    /// </summary>
    public static class PrintDiagnostics
    {
        /// <summary>
        /// Runs every check on its own, so one failing check (for example a missing winspool
        /// library) leaves the others intact. Never throws.
        /// </summary>
        public static PrintAuditReport RunAudit()
        {
            var r = new PrintAuditReport();

            try { r.VirtualPrinterInstalled = VirtualPrinterManager.IsVirtualPrinterInstalled(); }
            catch { r.VirtualPrinterInstalled = false; }

            // 驱动名取自同一次枚举中的易宠打印机条目。
            if (r.VirtualPrinterInstalled)
            {
                try
                {
                    List<NativeWinSpoolV23.PRINTER_INFO_2> list = NativeWinSpoolV23.EnumAllPrinters();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (string.Equals(list[i].pPrinterName, VirtualPrinterManager.VIRTUAL_PRINTER_NAME, StringComparison.OrdinalIgnoreCase))
                        {
                            r.VirtualPrinterDriver = list[i].pDriverName ?? "";
                            break;
                        }
                    }
                }
                catch { }
            }

            try { r.AvailableXpsDriver = VirtualPrinterManager.FindAvailableXpsDriver() ?? ""; }
            catch { r.AvailableXpsDriver = ""; }

            r.SpoolDirReadable = CanListSpoolDir();
            return r;
        }

        /// <summary>
        /// The same folder VirtualPrinterManager.EnableSpoolAccessInternal grants access to.
        /// Where the system folder is unknown (an empty path, as on non-Windows systems) there is
        /// no spool folder: combining "" would silently test a folder relative to the working
        /// directory instead.
        /// </summary>
        private static bool CanListSpoolDir()
        {
            try
            {
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (string.IsNullOrEmpty(sys)) return false;
                string spoolDir = Path.Combine(sys, @"spool\PRINTERS");
                if (!Directory.Exists(spoolDir)) return false;
                // 真正列一次目录：无权限时这里抛 UnauthorizedAccessException。
                using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(spoolDir).GetEnumerator())
                {
                    e.MoveNext();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
