/*
 * Sets process-wide Windows Forms defaults: visual styles, GDI rather than GDI+ text rendering,
 * and system-aware DPI scaling.
 */
namespace PelnoRo.Local;

internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
