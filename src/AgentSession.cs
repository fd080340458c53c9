/*
 * Keeps the agent's server address, login tokens, tenant and user details, and its print-watch,
 * forwarding and virtual-printer settings in one object. SessionStore reads and writes that object
 * as encrypted JSON. Load always hands back a usable session, and any failure yields the defaults.
 * EvbeVoApi.Login fills the login fields and calls Save, while ClearAuth wipes them and saves
 * straight away, so the file follows memory only when one of these is called.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PriteTro
{
    /// <summary>
    /// 本地会话：服务器地址 + 登录令牌 + 打印监听配置，
    /// 均使用 Windows DPAPI（CurrentUser 范围）加密后保存到 %LocalAppData%。
    /// </summary>
    public class AgentSession
    {
        public string ServerUrl = "https://his-cloud.example";
        public string Token = "";
        public string RefreshToken = "";
        public long TenantId;
        public string TenantName = "";
        public string Nickname = "";
        public string Phone = "";
        public string WatchFolder = "";
        public bool WatchEnabled = true;
        public string MonitoredPrinterName = "";   // 监听的厂商虚拟打印机名称
        public string ForwardPrinterName = "";     // 静默转发到的真实打印机名称
        public bool AutoForwardPrint;              // 是否自动转发真实打印
        public bool AutoOpenBrowser = true;
        public bool AutoUpdateEnabled = true;      // 启动时静默检查并安装新版本
        public bool VirtualPrinterEnabled;         // 已创建易宠透传虚拟打印机
        public bool VirtualPrinterSetAsDefault;    // 虚拟打印机同时设为系统默认
        public string OriginalDefaultPrinterName = ""; // 创建虚拟打印机前的系统默认打印机
        public int PillX = -99999;
        public int PillY = -99999;
    }

    /// <summary>最近一条识别记录，用于 UI 状态面板展示。</summary>
    public class RecentCaptureInfo
    {
        public string PetName = "";
        public string Summary = "";
        public string TimeText = "";
        public string DraftId = "";
    }

    /// <summary>会话加解密与持久化。</summary>
    public static class SessionStore
    {
        private static readonly string DirPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriteTro");

        private static readonly string FilePath = System.IO.Path.Combine(DirPath, "session.dat");

        /// <summary>
        /// The defaults are built first so that every failure path can return them; the default
        /// watch folder sits under the user profile. Any exception while reading, decrypting (for
        /// example a file written by another Windows user) or deserializing is swallowed, and the
        /// defaults come back. Fields absent from the stored JSON keep their initializer values,
        /// and an empty ServerUrl or WatchFolder is replaced by the default.
        /// </summary>
        public static AgentSession Load()
        {
            var def = new AgentSession();
            def.WatchFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "EvbeVoPrintWatch");
            try
            {
                if (!System.IO.File.Exists(FilePath)) return def;
                byte[] data = System.IO.File.ReadAllBytes(FilePath);
                byte[] plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                var ser = new JavaScriptSerializer();
                AgentSession s = ser.Deserialize<AgentSession>(json);
                if (s != null)
                {
                    if (string.IsNullOrEmpty(s.ServerUrl)) s.ServerUrl = def.ServerUrl;
                    if (string.IsNullOrEmpty(s.WatchFolder)) s.WatchFolder = def.WatchFolder;
                    return s;
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Serializes every public field to JSON, encrypts it for the current Windows user and
        /// overwrites session.dat, creating the folder first if needed. Errors are swallowed, so
        /// the caller is never told that a save failed.
        /// </summary>
        public static void Save(AgentSession session)
        {
            try
            {
                if (!System.IO.Directory.Exists(DirPath)) System.IO.Directory.CreateDirectory(DirPath);
                var ser = new JavaScriptSerializer();
                string json = ser.Serialize(session);
                byte[] plain = Encoding.UTF8.GetBytes(json);
                byte[] cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                System.IO.File.WriteAllBytes(FilePath, cipher);
            }
            catch { }
        }

        /// <summary>
        /// Wipes only the login-derived fields. ServerUrl, Phone and all printer and UI settings
        /// survive for the next login, and the result is persisted at once.
        /// </summary>
        public static void ClearAuth(AgentSession session)
        {
            session.Token = "";
            session.RefreshToken = "";
            session.TenantId = 0;
            session.TenantName = "";
            session.Nickname = "";
            Save(session);
        }
    }
}
