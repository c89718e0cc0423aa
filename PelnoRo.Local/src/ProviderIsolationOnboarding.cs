/*
 * Both entry points only report that the route is retired: one shows a message box to the owner
 * window, the other prints the retired JSON result.
 */
namespace PelnoRo.Local;

internal static class ProviderIsolationOnboarding
{
    internal static void Open(System.Windows.Forms.IWin32Window owner)
    {
        System.Windows.Forms.MessageBox.Show(owner, "旧大目录隔离安装路线已停用，等待定向恢复处置。", "PelnoRo");
    }

    internal static void ApplyReviewed(string digest)
    {
        ProviderInstallationEntry.Run([]);
    }
}
