using System;
using System.IO;
using System.Text;

namespace PriteTro
{
    /// <summary>
    /// 打印诊断日志：%LocalAppData%\PriteTro\print-diag.log，一行一条。
    /// Written by the CLI commands (which may run in a second, elevated process), the self-test,
    /// the updater and the forward, so a support call can read what happened.
    /// </summary>
    public static class PrintDiagLog
    {
        private static readonly object Gate = new object();

        /// <summary>Appends "yyyy-MM-dd HH:mm:ss [tag] message" as one line. Never throws.</summary>
        public static void Write(string tag, string message)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PriteTro");
                // 换行压成空格，保证一条记录只占一行。
                string text = (message ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " + text + Environment.NewLine;
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "print-diag.log"), line, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
