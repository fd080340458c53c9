/*
 * Tests the agent's self-update in two parts. CheckAndStage runs against a local HttpListener that
 * serves a manifest and a download whose hash disagrees. ApplyUpdate runs on temp files with a
 * freshly compiled program as the staged build, and the test checks both the copied bytes and that
 * the copy is started.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using PriteTro;
using Xunit;

namespace PriteTro.Tests
{
    public class AgentAutoUpdaterTests
    {
        // (a) The manifest names a newer version, but the file served does not have its SHA-256:
        // the check fails, and neither the staged exe nor the partial download is left.
        [Fact]
        public void DownloadWithWrongSha256IsRefusedAndNotStaged()
        {
            // A free port for the listener; the manifest embeds the prefix, so its download URL
            // points back to the same server.
            int port = FreePort();
            string prefix = "http://127.0.0.1:" + port + "/";
            byte[] payload = Encoding.ASCII.GetBytes("not the build the manifest describes");
            string manifest = "{\"code\":200,\"data\":{\"version\":\"99.0.0\",\"downloadUrl\":\"" + prefix +
                              "dl/PriteTro-99.0.0.exe\",\"sha256\":\"" + new string('a', 64) + "\"}}";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Thread server = new Thread(() =>
                {
                    try
                    {
                        while (listener.IsListening)
                        {
                            HttpListenerContext ctx = listener.GetContext();
                            // Any path under /dl/ gets the payload and every other path gets the
                            // manifest, so the test does not depend on which path the updater asks
                            // for the manifest.
                            byte[] body = ctx.Request.Url.AbsolutePath.StartsWith("/dl/") ? payload : Encoding.UTF8.GetBytes(manifest);
                            ctx.Response.ContentLength64 = body.Length;
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { } // listener stopped
                });
                // Background, so a GetContext still waiting never keeps the test process alive.
                server.IsBackground = true;
                server.Start();

                AgentSession session = new AgentSession();
                session.ServerUrl = prefix;
                session.Token = "test-token";
                string version, staged;
                string error = AgentAutoUpdater.CheckAndStage(session, out version, out staged);

                Assert.NotNull(error);
                Assert.Contains("SHA-256", error);
                Assert.Null(staged);
                // Both the staged location and the partial ".download" file must be absent after
                // the failed check.
                Assert.False(File.Exists(AgentAutoUpdater.StagedExePath));
                Assert.False(File.Exists(AgentAutoUpdater.StagedExePath + ".download"));
                listener.Stop();
            }
        }

        // (b) Apply with a target process already gone: the target file gets the staged bytes and
        // is started with --updated-from. The "staged exe" here is a tiny program that writes its
        // arguments next to itself, so its start can be seen.
        [Fact]
        public void ApplyCopiesOverTargetAndStartsIt()
        {
            // A unique temp folder keeps repeated or parallel runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "pritetro-apply-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "update"));
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            string staged = Path.Combine(dir, "update", "PriteTro.exe");
            string target = Path.Combine(dir, "app", "PriteTro.exe");
            string marker = Path.Combine(dir, "app", "ran.txt");
            File.WriteAllText(target, "old build");

            using (CSharpCodeProvider csc = new CSharpCodeProvider())
            {
                CompilerParameters cp = new CompilerParameters();
                cp.GenerateExecutable = true;
                cp.OutputAssembly = staged;
                // The compiled program writes its arguments to ran.txt in its own BaseDirectory.
                // After the copy it runs from app, so a marker there shows that the target, not
                // the staged file, was started.
                CompilerResults cr = csc.CompileAssemblyFromSource(cp,
                    "class P { static void Main(string[] a) { System.IO.File.WriteAllText(" +
                    "System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"ran.txt\"), string.Join(\" \", a)); } }");
                Assert.False(cr.Errors.HasErrors, "tiny program did not compile");
            }

            Assert.True(AgentAutoUpdater.ApplyUpdate(0, target, "2.3.0", staged));
            Assert.Equal(File.ReadAllBytes(staged), File.ReadAllBytes(target));

            // Waits up to 100 x 100 ms = 10 s for the started process to create the marker.
            for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(marker), "the replaced target was not started");
            // The marker can exist before its text is written, so a short pause comes before
            // reading it.
            Thread.Sleep(200);
            Assert.Equal("--updated-from=2.3.0", File.ReadAllText(marker).Trim());
            // Cleanup failures are ignored, for example while the started program still holds a
            // file.
            try { Directory.Delete(dir, true); } catch { }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released
            // for the HttpListener.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
