/*
 * Shows a modal dialog that asks for a protected document's password and returns the typed text,
 * or null when the user backs out.
 */
using TalreRia.App.Shell;

namespace TalreRia.App.Ui;

internal static class PasswordPrompt
{
    public static string? Ask(string fileName)
    {
        using var dlg = new Form { Text = T.PdfPasswordTitle, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = new Font("Segoe UI", 9.5f), Icon = AppIcon.Get() };
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(14) };
        var box = new TextBox { UseSystemPasswordChar = true, Width = 260 };
        var ok = new Button { Text = T.OpenButton, DialogResult = DialogResult.OK, AutoSize = true };
        layout.Controls.Add(new Label { Text = T.IsPasswordProtected(fileName), AutoSize = true });
        layout.Controls.Add(box);
        layout.Controls.Add(ok);
        dlg.Controls.Add(layout);
        // Pressing Enter in the box clicks OK, and the button's DialogResult closes the dialog.
        dlg.AcceptButton = ok;
        // An empty box yields null, like a cancel, so an empty password never comes back.
        return dlg.ShowDialog() == DialogResult.OK && box.Text.Length > 0 ? box.Text : null;
    }
}
