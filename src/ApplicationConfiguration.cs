internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Every form uses Segoe UI at 9 points, with per-monitor DPI scaling.
        Application.SetDefaultFont(new Font(new FontFamily("Segoe UI"), 9F, FontStyle.Regular, GraphicsUnit.Point));
#endif
    }
}
