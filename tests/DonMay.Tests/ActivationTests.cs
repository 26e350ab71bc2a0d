/*
 * Tests the licence activation flow: the dialog's DoActivate with a blank code and with a refused
 * code, License.Call when no server answers, and EnsureActivated with a saved code while offline.
 * Each test sets DONMAY_API to a free loopback port where either the Python licence server from
 * the stubs folder is started or nothing listens. Private members of LicenseForm are reached
 * through reflection. Dispose clears the variable and deletes the saved licence folder, so no test
 * sees state left by another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DonMay.Tests
{
    // Activation against the licence server's stand-in (stubs/licence_server.py), or against a
    // loopback port that nothing listens on, chosen through DONMAY_API.
    public class ActivationTests : IDisposable
    {
        /// <summary>
        /// Folder where the saved code is kept; the offline test writes ma.txt here and Dispose
        /// removes the whole folder.
        /// </summary>
        static readonly string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DonMayTalreTia");

        public void Dispose()
        {
            // Clearing the variable sends later code back to its default address instead of a port
            // from a finished test.
            Environment.SetEnvironmentVariable("DONMAY_API", null);
            if (Directory.Exists(saved)) Directory.Delete(saved, true);
        }

        /// <summary>
        /// Binding to port 0 makes the system choose an unused port, which is read and then
        /// released. The same number serves as a port nothing answers on or as the port handed to
        /// the Python server.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        static void UseServerAt(int port) { Environment.SetEnvironmentVariable("DONMAY_API", "http://127.0.0.1:" + port + "/"); }

        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        static Process StartStandIn(int port)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "licence_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Process p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "licence_server.py") + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
            // Polls about every 100 ms, for up to roughly ten seconds, until a TCP connect
            // succeeds, meaning the script is listening.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return p; } catch (SocketException) { Thread.Sleep(100); }
            }
            // The process is killed before the timeout is thrown so it does not outlive the test.
            p.Kill();
            throw new TimeoutException("the stand-in did not start");
        }

        [Fact]
        public void Activate_checks_an_empty_code_locally_and_shows_the_server_refusal()
        {
            int port = FreePort();
            using (Process server = StartStandIn(port))
            using (LicenseForm f = new LicenseForm())
            {
                try
                {
                    UseServerAt(port);
                    // Reading Handle creates the native window without showing the form, so
                    // results posted back to it can be processed by the DoEvents loop below.
                    IntPtr handle = f.Handle;
                    TextBox box = Field<TextBox>(f, "box"); Label msg = Field<Label>(f, "msg"); Button go = Field<Button>(f, "go");
                    MethodInfo activate = typeof(LicenseForm).GetMethod("DoActivate", BindingFlags.NonPublic | BindingFlags.Instance);

                    // A whitespace-only code counts as empty: the prompt is shown and the button
                    // stays enabled, so no request was started.
                    box.Text = "   ";
                    activate.Invoke(f, null);
                    Assert.Equal("Chị/anh nhập mã vào ô trên nhé.", msg.Text);
                    Assert.True(go.Enabled);

                    box.Text = "DM-1234-ABCD";
                    activate.Invoke(f, null);
                    // The button is disabled right after the call, so the request runs in the
                    // background and re-enables the button when it finishes.
                    Assert.False(go.Enabled);
                    Stopwatch sw = Stopwatch.StartNew();
                    // Pumps window messages for up to 30 seconds so the background result can
                    // reach the form.
                    while (!go.Enabled && sw.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }

                    Assert.True(go.Enabled);
                    Assert.Equal("Mã DM-1234-ABCD không hợp lệ (máy chủ thử không kích hoạt mã nào).", msg.Text);
                    // A refusal leaves the dialog open, and License.Load returns null, so no code
                    // was saved.
                    Assert.NotEqual(DialogResult.OK, f.DialogResult);
                    Assert.Null(License.Load());
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void Call_reports_a_network_error_when_no_server_answers()
        {
            UseServerAt(FreePort());
            bool net;
            // The port has no listener, so the call fails to connect, returns the connection
            // message and sets net to true.
            Assert.Equal("Không kết nối được máy chủ. Kiểm tra mạng Internet rồi thử lại.", License.Call("DM-1234-ABCD", "check", out net));
            Assert.True(net);
        }

        [Fact]
        public async Task EnsureActivated_accepts_a_saved_code_checked_two_days_ago_while_offline()
        {
            UseServerAt(FreePort());
            Directory.CreateDirectory(saved);
            // The saved line is the code, a bar, and the UTC ticks of the last check, here two
            // days old.
            File.WriteAllText(Path.Combine(saved, "ma.txt"), "DM-1234-ABCD|" + DateTime.UtcNow.AddDays(-2).Ticks);

            // Run on a pool thread so that, if a dialog opens, it cannot block the test thread;
            // the test waits at most 30 seconds.
            Task<bool> check = Task.Run(() => License.EnsureActivated());
            bool accepted = await Task.WhenAny(check, Task.Delay(30000)) == check;
            // A dialog that opened is closed, so the failure is reported rather than left waiting.
            if (!accepted) foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) open.BeginInvoke((Action)open.Close);
            Assert.True(accepted, "the activation dialog opened");
            Assert.True(await check);
        }
    }
}
