namespace LanMouse.App;

/// <summary>
/// The About/update page. It only raises requests; the tray runs them against AppUpdater and the
/// restart gate and feeds back each state through Render.
/// </summary>
internal sealed class UpdateForm : TrayWindow
{
    private readonly Label status = new() { Dock = DockStyle.Fill, Name = "UpdateStatus" };
    private readonly ThemedProgressBar progress = new() { Dock = DockStyle.Fill, Name = "UpdateProgress", Maximum = 100, Visible = false, AccessibleName = "更新下载进度" };
    private readonly ThemedCheckBox beta = new() { Name = "BetaChannel", Text = "接收测试版更新（beta 渠道）", AutoSize = true, Visible = false };
    private readonly ThemedButton check, download, restart, cancelWait, later;

    internal event Action? CheckRequested, DownloadRequested, RestartRequested, CancelWaitRequested, LaterRequested;
    internal event Action<bool>? BetaChanged;

    /// <param name="channel">The channel in force, which sets the beta switch.</param>
    /// <param name="showChannelSwitch">Whether the beta switch shows from the start.</param>
    /// <param name="about">The page doubles as About: its title names the program.</param>
    internal UpdateForm(string channel, bool showChannelSwitch, bool about)
    {
        Text = about ? "关于" + ProductIdentity.Name : "软件更新";
        Name = "UpdateForm";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(720, 400);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
        foreach (var height in new[] { 48f, 32f, 64f, 24f, 52f, 40f })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold) }, 0, 0);
        layout.Controls.Add(new Label { Text = "当前版本 " + ProductIdentity.Version, Name = "CurrentVersion", Dock = DockStyle.Fill, ForeColor = Color.SlateGray }, 0, 1);
        layout.Controls.Add(status, 0, 2);
        layout.Controls.Add(progress, 0, 3);
        check = Button("检查更新", "CheckUpdate", () => CheckRequested?.Invoke());
        download = Button("下载更新", "DownloadUpdate", () => DownloadRequested?.Invoke());
        restart = Button("重启完成更新", "RestartToUpdate", () => RestartRequested?.Invoke());
        cancelWait = Button("取消等待", "CancelUpdateWait", () => CancelWaitRequested?.Invoke());
        later = Button("以后再说", "UpdateLater", () => LaterRequested?.Invoke());
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        buttons.Controls.AddRange([check, download, restart, cancelWait, later]);
        layout.Controls.Add(buttons, 0, 4);
        beta.Checked = channel == UpdateEndpoints.Beta;
        // Raised only for the person's clicks, not for the initial state above.
        beta.CheckedChanged += (_, _) => BetaChanged?.Invoke(beta.Checked);
        layout.Controls.Add(beta, 0, 5);
        Controls.Add(layout);
        ShowChannelSwitch(showChannelSwitch);
        Render(new(UpdateStage.Idle), null);
    }

    /// <summary>AppTheme gives the primary fill by name only; the forward action gets it here.</summary>
    protected override void OnEmbedded() => download.BackColor = restart.BackColor = AppTheme.Primary;

    /// <summary>The beta switch is offered when Ctrl was held while opening the page.</summary>
    internal void ShowChannelSwitch(bool show) => beta.Visible = show;

    /// <param name="waitReason">While a restart waits for idle, why it is still busy.</param>
    internal void Render(UpdateState state, string? waitReason)
    {
        string version = state.Version ?? "";
        bool waiting = waitReason is not null;
        status.ForeColor = state.Stage == UpdateStage.Failed ? AppTheme.Error : AppTheme.Text;
        status.Text = waiting ? $"新版本 {version} 已下载，{waitReason}，空闲后自动重启完成更新。" : state.Stage switch
        {
            UpdateStage.Unsupported => "这份" + ProductIdentity.Name + "不是用安装程序安装的，不能在这里自动更新。",
            UpdateStage.Checking => "正在检查更新…",
            UpdateStage.UpToDate => "已是最新版本。",
            UpdateStage.Available => $"发现新版本 {version}。",
            UpdateStage.Downloading => $"正在下载 {version}：{state.Progress}%",
            UpdateStage.Ready => $"新版本 {version} 已下载，重启即可完成更新。",
            UpdateStage.Failed => state.Message ?? "更新没有完成。",
            _ => "可以检查是否有新版本。",
        };
        progress.Visible = state.Stage == UpdateStage.Downloading;
        progress.Value = state.Progress;
        check.Visible = !waiting && state.Stage is not (UpdateStage.Checking or UpdateStage.Downloading or UpdateStage.Ready);
        // A failed download (it names a version) can be retried; the kept part resumes.
        download.Visible = state.Stage == UpdateStage.Available || state.Stage == UpdateStage.Failed && state.Version is not null;
        restart.Visible = !waiting && state.Stage == UpdateStage.Ready;
        cancelWait.Visible = waiting;
        later.Visible = !waiting && state.Stage is UpdateStage.Available or UpdateStage.Ready;
    }

    private static ThemedButton Button(string text, string name, Action action)
    {
        var button = new ThemedButton { Text = text, Name = name, AutoSize = true };
        button.Click += (_, _) => action();
        return button;
    }
}
