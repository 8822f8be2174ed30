/*
 * Shows a modal themed message box, with a read-only scrollable text area above a right-aligned
 * button row, and returns the ShowDialog result. With confirm set, the OK button's caption changes
 * and a Cancel button is added and bound to Escape.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanMouse.App;

internal static class ThemeDialogs
{
    internal static DialogResult Message(IWin32Window? owner, string text, string title, bool confirm = false)
    {
        var form = new ThemedForm
        {
            Text = title,
            Name = "ThemedMessage",
            Font = new Font("Microsoft YaHei UI", 10f),
            ClientSize = new Size(560, 200),
            MinimumSize = new Size(400, 190),
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false
        };
        // Centres on the owner when one is given, otherwise on the screen.
        form.StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        // ShowDialog does not dispose a modal form when it closes, so the using disposes it after
        // the result is read.
        using var dialog = form;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 2, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        layout.Controls.Add(new TextBox
        {
            Text = text,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Name = "MessageText"
        });

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = new ThemedButton { Text = confirm ? "替换" : "确定", Name = "DialogOK", AutoSize = true, DialogResult = DialogResult.OK };
        // The right-to-left flow puts the first added button, OK, at the right edge, with Cancel
        // to its left.
        buttons.Controls.Add(ok);
        dialog.AcceptButton = ok;
        if (confirm)
        {
            var cancel = new ThemedButton { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel);
            dialog.CancelButton = cancel;
        }
        layout.Controls.Add(buttons, 0, 1);
        dialog.Controls.Add(layout);
        return dialog.ShowDialog(owner);
    }
}
