using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("PriteTro.Tests")]

namespace PriteTro
{
    /// <summary>
    /// Self-update. The check asks the update manifest, downloads a newer build to
    /// %LocalAppData%\PriteTro\update and keeps it only when its SHA-256 matches; then the staged
    /// exe is started with --apply-update and this program exits. The staged exe waits for this
    /// process to end, copies itself over the installed exe and starts it with --updated-from.
    /// </summary>
    public static class AgentAutoUpdater
    {
        private const string TAG = "UPDATE";
        private static int _busy; // 1 while a check runs; a second click is ignored

        /// <summary>Where a verified download is kept: %LocalAppData%\PriteTro\update\PriteTro.exe.</summary>
        internal static string StagedExePath => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PriteTro", "update", "PriteTro.exe");

        /// <summary>
        /// Returns at once; the work runs on a background thread. Outcomes come back to the UI
        /// thread through owner.BeginInvoke. silent shows no toast, but a verified update is
        /// still applied.
        /// </summary>
        public static void CheckForUpdatesAsync(Form owner, AgentSession session, bool silent)
        {
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) { PrintDiagLog.Write(TAG, "check already running, skipped"); return; }
            string targetExe = Application.ExecutablePath; // 当前正在运行的 exe，即被替换的目标
            Thread t = new Thread(() =>
            {
                try { RunCheck(owner, session, silent, targetExe); }
                catch (Exception ex) { PrintDiagLog.Write(TAG, "unexpected: " + ex); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            });
            t.IsBackground = true;
            t.Name = "AgentAutoUpdater";
            t.Start();
        }

        private static void RunCheck(Form owner, AgentSession session, bool silent, string targetExe)
        {
            string current = CurrentVersion().ToString(3);
            string newVersion = null, staged = null, error;
            PrintDiagLog.Write(TAG, "check (silent=" + silent + "), running v" + current);
            try { error = CheckAndStage(session, out newVersion, out staged); }
            catch (WebException wex) { error = "网络请求失败：" + wex.Message; }
            catch (Exception ex) { error = "更新失败：" + ex.Message; }

            if (error == null && staged != null)
            {
                try
                {
                    int pid;
                    using (Process me = Process.GetCurrentProcess()) pid = me.Id;
                    StartExe(staged, "--apply-update --target-pid=" + pid + " --target-exe=\"" + targetExe + "\" --from-version=" + current);
                }
                catch (Exception ex) { error = "无法启动更新程序：" + ex.Message; }
            }

            if (error != null)
            {
                PrintDiagLog.Write(TAG, "failed: " + error);
                if (!silent) OnUi(owner, () => ToastBannerForm.ShowToast("检查更新失败", error, Theme2026.Danger));
                return;
            }
            if (staged == null)
            {
                PrintDiagLog.Write(TAG, "up to date");
                if (!silent) OnUi(owner, () => ToastBannerForm.ShowToast("已是最新版本", "当前版本 v" + current + " 已是最新，无需更新", Theme2026.Emerald));
                return;
            }
            OnUi(owner, () =>
            {
                if (!silent) ToastBannerForm.ShowToast("正在更新到 v" + newVersion, "新版本已下载并校验，程序将自动重启", Theme2026.TealStart);
                // 稍等片刻让提示可见，再退出，让更新进程替换 exe
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = silent ? 100 : 1500;
                timer.Tick += (s, e) => { timer.Stop(); timer.Dispose(); PrintDiagLog.Write(TAG, "exiting for update"); Application.Exit(); };
                timer.Start();
            });
        }

