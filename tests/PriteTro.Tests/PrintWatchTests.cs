using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PriteTro;
using Xunit;

namespace PriteTro.Tests
{
    public class PrintWatchTests
    {
        // A job already queued when the watch starts is baseline, not news; one printed afterwards
        // is reported with its printer and title. Only this test's jobs are looked at.
        [Fact]
        public void WatchReportsOnlyJobsPrintedAfterItStarts()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            List<string> jobs = new List<string> { Kit.Lp("HIS-Printer", "before-" + tag) };
            List<PrintJobEvent> seen = new List<PrintJobEvent>();
            try
            {
                using (new WinSpoolPrintMonitor("HIS-Printer", e => { lock (seen) seen.Add(e); }))
                {
                    Thread.Sleep(1500); // the first scan is the baseline
                    jobs.Add(Kit.Lp("HIS-Printer", "after-" + tag));
                    Thread.Sleep(3000); // polled every 380 ms
                }
                lock (seen)
                {
                    Assert.DoesNotContain(seen, e => e.DocumentName == "before-" + tag);
                    PrintJobEvent after = Assert.Single(seen, e => e.DocumentName == "after-" + tag);
                    Assert.Equal("HIS-Printer", after.PrinterName);
                    Assert.Equal(jobs[1], "HIS-Printer-" + after.JobId);
                }
            }
            finally { Cancel(jobs); }
        }

        // The winspool helpers and the CLI's --restore-default answer from (and act on) CUPS.
        [Fact]
        public void InteropHelpersAnswerFromSpooler()
        {
            Assert.Contains(NativeWinSpoolV23.EnumAllPrinters(), p => p.pPrinterName == "HIS-Printer");
            string result = Path.Combine(Path.GetTempPath(), "rd_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Assert.True(NativeWinSpoolV23.SetDefaultPrinter("Forward-Printer"));
                Assert.Equal("Forward-Printer", NativeWinSpoolV23.ReadDefaultPrinterName());
                Assert.Contains("Forward-Printer", Kit.Run("lpstat", "-d"));
                Assert.Equal(0, VirtualPrinterManager.HandleCliArgsIfPresent(new[] { "--remove-virtual-printer", "--restore-default=\"HIS-Printer\"", "--result-file=" + result }));
                Assert.StartsWith("OK:", File.ReadAllText(result));
                Assert.Equal("HIS-Printer", NativeWinSpoolV23.ReadDefaultPrinterName());
                Assert.Contains("HIS-Printer", Kit.Run("lpstat", "-d"));
            }
            finally { NativeWinSpoolV23.SetDefaultPrinter("HIS-Printer"); File.Delete(result); }
        }

        // Watch off: a printed job uploads nothing. Watch on: a job printed on the watched queue
        // captures the screen (the "HIS window") and uploads it as PRINT; the recent card fills.
        [Fact]
        public void PrintedJobIsUploadedOnlyWhileWatching()
        {
            List<string> jobs = new List<string>();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            using (Bitmap rx = Kit.Prescription())
            using (Form his = Kit.ShowOnScreen(rx))
            {
                try
                {
                    AgentSession s = Kit.LoggedIn(false); s.MonitoredPrinterName = "HIS-Printer";
                    using (FloatingPillForm f = Kit.ShowPill(s))
                    {
                        UploadCounter uploads = new UploadCounter(f);
                        uploads.Pump(() => false, 1);
                        jobs.Add(Kit.Lp("HIS-Printer", "watch-off-" + tag));
                        uploads.Pump(() => false, 4);
                        Assert.Equal(0, uploads.Count);
                        f.Close();
                    }
                    s.WatchEnabled = true;
                    using (FloatingPillForm f = Kit.ShowPill(s))
                    {
                        UploadCounter uploads = new UploadCounter(f);
                        uploads.Pump(() => false, 1.5); // the watch's baseline
                        jobs.Add(Kit.Lp("HIS-Printer", "watch-on-" + tag));
                        Assert.True(uploads.Pump(() => uploads.Count > 0, 5), "the printed job started no upload");
                        Assert.True(uploads.Pump(() => Kit.Recent(f) != null, 60), "recognition never filled the recent card");
                        Assert.Equal(1, uploads.Count);
                        AssertPrintDraft(Kit.Recent(f));
                        f.Close();
                    }
                }
                finally { Cancel(jobs); }
            }
        }

