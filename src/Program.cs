using System;
using System.Windows.Forms;

namespace PriteTro
{
    static class Program
    {
        /// <summary>
        /// 入口：先走命令行路由（提权安装/卸载、自检、升级）；否则加载会话，未登录先弹登录窗，再常驻悬浮球。
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            int cliExit = VirtualPrinterManager.HandleCliArgsIfPresent(args);
            if (cliExit >= 0) return cliExit;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AgentSession session = SessionStore.Load();
            if (string.IsNullOrEmpty(session.Token))
            {
                using (LoginForm login = new LoginForm(session))
                {
                    // 关闭登录窗即退出程序
                    if (login.ShowDialog() != DialogResult.OK) return 0;
                }
            }

            Application.Run(new FloatingPillForm(session, VirtualPrinterManager.ExtractUpdatedFromVersionArg(args)));
            return 0;
        }
    }
}
