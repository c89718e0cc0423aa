using System.Drawing;
using System.Windows.Forms;

namespace PelnoRo.Local;

/// <summary>
/// Buttons of the admission dialog, plain like the other forms' buttons; the primary choice is drawn
/// bold from the dialog's own font, so no font that the system may lack is named. A button closes its dialog
/// as Cancel unless the caller gives it another result.
/// </summary>
internal static class ModernTheme
{
    internal static Button AdmissionButton(string text, bool primary = false)
    {
        var button = new Button { Text = text, AutoSize = true, DialogResult = DialogResult.Cancel };
        if (primary) button.Font = new Font(button.Font, FontStyle.Bold);
        return button;
    }
}
