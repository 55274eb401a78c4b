/*
 * Turns on visual styles, GDI-based text rendering and system-aware DPI scaling; Main calls it
 * first, before any window exists.
 */
#pragma warning disable CA1416
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
