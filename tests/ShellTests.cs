/*
 * Tests the MainForm shell end to end through its visible controls and the saved server.txt. Every
 * form is built, shown and closed on one background STA thread fed by a queue, and each test body
 * runs there through OnUi, so helpers like Until must pump messages themselves. A central server
 * is faked with an HttpListener on a free loopback port that answers the probe path and every
 * other path with chosen statuses. Whether the shell shows central, local or the setup panel is
 * read from the text the web view's inner box holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>Each test drives the real MainForm on the one UI thread, with the app data
    /// folder (XDG_CONFIG_HOME under Mono) in a new temporary folder.</summary>
    public class ShellTests
    {
        /// <summary>
        /// The GUID folder is unique per test instance, and the constructor makes it the config
        /// home, so each test starts with no saved address.
        /// </summary>
        private readonly string _appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "AlneRix POS");
        private string ServerTxt => Path.Combine(_appData, "server.txt");

        public ShellTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(_appData));

        /// <summary>
        /// The folder does not exist yet in a fresh test, so it is created before writing.
        /// </summary>
        private void Save(string url) { Directory.CreateDirectory(_appData); File.WriteAllText(ServerTxt, url); }

        /// <summary>Mono's WinForms posts every continuation to the first UI thread, so all
        /// forms of the run live on this one.</summary>
        private static readonly BlockingCollection<Action> Ui = StartUi();

        /// <summary>
        /// The thread is a background thread so the run can exit while it still waits for work, and
        /// STA is what WinForms needs.
        /// </summary>
        private static BlockingCollection<Action> StartUi()
        {
            var work = new BlockingCollection<Action>();
            // Runs queued actions one at a time in order until the process ends.
            var ui = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        /// <summary>
        /// Blocks the caller until the body has run on the UI thread.
        /// </summary>
        private static void OnUi(Action body)
        {
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            // Any exception, including a failed assertion, is captured here instead of ending the
            // UI thread, then rethrown on the caller with its original stack trace.
            Ui.Add(() => { try { body(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
            done.Wait();
            error?.Throw();
        }

        /// <summary>
        /// The form is closed in finally, so a failed body still ends the form and whatever it
        /// started.
        /// </summary>
        private static void Shell(Action<MainForm> body) =>
            OnUi(() => { using var f = new MainForm(); f.Show(); try { body(f); } finally { f.Close(); } });

        /// <summary>
        /// Polls every 20 ms for up to 20 seconds, about 1000 checks at most.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(20))
            {
                Assert.True(DateTime.Now < end, "timed out");
                // The caller is the UI thread itself, so without pumping messages the shell's
                // posted continuations and timers would never run.
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Searches direct children first, matching type and, when text is given, exact Text, then
        /// recurses into each child in order; null when nothing matches.
        /// </summary>
        private static T Find<T>(Control root, string text = null) where T : Control =>
            root.Controls.OfType<T>().FirstOrDefault(c => text == null || c.Text == text)
            ?? root.Controls.Cast<Control>().Select(c => Find<T>(c, text)).FirstOrDefault(c => c != null);

        /// <summary>
        /// OnKeyDown is protected, so reflection raises the key event as if the control had
        /// received it.
        /// </summary>
        private static void Press(Control c, Keys keys) =>
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(keys) });

        /// <summary>The text the web view shows, or null while it is hidden.</summary>
        private static string Page(MainForm f) { var web = Find<WebView2>(f); return web.Visible ? web.Controls[0].Text : null; }
        /// <summary>
        /// Single throws unless the form has exactly one Panel as a direct child.
        /// </summary>
        private static Panel Setup(MainForm f) => f.Controls.OfType<Panel>().Single();
        /// <summary>
        /// The web view text is the address, a blank line, then the body, and the fake central
        /// server always answers "central".
        /// </summary>
        private static bool ShowsCentral(MainForm f, string url) => Page(f) == url + Environment.NewLine + Environment.NewLine + "central";

        /// <summary>The local server's page, started on the port it is shown from and with the data folder.</summary>
        private bool ShowsLocal(MainForm f) => Regex.IsMatch(Page(f) ?? "",
            @"^http://localhost:(\d+)/\s+<!DOCTYPE[\s\S]*Port \1<[\s\S]*Data folder " + Regex.Escape(Path.Combine(_appData, "data")));

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is released again, so nothing
        /// listens there afterwards.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        /// <summary>A central server on this machine whose probe and page answer "central" with the given statuses.</summary>
        private static string Central(int probe, int page)
        {
            var url = "http://127.0.0.1:" + FreePort();
            var l = new HttpListener();
            l.Prefixes.Add(url + "/");
            l.Start();
            new Thread(() =>
            {
                for (var body = Encoding.UTF8.GetBytes("central"); ; )
                {
                    var c = l.GetContext();
                    // Only the probe path gets the probe status; every other path gets the page
                    // status.
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/api/auth/plutox/enabled" ? probe : page;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        /// <summary>
        /// Runs the program's real entry point, which stays inside it until the timer closes the
        /// window.
        /// </summary>
        [Fact]
        public void Program_OpensWindowTitledAlneRixPosFillingTheScreen()
        {
            string title = null;
            var end = DateTime.Now.AddSeconds(20);
            OnUi(() =>
            {
                // Mono keeps reporting Normal after the window manager maximizes, so the bounds tell.
                using var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
                timer.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (f == null) return;
                    // The title is recorded only once the window covers the whole working area; if
                    // that never happens title stays null and the test fails.
                    if (f.Bounds.Contains(Screen.FromControl(f).WorkingArea)) title = f.Text;
                    // The deadline closes the window anyway so Main returns and the test can fail
                    // instead of hanging.
                    if (title != null || DateTime.Now > end) f.Close();
                };
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            });
            Assert.Equal("AlneRix POS", title);
        }

        [Theory]
        [InlineData(401, true)]   // any answer below 500 means the central server is alive
        [InlineData(500, false)]  // a crashing one falls back to the local server
        public void Boot_ShowsSavedCentralServerWhileItsProbeAnswers(int probe, bool central)
        {
            var url = Central(probe, 200);
            Save(url);
            Shell(f => Until(() => central ? ShowsCentral(f, url) : ShowsLocal(f)));
            // Falling back to the local server leaves the saved address unchanged.
            Assert.Equal(url, File.ReadAllText(ServerTxt));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Boot_WithoutAnsweringCentral_StartsLocalServer(bool savedDeadAddress)
        {
            // Nothing listens on the freed port, so the saved address cannot answer.
            if (savedDeadAddress) Save("http://127.0.0.1:" + FreePort());
            Shell(f => Until(() => ShowsLocal(f)));
        }

        [Fact]
        public void Boot_WithoutLocalServerExe_ShowsMissingComponent()
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "alnerix-pos-full-win.exe");
            // The executable is moved aside to make it missing, and restored in finally so later
            // tests find it.
            File.Move(exe, exe + ".away");
            try
            {
                Shell(f => Until(() => Setup(f).Visible &&
                    Find<Label>(f, "Local server component is missing — enter a central server address instead.")?.Visible == true));
            }
            finally { File.Move(exe + ".away", exe); }
        }

        [Fact]
        public void CtrlShiftO_ShowsSavedAddressWithoutScheme()
        {
            var url = Central(200, 200);
            Save(url);
            Shell(f =>
            {
                Until(() => ShowsCentral(f, url));
                Press(f, Keys.Control | Keys.Shift | Keys.O);
                Assert.True(Setup(f).Visible);
                Assert.Null(Page(f));
                // The box shows host and port without the scheme.
                Assert.Equal(url.Substring("http://".Length), Find<TextBox>(Setup(f)).Text);
            });
        }

        [Fact]
        public void CtrlShiftO_ConnectWithoutEditing_KeepsSavedHttpsAddress()
        {
            // Nothing listens on this https address, so boot falls back to the local server first.
            var url = "https://127.0.0.1:" + FreePort();
            Save(url);
            Shell(f =>
            {
                Until(() => ShowsLocal(f));
                Press(f, Keys.Control | Keys.Shift | Keys.O);
                // Connecting with the box untouched must keep the https scheme rather than save
                // the address under http.
                Press(Find<TextBox>(Setup(f)), Keys.Enter);
                Until(() => ShowsLocal(f));
            });
            Assert.Equal(url, File.ReadAllText(ServerTxt));
        }

        [Theory]
        [InlineData("live")]
        [InlineData("dead")]   // falls back to the local server, and stays saved for the next boot
        [InlineData("")]       // an empty box means the local server, through the button
        public void Connect_SavesNormalizedAddressAndShowsItsServer(string kind)
        {
            var url = kind == "live" ? Central(200, 200) : kind == "dead" ? "http://127.0.0.1:" + FreePort() : "";
            Shell(f =>
            {
                Until(() => ShowsLocal(f));
                Press(f, Keys.Control | Keys.Shift | Keys.O);
                var box = Find<TextBox>(Setup(f));
                box.Text = url.Length == 0 ? "" : url.Substring("http://".Length) + "/";
                if (url.Length == 0) Find<Button>(f, "Connect").PerformClick();
                else Press(box, Keys.Enter);
                Until(() => kind == "live" ? ShowsCentral(f, url) : ShowsLocal(f));
            });
            Assert.Equal(url, File.ReadAllText(ServerTxt));
        }

        [Fact]
        public void RunStandalone_ClearsSavedAddressAndShowsLocalServer()
        {
            var url = Central(200, 200);
            Save(url);
            Shell(f =>
            {
                Until(() => ShowsCentral(f, url));
                Press(f, Keys.Control | Keys.Shift | Keys.O);
                Find<Button>(f, "Run standalone on this PC (offline)").PerformClick();
                Until(() => ShowsLocal(f));
            });
            // Running standalone leaves server.txt present but empty.
            Assert.Equal("", File.ReadAllText(ServerTxt));
        }

        [Fact]
        public void FailedCentralPage_FallsBackToLocalServer()
        {
            // The probe answers 200 but the page answers 404, so only the failed page load can
            // trigger the fallback.
            Save(Central(200, 404));
            Shell(f => Until(() => ShowsLocal(f)));
        }

        [Fact]
        public void NewWindowRequests_AreAllCancelled()
        {
            Shell(f =>
            {
                var web = Find<WebView2>(f);
                Until(() => ShowsLocal(f));
                // Both a web address and a mailto address must come back marked handled.
                Assert.True(web.CoreWebView2.RequestNewWindow("https://example.com/").Handled);
                Assert.True(web.CoreWebView2.RequestNewWindow("mailto:someone@example.com").Handled);
            });
        }

        [Fact]
        public void Closing_EndsLocalServer()
        {
            int port = 0;
            Shell(f =>
            {
                Until(() => ShowsLocal(f));
                // The port is read from the address line the local page was loaded from.
                port = int.Parse(Regex.Match(Page(f), @"localhost:(\d+)").Groups[1].Value);
            });
            // Runs after the form has closed; it succeeds only once connecting to that port is
            // refused.
            Until(() => { try { new TcpClient("localhost", port).Close(); return false; } catch (SocketException) { return true; } });
        }
    }
}
