using System.IO.Compression;
using System.Text;

namespace LanMouse.App;

/// <summary>
/// The Diagnostics page: the current snapshot and the latest events, with a refresh and a ZIP
/// export saved through ThemedPathPicker.
/// </summary>
internal sealed class DiagnosticsForm : ThemedForm
{
    private const int EventCount = 200;
    private readonly DiagnosticLog log;
    private readonly Func<DiagnosticSnapshot> capture;
    private readonly TextBox details;
    private readonly Label result;

    internal DiagnosticsForm(DiagnosticLog log, Func<DiagnosticSnapshot> capture)
    {
        this.log = log;
        this.capture = capture;
        Text = "诊断与日志";
        Name = "Diagnostics";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(720, 480);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "诊断与日志", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold) });
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "当前设置、连接、两台电脑的屏幕、已保存的布局和最近的事件。", ForeColor = Color.SlateGray, AutoEllipsis = true });
        details = new TextBox
        {
            Dock = DockStyle.Fill, Name = "DiagnosticDetails", Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9f)
        };
        layout.Controls.Add(details);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), WrapContents = false };
        var refresh = new ThemedButton { Text = "刷新", Name = "RefreshDiagnostics", AutoSize = true };
        refresh.Click += (_, _) => RefreshView();
        var export = new ThemedButton { Text = "导出 ZIP…", Name = "ExportDiagnostics", AutoSize = true };
        export.Click += (_, _) => Export();
        result = new Label { Name = "ExportResult", AutoSize = true, Padding = new Padding(12, 9, 0, 0) };
        buttons.Controls.AddRange(new Control[] { refresh, export, result });
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        RefreshView();
    }

    private void RefreshView()
    {
        var text = new StringBuilder(capture().ToJson());
        text.AppendLine().AppendLine().AppendLine("最近事件：");
        foreach (var line in log.Recent(EventCount)) text.AppendLine(line);
        // A TextBox needs Windows line breaks to show each line on its own.
        details.Text = text.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        // Nothing selected, so a refresh does not highlight the whole page.
        details.Select(0, 0);
    }

    private void Export()
    {
        using var picker = new ThemedPathPicker("导出诊断信息", $"lanmouse-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            WriteZip(picker.SelectedPath);
            result.ForeColor = AppTheme.Accent;
            result.Text = "已导出：" + picker.SelectedPath;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            result.ForeColor = AppTheme.Error;
            result.Text = "导出失败：" + error.Message;
        }
    }

    /// <summary>
    /// Writes next to the target and then replaces it, so a failed export never leaves a torn ZIP
    /// in place of an older one.
    /// </summary>
    internal void WriteZip(string path)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                Add(zip, "snapshot.json", capture().ToJson());
                Add(zip, "events.jsonl", string.Join("\n", log.Recent(int.MaxValue)));
                var data = Path.GetDirectoryName(log.FilePath)!;
                // update.log is UpdateLog's file in the same data folder.
                foreach (var extra in new[] { "update.log", "activation-error.txt" })
                {
                    var file = Path.Combine(data, extra);
                    // Shared read, since the update log may still be open for writing.
                    if (File.Exists(file))
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var target = zip.CreateEntry(extra).Open())
                            source.CopyTo(target);
                }
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
