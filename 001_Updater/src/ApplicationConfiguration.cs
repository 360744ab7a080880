internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scaling keeps the fixed pixel sizes used by the dialogs consistent on a
        // single monitor's DPI.
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
