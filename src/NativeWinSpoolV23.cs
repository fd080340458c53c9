using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PriteTro
{
    /// <summary>
    /// winspool.drv 打印机管理：枚举打印机 / 驱动、默认打印机、增删打印机、本地端口、RAW 转发。
    /// 包装方法失败时返回空值，不抛异常。
    /// </summary>
    public static class NativeWinSpoolV23
    {
        public const uint SERVER_ACCESS_ADMINISTER = 0x00000001;

        private const uint PRINTER_ENUM_LOCAL = 0x00000002;
        private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

        /// <summary>PRINTER_INFO_2，字段顺序与 winspool 一致。</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DRIVER_INFO_1
        {
            public string pName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        // ---------------- 打印机增删 / 默认打印机 ----------------
        [DllImport("winspool.drv", EntryPoint = "AddPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr AddPrinter(string pName, int level, ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool DeletePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string pszPrinter);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref uint pcchBuffer);

        /// <summary>同 OpenPrinterW，但带 PRINTER_DEFAULTS（申请管理权限）。</summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinterWithDefaults(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool XcvData(IntPtr hXcv, string pszDataName, byte[] pInputData, uint cbInputData,
            IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

        // ---------------- 枚举 ----------------
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr pPrinterEnum,
            uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "EnumPrinterDriversW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinterDrivers(string pName, string pEnvironment, uint level, IntPtr pDriverInfo,
            uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        // ---------------- RAW 打印 ----------------
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        /// <summary>本机与已连接的全部打印机（level 2）。失败返回空列表。</summary>
        public static List<PRINTER_INFO_2> EnumAllPrinters()
        {
            List<PRINTER_INFO_2> list = new List<PRINTER_INFO_2>();
            try
            {
                uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
                uint needed, returned;
                // 第一次调用只取所需缓冲区大小。
                EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out needed, out returned);
                if (needed == 0) return list;
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!EnumPrinters(flags, null, 2, buf, needed, out needed, out returned)) return list;
                    int stride = Marshal.SizeOf(typeof(PRINTER_INFO_2));
                    for (int i = 0; i < (int)returned; i++)
                    {
                        IntPtr ptr = new IntPtr(buf.ToInt64() + i * stride);
                        list.Add((PRINTER_INFO_2)Marshal.PtrToStructure(ptr, typeof(PRINTER_INFO_2)));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch { }
            return list;
        }

        /// <summary>已安装的打印驱动名（level 1）。失败返回空列表。</summary>
        public static List<string> EnumInstalledDriverNames()
        {
            List<string> list = new List<string>();
            try
            {
                uint needed, returned;
                EnumPrinterDrivers(null, null, 1, IntPtr.Zero, 0, out needed, out returned);
                if (needed == 0) return list;
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!EnumPrinterDrivers(null, null, 1, buf, needed, out needed, out returned)) return list;
                    int stride = Marshal.SizeOf(typeof(DRIVER_INFO_1));
                    for (int i = 0; i < (int)returned; i++)
                    {
                        IntPtr ptr = new IntPtr(buf.ToInt64() + i * stride);
                        DRIVER_INFO_1 di = (DRIVER_INFO_1)Marshal.PtrToStructure(ptr, typeof(DRIVER_INFO_1));
                        if (!string.IsNullOrEmpty(di.pName) && !list.Contains(di.pName)) list.Add(di.pName);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch { }
            return list;
        }

        /// <summary>当前系统默认打印机名；没有默认打印机或失败时返回 ""。</summary>
        public static string ReadDefaultPrinterName()
        {
            try
            {
                uint size = 0;
                GetDefaultPrinter(null, ref size);
                if (size == 0) return "";
                StringBuilder sb = new StringBuilder((int)size);
                if (!GetDefaultPrinter(sb, ref size)) return "";
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>把 data 原样（RAW）作为一个打印任务发到 printerName；任何一步失败返回 false。</summary>
        public static bool SendRawJob(string printerName, string documentName, byte[] data)
        {
            IntPtr hp = IntPtr.Zero;
            try
            {
                if (string.IsNullOrEmpty(printerName) || data == null) return false;
                if (!NativeWin32.OpenPrinter(printerName, out hp, IntPtr.Zero) || hp == IntPtr.Zero) return false;

                DOC_INFO_1 doc = new DOC_INFO_1();
                doc.pDocName = documentName ?? "";
                doc.pOutputFile = null;
                doc.pDatatype = "RAW";
                if (StartDocPrinter(hp, 1, ref doc) == 0) return false;

                bool ok = false;
                if (StartPagePrinter(hp))
                {
                    int written;
                    ok = WritePrinter(hp, data, data.Length, out written) && written == data.Length;
                    ok = EndPagePrinter(hp) && ok;
                }
                // EndDocPrinter 必须调用，否则任务会一直停在队列里。
                return EndDocPrinter(hp) && ok;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (hp != IntPtr.Zero)
                {
                    try { NativeWin32.ClosePrinter(hp); }
                    catch { }
                }
            }
        }
    }
}
