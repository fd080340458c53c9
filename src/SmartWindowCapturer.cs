/*
 * Takes a screenshot of the window the user is working in, skipping every window of the process
 * ignorePid. It first searches the foreground window's process and takes its largest qualifying
 * window. If that finds nothing, or something under 360×260, it takes the topmost qualifying
 * window on the desktop instead. The chosen rectangle is clipped to the virtual screen and copied
 * from screen pixels, with the primary screen as the fallback area. Any error returns null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;

namespace PriteTro
{
    public static class SmartWindowCapturer
    {
        /// <summary>
        /// The caller owns Image and disposes it. WindowTitle gets a fixed label when no title was
        /// found.
        /// </summary>
        public class WindowShot
        {
            public Bitmap Image;
            public string WindowTitle;
        }

        public static WindowShot CaptureActiveHisWindow(int ignorePid)
        {
            Bitmap bmp = null;
            try
            {
                // fgPid stays 0 when there is no foreground window, and that skips the per-process
                // search below.
                IntPtr fg = NativeWin32.GetForegroundWindow();
                uint fgPid = 0;
                if (fg != IntPtr.Zero) NativeWin32.GetWindowThreadProcessId(fg, out fgPid);

                IntPtr bestHwnd = IntPtr.Zero;
                Rectangle bestRect = Rectangle.Empty;
                string bestTitle = "";

                // The foreground window's root owner is passed along so the process's main window
                // can be preferred over dialogs it owns.
                if (fg != IntPtr.Zero && fgPid != 0 && (int)fgPid != ignorePid)
                {
                    IntPtr rootOwner = NativeWin32.GetAncestor(fg, NativeWin32.GA_ROOTOWNER);
                    TrySelectLargestProcessWindow(fgPid, rootOwner, fg, ref bestHwnd, ref bestRect, ref bestTitle);
                }

                // EnumWindows visits top-level windows from the top of the Z order, so returning
                // false at the first match picks the highest window that qualifies. To qualify it
                // must be visible, not cloaked, not minimized, at least 420×300, owned by another
                // process and have a usable title.
                if (bestHwnd == IntPtr.Zero || bestRect.Width < 360 || bestRect.Height < 260)
                {
                    IntPtr zHwnd = IntPtr.Zero;
                    Rectangle zRect = Rectangle.Empty;
                    string zTitle = "";
                    NativeWin32.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
                        if (!NativeWin32.IsWindowVisible(hWnd) || NativeWin32.IsIconic(hWnd)) return true;
                        if (IsWindowCloaked(hWnd)) return true;
                        uint pid;
                        NativeWin32.GetWindowThreadProcessId(hWnd, out pid);
                        if ((int)pid == ignorePid) return true;
                        NativeWin32.RECT wr;
                        if (!NativeWin32.GetWindowRect(hWnd, out wr)) return true;
                        int w = wr.Right - wr.Left;
                        int h = wr.Bottom - wr.Top;
                        if (w < 420 || h < 300) return true;
                        string t = ReadWindowTitle(hWnd);
                        // Empty titles, the desktop window and the text input host are skipped
                        // because none of them is an application page.
                        if (string.IsNullOrEmpty(t) || t == "Program Manager" || t == "Microsoft Text Input Application") return true;
                        if (t.IndexOf("处方左右对照确认台", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                        zHwnd = hWnd;
                        zRect = new Rectangle(wr.Left, wr.Top, w, h);
                        zTitle = t;
                        return false;
                    }, IntPtr.Zero);
                    if (zHwnd != IntPtr.Zero) {
                        bestHwnd = zHwnd;
                        bestRect = zRect;
                        bestTitle = zTitle;
                    }
                }

                // A window of at least 200×160 is clipped to the virtual screen, which spans all
                // monitors; no window or a smaller one means the primary screen. If clipping
                // leaves under 120 pixels in either direction, as for a window moved mostly
                // off-screen, the primary screen is used as well.
                Rectangle vs = SystemInformation.VirtualScreen;
                Rectangle capture = bestRect.Width >= 200 && bestRect.Height >= 160
                    ? Rectangle.Intersect(bestRect, vs)
                    : Screen.PrimaryScreen.Bounds;
                if (capture.Width < 120 || capture.Height < 120)
                    capture = Screen.PrimaryScreen.Bounds;

                // CopyFromScreen copies whatever pixels are visible in that area, so windows lying
                // on top also appear in the shot.
                bmp = new Bitmap(capture.Width, capture.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(capture.Left, capture.Top, 0, 0, capture.Size, CopyPixelOperation.SourceCopy);
                }

                return new WindowShot {
                    Image = bmp,
                    WindowTitle = string.IsNullOrEmpty(bestTitle) ? "医院HIS处方窗口" : bestTitle
                };
            }
            catch
            {
                // A failed screen copy releases the bitmap it was filling.
                if (bmp != null) bmp.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Keeps the largest window of targetPid that is visible, not cloaked, not minimized and at
        /// least 300×220, skipping the confirmation desk by title. The root owner gets a
        /// 50000-pixel bonus, so an 800×600 owner (530000) beats a 900×560 dialog (504000).
        /// </summary>
        private static void TrySelectLargestProcessWindow(uint targetPid, IntPtr rootOwner, IntPtr fg,
            ref IntPtr bestHwnd, ref Rectangle bestRect, ref string bestTitle)
        {
            long bestArea = 0;
            IntPtr foundHwnd = IntPtr.Zero;
            Rectangle foundRect = Rectangle.Empty;
            string foundTitle = "";

            NativeWin32.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
                if (!NativeWin32.IsWindowVisible(hWnd) || NativeWin32.IsIconic(hWnd)) return true;
                if (IsWindowCloaked(hWnd)) return true;
                uint p;
                NativeWin32.GetWindowThreadProcessId(hWnd, out p);
                if (p != targetPid) return true;
                NativeWin32.RECT wr;
                if (!NativeWin32.GetWindowRect(hWnd, out wr)) return true;
                int w = wr.Right - wr.Left;
                int h = wr.Bottom - wr.Top;
                if (w < 300 || h < 220) return true;
                string t = ReadWindowTitle(hWnd);
                // 桌面端「处方左右对照确认台」是本次识别的输出台，不能被当作待采集的 HIS 原始页面。
                if (!string.IsNullOrEmpty(t) && t.IndexOf("处方左右对照确认台", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                long area = (long)w * h;
                if (hWnd == rootOwner) area += 50000;
                if (area > bestArea)
                {
                    bestArea = area;
                    foundHwnd = hWnd;
                    foundRect = new Rectangle(wr.Left, wr.Top, w, h);
                    foundTitle = t;
                }
                return true;
            }, IntPtr.Zero);

            if (foundHwnd != IntPtr.Zero)
            {
                bestHwnd = foundHwnd;
                bestRect = foundRect;
                bestTitle = foundTitle;
            }

            NativeWin32.RECT fr;
            // If no window of the process qualified, the foreground window itself is used when it
            // is at least 260×200. Below that size the ref values stay empty and the caller's
            // desktop-wide search runs.
            if (bestHwnd == IntPtr.Zero && fg != IntPtr.Zero && NativeWin32.GetWindowRect(fg, out fr))
            {
                int w = fr.Right - fr.Left;
                int h = fr.Bottom - fr.Top;
                if (w >= 260 && h >= 200)
                {
                    bestHwnd = fg;
                    bestRect = new Rectangle(fr.Left, fr.Top, w, h);
                    bestTitle = ReadWindowTitle(fg);
                }
            }
        }

        /// <summary>
        /// Asks DWM whether the window is cloaked, as windows on another virtual desktop are even
        /// though they still report visible. A failed call or an exception counts as not cloaked.
        /// </summary>
        private static bool IsWindowCloaked(IntPtr hWnd)
        {
            try
            {
                int cloaked = 0;
                int hr = NativeWin32.DwmGetWindowAttribute(hWnd, NativeWin32.DWMWA_CLOAKED, out cloaked, sizeof(int));
                return hr == 0 && cloaked != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The 256-slot buffer limits titles to 255 characters, so longer ones are cut, and
        /// surrounding whitespace is trimmed.
        /// </summary>
        private static string ReadWindowTitle(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            NativeWin32.GetWindowText(hWnd, sb, 256);
            return sb.ToString().Trim();
        }
    }
}
