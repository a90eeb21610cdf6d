/*
 * Hosts the POS web app in an embedded WebView2 browser and decides where it points. Once the form
 * is shown, BootAsync prepares WebView2, then Route navigates to the saved central address if it
 * answers, or else launches the bundled server executable on a free port and navigates there. The
 * setup panel and the browser fill the same area and take turns being visible: Connect shows the
 * browser, ShowSetup shows the panel. Boot, the navigation-failure handler and the panel's buttons
 * share the saved address file, the _localStarted flag and the _server process, and the child
 * server is killed when the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelvoTor
{
    /// <summary>
    /// Native Windows shell around the POS web app. It either load a central/hosted
    /// POS server (configurable, saved to %APPDATA%) or starts a bundled local server
    /// and loads that (offline mode). Ctrl+Shift+O opens a hidden address screen
    /// that rewrites the sticky central address.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Starts hidden so nothing blank shows before BootAsync has created the browser core and
        /// Connect makes it visible.
        /// </summary>
        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        private Panel _setup;
        private TextBox _addr;
        private Label _err;

        private readonly string _cfgPath;   // sticky central address
        private readonly string _dataDir;   // local server db folder
        private readonly string _wv2Dir;    // writable WebView2 user-data folder

        /// <summary>
        /// Child server process, set only by StartLocalAndConnect and killed by StopServer.
        /// </summary>
        private Process _server;
        private int _port;
        /// <summary>
        /// Set once the child process starts and never cleared, so later calls reuse the same _port
        /// instead of spawning a second server.
        /// </summary>
        private bool _localStarted;

        public MainForm()
        {
            Text = "AlneRix POS";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 1280; Height = 800;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(15, 23, 32);
            KeyPreview = true;
            // Missing or unreadable icons are ignored and the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlneRix POS");
            _cfgPath = Path.Combine(appData, "server.txt");
            _dataDir = Path.Combine(appData, "data");
            _wv2Dir = Path.Combine(appData, "WebView2");

            BuildSetupPanel();
            Controls.Add(_web);
            Controls.Add(_setup);

            // Works anywhere in the window because KeyPreview lets the form see keys before the
            // focused control.
            KeyDown += (s, e) => { if (e.Control && e.Shift && e.KeyCode == Keys.O) ShowSetup(); };
            // Boot waits for Shown so the window is on screen while WebView2 initializes and the
            // server is probed or started.
            Shown += async (s, e) => await BootAsync();
            FormClosed += (s, e) => StopServer();
        }

        // ── central-server address persistence ──
        private string ReadUrl()
        {
            // A missing or unreadable file yields an empty string, which every caller treats as
            // having no central address, meaning offline mode.
            try { return File.Exists(_cfgPath) ? File.ReadAllText(_cfgPath).Trim() : ""; } catch { return ""; }
        }
        private void SaveUrl(string u)
        {
            // Write failures are swallowed, so the address then lasts only for the current
            // attempt.
            try { Directory.CreateDirectory(Path.GetDirectoryName(_cfgPath)); File.WriteAllText(_cfgPath, u ?? ""); } catch { }
        }
        private static string Normalize(string a)
        {
            a = (a ?? "").Trim();
            if (a.Length == 0) return "";
            if (!a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                a = "http://" + a;                 // plain http so LAN PC1/PC2 work
            return a.TrimEnd('/');
        }

        // ── boot: WebView2 + routing ──
        private async Task BootAsync()
        {
            Directory.CreateDirectory(_wv2Dir);
            // A dedicated user-data folder under application data keeps browser storage in a
            // writable place; Connect needs this core to exist before it can call Navigate.
            var env = await CoreWebView2Environment.CreateAsync(null, _wv2Dir);
            await _web.EnsureCoreWebView2Async(env);
            _web.ZoomFactor = 0.8; // smaller UI so desktop layouts fit on screen

            var wv = _web.CoreWebView2;
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;
            // Every popup is cancelled; only absolute http or https links are handed to the shell
            // for the default browser, and any other scheme is dropped silently.
            wv.NewWindowRequested += (s, e) => { e.Handled = true;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var link) ||
                    (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)) return;
                try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); } catch { } };

            // If the central / local server turned out unreachable, recover instead of
            // leaving a blank window.
            wv.NavigationCompleted += async (s, e) => {
                // Falls back only while the browser is showing, the local server has not yet been
                // started, and a central address is saved; the _localStarted check also stops a
                // failing local page from retriggering this.
                if (!e.IsSuccess && _web.Visible && !_localStarted && !string.IsNullOrEmpty(ReadUrl()))
                    await StartLocalAndConnect();
            };

            await Route();
        }

        /// <summary>
        /// A saved address that does not answer is not cleared, so the next launch tries it again
        /// before falling back.
        /// </summary>
        private async Task Route()
        {
            var central = ReadUrl();
            bool ok = !string.IsNullOrEmpty(central) && await Reachable(central);
            if (ok) Connect(central);
            else await StartLocalAndConnect();
        }

        /// <summary>True if anything answers over plain HTTP <em>or</em> HTTPS,
        /// so a central address typed either way works.</summary>
        private static async Task<bool> Reachable(string url)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2.5) };
                using var r = await http.GetAsync(url.TrimEnd('/') + "/api/auth/plutox/enabled");
                // Anything below 500, such as 404 or 401, counts as alive; a timeout after 2.5
                // seconds, a refused connection or a malformed address throws and returns false.
                return (int)r.StatusCode < 500;       // any app response = alive
            }
            catch { return false; }
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free loopback port; the listener is stopped at once and
            // the number is passed to the child through PORT.
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        private async Task StartLocalAndConnect()
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "alnerix-pos-full-win.exe");
            // Without the bundled executable there is no offline fallback, so the setup panel is
            // shown with the reason.
            if (!File.Exists(exe)) { ShowSetup("Local server component is missing — enter a central server address instead."); return; }

            if (!_localStarted)
            {
                Directory.CreateDirectory(_dataDir);
                _port = FreePort();
                var psi = new ProcessStartInfo
                {
                    FileName = exe, UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = AppContext.BaseDirectory
                };
                // The child server reads its port and database folder from these environment
                // variables.
                psi.EnvironmentVariables["PORT"] = _port.ToString();
                psi.EnvironmentVariables["HTTPS_PORT"] = "0";       // HTTP only for the desktop shell
                psi.EnvironmentVariables["DATA_DIR"] = _dataDir;
                try
                {
                    _server = Process.Start(psi);
                    _localStarted = true;
                }
                catch (Exception ex) { ShowSetup("Could not start the local server: " + ex.Message); return; }
                // Waits up to 60 attempts, with 300 ms pauses adding 18 seconds on top of request
                // time, but on timeout it returns quietly and navigation proceeds anyway.
                await WaitForServer("http://localhost:" + _port + "/", 60);
            }
            // Reached on every call, even when the server was already running, which simply
            // renavigates to the same port.
            Connect("http://localhost:" + _port + "/");
        }

        private static async Task WaitForServer(string url, int tries)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            for (int i = 0; i < tries; i++)
            {
                // Any response below 500 ends the wait; errors and timeouts are swallowed and the
                // loop retries.
                try { var r = await http.GetAsync(url); if ((int)r.StatusCode < 500) return; } catch { }
                await Task.Delay(300);
            }
        }

        private void Connect(string url)
        {
            // Hiding the panel first keeps a later navigation failure eligible for the fallback,
            // which checks that the browser is visible.
            _setup.Visible = false;
            _web.Visible = true;
            _web.CoreWebView2.Navigate(url);
        }

        // ── hidden address screen ──
        private void ShowSetup(string err = null)
        {
            _addr.Text = ReadUrl().Replace("http://", ""); // https stays, or Normalize would make it http
            _err.Text = err ?? "";
            _err.Visible = !string.IsNullOrEmpty(err);
            _web.Visible = false;
            _setup.Visible = true;
            _setup.BringToFront();
            try { _addr.Focus(); _addr.SelectAll(); } catch { }
        }

        private void StopServer()
        {
            // Kill(true) ends the whole process tree; a server that was never started or has
            // already exited is left alone, and errors are ignored.
            try { if (_server != null && !_server.HasExited) _server.Kill(true); } catch { }
        }

        // ── the setup panel (address field + connect / offline) ──
        private void BuildSetupPanel()
        {
            _setup = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 23, 32), Visible = false };

            var card = new Panel { Width = 470, Height = 330, BackColor = Color.FromArgb(22, 31, 38) };

            var title = new Label
            {
                Text = "AlneRix POS", ForeColor = Color.White,
                Font = new Font("Segoe UI", 15, FontStyle.Bold), AutoSize = true, Left = 30, Top = 24
            };
            var sub = new Label
            {
                Text = "Point this terminal at a central POS server to share data\n" +
                       "and auto-update — or run it standalone (works offline).",
                ForeColor = Color.FromArgb(159, 176, 171), Font = new Font("Segoe UI", 9.5f),
                AutoSize = true, Left = 30, Top = 58
            };

            _err = new Label
            {
                ForeColor = Color.FromArgb(255, 155, 158), Font = new Font("Segoe UI", 9),
                AutoSize = false, Width = 410, Height = 30, Left = 30, Top = 100, Visible = false
            };

            var lbl = new Label
            {
                Text = "CENTRAL SERVER ADDRESS  (optional)", ForeColor = Color.FromArgb(159, 176, 171),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), AutoSize = true, Left = 30, Top = 136
            };

            _addr = new TextBox
            {
                Left = 30, Top = 158, Width = 410, Font = new Font("Consolas", 13),
                BackColor = Color.FromArgb(15, 23, 32), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "e.g. 192.168.1.10:3000"
            };

            var go = new Button
            {
                Text = "Connect", Left = 30, Top = 204, Width = 410, Height = 42,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 188, 168),
                ForeColor = Color.FromArgb(4, 35, 31), Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            go.FlatAppearance.BorderSize = 0;

            var offline = new Button
            {
                Text = "Run standalone on this PC (offline)", Left = 30, Top = 254, Width = 410, Height = 38,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(15, 23, 32),
                ForeColor = Color.FromArgb(205, 216, 212), Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            offline.FlatAppearance.BorderColor = Color.FromArgb(44, 58, 67);

            go.Click += async (s, e) =>
            {
                // The normalized address is saved before probing, so even an unreachable address
                // becomes the one tried at next launch, and an empty box clears it.
                var u = Normalize(_addr.Text);
                SaveUrl(u);
                if (u.Length == 0) await StartLocalAndConnect();
                else if (await Reachable(u)) Connect(u);
                else await StartLocalAndConnect(); // unreachable central -> fall back to offline
            };
            offline.Click += async (s, e) =>
            {
                SaveUrl("");                       // offline from now on
                await StartLocalAndConnect();
            };
            // Enter acts as Connect; suppressing the key press keeps it out of the single-line
            // box.
            _addr.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; go.PerformClick(); } };

            card.Controls.AddRange(new Control[] { title, sub, _err, lbl, _addr, go, offline });
            _setup.Controls.Add(card);

            // keep the card centered as the window resizes
            _setup.Resize += (s, e) => { card.Left = Math.Max(0, (_setup.Width - card.Width) / 2); card.Top = Math.Max(0, (_setup.Height - card.Height) / 2); };
            // Re-centers when the panel reappears, because it may have been resized while hidden;
            // for example, 1280x800 puts the 470x330 card at left 405, top 235, and Math.Max keeps
            // it at 0 in smaller windows.
            _setup.VisibleChanged += (s, e) => { if (_setup.Visible) { card.Left = Math.Max(0, (_setup.Width - card.Width) / 2); card.Top = Math.Max(0, (_setup.Height - card.Height) / 2); } };
        }
    }
}
