using System.Runtime.Versioning;

namespace HelloShieldApp;

[SupportedOSPlatform("windows")]
internal static class Program
{
    /// <summary>The portal the shell points at. HS_PORTAL overrides it.</summary>
    public static readonly string Portal;
    public static readonly string AppUrl;
    public static readonly string DataDir;

    [STAThread]
    private static int Main(string[] args)
    {
        Directory.CreateDirectory(DataDir);
        // Both names include the user name, so separate Windows accounts each run their own copy.
        var showSignal = "helloShield-App-show-" + Environment.UserName;
        using var mutex = new Mutex(true, "helloShield-App-" + Environment.UserName, out var first);
        if (!first)
        {
            // A second launch only signals the running copy to show its window, then exits.
            try { EventWaitHandle.OpenExisting(showSignal).Set(); } catch { }
            return 0;
        }

        ApplicationConfiguration.Initialize();
        var main = new MainForm(startHidden: args.Contains("--tray"));
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, showSignal);
        new Thread(() =>
        {
            // The AutoReset event wakes this thread once for each signal, and BeginInvoke moves
            // ShowWindow onto the UI thread.
            while (true)
            {
                show.WaitOne();
                if (main.IsHandleCreated) main.BeginInvoke(new Action(main.ShowWindow));
            }
        }) { IsBackground = true, Name = "show-signal" }.Start();

        Application.Run(main);
        return 0;
    }

    static Program()
    {
        var p = Environment.GetEnvironmentVariable("HS_PORTAL");
        // An override must end with '/' to be used, because paths are appended to it directly.
        Portal = p != null && p.Length > 0 && p.EndsWith('/') ? p : "https://portal.example/shield/";
        AppUrl = Portal + "app/?shell=windows";
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "helloShield");
    }
}
