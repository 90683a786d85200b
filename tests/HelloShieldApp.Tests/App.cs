using System.Diagnostics;
using System.Reflection;
using Microsoft.Web.WebView2.WinForms;

namespace HelloShieldApp.Tests;

/// <summary>A MainForm shown as the program shows it, on a fresh data folder; Dispose ends it through Exit.</summary>
public sealed class App : IDisposable
{
    public static readonly string Portal = Environment.GetEnvironmentVariable("HS_PORTAL")!;
    public static readonly string AppUrl = Portal + "app/?shell=windows";
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "helloShield");
    public readonly MainForm Form;
    public readonly WebView2 Web;
    public readonly NotifyIcon Tray;
    /// <summary>Every navigation the web view starts, in order.</summary>
    public readonly List<string> Pages = new();

    public App(bool startHidden = false, string? token = null, State? state = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        Directory.CreateDirectory(DataDir);
        state?.Save();
        if (token != null) State.Token = token;
        Form = new MainForm(startHidden);
        Web = Form.Controls.OfType<WebView2>().Single();
        Tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;
        Web.EnsureCoreWebView2Async().Wait();
        Web.CoreWebView2.NavigationStarting += (_, e) => Pages.Add(e.Uri);
        Form.Show();
        Until(() => Pages.Count > 0);
    }

    /// <summary>Pumps the UI thread until done holds, for at most 10 s.</summary>
    public static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 10_000) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    /// <summary>A message from the page, as its chrome.webview.postMessage sends it.</summary>
    public void Post(string json) => Web.CoreWebView2.PostWebMessageFromPage(json);

    /// <summary>Opens the tray menu, as a right-click does, and gives its items.</summary>
    public List<ToolStripItem> Menu()
    {
        var menu = Tray.ContextMenuStrip;
        menu.Show();
        menu.Close();
        return menu.Items.Cast<ToolStripItem>().ToList();
    }

    public void Click(string label) => Menu().Single(i => i.Text == label).PerformClick();

    /// <summary>Waits for a tray balloon: Mono shows each as a form whose Text is the body.</summary>
    public static Form Balloon()
    {
        Form? balloon = null;
        Until(() => (balloon = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow")) != null);
        return balloon!;
    }

    /// <summary>The balloon's Title or Icon, which Mono keeps on the form.</summary>
    public static object Get(Form balloon, string name) => balloon.GetType()
        .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)!.GetValue(balloon)!;

    /// <summary>A click on the balloon: Mono's balloon tells the tray icon on mouse down, then closes.</summary>
    public static void ClickBalloon(Form balloon) =>
        balloon.GetType().GetMethod("HandleMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(balloon, new object?[] { null, null });

    /// <summary>Closes the balloons left, then ends the app through its tray menu's last item, Exit.</summary>
    public void Dispose()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) f.Close();
        if (!Form.IsDisposed) Menu().Last().PerformClick();
    }
}
