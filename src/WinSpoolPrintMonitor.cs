/*
 * Runs one background thread per target printer. Each thread opens the queue, records the job ids
 * already there as a baseline, then waits on spooler change notifications (or polls) and rescans.
 * New jobs are reported through the callback on a thread-pool thread, but only if they come from
 * this machine, pass the document-name filter and pass a time throttle. All threads share the
 * seen-job set and the throttle state under one lock, so throttling spans every printer. Dispose
 * sets a stop event that every wait checks; threads are not joined.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Threading;

namespace PriteTro
{
    /// <summary>
    /// 本机打印队列「新任务」监听。
    ///
    /// <para>可自动监听本机全部打印机队列（零配置），也可只监听指定打印机名；每个队列各开独立后台线程。
    /// 「先建基线再检测」：建监听后首帧仅记录当前队列里已有 jobId，避免已有任务被误报为新任务。
    /// 只上报本机来源的任务，不重排、不删除队列中的任务。</para>
    /// </summary>
    public sealed class WinSpoolPrintMonitor : IDisposable
    {
        /// <summary>零配置：监听本机全部已安装打印机队列（含虚拟打印机），推荐默认。</summary>
        public const string ALL_PRINTERS_LABEL = "自动监听本机全部打印机（推荐 · 零配置）";

        /// <summary>
        /// May be null; jobs are then still tracked and throttled, but nothing is reported.
        /// </summary>
        private readonly Action<PrintJobEvent> _onJobDetected;
        private bool _disposed;

        /// <summary>
        /// Manual-reset, so once set it stays signaled and every thread's waits return at once. Its
        /// raw handle is also slot 0 of the native wait.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private readonly List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// One lock guards both the seen-job set and the two throttle fields across all printer
        /// threads.
        /// </summary>
        private readonly object _dedupLock = new object();
        /// <summary>去重键：printerName#jobId。</summary>
        private readonly HashSet<string> _seenJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue makes the first gap huge, so the first qualifying job always fires.
        /// </summary>
        private DateTime _lastFiredUtc = DateTime.MinValue;
        private string _lastFiredDoc = "";

        /// <summary>
        /// 构造监听器。targetPrinterName 为空或等于 <see cref="ALL_PRINTERS_LABEL"/> 时监听全部；
        /// 否则仅监听指定打印机名。onJobDetected 在线程池线程回调（调用方 Invoke 到 UI）。
        /// </summary>
        public WinSpoolPrintMonitor(string targetPrinterName, Action<PrintJobEvent> onJobDetected)
        {
            _onJobDetected = onJobDetected;
            // If no printer is installed or enumeration fails, the list is empty, no thread starts
            // and the monitor stays idle.
            List<string> names = ResolveTargetPrinters(targetPrinterName);
            for (int i = 0; i < names.Count; i++)
            {
                string pName = names[i];
                // pName is declared inside the loop, so each closure captures its own printer name
                // rather than the shared index.
                Thread th = new Thread(delegate() { MonitorSinglePrinterLoop(pName); });
                th.IsBackground = true;
                th.Name = "ECPrintWatch_" + i;
                _threads.Add(th);
                th.Start();
            }
        }

        private static List<string> ResolveTargetPrinters(string targetPrinterName)
        {
            List<string> list = new List<string>();
            // Null and whitespace-only input both count as monitoring all printers.
            string t = targetPrinterName == null ? "" : targetPrinterName.Trim();
            if (!string.IsNullOrEmpty(t) && t != ALL_PRINTERS_LABEL)
            {
                list.Add(t);
                return list;
            }
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    if (!string.IsNullOrEmpty(name)) list.Add(name);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// The outer loop reopens the printer after any failure; the inner loop runs until stop or
        /// a failed scan.
        /// </summary>
        private void MonitorSinglePrinterLoop(string printerName)
        {
            IntPtr stopHandle = _stopEvent.SafeWaitHandle.DangerousGetHandle();
            while (!_stopEvent.WaitOne(0))
            {
                IntPtr hPrinter = IntPtr.Zero;
                IntPtr changeHandle = IntPtr.Zero;
                try
                {
                    // If the printer cannot be opened, the thread waits 15 s before retrying and
                    // exits if stop is signaled during that wait.
                    if (!NativeWin32.OpenPrinter(printerName, out hPrinter, IntPtr.Zero) || hPrinter == IntPtr.Zero)
                    {
                        if (_stopEvent.WaitOne(15000)) break;
                        continue;
                    }

                    // 初始扫描作为「基线」：只记录当前队列里已有的 jobId，不上报。
                    ScanQueue(hPrinter, printerName, /*baselineOnly=*/true);

                    // 0x900 = PRINTER_CHANGE_ADD_JOB | PRINTER_CHANGE_WRITE_JOB
                    changeHandle = NativeWin32.FindFirstPrinterChangeNotification(
                        hPrinter,
                        0x900u,
                        0, IntPtr.Zero);

                    // A zero or -1 handle means notifications are unavailable, and the loop falls
                    // back to polling every 380 ms.
                    bool useNotify = changeHandle != IntPtr.Zero && changeHandle != new IntPtr(-1);
                    IntPtr[] handles = useNotify
                        ? new IntPtr[] { stopHandle, changeHandle }
                        : null;

                    while (!_stopEvent.WaitOne(0))
                    {
                        if (useNotify)
                        {
                            // Result 0 is the stop event and 1 is a queue change. A 320 ms timeout
                            // also falls through to a rescan, so the queue is rechecked about
                            // three times a second even without a notification.
                            uint wr = NativeWin32.WaitForMultipleObjects(2, handles, false, 320);
                            if (wr == 0) break; // 收到停止信号
                            if (wr == 1)
                            {
                                uint changeValue;
                                // Fetching the change resets the notification so it can signal
                                // again; the result is ignored.
                                NativeWin32.FindNextPrinterChangeNotification(changeHandle, out changeValue, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                        else if (_stopEvent.WaitOne(380))
                        {
                            break;
                        }

                        // A failed enumeration leaves through finally and reopens the printer.
                        // Jobs that arrive in between are then absorbed into the new baseline
                        // without being reported.
                        if (!ScanQueue(hPrinter, printerName, /*baselineOnly=*/false)) break;
                    }
                }
                catch
                {
                    // 队列访问异常：吸收后等待再重试。
                    if (_stopEvent.WaitOne(5000)) break;
                }
                finally
                {
                    // The notification handle is closed before the printer handle it was created
                    // from.
                    if (changeHandle != IntPtr.Zero && changeHandle != new IntPtr(-1))
                    {
                        try { NativeWin32.FindClosePrinterChangeNotification(changeHandle); }
                        catch { }
                    }
                    if (hPrinter != IntPtr.Zero)
                    {
                        try { NativeWin32.ClosePrinter(hPrinter); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>枚举队列里源于本机的新任务，按 baselineOnly 决定是否上报。返回 false 表示枚举失败。</summary>
        private bool ScanQueue(IntPtr hPrinter, string printerName, bool baselineOnly)
        {
            uint needed, returned;
            // A sizing call with no buffer, asking for level-1 info on up to 64 jobs starting at
            // index 0. needed==0 means the queue is empty.
            NativeWin32.EnumJobs(hPrinter, 0, 64, 1, IntPtr.Zero, 0, out needed, out returned);
            if (needed == 0) return true;

            // The extra 64 bytes are included in the size passed on the second call as well.
            IntPtr buf = Marshal.AllocHGlobal((int)needed + 64);
            try
            {
                if (!NativeWin32.EnumJobs(hPrinter, 0, 64, 1, buf, needed + 64, out needed, out returned))
                    return false;
                if (returned == 0) return true;

                // Structures lie back to back in the buffer. Their string pointers point into that
                // same buffer, so they are marshaled before it is freed.
                int stride = Marshal.SizeOf(typeof(NativeWin32.JOB_INFO_1));
                string localHost = Environment.MachineName;
                for (int i = 0; i < (int)returned; i++)
                {
                    IntPtr ptr = new IntPtr(buf.ToInt64() + i * stride);
                    NativeWin32.JOB_INFO_1 info =
                        (NativeWin32.JOB_INFO_1)Marshal.PtrToStructure(ptr, typeof(NativeWin32.JOB_INFO_1));

                    string key = printerName + "#" + info.JobId;
                    bool isNew = false;
                    lock (_dedupLock)
                    {
                        if (!_seenJobs.Contains(key))
                        {
                            // Past 4000 keys the whole set is cleared. Jobs still waiting in any
                            // queue then count as new and can be reported again.
                            if (_seenJobs.Count > 4000) _seenJobs.Clear();
                            _seenJobs.Add(key);
                            isNew = true;
                        }
                    }
                    // Baseline scans still add keys, so jobs queued before monitoring began are
                    // never reported.
                    if (!isNew || baselineOnly) continue;

                    // 只处理本机源任务。
                    string machine = (info.pMachineName ?? "").Trim().TrimStart('\\');
                    bool local = string.IsNullOrEmpty(machine)
                        || string.Equals(machine, localHost, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase)
                        || machine == "127.0.0.1";
                    if (!local) continue;

                    // 跳过自身转发产生的任务。
                    string docName = (info.pDocument ?? "").Trim();
                    // Documents whose name contains this marker, compared case-insensitively, are
                    // skipped.
                    if (docName.IndexOf("EvbeVoForward", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // 粗粒度时间去重：极短时间内的连续多任务只记一条。
                    bool emit = false;
                    lock (_dedupLock)
                    {
                        DateTime nowUtc = DateTime.UtcNow;
                        double gap = (nowUtc - _lastFiredUtc).TotalSeconds;
                        // For example, doc A fires at t=0 and doc B fires at t=1.0 because its
                        // name differs and the gap is at least 0.9. B again at t=1.5 is
                        // suppressed. Anything fires once 2.2 s have passed. Suppressed jobs stay
                        // marked as seen and are never reported.
                        if (gap >= 2.2 || (!string.IsNullOrEmpty(docName) && docName != _lastFiredDoc && gap >= 0.9))
                        {
                            _lastFiredUtc = nowUtc;
                            _lastFiredDoc = docName;
                            emit = true;
                        }
                    }
                    if (!emit) continue;
                    // Checked after the throttle, so throttle state still advances without a
                    // callback.
                    if (_onJobDetected == null) continue;

                    PrintJobEvent evt = new PrintJobEvent();
                    evt.PrinterName = printerName;
                    evt.JobId = info.JobId;
                    evt.DocumentName = docName;
                    evt.MachineName = machine;
                    // The callback runs on the thread pool, so a slow handler does not delay
                    // scanning.
                    ThreadPool.QueueUserWorkItem(delegate(object param) { _onJobDetected(evt); });
                }
                return true;
            }
            finally
            {
                // Every job's strings have already been copied out, so the buffer is freed after
                // the loop.
                Marshal.FreeHGlobal(buf);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Setting the event wakes every wait in the printer threads, which then close their
            // handles and exit; failures are swallowed.
            try { _stopEvent.Set(); }
            catch { }
            // 监听线程为后台线程，此处不阻塞 Join，避免关闭程序时卡顿
        }
    }
}
