using System.Diagnostics;
using System.Reflection;
using HelloShieldApp;
using Microsoft.Web.WebView2.WinForms;

namespace HelloShieldApp.Tests;

/// <summary>A MainForm shown as the program shows it, on a fresh data folder; Dispose ends it through Exit.</summary>
public sealed class App : IDisposable
{
    public static readonly string Portal = Environment.GetEnvironmentVariable("HS_PORTAL")!;
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "helloShield");
    public readonly MainForm Form;
    public readonly WebView2 Web;
    public readonly NotifyIcon Tray;
    /// <summary>Every navigation the web view starts, in order.</summary>
    public readonly List<string> Pages = new();

    public App(bool startHidden = false, string? token = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        Directory.CreateDirectory(DataDir);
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

    /// <summary>Opens the tray menu, as a right-click does, and gives its items.</summary>
    public List<ToolStripItem> Menu()
    {
        var menu = Tray.ContextMenuStrip;
        menu.Show();
        menu.Close();
        return menu.Items.Cast<ToolStripItem>().ToList();
    }

    public void Click(string label) => Menu().Single(i => i.Text == label).PerformClick();

    /// <summary>Ends the app through its tray menu's last item, Exit, and closes the balloons left.</summary>
    public void Dispose()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) f.Close();
        if (!Form.IsDisposed) Menu().Last().PerformClick();
    }
}
