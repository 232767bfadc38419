// Stand-in for the WebView2 browser host (Edge's WebView2 runtime and its WinForms control), whose
// control crashes under Mono. It declares only what src/PosWindow.cs uses: a plain browser with no
// script engine that loads pages with HttpClient (the system proxy honoured), keeps their cookies
// and shows each page's title, text and links. Scripts are kept but never run, so
// WebMessageReceived, PermissionRequested and ProcessFailed are never raised.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

#pragma warning disable 67
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        /// <summary>
        /// Here browserExecutableFolder and options are ignored, and nothing is started or created
        /// on disk; the real CreateAsync locates the WebView2 runtime and sets up a browser
        /// environment using the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class CoreWebView2CookieManager
    {
        internal readonly CookieContainer Jar = new CookieContainer();
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(Jar.GetCookies(new Uri(uri)).Cast<Cookie>()
                .Select(c => new CoreWebView2Cookie { Name = c.Name, Value = c.Value }).ToList());
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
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
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { throw new ArgumentException("No message."); }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 host;
        readonly HttpClient http;
        readonly List<Regex> filters = new List<Regex>();
        readonly List<string> scripts = new List<string>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        /// <summary>The stand-in runs in this process and starts no browser process, so 0 names none.</summary>
        public uint BrowserProcessId { get { return 0; } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        internal CoreWebView2(WinForms.WebView2 host)
        {
            this.host = host;
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = CookieManager.Jar });
        }

        internal void Close() { http.Dispose(); }

        /// <summary>The whole URL must match; * stands for any run of characters.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            filters.Add(new Regex("\\A" + Regex.Escape(uri).Replace("\\*", ".*") + "\\z"));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void Navigate(string uri) { var loading = Load(uri); }

        internal void OpenLink(string uri, bool newWindow)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            if (newWindow) NewWindowRequested?.Invoke(this, args);
            if (!args.Handled) Navigate(uri);
        }

        async Task Load(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            // Only the page address itself is tested against the filters, once per navigation, and
            // the args carry no request or response; the real control raises this for every
            // matching request a page makes, such as images and scripts, and lets a handler supply
            // the response.
            if (filters.Any(f => f.IsMatch(uri))) WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs { Uri = uri });
            bool success = false;
            string html;
            try
            {
                using (var response = await http.GetAsync(uri))
                {
                    int code = (int)response.StatusCode;
                    if (code >= 300 && code < 400 && response.Headers.Location != null)
                    {
                        await Load(new Uri(new Uri(uri), response.Headers.Location).AbsoluteUri);
                        return;
                    }
                    var disposition = response.Content.Headers.ContentDisposition;
                    if (disposition != null && disposition.DispositionType == "attachment")
                    {
                        var download = new CoreWebView2DownloadStartingEventArgs { Uri = uri };
                        DownloadStarting?.Invoke(this, download);
                        if (download.Cancel) return;
                        // The file goes straight into Downloads under the user profile and
                        // overwrites any file of that name, with no download UI; the real control
                        // shows its download UI and picks a new name when one is taken.
                        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                        string name = Path.GetFileName((disposition.FileName ?? new Uri(uri).AbsolutePath).Trim('"'));
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(Path.Combine(folder, name == "" ? "download" : name), await response.Content.ReadAsByteArrayAsync());
                        return;
                    }
                    success = response.IsSuccessStatusCode;
                    html = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                html = "<title>Can't reach this page</title>" + WebUtility.HtmlEncode(ex.GetBaseException().Message);
            }
            host.Source = new Uri(uri);
            host.ShowPage(html);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = System.Drawing.Color.White };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; internal set; }

        /// <summary>
        /// The environment argument is ignored and no browser runtime is started; the real method
        /// creates one and starts it, using the default environment when given null.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void Reload() { if (CoreWebView2 != null && Source != null) CoreWebView2.Navigate(Source.AbsoluteUri); }

        /// <summary>Shows the title, the text without markup and each link of the page.</summary>
        internal void ShowPage(string html)
        {
            page.Controls.Clear();
            string title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            var links = Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Cast<Match>().ToList();
            string text = Regex.Replace(html, @"<(title|script|style|a)\b.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            page.Controls.Add(new Label { Text = Plain(title), AutoSize = true, Font = new System.Drawing.Font(Font.FontFamily, 16) });
            page.Controls.Add(new Label { Text = Plain(text), AutoSize = true, MaximumSize = new System.Drawing.Size(Math.Max(200, Width - 30), 0) });
            foreach (var link in links)
            {
                var href = Regex.Match(link.Groups[1].Value, @"href\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);
                if (!href.Success) continue;
                string target = new Uri(Source, WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri;
                bool newWindow = Regex.IsMatch(link.Groups[1].Value, @"target\s*=\s*[""']?_blank", RegexOptions.IgnoreCase);
                var label = new LinkLabel { Text = Plain(link.Groups[2].Value), AutoSize = true };
                label.LinkClicked += (sender, e) => CoreWebView2.OpenLink(target, newWindow);
                page.Controls.Add(label);
            }
        }

        static string Plain(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ")).Trim();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
