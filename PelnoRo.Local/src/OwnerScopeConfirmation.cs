/*
 * Shows a topmost, read-only modal confirmation and returns OK only if the owner accepts and
 * cancellation was never requested. Only one prompt can be open at a time: a shared pending title
 * marks it, and any other request is refused at once with Cancel. A cancellation that arrives
 * while the dialog is open closes it with Cancel.
 */
using System.Windows.Forms;
namespace PelnoRo.Local;

internal static class OwnerScopeConfirmation
{
    /// <summary>
    /// Title of the prompt on screen, or null when none is open. Volatile accesses let other
    /// threads read it.
    /// </summary>
    static string? pendingTitle;

    internal static string? PendingTitle => Volatile.Read(ref pendingTitle);

    internal static DialogResult Show(string message, string title, CancellationToken cancellation = default,
        string acceptLabel = "确定", string rejectLabel = "取消", int height = 330)
    {
        // A second request does not wait for the open prompt; it is refused.
        if (cancellation.IsCancellationRequested || PendingTitle is not null) return DialogResult.Cancel;
        using var dialog = new Form { Text = "PelnoRo · " + title, Width = 660, Height = height,
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = true, TopMost = true, MaximizeBox = false, MinimizeBox = false };
        var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Text = message };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50,
            FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = rejectLabel, DialogResult = DialogResult.Cancel, AutoSize = true };
        var accept = new Button { Text = acceptLabel, DialogResult = DialogResult.OK, AutoSize = true };
        // The layout flows right to left, so Cancel sits at the far right with accept to its left.
        buttons.Controls.AddRange(new Control[] { cancel, accept });
        dialog.Controls.Add(body); dialog.Controls.Add(buttons);
        dialog.AcceptButton = accept; dialog.CancelButton = cancel;
        // Forces handle creation so BeginInvoke from the cancellation callback works before
        // ShowDialog starts.
        _ = dialog.Handle;

        // A newer owner request closes this prompt without accepting a stale
        // scope. The callback marshals to this window and only requests Cancel.
        using var registration = cancellation.Register(() =>
        {
            try { dialog.BeginInvoke(() => { if (!dialog.IsDisposed) { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); } }); }
            // Closing won the lifetime race; there is no safely interactable prompt.
            catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        });
        dialog.FormClosing += (_, _) =>
        {
            // Covers an accept click that races a cancellation, so the dialog still closes as
            // Cancel.
            if (cancellation.IsCancellationRequested) dialog.DialogResult = DialogResult.Cancel;
        };
        Volatile.Write(ref pendingTitle, title);
        // The result is checked again after the dialog returns, so a late cancellation still
        // yields Cancel.
        try { var result = dialog.ShowDialog(); return cancellation.IsCancellationRequested ? DialogResult.Cancel : result; }
        finally { Volatile.Write(ref pendingTitle, null); }
    }
}