        /// <summary>
        /// The synchronous part of the check (internal for the tests). Returns null on success (stagedExe is null when the
        /// running version is current) or a user-facing reason. Network errors propagate.
        /// </summary>
        internal static string CheckAndStage(AgentSession session, out string newVersion, out string stagedExe)
        {
            newVersion = null; stagedExe = null;
            string baseUrl = EvbeVoApi.NormalizeBaseUrl(session.ServerUrl);
            HttpWebRequest req = CreateRequest(baseUrl + "/api/v1/agent/update/latest", 15000);
            req.Headers["Authorization"] = "Bearer " + session.Token;
            Dictionary<string, object> resp = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ReadResponseText(req));
            string code = Str(resp, "code");
            if (code == "401") return "登录已过期，请重新登录";
            if (code != "200") return Str(resp, "message") ?? ("服务器返回异常 (code " + (code ?? "-") + ")");
            Dictionary<string, object> data = resp.ContainsKey("data") ? resp["data"] as Dictionary<string, object> : null;
            string ver = Str(data, "version"), url = Str(data, "downloadUrl"), sha = Str(data, "sha256");
            Version latest;
            if (!Version.TryParse(ver ?? "", out latest)) return "更新信息缺少有效的版本号";
            PrintDiagLog.Write(TAG, "manifest v" + ver + " url=" + url + " sha256=" + sha);
            if (Full(latest) <= Full(CurrentVersion())) return null;
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(sha)) return "更新信息缺少下载地址或 SHA-256";
            if (url.StartsWith("/")) url = baseUrl + url;

            string staged = StagedExePath, part = staged + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            TryDelete(part);
            if (File.Exists(staged)) File.Delete(staged); // 旧的暂存包先清掉；删不掉（仍在运行）即报错
            HttpWebRequest dl = CreateRequest(url, 120000);
            try
            {
                using (HttpWebResponse r = (HttpWebResponse)dl.GetResponse())
                using (Stream s = r.GetResponseStream())
                using (FileStream fs = File.Create(part)) s.CopyTo(fs);
            }
            catch { TryDelete(part); throw; }

            string actual = Sha256Hex(part);
            if (!string.Equals(actual, sha.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                PrintDiagLog.Write(TAG, "refused: expected sha256 " + sha + ", got " + actual);
                return "更新包 SHA-256 校验不一致，已丢弃下载";
            }
            File.Move(part, staged);
            PrintDiagLog.Write(TAG, "staged v" + ver + " at " + staged + " (sha256 ok)");
            newVersion = ver; stagedExe = staged;
            return null;
        }

        /// <summary>--apply-update: run from the staged exe. Returns true once the target is replaced and started.</summary>
        public static bool ApplyUpdateInternal(int targetPid, string targetExe, string fromVersion)
        {
            return ApplyUpdate(targetPid, targetExe, fromVersion, SelfExePath());
        }

        internal static bool ApplyUpdate(int targetPid, string targetExe, string fromVersion, string sourceExe)
        {
            PrintDiagLog.Write(TAG, "apply: pid=" + targetPid + " target=" + targetExe + " from=" + fromVersion + " source=" + sourceExe);
            if (string.IsNullOrEmpty(targetExe)) { PrintDiagLog.Write(TAG, "apply: no --target-exe"); return false; }
            WaitForTargetExit(targetPid);
            bool copied;
            try { copied = CopyWithRetries(sourceExe, targetExe); }
            catch (UnauthorizedAccessException ex)
            {
                // 安装目录无写权限（如 Program Files）：走管理员提权复制
                PrintDiagLog.Write(TAG, "access denied (" + ex.Message + "), elevating");
                string msg;
                copied = VirtualPrinterManager.RunElevatedCli("--elevated-copy --target-exe=\"" + targetExe + "\"", out msg);
                PrintDiagLog.Write(TAG, "elevated copy: " + (copied ? "OK " : "ERR ") + msg);
            }
            catch (Exception ex) { PrintDiagLog.Write(TAG, "copy failed: " + ex.Message); copied = false; }
            if (!copied) return false;
            try { StartExe(targetExe, "--updated-from=" + fromVersion); return true; }
            catch (Exception ex) { PrintDiagLog.Write(TAG, "restart failed: " + ex.Message); return false; }
        }

