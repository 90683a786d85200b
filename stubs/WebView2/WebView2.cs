// Stand-in for the Edge WebView2 runtime and the Microsoft.Web.WebView2 package, which do not run
// under Mono: only the members helloShield uses, in their real shapes. A plain stand-in with no
// renderer: it fetches a page and shows its text, runs no script, and plays the page's
// chrome.webview.postMessage with a one-line box at its foot (Enter posts the typed JSON).
#nullable disable
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox box = new() { Dock = DockStyle.Bottom };

        public WebView2()
        {
            ForeColor = Color.White;
            ResizeRedraw = true;
            Controls.Add(box);
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                CoreWebView2.PostWebMessageFromPage(box.Text);
                box.Clear();
            };
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // Ignores the environment and completes at once, since there is no runtime to start;
            // the real call completes only once the browser process is up.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores browserExecutableFolder and never fails; the real CreateAsync throws
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new();
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>The address of the document shown; about:blank for one from NavigateToString.</summary>
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // a page shown as text asks for no new window
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri) => _ = NavigateAsync(uri, null);

        public void NavigateToString(string htmlContent) =>
            _ = NavigateAsync("data:text/html," + Uri.EscapeDataString(htmlContent), htmlContent);

        /// <summary>Runs nothing: the script is shown on a line of its own.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            view.Text += "\n" + javaScript;
            // Gives the string null whatever the script is; the real call gives the script's
            // result as JSON.
            return Task.FromResult("null");
        }

        /// <summary>What the page's chrome.webview.postMessage does: the box at the foot and tests call it.</summary>
        public void PostWebMessageFromPage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));

        private async Task NavigateAsync(string uri, string html)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            var ok = false;
            var status = CoreWebView2WebErrorStatus.OperationCanceled;
            if (!starting.Cancel)
            {
                try
                {
                    status = CoreWebView2WebErrorStatus.Unknown;
                    ok = html != null;
                    if (html == null)
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                        req.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                        using var res = await Http.SendAsync(req);
                        html = await res.Content.ReadAsStringAsync();
                        ok = res.IsSuccessStatusCode;
                    }
                    Source = uri.StartsWith("data:") ? "about:blank" : uri;
                    view.Text = WebUtility.HtmlDecode(string.Join("\n",
                        Regex.Replace(html, @"<(style|script)\b.*?</\1>|<[^>]*>", "\n", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)));
                }
                catch (Exception) { status = CoreWebView2WebErrorStatus.CannotConnect; }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
        /// <summary>
        /// These flags are only stored; none of them changes what the stub does.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    /// <summary>
    /// Only three of the real enum's many statuses.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;
        public string WebMessageAsJson { get; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}
