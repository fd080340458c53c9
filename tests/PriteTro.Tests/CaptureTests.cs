using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using PriteTro;
using Xunit;

namespace PriteTro.Tests
{
    public class CaptureTests
    {
        // Snip: the overlay, shown as the pill shows it, covers the virtual screen; a drag of 20 px
        // or more (here up and to the left) returns exactly that area of the screenshot, a smaller
        // drag or a right click cancels with no bitmap.
        [Fact]
        public void SnipOverlayCoversScreenAndReturnsDraggedArea()
        {
            Rectangle vs = SystemInformation.VirtualScreen;
            using (Bitmap full = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(full))
                using (Bitmap rx = Kit.Prescription()) { g.Clear(Color.White); g.DrawImage(rx, 100, 80); }

                Bitmap crop;
                Assert.Equal(DialogResult.OK, Snip(full, MouseButtons.Left, new Point(400, 300), new Point(140, 120), out crop));
                using (crop)
                {
                    Assert.Equal(new Size(260, 180), crop.Size);
                    AssertShows(full, new Point(140, 120), crop);
                }
                Assert.Equal(DialogResult.Cancel, Snip(full, MouseButtons.Left, new Point(140, 120), new Point(400, 139), out crop));
                Assert.Null(crop);
                Assert.Equal(DialogResult.Cancel, Snip(full, MouseButtons.Right, new Point(140, 120), new Point(400, 300), out crop));
                Assert.Null(crop);
            }
        }

        // HIS window capture, called as the pill calls it: on this desktop (no foreign windows) the
        // shot is the primary screen, so it holds the "HIS window" shown there, with a title.
        [Fact]
        public void WindowCaptureHoldsTheWindowOnScreen()
        {
            using (Bitmap rx = Kit.Prescription())
            using (Kit.ShowOnScreen(rx))
            {
                SmartWindowCapturer.WindowShot shot = SmartWindowCapturer.CaptureActiveHisWindow(Process.GetCurrentProcess().Id);
                Assert.NotNull(shot);
                using (shot.Image)
                {
                    AssertShows(shot.Image, Point.Empty, rx);
                    Assert.False(string.IsNullOrEmpty(shot.WindowTitle));
                }
            }
        }

        /// <summary>Shows the overlay modally and drags in it from one client point to another.</summary>
        private static DialogResult Snip(Bitmap full, MouseButtons button, Point from, Point to, out Bitmap captured)
        {
            using (SnipOverlayForm overlay = new SnipOverlayForm(full))
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 })
            {
                Rectangle shownAt = Rectangle.Empty;
                t.Tick += delegate
                {
                    t.Stop();
                    shownAt = overlay.Bounds;
                    Kit.Priv(overlay, "OnMouseDown", new MouseEventArgs(button, 1, from.X, from.Y, 0));
                    Kit.Priv(overlay, "OnMouseMove", new MouseEventArgs(button, 0, to.X, to.Y, 0));
                    Kit.Priv(overlay, "OnMouseUp", new MouseEventArgs(button, 1, to.X, to.Y, 0));
                };
                t.Start();
                DialogResult result = overlay.ShowDialog();
                Assert.Equal(SystemInformation.VirtualScreen, shownAt);
                captured = overlay.CapturedBitmap;
                return result;
            }
        }

        /// <summary>Every pixel of part stands in whole at the given place.</summary>
        private static void AssertShows(Bitmap whole, Point at, Bitmap part)
        {
            for (int y = 0; y < part.Height; y++)
                for (int x = 0; x < part.Width; x++)
                    Assert.Equal(part.GetPixel(x, y).ToArgb(), whole.GetPixel(at.X + x, at.Y + y).ToArgb());
        }
    }
}