        // A job on the virtual printer is captured once and, when its port file (written here in
        // place of the XPS port) is complete, goes raw to the forward printer as
        // "EvbeVoForward <title>", which the watch of all printers does not capture again.
        [Fact]
        public void VirtualPrinterJobIsForwardedAndCapturedOnce()
        {
            string vq = VirtualPrinterManager.VIRTUAL_PRINTER_NAME;
            string port = VirtualPrinterManager.LOCAL_PORT_PATH; // under Mono: a file name in the current directory
            string title = "his-rx-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Kit.Run("lpadmin", "-p " + vq + " -E -v file:///dev/null"); Kit.Run("cupsdisable", vq);
            File.Delete(port);
            List<string> forwarded = new List<string>();
            using (Bitmap rx = Kit.Prescription())
            using (Form his = Kit.ShowOnScreen(rx))
            {
                try
                {
                    AgentSession s = Kit.LoggedIn(true);
                    s.MonitoredPrinterName = ""; s.AutoForwardPrint = true; s.ForwardPrinterName = "Forward-Printer";
                    using (FloatingPillForm f = Kit.ShowPill(s))
                    {
                        UploadCounter uploads = new UploadCounter(f);
                        uploads.Pump(() => false, 1.5); // the watch's baseline on every queue
                        Kit.Lp(vq, title);
                        Assert.True(uploads.Pump(() => uploads.Count > 0, 5), "the virtual printer's job was not captured");
                        // Once that upload is answered and the watch's 2.2 s throttle is past, only the
                        // title can keep the forward job from being captured (a second upload).
                        Assert.True(uploads.Pump(() => Kit.Recent(f) != null, 60), "recognition never filled the recent card");
                        AssertPrintDraft(Kit.Recent(f));
                        uploads.Pump(() => false, 2.5);
                        File.WriteAllBytes(port, System.Text.Encoding.ASCII.GetBytes("PK fake xps of " + title));
                        Assert.True(uploads.Pump(() => (forwarded = JobsTitled("Forward-Printer", "EvbeVoForward " + title)).Count == 1, 10),
                            "no EvbeVoForward job on Forward-Printer");
                        uploads.Pump(() => false, 3);
                        Assert.Equal(1, uploads.Count);
                        Assert.False(File.Exists(port), "the forwarded port file was left");
                        f.Close();
                    }
                }
                finally { Cancel(forwarded); Kit.Run("lpadmin", "-x " + vq, false); File.Delete(port); }
            }
        }

        private static void Cancel(List<string> jobIds) { foreach (string id in jobIds) Kit.Run("cancel", id, false); }

        /// <summary>The stand-in's stored draft behind the recent card came from a print.</summary>
        private static void AssertPrintDraft(RecentCaptureInfo recent)
        {
            Assert.Matches("\"sourceType\":\\s*\"PRINT\"", File.ReadAllText(Path.Combine(Kit.DraftsDir, recent.DraftId + ".json")));
        }

        /// <summary>Ids of the queue's jobs with that title, read as the watch reads them (EnumJobs level 1).</summary>
        private static List<string> JobsTitled(string printer, string title)
        {
            List<string> ids = new List<string>();
            IntPtr h, buf = Marshal.AllocHGlobal(65536);
            Assert.True(NativeWin32.OpenPrinter(printer, out h, IntPtr.Zero));
            try
            {
                uint needed, returned;
                Assert.True(NativeWin32.EnumJobs(h, 0, 64, 1, buf, 65536, out needed, out returned));
                for (int i = 0; i < (int)returned; i++)
                {
                    IntPtr at = new IntPtr(buf.ToInt64() + i * Marshal.SizeOf(typeof(NativeWin32.JOB_INFO_1)));
                    NativeWin32.JOB_INFO_1 job = (NativeWin32.JOB_INFO_1)Marshal.PtrToStructure(at, typeof(NativeWin32.JOB_INFO_1));
                    if (job.pDocument == title) ids.Add(job.JobId.ToString());
                }
            }
            finally { NativeWin32.ClosePrinter(h); Marshal.FreeHGlobal(buf); }
            return ids;
        }

        /// <summary>Pumps like Kit.PumpUntil and counts the uploads this pill starts, as rises of its
        /// in-flight count (raised as an upload starts, lowered when its answer is shown, never within
        /// the same pump). Other clients of the shared stand-in don't count.</summary>
        private sealed class UploadCounter
        {
            private readonly FloatingPillForm _pill;
            private int _last;
            public int Count;
            public UploadCounter(FloatingPillForm pill) { _pill = pill; _last = Busy(); }
            private int Busy() { return (int)Kit.Priv(_pill, "_busyCount"); }
            public bool Pump(Func<bool> done, double seconds)
            {
                return Kit.PumpUntil(() =>
                {
                    int busy = Busy();
                    Count += Math.Max(0, busy - _last);
                    _last = busy;
                    return done();
                }, seconds);
            }
        }
    }
}
