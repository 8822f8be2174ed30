namespace LanMouse.App;

/// <summary>
/// A notice page for the main window: a title, an explanation and an optional button that leads
/// to where the person can act. Name identifies which notice is on screen.
/// </summary>
internal sealed class PagePlaceholder : Panel
{
    internal PagePlaceholder(string name, string title, string text, string? actionText = null, Action? action = null)
    {
        Name = name;
        Dock = DockStyle.Fill;
        Padding = new Padding(32);
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        flow.Controls.Add(new Label
        {
            Text = title, Name = "PageTitle", AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 16),
        });
        flow.Controls.Add(new Label
        {
            Text = text, Name = "PageText", AutoSize = true, MaximumSize = new Size(640, 0),
            Font = new Font("Microsoft YaHei UI", 10f), Margin = new Padding(0, 0, 0, 20),
        });
        if (actionText is not null && action is not null)
        {
            var button = new ThemedButton { Text = actionText, Name = "PageAction", AutoSize = true, Font = new Font("Microsoft YaHei UI", 10f) };
            button.Click += (_, _) => action();
            flow.Controls.Add(button);
        }
        Controls.Add(flow);
    }
}
