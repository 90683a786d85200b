using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace HelloShieldApp.Tests;

public class AppTests
{
    /// <summary>
    /// A 40-character token; the tests below treat a different 40-character token as another
    /// account and ignore a 29-character one.
    /// </summary>
    private static readonly string Token = new('a', 40);

    [Fact]
    public void StartShowsThePortalFirstThenTheOfflinePage()
    {
        using var app = new App();
        App.Until(() => app.Web.Text.Contains("Cannot reach the helloShield portal. Check the internet connection."));
        // The first navigation the app starts is always the portal app page; the offline page only
        // follows once that page fails.
        Assert.Equal(App.AppUrl, app.Pages[0]);
        Assert.True(app.Form.Visible);
    }

    [Fact]
    public void StartHiddenShowsOnlyTheTrayUntilOpen()
    {
        using var app = new App(startHidden: true);
        App.Until(() => !app.Form.Visible);
        Assert.False(app.Form.ShowInTaskbar);
        app.Click("Open helloShield");
        Assert.True(app.Form.Visible && app.Form.ShowInTaskbar);
        Assert.Equal(FormWindowState.Normal, app.Form.WindowState);
    }

    [Fact]
    public void ASecondLaunchSignalsTheRunningCopy()
    {
        // Holding the named mutex makes this process look like the running copy. The second launch
        // with --tray must then return 0 and set the show event, which WaitOne(0) reads without
        // blocking.
        using var mutex = new Mutex(true, "helloShield-App-" + Environment.UserName);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, "helloShield-App-show-" + Environment.UserName);
        Assert.Equal(0, typeof(MainForm).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "--tray" } }));
        Assert.True(show.WaitOne(0));
    }

    [Fact]
    public void SignInKeepsOneAccountsTokenAndSignOutForgetsIt()
    {
        using var app = new App(token: Token, state: new State { Since = 5, SeenIds = { "1" } });
        // The 29-character token changes nothing. Posting the same token again keeps Since 5 and
        // the one seen id, while still taking the new lang ms.
        app.Post($"{{\"type\":\"signed_in\",\"token\":\"{new string('b', 29)}\"}}");
        app.Post($"{{\"type\":\"signed_in\",\"token\":\"{Token}\",\"lang\":\"ms\"}}");
        Assert.Equal((Token, 5L, 1, "ms"), (State.Token, State.Load().Since, State.Load().SeenIds.Count, State.Load().Lang));

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A different 40-character token is expected to reset Since to no earlier than the time
        // taken just before, and to empty the seen ids.
        app.Post($"{{\"type\":\"signed_in\",\"token\":\"{new string('c', 40)}\"}}");
        Assert.Equal(new string('c', 40), State.Token);
        Assert.True(State.Load().Since >= now);
        Assert.Empty(State.Load().SeenIds);

        app.Post("{\"type\":\"signed_out\"}");
        Assert.Null(State.Token);
        // Signing out must delete token.bin from the data folder as well as clear the token in
        // memory.
        Assert.False(File.Exists(Path.Combine(App.DataDir, "token.bin")));
    }

    [Fact]
    public void TheLanguageLabelsTheTrayMenu()
    {
        using var app = new App();
        // fr has no labels of its own, so the first menu item is expected to fall back to English.
        foreach (var (lang, open) in new[] { ("ms", "Buka helloShield"), ("zh", "打开 helloShield"), ("fr", "Open helloShield") })
        {
            app.Post($"{{\"type\":\"lang\",\"lang\":\"{lang}\"}}");
            Assert.Equal(open, app.Menu()[0].Text);
        }
    }

    [Fact]
    public void AlertsSeenMovesSinceForwardOnlyAndBadMessagesChangeNothing()
    {
        using var app = new App();
        // 900 is older than 1000, "2000" is a string and not a number, and "not json" cannot be
        // parsed, so only the first post may move Since.
        app.Post("{\"type\":\"alerts_seen\",\"t\":1000}");
        app.Post("{\"type\":\"alerts_seen\",\"t\":900}");
        app.Post("{\"type\":\"alerts_seen\",\"t\":\"2000\"}");
        app.Post("not json");
        Assert.Equal(1000, State.Load().Since);
    }

    [Fact]
    public void ATestNotificationOpensMoreWhenClickedBeforeThePageIsReady()
    {
        using var app = new App();
        // Two navigations are expected: the app page, which fails with no portal, and then the
        // offline page.
        App.Until(() => app.Pages.Count == 2);
        app.Post("{\"type\":\"test_notification\",\"title\":\"Hi\",\"body\":\"A test\"}");
        var balloon = App.Balloon();
        Assert.Equal(("Hi", "A test"), ((string)App.Get(balloon, "Title"), balloon.Text));
        App.ClickBalloon(balloon);
        // Clicking the test balloon is expected to navigate to the app page's #more anchor.
        App.Until(() => app.Pages.Last() == App.AppUrl + "#more");
    }

    [Fact]
    public void StartWithWindowsWritesTheRunValueAndExitRemovesTheTrayIcon()
    {
        // There is no using here because the test ends the app itself with Exit, then checks the
        // form and the tray icon.
        var app = new App();
        app.Click("Start with Windows");
        var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", run.GetValue("helloShield"));
        // Menu()[2] is the Start with Windows item, which must now show as checked.
        Assert.True(((ToolStripMenuItem)app.Menu()[2]).Checked);
        app.Click("Start with Windows");
        Assert.Null(run.GetValue("helloShield"));
        app.Click("Exit (no more alerts)");
        Assert.True(app.Form.IsDisposed);
        Assert.False(app.Tray.Visible);
    }

    [Fact]
    public void CloseHidesToTheTrayAndTellsOnceWhenSignedIn()
    {
        using var app = new App();
        // With no token stored, Close must only hide the window and open no balloon.
        app.Form.Close();
        Assert.False(app.Form.Visible || app.Form.IsDisposed);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "BalloonWindow");
        State.Token = Token;
        app.Form.ShowWindow();
        app.Form.Close();
        Assert.StartsWith("Still watching in the tray.", App.Balloon().Text);
        app.Form.ShowWindow();
        app.Form.Close();
        // The second close while signed in must not add another balloon, so the tray tip appears
        // only once.
        Assert.Single(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "BalloonWindow");
    }

    [Fact]
    public void OnlyPortalAppPagesAndDataStayInTheViewAndNoPopupOpens()
    {
        using var app = new App();
        var c = app.Web.CoreWebView2;
        var canceled = new List<string>();
        // Subscribed after the app's own handlers, so it sees any Cancel they set.
        c.NavigationStarting += (_, e) => { if (e.Cancel) canceled.Add(e.Uri); };
        var outside = new[] { "https://example.org/", "mailto:a@example.org", "tel:123", "http://example.org/", "ftp://example.org/" };
        // The stub raises NavigationStarting before its first await, so canceled is filled by the
        // time Navigate returns. Portal app pages and data: URIs must pass, and the five outside
        // addresses must be canceled in order.
        foreach (var uri in new[] { App.Portal + "app/#home", "data:text/html,x" }.Concat(outside)) c.Navigate(uri);
        Assert.Equal(outside, canceled);

        // The event-args constructor is internal, so the request is built through reflection. The
        // event is then raised through its backing delegate field, which has the same name as the
        // event.
        var request = (CoreWebView2NewWindowRequestedEventArgs)Activator.CreateInstance(typeof(CoreWebView2NewWindowRequestedEventArgs),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { "https://example.org/new" }, null);
        ((Delegate)typeof(CoreWebView2).GetField("NewWindowRequested", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(c)!)
            .DynamicInvoke(c, request);
        // Handled set by the app means no popup window is opened for the request.
        Assert.True(request.Handled);
    }

    [Fact]
    public void AFailedNavigationShowsTheOfflinePageInTheLanguageAndACanceledOneDoesNot()
    {
        using var app = new App();
        App.Until(() => app.Pages.Count == 2);
        app.Post("{\"type\":\"lang\",\"lang\":\"zh\"}");
        app.Web.CoreWebView2.Navigate(App.AppUrl);
        // The failed load must show the offline page with its text in the language set just
        // before, zh.
        App.Until(() => app.Web.Text.Contains("重试"));
        app.Web.CoreWebView2.Navigate("ftp://example.org/");
        // The ftp navigation is canceled, and no offline page follows it, so it stays the last
        // navigation recorded.
        Assert.Equal("ftp://example.org/", app.Pages.Last());
    }

    [Fact]
    public void StateKeepsTheLast300IdsAndDefaultsFromAMissingOrBrokenFile()
    {
        var path = Path.Combine(Directory.CreateDirectory(App.DataDir).FullName, "state.json");
        // A missing file gives the default Since of 0, and a file that cannot be parsed gives the
        // default Lang of en.
        File.Delete(path);
        Assert.Equal(0, State.Load().Since);
        File.WriteAllText(path, "{broken");
        Assert.Equal("en", State.Load().Lang);
        // Saving ids 1 to 305 must keep only the last 300, ids 6 to 305, in order.
        new State { SeenIds = Enumerable.Range(1, 305).Select(i => i.ToString()).ToList() }.Save();
        Assert.Equal(Enumerable.Range(6, 300).Select(i => i.ToString()), State.Load().SeenIds);
    }
}
