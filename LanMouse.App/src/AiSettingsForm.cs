namespace LanMouse.App;

/// <summary>
/// The AI page: edits the AI service address, model and key and keeps them through
/// AiConfigurationStore; Saved tells the search page to show the new state.
/// </summary>
internal sealed class AiSettingsForm : ThemedForm
{
    private readonly AiConfigurationStore store;
    private readonly TextBox endpoint = new() { Dock = DockStyle.Fill, Name = "AiEndpoint", AccessibleName = "服务地址" };
    private readonly TextBox model = new() { Dock = DockStyle.Fill, Name = "AiModel", AccessibleName = "模型" };
    private readonly TextBox apiKey = new() { Dock = DockStyle.Fill, Name = "AiApiKey", AccessibleName = "密钥", UseSystemPasswordChar = true };
    private readonly ThemedButton save = new() { Text = "保存", Name = "SaveAiSettings", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Fill, Name = "AiStatus", AutoEllipsis = true };

    internal event Action? Saved;

    internal AiSettingsForm(AiConfigurationStore store)
    {
        this.store = store;
        Text = "AI 设置";
        Name = "AiSettingsForm";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(720, 460);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        foreach (var height in new[] { 48f, 56f, 40f, 40f, 40f, 48f })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var title = new Label { Text = "AI 设置", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold) };
        layout.Controls.Add(title, 0, 0);
        layout.SetColumnSpan(title, 2);
        var hint = new Label
        {
            Text = "填写 AI 服务的地址、模型和密钥，保存在本机数据文件夹。查找页会显示是否已设置。",
            Dock = DockStyle.Fill,
            ForeColor = Color.SlateGray,
        };
        layout.Controls.Add(hint, 0, 1);
        layout.SetColumnSpan(hint, 2);
        int row = 2;
        foreach (var (caption, box) in new[] { ("服务地址", endpoint), ("模型", model), ("密钥", apiKey) })
        {
            layout.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            layout.Controls.Add(box, 1, row++);
        }
        layout.Controls.Add(save, 1, row++);
        layout.Controls.Add(status, 1, row);
        Controls.Add(layout);
        save.Click += (_, _) => Save();

        try
        {
            var current = store.Load();
            endpoint.Text = current.Endpoint;
            model.Text = current.Model;
            apiKey.Text = current.ApiKey;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ShowStatus("未能读取已保存的 AI 设置：" + error.Message, true);
        }
    }

    /// <summary>
    /// AppTheme gives only its known button names the primary fill, so the save button is
    /// re-coloured after the theme has been applied.
    /// </summary>
    protected override void OnEmbedded() => save.BackColor = AppTheme.Primary;

    private void Save()
    {
        try
        {
            store.Save(new(endpoint.Text, model.Text, apiKey.Text));
            ShowStatus("已保存", false);
            Saved?.Invoke();
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            ShowStatus("未能保存：" + error.Message, true);
        }
    }

    private void ShowStatus(string text, bool failed)
    {
        status.Text = text;
        status.ForeColor = failed ? AppTheme.Error : AppTheme.Accent;
    }
}
