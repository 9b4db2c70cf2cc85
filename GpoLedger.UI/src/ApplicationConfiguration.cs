#pragma warning disable CA1050 // Declare types in namespaces
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // False keeps GDI text rendering for controls instead of GDI+.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // With DpiUnaware, Windows stretches the window bitmap on high-DPI screens rather than the
        // app rescaling itself.
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.DpiUnaware);
#endif
    }
}
