/*
 * Provides a themed folder picker that either selects an existing folder or, when a suggested file
 * name is passed, a ZIP file path to save to. The constructor builds six rows: drive and shortcut
 * buttons, an editable address, the folder list, a status line, a file-name box that gets a
 * zero-height row outside ZIP mode, and the buttons. Every navigation goes through NavigateAsync,
 * which lists subfolders off the UI thread and drops results that a newer navigation has
 * superseded. ConfirmSelection reads the address box, validates it and only then closes with OK
 * and SelectedPath set.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanMouse.App;

internal sealed partial class ThemedPathPicker : ThemedForm
{
    /// <summary>
    /// Shared by all instances: the folder last confirmed, used as the start when no initial
    /// directory is given.
    /// </summary>
    private static string? lastDirectory;
    private readonly TextBox address;
    private readonly TextBox fileName;
    private readonly ListBox folders;
    private readonly Label status;
    private readonly bool saveZip;
    private string directory;
    /// <summary>
    /// Incremented by each navigation; a result is applied only if its number is still the latest.
    /// </summary>
    private int revision;
    private bool resourcesDisposed;
    /// <summary>
    /// Cancelled on dispose, so an enumeration that has not started yet is abandoned.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Not a child control, so Dispose releases it explicitly.
    /// </summary>
    private readonly ContextMenuStrip driveMenu = new();

    internal string SelectedPath { get; private set; } = "";

    internal ThemedPathPicker(string title, string? suggestedFileName = null, string? initialDirectory = null)
    {
        saveZip = suggestedFileName is not null;
        // The start folder is the caller's, then the last confirmed one, then Documents; a folder
        // that no longer exists falls back to the system drive root.
        directory = initialDirectory ?? lastDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!Directory.Exists(directory))
            directory = Path.GetPathRoot(Environment.SystemDirectory)!;

        Text = title;
        Name = "ThemedPathPicker";
        Font = new Font("Microsoft YaHei UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(700, 470);
        MinimumSize = new Size(620, 430);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 6, ColumnCount = 1 };
        foreach (var height in new[] { 44f, 44f })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // In folder mode the file-name row gets height 0, so it takes no space.
        foreach (var height in new[] { 34f, saveZip ? 38f : 0f, 46f })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var shortcuts = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var drives = new ThemedButton { Text = Path.GetPathRoot(directory) + " ▾", Width = 90, Height = 34, Name = "PathDrives" };
        AppTheme.StyleMenu(driveMenu);
        // Drives are listed once, at construction; picking one relabels the button and navigates
        // to that root.
        foreach (var drive in Directory.GetLogicalDrives())
        {
            driveMenu.Items.Add(drive, null, (_, _) =>
            {
                drives.Text = drive + " ▾";
                _ = NavigateAsync(drive);
            });
        }
        drives.Click += (_, _) => driveMenu.Show(drives, new Point(0, drives.Height));
        shortcuts.Controls.Add(drives);

        Button AddShortcut(string text, Action action)
        {
            var button = new ThemedButton { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            shortcuts.Controls.Add(button);
            return button;
        }

        // At a drive root GetParent returns null, so the current folder is reloaded instead.
        AddShortcut("上一级", () => _ = NavigateAsync(Directory.GetParent(directory)?.FullName ?? directory));
        AddShortcut("桌面", () => _ = NavigateAsync(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
        AddShortcut("文档", () => _ = NavigateAsync(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
        AddShortcut("新建文件夹", CreateDirectory);
        layout.Controls.Add(shortcuts, 0, 0);

        var addressRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        addressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        addressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
        address = new TextBox { Dock = DockStyle.Fill, Text = directory, Name = "DestinationPath", AccessibleName = "保存位置" };
        var go = new ThemedButton { Text = "前往", Dock = DockStyle.Fill };
        go.Click += (_, _) => _ = NavigateAsync(address.Text);
        // Enter in the address box navigates to the typed path, and SuppressKeyPress marks the key
        // as handled.
        address.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                _ = NavigateAsync(address.Text);
            }
        };
        addressRow.Controls.Add(address, 0, 0);
        addressRow.Controls.Add(go, 1, 0);
        layout.Controls.Add(addressRow, 0, 1);

        folders = new ListBox { Dock = DockStyle.Fill, Name = "FolderList", DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 30, IntegralHeight = false };
        folders.DrawItem += (_, e) =>
        {
            // A negative index means there is no item to draw.
            if (e.Index < 0) return;
            using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? AppTheme.Primary : AppTheme.Surface);
            e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, folders.Items[e.Index].ToString(), folders.Font,
                Rectangle.Inflate(e.Bounds, -10, 0), AppTheme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        };
        // Selecting a folder copies its path into the address box, which is what ConfirmSelection
        // reads, so the highlighted folder is the one confirmed.
        folders.SelectedIndexChanged += (_, _) =>
        {
            if (folders.SelectedItem is Folder folder)
                address.Text = folder.Path;
        };
        folders.DoubleClick += (_, _) =>
        {
            if (folders.SelectedItem is Folder folder)
                _ = NavigateAsync(folder.Path);
        };
        folders.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && folders.SelectedItem is Folder folder)
            {
                e.SuppressKeyPress = true;
                _ = NavigateAsync(folder.Path);
            }
        };
        layout.Controls.Add(folders, 0, 2);

        status = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = AppTheme.Muted,
            AutoEllipsis = true,
            Name = "PathStatus",
            Text = "双击进入文件夹，或直接输入完整保存路径。"
        };
        layout.Controls.Add(status, 0, 3);

        fileName = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = suggestedFileName ?? "",
            Name = "ExportFileName",
            AccessibleName = "ZIP文件名称",
            Visible = saveZip
        };
        layout.Controls.Add(fileName, 0, 4);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 7, 0, 0) };
        var confirm = new ThemedButton { Text = saveZip ? "保存 ZIP" : "选择文件夹", AutoSize = true, Name = "ConfirmPath" };
        confirm.Click += (_, _) => ConfirmSelection();
        var cancel = new ThemedButton { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { confirm, cancel });
        layout.Controls.Add(buttons, 0, 5);

        Controls.Add(layout);
        AcceptButton = confirm;
        CancelButton = cancel;
        // The first listing runs once the form is visible, not in the constructor.
        Shown += (_, _) => _ = NavigateAsync(directory);
    }

    internal async Task NavigateAsync(string path)
    {
        // Claims a new revision before any await, so a later navigation makes this one stale.
        var current = ++revision;
        try
        {
            // Example: "  C:\Data\  " is trimmed and normalised to C:\Data, while a root such as
            // C:\ keeps its separator.
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
            if (!Directory.Exists(path))
                throw new IOException("找不到这个文件夹，请检查路径。");
            directory = path;
            address.Text = path;
            status.Text = "正在读取文件夹…";
            // Takes the first 1000 entries in enumeration order and sorts only those, so in a
            // larger folder the list is not the alphabetically first 1000.
            var found = await Task.Run(() => Directory.EnumerateDirectories(path)
                .Take(1000)
                .Select(p => new Folder(Path.GetFileName(p), p))
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray(), lifetime.Token);
            // The form may have closed, or the user may have navigated elsewhere, while this was
            // waiting; in either case the list is left untouched.
            if (IsDisposed || current != revision) return;

            folders.BeginUpdate();
            try
            {
                folders.Items.Clear();
                folders.Items.AddRange(found);
            }
            finally
            {
                folders.EndUpdate();
            }
            status.ForeColor = AppTheme.Muted;
            // Take caps the array at 1000, so reaching exactly 1000 means the folder may hold
            // more.
            status.Text = found.Length >= 1000
                ? "已显示前1000个文件夹，也可直接输入完整路径。"
                : "双击进入文件夹，或选中文件夹后确认。";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Errors from stale navigations are dropped so they cannot overwrite the status of the
            // current one.
            if (!IsDisposed && current == revision)
            {
                status.ForeColor = AppTheme.Error;
                status.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// Wired to a confirm button that has no DialogResult, so a validation error keeps the dialog
    /// open and shows the message in the status line.
    /// </summary>
    internal void ConfirmSelection()
    {
        try
        {
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(address.Text.Trim()));
            if (!Directory.Exists(folder))
                throw new IOException("请选择已存在的文件夹，也可以先新建文件夹。");
            var selected = folder;
            if (saveZip)
            {
                var name = fileName.Text.Trim();
                // The name must be non-empty, contain no directory part ("a\b.zip" differs from
                // its GetFileName result) and use only valid file-name characters.
                if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new IOException("请填写有效的ZIP文件名称。");
                // Example: "report" becomes report.zip, while "report.ZIP" is kept as typed.
                if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    name += ".zip";
                selected = Path.Combine(folder, name);
                // An existing file is replaced only after the confirm dialog returns OK; otherwise
                // the picker stays open.
                if (File.Exists(selected) &&
                    ThemeDialogs.Message(this, "已存在同名诊断文件，是否替换？", "替换诊断文件", true) != DialogResult.OK)
                    return;
            }
            // The remembered folder is updated only on a successful confirmation.
            lastDirectory = folder;
            SelectedPath = selected;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            status.ForeColor = AppTheme.Error;
            status.Text = ex.Message;
        }
    }

    private void CreateDirectory()
    {
        try
        {
            // Takes the first free name, so an existing folder is never reused.
            var path = Path.Combine(directory, "新建文件夹");
            // Example: if "新建文件夹" and "新建文件夹 (2)" are both taken, whether as a folder or a file,
            // the loop settles on "新建文件夹 (3)".
            for (var i = 2; Directory.Exists(path) || File.Exists(path); i++)
                path = Path.Combine(directory, $"新建文件夹 ({i})");
            Directory.CreateDirectory(path);
            // Opens the new folder, which also puts its path in the address box.
            _ = NavigateAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status.ForeColor = AppTheme.Error;
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// resourcesDisposed guards against a second Dispose call, and the token is cancelled before
    /// its source is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !resourcesDisposed)
        {
            resourcesDisposed = true;
            lifetime.Cancel();
            lifetime.Dispose();
            driveMenu.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// ToString returns only the name, so the list shows folder names while Path is kept for
    /// navigation.
    /// </summary>
    private sealed record Folder(string Name, string Path)
    {
        public override string ToString() => Name;
    }
}
