// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2 control), whose Edge renderer
// cannot run under Mono. It holds only the members that PodcastWindow uses: Navigate fetches the
// page over HTTP and shows its text, without running scripts or drawing styles.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control view;
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        internal CoreWebView2(Control view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
#pragma warning disable CS0067 // Never raised: the stand-in runs no scripts, so no page asks for a new window.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (!starting.Cancel) Load(uri);
        }

        // Called from the window's thread, so the continuation after the fetch runs there too.
        private async void Load(string uri)
        {
            bool success = false;
            try
            {
                // As in a browser, the fragment stays on this side.
                using (var response = await client.GetAsync(new Uri(uri).GetLeftPart(UriPartial.Query)))
                {
                    string html = await response.Content.ReadAsStringAsync();
                    html = Regex.Replace(html, "<(script|style|title)\\b.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    var lines = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "\n")).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);
                    view.Text = string.Join(Environment.NewLine, lines);
                    success = response.IsSuccessStatusCode;
                }
            }
            catch (HttpRequestException) { }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// Derives from Label, so the fetched text is drawn as the control's own text; the real
    /// WebView2 derives from Control and hosts the Edge renderer.
    /// </summary>
    public class WebView2 : Label
    {
        public WebView2()
        {
            Padding = new Padding(24);
            Font = new Font(FontFamily.GenericSansSerif, 14);
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            // This stub also sets ForeColor, white on dark backgrounds and black on light ones, so
            // the text stays readable; the real property only colours the page background.
            set { BackColor = value; ForeColor = value.GetBrightness() < 0.5 ? Color.White : Color.Black; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored and the returned task is already complete,
            // whereas the real method builds the browser controller from that environment.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
