using LanMouse.Core;

namespace LanMouse.App;

/// <summary>
/// The computer's settings: name, role, start with Windows, keeping the other computer awake and
/// pause. Shown alone as the first-run wizard, or embedded as the main window's settings page.
/// Saving only proposes the settings (SettingsSaved); the tray stores them and answers with
/// ShowSaved or ShowError.
/// </summary>
internal sealed class SettingsForm : TrayWindow
{
    private readonly Label heading = new() { Name = "SettingsHeading", AutoSize = true, Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) };
    private readonly Label notice = new() { Name = "SettingsNotice", AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = Color.DarkOrange, Margin = new Padding(0, 0, 0, 8) };
    private readonly TextBox name = new() { Name = "DeviceName", Width = 320, Margin = new Padding(0, 4, 0, 2) };
    private readonly ThemedRadioButton main = new() { Name = "RoleMain", Text = "主电脑：共享本机的键盘和鼠标", AutoSize = true };
    private readonly ThemedRadioButton secondary = new() { Name = "RoleSecondary", Text = "副电脑：由主电脑的键盘和鼠标控制", AutoSize = true };
    private readonly ThemedCheckBox startWithWindows = new() { Name = "StartWithWindows", Text = "开机时自动启动", AutoSize = true };
    private readonly ThemedCheckBox wakePeer = new() { Name = "WakePeerWhenActive", Text = "使用键鼠时让另一台电脑保持唤醒", AutoSize = true };
    private readonly ThemedCheckBox paused = new() { Name = "SharingPaused", Text = "暂停共享", AutoSize = true };
    private readonly Label status = new() { Name = "SettingsStatus", AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 10, 0, 6) };
    private readonly ThemedButton save = new() { Name = "SaveSettings", AutoSize = true };
    // Holds what the fields do not show (the device id) and what the tray changes underneath
    // (pause), so Draft keeps them.
    private DeviceSettings loaded;

    internal SettingsForm(DeviceSettings settings, bool isInitialSetup, bool recovered)
    {
        Name = "SettingsForm";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(600, 560);
        MinimumSize = new Size(520, 480);
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        var roles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 10), Name = "Roles" };
        roles.Controls.AddRange([main, secondary]);
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(28, 16, 28, 16) };
        flow.Controls.AddRange([
            heading, notice,
            new Label { Text = "电脑名称", AutoSize = true, Margin = new Padding(0, 8, 0, 0) }, name,
            new Label { Text = "另一台电脑上会显示这个名称，例如张三1。", AutoSize = true, ForeColor = Color.SlateGray, Margin = new Padding(0, 0, 0, 10) },
            new Label { Text = "这台电脑是", AutoSize = true }, roles,
            startWithWindows, wakePeer, paused, status, save]);
        Controls.Add(flow);
        AcceptButton = save;
        save.Click += (_, _) => Save();
        loaded = settings;
        LoadSettings(settings, isInitialSetup);
        // Only the wizard can come from a backup; the person confirms what was recovered.
        notice.Text = recovered ? "设置文件读不出来，已从备份恢复。请确认下面的内容后保存。" : "";
        notice.Visible = recovered;
    }

    internal event Action<DeviceSettings>? SettingsSaved;

    /// <summary>The settings as the fields show them now, unchecked (the name may still be invalid).</summary>
    internal DeviceSettings Draft => loaded with
    {
        DisplayName = name.Text,
        Role = secondary.Checked ? ComputerRole.Secondary : ComputerRole.Main,
        StartWithWindows = startWithWindows.Checked,
        WakePeerWhenActive = wakePeer.Checked,
        SharingPaused = paused.Checked,
    };

    internal void LoadSettings(DeviceSettings settings, bool isInitialSetup)
    {
        loaded = settings;
        Text = isInitialSetup ? "设置这台电脑 · " + ProductIdentity.Name : "电脑设置 · " + ProductIdentity.Name;
        heading.Text = isInitialSetup ? "欢迎使用" + ProductIdentity.Name + "，先设置这台电脑" : "电脑设置";
        save.Text = isInitialSetup ? "保存并开始使用" : "保存设置";
        name.Text = settings.DisplayName;
        main.Checked = settings.Role == ComputerRole.Main;
        secondary.Checked = settings.Role == ComputerRole.Secondary;
        startWithWindows.Checked = settings.StartWithWindows;
        wakePeer.Checked = settings.WakePeerWhenActive;
        paused.Checked = settings.SharingPaused;
        status.Text = "";
    }

    /// <summary>Pause was switched from the tray or the main window: show it and keep it in the draft.</summary>
    internal void UpdateRuntimeState(bool sharingPaused)
    {
        loaded = loaded with { SharingPaused = sharingPaused };
        paused.Checked = sharingPaused;
    }

    internal void ShowSaved() => SetStatus("设置已保存。", AppTheme.Accent);

    internal void ShowError(string message) => SetStatus(message, AppTheme.Error);

    private void Save()
    {
        string normalized;
        try { normalized = DeviceName.Normalize(name.Text); }
        catch (ArgumentException error)
        {
            ShowError(error.Message);
            name.Focus();
            return;
        }
        status.Text = "";
        SettingsSaved?.Invoke(Draft with { DisplayName = normalized });
    }

    private void SetStatus(string text, Color color)
    {
        status.ForeColor = color;
        status.Text = text;
    }
}
