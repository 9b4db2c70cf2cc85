/*
 * Builds a fixed-size modal dialog with a wrapped question, a multiline answer box and OK/Cancel
 * buttons, themed like the rest of the app. It returns the typed text on OK and null otherwise.
 */
using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;

namespace GpoLedger.UI;

/// <summary>Modal text prompt.</summary>
internal static class Prompt
{
    public static string? Ask(IWin32Window? owner, string title, string question)
    {
        using var form = new Form();
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.ClientSize = new Size(480, 210);
        form.AutoScaleMode = AutoScaleMode.Font;

        // A height of 0 in MaximumSize leaves the height unbounded, so AutoSize wraps the question
        // at 450 pixels wide.
        var label = new Label
        {
            Text = question,
            AutoSize = true,
            MaximumSize = new Size(450, 0),
            Location = new Point(12, 12),
        };
        var box = new TextBox
        {
            Multiline = true,
            Location = new Point(12, 80),
            Size = new Size(456, 80),
            ScrollBars = ScrollBars.Vertical,
        };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(312, 172), AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(392, 172), AutoSize = true };
        form.Controls.AddRange(new Control[] { label, box, ok, cancel });
        // The box leaves AcceptsReturn at its default, so Enter presses OK even inside the
        // multiline box, and Esc presses Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        ThemeManager.Attach(form);
        // Closing from the title bar also yields Cancel, so it returns null. The text is read
        // before the using disposes the form.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