        /// <summary>--elevated-copy: only copies this (staged) exe over targetExe.</summary>
        public static bool CopyStagedOverTargetOnly(string targetExe)
        {
            try
            {
                bool ok = !string.IsNullOrEmpty(targetExe) && CopyWithRetries(SelfExePath(), targetExe);
                PrintDiagLog.Write(TAG, "elevated-copy to " + targetExe + ": " + (ok ? "OK" : "ERR"));
                return ok;
            }
            catch (Exception ex) { PrintDiagLog.Write(TAG, "elevated-copy failed: " + ex.Message); return false; }
        }

        // ===================== 内部工具 =====================

        private static void WaitForTargetExit(int pid)
        {
            if (pid <= 0) return;
            Process p;
            try { p = Process.GetProcessById(pid); }
            catch (ArgumentException) { PrintDiagLog.Write(TAG, "target " + pid + " already ended"); return; }
            using (p)
            {
                PrintDiagLog.Write(TAG, "target " + pid + (WaitGone(p, pid, 30000) ? " ended" : " still running after 30 s"));
            }
        }

        /// <summary>
        /// Polls rather than WaitForExit: Mono's WaitForExit returns false at once for a process
        /// this one did not start.
        /// </summary>
        private static bool WaitGone(Process p, int pid, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                try { p.Refresh(); if (p.HasExited) return true; } catch (InvalidOperationException) { }
                try { using (Process.GetProcessById(pid)) { } } catch (ArgumentException) { return true; }
                if (sw.ElapsedMilliseconds >= timeoutMs) return false;
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// A locked file (IOException) is retried for about 10 s. UnauthorizedAccessException is
        /// not retried: it is thrown to the caller, which elevates.
        /// </summary>
        private static bool CopyWithRetries(string source, string target)
        {
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 1; ; i++)
            {
                try { File.Copy(source, target, true); PrintDiagLog.Write(TAG, "copied " + source + " -> " + target); return true; }
                catch (IOException ex)
                {
                    PrintDiagLog.Write(TAG, "copy attempt " + i + ": " + ex.Message);
                    if (i >= 20) return false;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// UseShellExecute off: on Windows the exe is started directly; under Mono a managed .exe
        /// is run by Mono itself.
        /// </summary>
        private static void StartExe(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            using (Process.Start(psi)) { }
            PrintDiagLog.Write(TAG, "started " + exe + " " + args);
        }

        /// <summary>The running exe's own file (under Mono: the .exe Mono was started with).</summary>
        private static string SelfExePath()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            return entry != null && !string.IsNullOrEmpty(entry.Location) ? entry.Location : Application.ExecutablePath;
        }

        private static Version CurrentVersion() => typeof(AgentAutoUpdater).Assembly.GetName().Version;

        /// <summary>2.4.0 and 2.4.0.0 compare equal (a missing part is -1 in System.Version).</summary>
        private static Version Full(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        private static void OnUi(Form owner, Action a)
        {
            try
            {
                if (owner != null && !owner.IsDisposed && owner.IsHandleCreated) owner.BeginInvoke(a);
                else PrintDiagLog.Write(TAG, "no UI window to report to");
            }
            catch (Exception ex) { PrintDiagLog.Write(TAG, "BeginInvoke: " + ex.Message); }
        }

        /// <summary>As EvbeVoApi.CreateFastRequest: no proxy, one timeout for connect and for each read.</summary>
        private static HttpWebRequest CreateRequest(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = null;
            req.Timeout = req.ReadWriteTimeout = timeoutMs;
            return req;
        }

        /// <summary>Like EvbeVoApi: a 4xx/5xx body is still read (the reason is in it).</summary>
        private static string ReadResponseText(HttpWebRequest req)
        {
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
            }
            catch (WebException wex)
            {
                if (wex.Response == null) throw;
                using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
            }
        }

        private static string Sha256Hex(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        private static string Str(Dictionary<string, object> dict, string key) =>
            dict != null && dict.ContainsKey(key) && dict[key] != null ? Convert.ToString(dict[key], System.Globalization.CultureInfo.InvariantCulture) : null;

        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }
}
