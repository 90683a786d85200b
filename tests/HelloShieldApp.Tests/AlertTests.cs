using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using HelloShieldPortal;

namespace HelloShieldApp.Tests;

/// <summary>The alert poll against the portal stand-in, started here on HS_PORTAL's port.</summary>
public class AlertTests
{
    /// <summary>
    /// The portal and the app are both given this token, so the app's Bearer header matches and
    /// alert reads are answered instead of refused with 401.
    /// </summary>
    private static readonly string Token = new('t', 40);

    private static Portal StartPortal()
    {
        var portal = new Portal(new Uri(App.Portal).Port, Token);
        portal.Start();
        return portal;
    }

    private static void Raise(string kind, string title, string level)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Built by string formatting with no escaping, so kind, title and level must hold no
        // quotes or backslashes; box Home and box_id 7 are fixed, and the balloon text and the
        // #box/7 script checked below depend on them.
        var body = $"{{\"kind\":\"{kind}\",\"box\":\"Home\",\"box_id\":7,\"title\":\"{title}\",\"body\":\"Bad site\",\"level\":\"{level}\"}}";
        // The Portal answers 201 only after it has stored the alert and given it the next id: 1,
        // 2, and so on.
        Assert.Equal(201, (int)http.PostAsync(App.Portal + "appapi.php/v1/alerts", new StringContent(body)).Result.StatusCode);
    }

    [Fact]
    public void NewAlertsGiveOneBalloonAndNoneTwice()
    {
        var portal = StartPortal();
        try
        {
            Raise("web", "Seen before", "low");
            Raise("web", "Blocked", "high");
            // A restart with alert 1 already shown: the poll after the page loads toasts only alert 2.
            using var app = new App(token: Token, state: new State { Since = 1, SeenIds = { "1" } });
            App.Until(() => app.Web.Text.Contains("helloShield portal"));
            var balloon = App.Balloon();
            // The expected body joins the box and the alert body as "Home - Bad site", and level
            // high is expected to show the Warning icon.
            Assert.Equal(("Blocked", "Home - Bad site", ToolTipIcon.Warning), ((string)App.Get(balloon, "Title"), balloon.Text, (ToolTipIcon)App.Get(balloon, "Icon")));
            app.Form.Hide();
            App.ClickBalloon(balloon);
            Assert.True(app.Form.Visible);
            // The WebView2 stub appends each script it is asked to run to Text, so EndsWith checks
            // that the last script the app ran opens box 7.
            Assert.EndsWith("\nwindow.hsOpen && window.hsOpen('#box/7')", app.Web.Text);

            // Raises five more alerts, T3 to T7; the expected summary counts all five but names
            // only four, T4 to T7.
            for (var i = 3; i <= 7; i++) Raise("pc_offline", "T" + i, "low");
            app.Click("Check for alerts now");
            balloon = App.Balloon();
            Assert.Equal(("5 new helloShield alerts", "• T4\n• T5\n• T6\n• T7"), ((string)App.Get(balloon, "Title"), balloon.Text));
            balloon.Close();

            // Ids 1 to 7 have all been shown by now, so a further check must report that nothing
            // is new.
            app.Click("Check for alerts now");
            Assert.Equal("No new alerts.", App.Balloon().Text);
        }
        finally { portal.Stop(); }
    }

    [Fact]
    public void A401SignsOut()
    {
        var portal = StartPortal();
        try
        {
            using var app = new App(token: new string('x', 40));
            // The portal refuses this token with 401, and the test waits up to 10 s for the app to
            // clear the stored token.
            App.Until(() => State.Token == null);
        }
        finally { portal.Stop(); }
    }

    [Fact]
    public void AManualCheckWithThePortalDownSaysSo()
    {
        // Signed in once the app is up, so the start's own poll is not still running.
        using var app = new App();
        State.Token = Token;
        // Nothing listens on the portal port yet, so the request fails to connect and the balloon
        // reports it.
        app.Click("Check for alerts now");
        var balloon = App.Balloon();
        Assert.StartsWith("Cannot reach the portal: ", balloon.Text);
        balloon.Close();

        // A portal that answers 503, and a second check while the first is still in flight.
        var listener = new HttpListener { Prefixes = { App.Portal } };
        listener.Start();
        try
        {
            // This request is left unanswered, which keeps the app's first check in flight.
            var held = listener.GetContextAsync();
            app.Click("Check for alerts now");
            App.Until(() => held.IsCompleted);
            app.Click("Check for alerts now");
            // A second click while the first request is still held must not open a balloon of its
            // own.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "BalloonWindow");
            // Answering with 503 ends the first check, and its balloon is expected to name the
            // status.
            held.Result.Response.StatusCode = 503;
            held.Result.Response.Close();
            Assert.Contains("503", App.Balloon().Text);
        }
        finally { listener.Close(); }
    }
}
