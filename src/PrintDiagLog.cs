using System;
using System.IO;
using System.Text;

namespace PriteTro
{
    /// <summary>
    /// 打印诊断日志：%LocalAppData%\PriteTro\print-diag.log，一行一条。
    /// Written by the CLI commands (which may run in a second, elevated process) and the
    /// self-test, so a support call can read what happened. Logging must never break the caller.
    /// </summary>
    public static class PrintDiagLog
    {
        private static readonly object Gate = new object();

        // Above this size the log is moved to print-diag.log.1 (one old file kept), so it cannot
        // grow without bound on a clinic PC that runs for years.
        private const long MaxBytes = 1024 * 1024;

        /// <summary>Appends "yyyy-MM-dd HH:mm:ss [tag] message" as one line. Never throws.</summary>
        public static void Write(string tag, string message)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PriteTro");
                string file = Path.Combine(dir, "print-diag.log");
                // 换行压成空格，保证一条记录只占一行。
                string text = (message ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + (tag ?? "") + "] " + text + Environment.NewLine;
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    try
                    {
                        var fi = new FileInfo(file);
                        if (fi.Exists && fi.Length > MaxBytes)
                        {
                            string old = file + ".1";
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(file, old);
                        }
                    }
                    catch { }
                    File.AppendAllText(file, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
