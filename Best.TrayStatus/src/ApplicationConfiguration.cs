/// <summary>
/// Startup configuration for WinForms, written out by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before any window or control exists, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
#if NET // net48 (and Mono) have no SetHighDpiMode: there the DPI setting stays as the system gives it
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
