// Stand-in for the WebView2 browser control, which needs Microsoft's Edge runtime on Windows.
// It renders nothing: Navigate fetches the address over HTTP and shows the address and the
// text that came back in a read-only box, then reports the load as a browser would.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly TextBox _page;

        internal CoreWebView2(TextBox page) { _page = page; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>Loads the address off the calling (UI) thread and completes back on it.</summary>
        public async void Navigate(string uri)
        {
            _page.Text = uri;
            bool ok; string text;
            try
            {
                using var r = await Http.GetAsync(uri);
                ok = (int)r.StatusCode < 400;
                text = await r.Content.ReadAsStringAsync();
            }
            catch (Exception ex) { ok = false; text = ex.Message; }
            _page.Text = uri + Environment.NewLine + Environment.NewLine + text;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
        }

        /// <summary>What a page does with window.open or a target=_blank link.</summary>
        public CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly TextBox _page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true };

        public WebView2() { Controls.Add(_page); }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; } = 1.0;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(_page);
            return Task.CompletedTask;
        }
    }
}
