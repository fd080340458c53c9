using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PriteTro;
using Xunit;

namespace PriteTro.Tests
{
    /// <summary>Shared by the pill and print-watch tests: a logged-in session, the shown pill, a bounded
    /// message pump, the one reflection helper, a drawn prescription and small shell calls.</summary>
    internal static class Kit
    {
        public const string Server = "http://127.0.0.1:18080";
        public static readonly string DraftsDir = Environment.GetEnvironmentVariable("PRITETRO_DATA") ?? "/tmp/pritetro-server";
        private static readonly Random Rng = new Random();

        public static AgentSession LoggedIn(bool watch)
        {
            AgentSession s = new AgentSession();
            Assert.Null(EvbeVoApi.Login(s, Server, "13800000000", "demo123"));
            s.AutoUpdateEnabled = s.AutoOpenBrowser = false; s.WatchEnabled = watch;
            return s;
        }

        public static FloatingPillForm ShowPill(AgentSession s)
        {
            FloatingPillForm f = new FloatingPillForm(s, "");
            f.Show();
            Assert.True(PumpUntil(() => f.Visible && f.IsHandleCreated, 10), "the pill did not show");
            return f;
        }

        public static bool PumpUntil(Func<bool> done, double seconds)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(20))
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
            }
            return true;
        }

        /// <summary>Reads (no args) or writes (one arg) a private field of the form, else calls its private method.</summary>
        public static object Priv(Form f, string name, params object[] args)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = f.GetType().GetField(name, any);
            if (field == null) return f.GetType().GetMethod(name, any).Invoke(f, args);
            if (args.Length == 1) field.SetValue(f, args[0]);
            return field.GetValue(f);
        }

        public static RecentCaptureInfo Recent(FloatingPillForm f) { return (RecentCaptureInfo)Priv(f, "_recent"); }

        /// <summary>A typed prescription; one random pixel keeps the stand-in from calling it a duplicate.</summary>
        public static Bitmap Prescription()
        {
            Bitmap b = new Bitmap(900, 360);
            using (Graphics g = Graphics.FromImage(b))
            using (Font font = new Font("Noto Sans CJK SC", 28, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                string[] lines = { "宠物名：豆豆", "1. 阿莫西林克拉维酸钾片 50mg 口服", "2. 美洛昔康注射液 0.2ml 皮下注射", "3. 0.9%氯化钠注射液 100ml 静滴" };
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 40, 30 + 76 * i);
            }
            lock (Rng) b.SetPixel(Rng.Next(880, 900), Rng.Next(340, 360), Color.FromArgb(Rng.Next(200, 250), Rng.Next(200, 250), Rng.Next(200, 250)));
            return b;
        }

        public static string PrescriptionPng()
        {
            string png = Path.Combine(Path.GetTempPath(), "rx_" + Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap b = Prescription()) b.Save(png, ImageFormat.Png);
            return png;
        }

        /// <summary>The "HIS window": a white top-most window over the primary screen with the bitmap at 0,0.</summary>
        public static Form ShowOnScreen(Bitmap bmp)
        {
            Form w = new Form { FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false, BackColor = Color.White,
                StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.Bounds, BackgroundImage = bmp, BackgroundImageLayout = ImageLayout.None };
            w.Show();
            PumpUntil(() => false, 0.5);
            return w;
        }

        /// <summary>Points $BROWSER (which xdg-open honours) at a script appending its arguments to the returned file.</summary>
        public static string RecordBrowser()
        {
            string log = Path.Combine(Path.GetTempPath(), "browser_" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(log + ".sh", "#!/bin/sh\necho \"$@\" >> " + log + "\n");
            Run("chmod", "+x " + log + ".sh");
            Environment.SetEnvironmentVariable("BROWSER", log + ".sh");
            return log;
        }

        public static string ReadAll(string path) { try { return File.ReadAllText(path); } catch (IOException) { return ""; } }

        public static string Run(string cmd, string args, bool check = true)
        {
            using (Process p = Process.Start(new ProcessStartInfo(cmd, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(20000), cmd + " hung");
                Assert.True(!check || p.ExitCode == 0, cmd + " " + args + ": " + output);
                return output;
            }
        }

        /// <summary>Prints a small file with lp under the title; returns the CUPS job id (to cancel it).</summary>
        public static string Lp(string queue, string title)
        {
            string file = Path.Combine(Path.GetTempPath(), "job_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "处方 " + title + "\n");
            Match m = Regex.Match(Run("lp", "-d " + queue + " -t " + title + " " + file), @"request id is (\S+)");
            Assert.True(m.Success, "lp gave no job id");
            return m.Groups[1].Value;
        }
    }

    public class FloatingPillFormTests
    {
        // Upload: the confirm desk opens for the new draft, the recent card fills once recognition
        // ends; the same image again is a duplicate (amber toast) and makes no new recent card.
        [Fact]
        public void UploadFillsRecentCardOpensDraftAndRefusesDuplicate()
        {
            string browser = Kit.RecordBrowser(), png = Kit.PrescriptionPng();
            AgentSession s = Kit.LoggedIn(false); s.AutoOpenBrowser = true;
            using (FloatingPillForm f = Kit.ShowPill(s))
            {
                Kit.Priv(f, "UploadImageFile", png);
                Assert.True(Kit.PumpUntil(() => Kit.Recent(f) != null, 60), "recognition never filled the recent card");
                RecentCaptureInfo r = Kit.Recent(f);
                Assert.Equal("豆豆", r.PetName);
                Assert.Equal("3 条医嘱 · 1 组输液", r.Summary);
                Assert.False(string.IsNullOrEmpty(r.DraftId));
                string desk = Kit.Server + "/his-capture/confirm?draftId=" + r.DraftId;
                Assert.True(Kit.PumpUntil(() => Kit.ReadAll(browser).Contains(desk), 10), "desk not opened: " + Kit.ReadAll(browser));

                Kit.Priv(f, "_recent", (object)null);
                Kit.Priv(f, "UploadImageFile", png);
                Assert.True(Kit.PumpUntil(() => (int)Kit.Priv(f, "_busyCount") == 0, 30), "the second upload never answered");
                Assert.Null(Kit.Recent(f));
            }
        }

        // Expired login: the 401 clears the login (saved too) and brings up the login window. The
        // timer answers that window with OK instead of closing it: a cancelled login calls
        // Application.Exit, which closes every open form of the test process and posts a quit to
        // the runner's message loop; so the pill coming back is what is checked.
        [Fact]
        public void ExpiredLoginClearsAuthAndShowsLoginWindow()
        {
            AgentSession s = Kit.LoggedIn(false); s.Token = "bad";
            bool loginShown = false;
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 })
            using (FloatingPillForm f = Kit.ShowPill(s))
            {
                t.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                        if (open is LoginForm) { loginShown = true; open.DialogResult = DialogResult.OK; break; }
                };
                t.Start();
                Kit.Priv(f, "UploadImageFile", Kit.PrescriptionPng());
                Assert.True(Kit.PumpUntil(() => loginShown && f.Visible, 30), "no login window after the 401");
                Assert.Equal("", s.Token);
                Assert.Equal("", SessionStore.Load().Token);
            }
        }

        [Fact]
        public void ExtractFirstImageFileTakesFirstImageOnly()
        {
            Assert.Equal("b.PNG", FloatingPillForm.ExtractFirstImageFile(new DataObject(DataFormats.FileDrop, new[] { "a.txt", "b.PNG" })));
            Assert.Null(FloatingPillForm.ExtractFirstImageFile(new DataObject(DataFormats.FileDrop, new[] { "a.txt" })));
        }

        // The pill starts where the session says (bottom right when never placed); a drag moves it
        // and saves the place through SessionStore.
        [Fact]
        public void PillPlacedFromSessionAndDragSavesPlace()
        {
            AgentSession s = Kit.LoggedIn(false); s.PillX = 200; s.PillY = 150;
            using (FloatingPillForm f = Kit.ShowPill(s)) Assert.Equal(new Point(200, 150), f.Location);
            s.PillX = s.PillY = -99999;
            using (FloatingPillForm f = Kit.ShowPill(s))
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Assert.True(wa.Contains(f.Bounds) && f.Right > wa.Right - 100 && f.Bottom > wa.Bottom - 200, "not bottom right: " + f.Bounds);

                Point moved = new Point(f.Left - 300, f.Top - 200);
                Cursor.Position = new Point(f.Left + 20, f.Top + 20);
                Kit.Priv(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));
                Cursor.Position = new Point(moved.X + 20, moved.Y + 20);
                Kit.Priv(f, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 20, 20, 0));
                Kit.Priv(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));

                Assert.Equal(moved, f.Location);
                Assert.Equal(moved, new Point(s.PillX, s.PillY));
                AgentSession saved = SessionStore.Load();
                Assert.Equal(moved, new Point(saved.PillX, saved.PillY));
            }
        }

        // The HKCU Run value (Mono keeps HKCU under ~/.mono/registry) is written and read back.
        [Fact]
        public void AutoStartIsWrittenAndReadBack()
        {
            using (FloatingPillForm f = Kit.ShowPill(Kit.LoggedIn(false)))
            {
                Kit.Priv(f, "SetAutoStart", true);
                Assert.True((bool)Kit.Priv(f, "IsAutoStartEnabled"));
                Kit.Priv(f, "SetAutoStart", false);
                Assert.False((bool)Kit.Priv(f, "IsAutoStartEnabled"));
            }
        }

        // Without a draft id the desk's list opens in the default browser.
        [Fact]
        public void OpenConfirmDeskWithoutDraftOpensList()
        {
            string browser = Kit.RecordBrowser();
            using (FloatingPillForm f = Kit.ShowPill(Kit.LoggedIn(false)))
            {
                Kit.Priv(f, "OpenConfirmDesk", "");
                Assert.True(Kit.PumpUntil(() => Kit.ReadAll(browser).Length > 0, 10), "no browser started");
                Assert.Equal(Kit.Server + "/his-capture/confirm", Kit.ReadAll(browser).Trim());
            }
        }
    }
}
