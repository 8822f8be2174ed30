namespace LanMouse.App;

internal enum MainPage { Search, Devices, Layout, Files, Settings, Ai, Diagnostics, About }

/// <summary>
/// The main window: a navigation column for the pages, the page host and a status line with the
/// pause button. The tray builds each page and hands it over through ShowPage; closing the window
/// only hides it unless AllowExit is set.
/// </summary>
internal sealed class MainWindow : TrayWindow
{
    private static readonly (MainPage Page, string Text)[] Pages =
    [
        (MainPage.Search, "查找文件"), (MainPage.Devices, "设备与连接"), (MainPage.Layout, "屏幕位置"),
        (MainPage.Files, "文件复制与粘贴"), (MainPage.Settings, "电脑设置"), (MainPage.Ai, "AI 设置"),
        (MainPage.Diagnostics, "诊断与日志"), (MainPage.About, "关于与更新"),
    ];
    private readonly Panel contentHost = new() { Dock = DockStyle.Fill, Name = "ContentHost", Padding = new Padding(8) };
    private readonly Dictionary<MainPage, Button> navigation = new();
    private readonly Label identity = new() { Name = "StatusIdentity", AutoSize = true, Margin = new Padding(0, 9, 16, 0) };
    private readonly Label status = new() { Name = "StatusText", AutoSize = true, Margin = new Padding(0, 9, 16, 0), ForeColor = Color.SlateGray };
    private readonly ThemedButton pause = new() { Name = "PauseSharing", Text = "暂停共享", AutoSize = true, Enabled = false };

    internal MainWindow()
    {
        Text = ProductIdentity.Name;
        Name = "MainWindow";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(1000, 660);
        MinimumSize = new Size(780, 520);
        StartPosition = FormStartPosition.CenterScreen;
        var nav = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 190, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 8, 8, 8), Name = "Navigation" };
        nav.Controls.Add(new Label
        {
            Text = ProductIdentity.Name, AutoSize = true, ForeColor = Color.RoyalBlue,
            Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), Margin = new Padding(4, 4, 0, 14),
        });
        foreach (var (page, text) in Pages)
        {
            var button = new ThemedButton { Text = text, Name = "Nav" + page, Width = 166, Height = 38, Margin = new Padding(0, 0, 0, 6) };
            button.Click += (_, _) => NavigationRequested?.Invoke(page);
            navigation[page] = button;
            nav.Controls.Add(button);
        }
        var statusLine = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(14, 6, 14, 6), WrapContents = false, Name = "StatusLine" };
        pause.Click += (_, _) => PauseRequested?.Invoke();
        statusLine.Controls.AddRange([pause, identity, status]);
        // Added fill first: docking runs from the last added, so the status line spans the
        // width and the navigation takes the left of what remains.
        Controls.AddRange([contentHost, nav, statusLine]);
    }

    internal event Action<MainPage>? NavigationRequested;
    internal event Action? PauseRequested;

    internal Control ContentHost => contentHost;
    internal MainPage CurrentPage { get; private set; } = MainPage.Search;

    /// <summary>Shows the page's control in the host (adding it if the tray has not embedded it) and hides the others.</summary>
    internal void ShowPage(MainPage page, Control content)
    {
        CurrentPage = page;
        if (content.Parent != contentHost)
        {
            content.Dock = DockStyle.Fill;
            contentHost.Controls.Add(content);
        }
        AppTheme.Apply(content);
        foreach (Control child in contentHost.Controls) if (child != content) child.Visible = false;
        content.Visible = true;
        content.BringToFront();
        Highlight();
    }

    internal void ShowWindow(bool activate)
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (!activate) return;
        BringToFront();
        Activate();
    }

    /// <summary>paused is null while the computer is not set up, which leaves pause unavailable.</summary>
    internal void UpdateStatus(string identityText, string statusText, bool? paused)
    {
        identity.Text = identityText;
        status.Text = statusText;
        pause.Enabled = paused is not null;
        pause.Text = paused == true ? "恢复共享" : "暂停共享";
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Theming in OnLoad resets every button's fill, so the current page is marked again.
        Highlight();
    }

    private void Highlight()
    {
        foreach (var (page, button) in navigation)
        {
            button.BackColor = page == CurrentPage ? AppTheme.Primary : AppTheme.Button;
            button.Invalidate();
        }
    }
}
