/*
 * Installs, removes and reports on a local virtual printer that sends an XPS driver's output to a
 * fixed file port, and picks a physical printer to forward jobs to. Setup and removal need
 * administrator rights, so RunElevatedCli relaunches the current executable with "runas" and
 * command-line flags. In that elevated process, HandleCliArgsIfPresent parses the flags, runs the
 * matching internal method and writes an "OK:" or "ERR:" line to the result file, which the first
 * process then reads back. Setup follows a fixed order: prepare the folder and its rights, find an
 * XPS driver, make sure the file port exists, delete any old printer, add the new one, and
 * optionally make it the default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace PriteTro
{
    public static class VirtualPrinterManager
    {
        /// <summary>
        /// LOCAL_PORT_PATH lies inside SPOOL_BASE_DIR. Setup gives Users modify rights on that
        /// folder before it creates the port pointing at the file.
        /// </summary>
        public const string VIRTUAL_PRINTER_NAME = "易宠处方打印机";
        public const string SPOOL_BASE_DIR = @"C:\ProgramData\EvbeVoPrint";
        public const string LOCAL_PORT_PATH = @"C:\ProgramData\EvbeVoPrint\job.xps";

        public static bool IsUtilityPrinter(string name)
        {
            // Null or empty names count as utility printers. Matching is a case-insensitive
            // substring test, so any name containing an entry is excluded, for example any queue
            // with "Fax" in its name, and so is this program's own virtual printer.
            if (string.IsNullOrEmpty(name)) return true;
            string[] banned = new string[] {
                VIRTUAL_PRINTER_NAME,
                "Microsoft Print to PDF",
                "Microsoft XPS Document Writer",
                "OneNote",
                "Fax",
                "传真"
            };
            for (int i = 0; i < banned.Length; i++)
            {
                if (name.IndexOf(banned[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static List<string> GetPhysicalPrinters()
        {
            // If enumeration fails, whatever was collected so far is returned, possibly an empty
            // list. Duplicates are dropped by an exact, case-sensitive Contains.
            List<string> list = new List<string>();
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    if (IsUtilityPrinter(name)) continue;
                    if (!list.Contains(name)) list.Add(name);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Tries, in order, the session's forward printer, the session's remembered default, the
        /// current Windows default and the first physical printer, and returns "" if none applies.
        /// Session names must match an installed physical printer ignoring case, and the enumerated
        /// spelling is returned. The Windows default is accepted if it is not a utility printer,
        /// without checking it against the list.
        /// </summary>
        public static string PickDefaultPhysicalForwardPrinter(AgentSession session)
        {
            List<string> physical = GetPhysicalPrinters();
            if (session != null && !string.IsNullOrEmpty(session.ForwardPrinterName))
            {
                for (int i = 0; i < physical.Count; i++)
                {
                    if (string.Equals(physical[i], session.ForwardPrinterName, StringComparison.OrdinalIgnoreCase))
                        return physical[i];
                }
            }
            if (session != null && !string.IsNullOrEmpty(session.OriginalDefaultPrinterName))
            {
                for (int i = 0; i < physical.Count; i++)
                {
                    if (string.Equals(physical[i], session.OriginalDefaultPrinterName, StringComparison.OrdinalIgnoreCase))
                        return physical[i];
                }
            }
            string winDefault = NativeWinSpoolV23.ReadDefaultPrinterName();
            if (!string.IsNullOrEmpty(winDefault) && !IsUtilityPrinter(winDefault))
                return winDefault;
            if (physical.Count > 0) return physical[0];
            return "";
        }

        /// <summary>
        /// Exact matches win in preference order, the v4 driver before the classic one. If neither
        /// is found, the first installed driver whose name contains "XPS Document Writer" is used;
        /// "" means none was found.
        /// </summary>
        public static string FindAvailableXpsDriver()
        {
            List<string> drivers = NativeWinSpoolV23.EnumInstalledDriverNames();
            string[] preferred = new string[] {
                "Microsoft XPS Document Writer v4",
                "Microsoft XPS Document Writer"
            };
            for (int p = 0; p < preferred.Length; p++)
            {
                for (int i = 0; i < drivers.Count; i++)
                {
                    if (string.Equals(drivers[i], preferred[p], StringComparison.OrdinalIgnoreCase))
                        return drivers[i];
                }
            }
            for (int i = 0; i < drivers.Count; i++)
            {
                if (drivers[i].IndexOf("XPS Document Writer", StringComparison.OrdinalIgnoreCase) >= 0)
                    return drivers[i];
            }
            return "";
        }

        /// <summary>
        /// Looks the name up ignoring case across all printers, not only physical ones.
        /// </summary>
        public static bool IsVirtualPrinterInstalled()
        {
            List<NativeWinSpoolV23.PRINTER_INFO_2> list = NativeWinSpoolV23.EnumAllPrinters();
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].pPrinterName, VIRTUAL_PRINTER_NAME, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ---------------- 管理员提权 ----------------
        public static bool RunElevatedCli(string cliFlags, out string message)
        {
            message = "";
            // A unique temp file for each call carries the elevated process's result back. The
            // outer finally deletes it whatever the outcome.
            string resultFile = Path.Combine(Path.GetTempPath(), "ec_elev_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                string args = cliFlags + " --result-file=\"" + resultFile + "\"";
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = System.Windows.Forms.Application.ExecutablePath;
                psi.Arguments = args;
                // The runas verb with shell execute asks Windows for elevation, which may show a
                // consent prompt.
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                Process p = Process.Start(psi);
                try
                {
                    if (p == null) { message = "未能启动管理员提权进程"; return false; }
                    // Waits at most 20 seconds. On timeout the result is false, and the elevated
                    // process is no longer waited on.
                    if (!p.WaitForExit(20000)) { message = "管理员配置操作超时"; return false; }
                    // If the result file starts with "OK:" or "ERR:", that prefix decides the
                    // outcome and the text after it becomes the message. Otherwise the whole
                    // content is kept as the message and the exit code decides, with 0 meaning
                    // success.
                    if (File.Exists(resultFile))
                    {
                        string text = File.ReadAllText(resultFile, Encoding.UTF8).Trim();
                        if (text.StartsWith("OK:", StringComparison.Ordinal)) { message = text.Substring(3).Trim(); return true; }
                        if (text.StartsWith("ERR:", StringComparison.Ordinal)) { message = text.Substring(4).Trim(); return false; }
                        message = text;
                    }
                    return p.ExitCode == 0;
                }
                finally
                {
                    if (p != null) p.Dispose();
                }
            }
            catch (System.ComponentModel.Win32Exception w)
            {
                // Native error 1223 is the Win32 "operation cancelled" code, raised when the
                // elevation prompt is declined.
                if (w.NativeErrorCode == 1223) { message = "您取消了 Windows 管理员授权"; return false; }
                message = w.Message;
                return false;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(resultFile)) File.Delete(resultFile); } catch { }
            }
        }

        /// <summary>
        /// Returns the value of the first argument starting with "--updated-from=" (prefix matched
        /// ignoring case, surrounding quotes removed). Returns "" when args is null or nothing
        /// matches.
        /// </summary>
        public static string ExtractUpdatedFromVersionArg(string[] args)
        {
            if (args == null) return "";
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                if (a.StartsWith("--updated-from=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring("--updated-from=".Length).Trim('"');
            }
            return "";
        }

        // ---------------- 后台命令行路由 (--setup-virtual-printer等) ----------------
        public static int HandleCliArgsIfPresent(string[] args)
        {
            // Returns -1 when no action flag is present, meaning no command-line task ran.
            // Otherwise returns 0 for success and 1 for failure.
            if (args == null || args.Length == 0) return -1;
            bool setup = false, remove = false, spool = false, selftest = false,
                 apply = false, elevCopy = false, setDefault = false;
            int targetPid = 0;
            string targetExe = "", fromVer = "", restoreDefault = "", resultFile = "";
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                // Bare flags must match exactly and case-sensitively, while valued flags match
                // their prefix ignoring case. targetPid stays 0 if its value does not parse, and
                // unknown arguments are ignored.
                if (a == "--setup-virtual-printer") setup = true;
                else if (a == "--remove-virtual-printer") remove = true;
                else if (a == "--enable-spool-access") spool = true;
                else if (a == "--self-test") selftest = true;
                else if (a == "--apply-update") apply = true;
                else if (a == "--elevated-copy") elevCopy = true;
                else if (a == "--set-default") setDefault = true;
                else if (a.StartsWith("--target-pid=", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(a.Substring("--target-pid=".Length).Trim('"'), out targetPid);
                else if (a.StartsWith("--target-exe=", StringComparison.OrdinalIgnoreCase))
                    targetExe = a.Substring("--target-exe=".Length).Trim('"');
                else if (a.StartsWith("--from-version=", StringComparison.OrdinalIgnoreCase))
                    fromVer = a.Substring("--from-version=".Length).Trim('"');
                else if (a.StartsWith("--restore-default=", StringComparison.OrdinalIgnoreCase))
                    restoreDefault = a.Substring("--restore-default=".Length).Trim('"');
                else if (a.StartsWith("--result-file=", StringComparison.OrdinalIgnoreCase))
                    resultFile = a.Substring("--result-file=".Length).Trim('"');
            }

            // Only one action runs, in fixed priority: self-test, elevated copy, apply update,
            // then setup, remove and spool access. For example, "--remove-virtual-printer
            // --setup-virtual-printer" performs setup only.
            if (selftest) return V23SelfTestRunner.RunAll(resultFile);

            if (elevCopy)
            {
                if (!AgentAutoUpdater.CopyStagedOverTargetOnly(targetExe)) return 1;
                return 0;
            }

            if (apply)
            {
                if (!AgentAutoUpdater.ApplyUpdateInternal(targetPid, targetExe, fromVer)) return 1;
                return 0;
            }

            if (!setup && !remove && !spool) return -1;

            string msg;
            bool ok;
            if (setup) ok = SetupVirtualPrinterInternal(setDefault, out msg);
            else if (remove) ok = RemoveVirtualPrinterInternal(restoreDefault, out msg);
            else ok = EnableSpoolAccessInternal(out msg);

            // Only the printer actions write the "OK:"/"ERR:" result line that RunElevatedCli
            // reads. A failed write is ignored, and the exit code still reports the outcome.
            if (!string.IsNullOrEmpty(resultFile))
            {
                try { File.WriteAllText(resultFile, (ok ? "OK:" : "ERR:") + msg, Encoding.UTF8); } catch { }
            }
            PrintDiagLog.Write("CLI", (ok ? "OK: " : "ERR: ") + msg);
            return ok ? 0 : 1;
        }

        // ---------------- 授权 / 安装 / 卸载 ----------------
        private static void GrantUsersAcl(string path, FileSystemRights rights)
        {
            // Adds an Allow rule for the built-in Users group that is inherited by subfolders and
            // files. AddAccessRule merges it into the existing ACL rather than replacing it.
            DirectoryInfo di = new DirectoryInfo(path);
            DirectorySecurity ds = di.GetAccessControl();
            SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            FileSystemAccessRule rule = new FileSystemAccessRule(
                usersSid,
                rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            ds.AddAccessRule(rule);
            di.SetAccessControl(ds);
        }

        public static bool EnableSpoolAccessInternal(out string msg)
        {
            try
            {
                // Targets the spool\PRINTERS folder under the system directory and gives Users
                // read and execute only. A missing folder is reported without throwing.
                string spoolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"spool\PRINTERS");
                if (!Directory.Exists(spoolDir))
                {
                    msg = "未找到系统打印队列目录: " + spoolDir;
                    return false;
                }
                GrantUsersAcl(spoolDir, FileSystemRights.ReadAndExecute);
                msg = "已授权当前电脑直采打印队列（EMF / XPS）";
                return true;
            }
            catch (Exception ex)
            {
                msg = "授权队列目录失败: " + ex.Message;
                return false;
            }
        }

        public static bool SetupVirtualPrinterInternal(bool setDefault, out string msg)
        {
            try
            {
                // Users get modify rights on the folder that holds the port's output file. The
                // driver check comes next, so a missing driver fails before the port or printer is
                // touched.
                if (!Directory.Exists(SPOOL_BASE_DIR))
                    Directory.CreateDirectory(SPOOL_BASE_DIR);
                GrantUsersAcl(SPOOL_BASE_DIR, FileSystemRights.Modify);

                string drv = FindAvailableXpsDriver();
                if (string.IsNullOrEmpty(drv))
                {
                    msg = "当前系统未检测到 Microsoft XPS Document Writer 驱动，无法创建易宠透传打印机";
                    return false;
                }

                string portErr;
                if (!EnsureLocalFilePort(LOCAL_PORT_PATH, out portErr))
                {
                    msg = "创建本地静默端口失败: " + portErr;
                    return false;
                }

                // Any existing printer with this name is deleted first, ignoring the result. A 250
                // ms pause follows before AddPrinter recreates it from the current driver and
                // port.
                DeletePrinterIfExists(VIRTUAL_PRINTER_NAME);
                Thread.Sleep(250);

                NativeWinSpoolV23.PRINTER_INFO_2 info = new NativeWinSpoolV23.PRINTER_INFO_2();
                info.pPrinterName = VIRTUAL_PRINTER_NAME;
                info.pPortName = LOCAL_PORT_PATH;
                info.pDriverName = drv;
                info.pPrintProcessor = "winprint";
                info.pDatatype = "RAW";
                info.pComment = "EvbeVo 易宠诊室处方透传打印机 (自动同步住院部并转发实体机)";
                info.Attributes = 0x40u; // PRINTER_ATTRIBUTE_LOCAL

                // On success, AddPrinter at level 2 returns an open handle, which is closed at
                // once because only the creation is needed. A zero handle is reported with the
                // Win32 error.
                IntPtr hp = NativeWinSpoolV23.AddPrinter(null, 2, ref info);
                if (hp == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    msg = "AddPrinter 创建失败 (Win32Error=" + err + ")";
                    return false;
                }
                NativeWin32.ClosePrinter(hp);

                // The default printer is changed only when requested. If that fails, the method
                // still returns true and puts the Win32 error in the message.
                bool madeDefault = setDefault && NativeWinSpoolV23.SetDefaultPrinter(VIRTUAL_PRINTER_NAME);

                msg = madeDefault
                    ? "已创建【易宠处方打印机】并设为默认打印机"
                    : setDefault
                    ? "已创建【易宠处方打印机】，但设为默认打印机失败 (Win32Error=" + Marshal.GetLastWin32Error() + ")"
                    : "已创建【易宠处方打印机】（未改动系统默认打印机）";
                return true;
            }
            catch (Exception ex)
            {
                msg = "配置虚拟打印机异常: " + ex.Message;
                return false;
            }
        }

        public static bool RemoveVirtualPrinterInternal(string restoreDefaultPrinter, out string msg)
        {
            try
            {
                // The previous default is restored first, while the virtual printer still exists,
                // and is never set to the virtual printer itself. Its result is not checked.
                if (!string.IsNullOrEmpty(restoreDefaultPrinter)
                    && !string.Equals(restoreDefaultPrinter, VIRTUAL_PRINTER_NAME, StringComparison.OrdinalIgnoreCase))
                {
                    NativeWinSpoolV23.SetDefaultPrinter(restoreDefaultPrinter);
                }
                bool del = DeletePrinterIfExists(VIRTUAL_PRINTER_NAME);
                // False also comes from a failed delete; a printer still installed is a failure.
                if (!del && IsVirtualPrinterInstalled())
                {
                    msg = "卸载【易宠处方打印机】失败，打印机仍在（请检查权限或待打印任务）";
                    return false;
                }
                // A delete that returned false while the printer is already gone counts as
                // success, with a "nothing to remove" message.
                msg = del
                    ? "已卸载【易宠处方打印机】并恢复设置"
                    : "未检测到需要卸载的【易宠处方打印机】";
                return true;
            }
            catch (Exception ex)
            {
                msg = "卸载虚拟打印机异常: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Opens the Local Port monitor through its ",XcvMonitor Local Port" interface with
        /// server-administer access. It then sends AddPort with the path as a null-terminated
        /// UTF-16 string.
        /// </summary>
        private static bool EnsureLocalFilePort(string portPath, out string errMsg)
        {
            errMsg = "";
            NativeWinSpoolV23.PRINTER_DEFAULTS def = new NativeWinSpoolV23.PRINTER_DEFAULTS();
            def.pDatatype = IntPtr.Zero;
            def.pDevMode = IntPtr.Zero;
            def.DesiredAccess = NativeWinSpoolV23.SERVER_ACCESS_ADMINISTER;
            IntPtr hXcv = IntPtr.Zero;
            bool opened = NativeWinSpoolV23.OpenPrinterWithDefaults(",XcvMonitor Local Port", out hXcv, ref def);
            if (!opened || hXcv == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                errMsg = "OpenPrinter(XcvMonitor) 失败 Error=" + err;
                return false;
            }

            IntPtr outBuf = Marshal.AllocHGlobal(256);
            try
            {
                byte[] portBytes = Encoding.Unicode.GetBytes(portPath + "\0");
                uint needed = 0, status = 0;
                bool ok = NativeWinSpoolV23.XcvData(hXcv, "AddPort", portBytes, (uint)portBytes.Length, outBuf, 256, out needed, out status);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    // Error or status 183 is the Win32 "already exists" code, so an existing port
                    // counts as success whether the call itself failed or succeeded.
                    if (err == 183 || status == 183) return true;
                    errMsg = "XcvData(AddPort) Win32Error=" + err + " Status=" + status;
                    return false;
                }
                if (status == 0 || status == 183) return true;
                errMsg = "XcvData(AddPort) Status=" + status;
                return false;
            }
            finally
            {
                // After a successful open, the 256-byte output buffer and the monitor handle are
                // released on every path.
                Marshal.FreeHGlobal(outBuf);
                NativeWin32.ClosePrinter(hXcv);
            }
        }

        /// <summary>
        /// Returns false both when the printer cannot be opened, including when it does not exist,
        /// and when DeletePrinter fails. The handle is closed either way.
        /// </summary>
        private static bool DeletePrinterIfExists(string printerName)
        {
            NativeWinSpoolV23.PRINTER_DEFAULTS def = new NativeWinSpoolV23.PRINTER_DEFAULTS();
            def.DesiredAccess = 0xF000C; // PRINTER_ALL_ACCESS
            IntPtr hp = IntPtr.Zero;
            bool opened = NativeWinSpoolV23.OpenPrinterWithDefaults(printerName, out hp, ref def);
            if (!opened || hp == IntPtr.Zero) return false;
            try
            {
                return NativeWinSpoolV23.DeletePrinter(hp);
            }
            finally
            {
                NativeWin32.ClosePrinter(hp);
            }
        }
    }
}
