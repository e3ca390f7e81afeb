/// <summary>
/// Turns on visual styles, GDI+ text rendering by default and system-aware DPI scaling, before the
/// first form is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
