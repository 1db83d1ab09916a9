// Stand-in for the Microsoft.Web.WebView2 package, whose runtime exists only on Windows: just the
// types and members that the launcher calls. It renders no HTML: setting Source downloads the page
// and shows its text, with each target="_blank" link above it; a click on one raises
// NewWindowRequested, as the real control does when a page asks for a new window.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2()
        {
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal void RequestNewWindow(string uri)
        {
            var handler = NewWindowRequested;
            if (handler != null)
            {
                handler(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox pageText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private Uri source;

        public WebView2()
        {
            Controls.Add(pageText);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.FromResult(true);
        }

        public Uri Source
        {
            get
            {
                return source;
            }
            set
            {
                source = value;
                string html;
                using (var webClient = new WebClient { Encoding = Encoding.UTF8 })
                {
                    html = webClient.DownloadString(value);
                }
                pageText.Text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
                // Top-docked controls are laid out from the last added, so the links are added in
                // reverse to show the page's first link on top.
                var links = Regex.Matches(html, "<a\\s[^>]*target=\"_blank\"[^>]*>", RegexOptions.IgnoreCase);
                for (var i = links.Count - 1; i >= 0; i--)
                {
                    var address = new Uri(value, Regex.Match(links[i].Value, "href=\"([^\"]*)\"").Groups[1].Value).AbsoluteUri;
                    var link = new LinkLabel { Text = address, Dock = DockStyle.Top };
                    link.LinkClicked += (_, __) => CoreWebView2.RequestNewWindow(address);
                    Controls.Add(link);
                }
            }
        }
    }
}
