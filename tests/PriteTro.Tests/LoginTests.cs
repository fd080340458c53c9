/*
 * Drives the app's start-up argument routing and the login window through reflection: private
 * fields are filled and read by name, and the protected Click and KeyDown handlers are invoked
 * directly. Login results are read from the form's DialogResult and its _errorMessage field while
 * the test pumps messages. A raw TCP listener that never answers checks that a repeated Enter
 * sends one request and that closing the window mid-request is survived.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PriteTro.Tests
{
    /// <summary>The start's CLI routing and the login window against the cloud stand-in.</summary>
    public class LoginTests
    {
        /// <summary>
        /// Loopback address where the login server used by these tests is expected to listen.
        /// </summary>
        private const string Server = "http://127.0.0.1:18080";

        [Fact]
        public void StartRoutesOnlyCommandsAwayFromTheWindows()
        {
            // -1 means no command was handled, so start-up goes on to the windows.
            Assert.Equal(-1, VirtualPrinterManager.HandleCliArgsIfPresent(new string[0]));
            string[] restarted = { "--updated-from=\"2.2.0\"" };
            Assert.Equal(-1, VirtualPrinterManager.HandleCliArgsIfPresent(restarted));
            // The quotes around the version are stripped: "\"2.2.0\"" yields 2.2.0.
            Assert.Equal("2.2.0", VirtualPrinterManager.ExtractUpdatedFromVersionArg(restarted));
        }

        [Fact]
        public void LoginSavesTheSessionAndClosesTheWindow()
        {
            AgentSession session = new AgentSession();
            string error;
            Assert.Equal(DialogResult.OK, RunLogin(session, Server, "13800000000", "demo123", out error));
            Assert.Equal("", error);
            Assert.Equal(Server, session.ServerUrl);
            Assert.False(string.IsNullOrEmpty(session.Token));
            // SessionStore.Load returning the same token shows the login was persisted, not only
            // set on the object.
            Assert.Equal(session.Token, SessionStore.Load().Token);
        }

        /// <summary>
        /// Error cases: an empty phone gets the incomplete-input message, a wrong password gets the
        /// server's error, and a different loopback port gets a message that starts with the
        /// connection-failure prefix.
        /// </summary>
        [Theory]
        [InlineData(Server, "", "demo123", "请输入完整的医院账号手机号和登录密码")]
        [InlineData(Server, "13800000000", "wrong", "手机号或密码错误")]
        [InlineData("http://127.0.0.1:9", "13800000000", "demo123", "连接失败：")]
        public void LoginErrorsShowInTheErrorBar(string server, string phone, string password, string expected)
        {
            AgentSession session = new AgentSession();
            string error;
            Assert.NotEqual(DialogResult.OK, RunLogin(session, server, phone, password, out error));
            Assert.StartsWith(expected, error);
            // A failed login leaves the session's token empty.
            Assert.Equal("", session.Token);
        }

        // Enter pressed again while a login runs sends no second request, and a window closed
        // before the answer arrives leaves the process running.
        [Fact]
        public void LoginRunsOnceAndSurvivesTheWindowClosing()
        {
            // Port 0 gives a free port. Every accepted connection is counted and then held open on
            // the thread pool until answer is set, so the login stays in flight.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int requests = 0;
            ManualResetEvent answer = new ManualResetEvent(false);
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Interlocked.Increment(ref requests);
                        ThreadPool.QueueUserWorkItem(delegate { answer.WaitOne(); client.Close(); });
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            try
            {
                LoginForm form = new LoginForm(new AgentSession());
                form.Show();
                Field<ModernTextBox>(form, "_boxServer").InputText = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                Field<ModernTextBox>(form, "_boxPhone").InputText = "13800000000";
                Field<ModernTextBox>(form, "_boxPass").InputText = "demo123";
                // OnKeyDown is protected, so it is reached through reflection and invoked on the
                // password field's inner text box, as a real Return key would be.
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < 2; i++)
                    keyDown.Invoke(Field<ModernTextBox>(form, "_boxPass").InnerBox, new object[] { new KeyEventArgs(Keys.Return) });
                Kit.PumpUntil(() => requests > 0, 10);
                // An extra pump gives a second request, if one were sent, time to arrive before
                // the count is checked.
                Kit.PumpUntil(() => false, 1);
                Assert.Equal(1, requests);

                form.Close();
                // Releasing answer closes the held connection, so the request ends after its
                // window is gone; reaching the assertion means that ending did not bring the
                // process down.
                answer.Set();
                Kit.PumpUntil(() => false, 2);
                Assert.True(form.IsDisposed);
            }
            finally { answer.Set(); listener.Stop(); }
        }

        /// <summary>Types into the window's fields, presses the login button and waits for the answer.</summary>
        private static DialogResult RunLogin(AgentSession session, string server, string phone, string password, out string error)
        {
            using (LoginForm form = new LoginForm(session))
            {
                form.Show();
                Field<ModernTextBox>(form, "_boxServer").InputText = server;
                Field<ModernTextBox>(form, "_boxPhone").InputText = phone;
                Field<ModernTextBox>(form, "_boxPass").InputText = password;
                Field<ModernButton>(form, "_btnLogin").PerformClickForTest();
                DateTime until = DateTime.Now.AddSeconds(20);
                // Keeps waiting while the button is disabled (login running) or no error has been
                // shown. It stops on OK, on an error with the button enabled again, or after 20 s.
                while (DateTime.Now < until && form.DialogResult != DialogResult.OK
                    && (!Field<ModernButton>(form, "_btnLogin").Enabled || Field<string>(form, "_errorMessage") == ""))
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                error = Field<string>(form, "_errorMessage");
                // The using block disposes the form after its result is read.
                return form.DialogResult;
            }
        }

        internal static T Field<T>(object target, string name)
        {
            // Reads a non-public instance field declared on the runtime type; a wrong name makes
            // GetField return null, and GetValue then throws.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
    }

    internal static class ControlClickExtensions
    {
        /// <summary>Raises Click as a mouse click on the control would.</summary>
        public static void PerformClickForTest(this Control control)
        {
            // Invoking the virtual OnClick through reflection still runs a control's override, so
            // Click handlers fire as they would for a mouse click.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }
    }
}
