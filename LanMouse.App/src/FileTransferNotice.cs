using LanMouse.Network;

namespace LanMouse.App;

/// <summary>
/// A small window above the tray that shows while a transfer runs and when received files are
/// ready to paste; a click on it opens the Files page.
/// </summary>
internal sealed class FileTransferNotice : ThemedForm
{
    /// <summary>
    /// How long the "ready to paste" notice stays before it hides itself.
    /// </summary>
    private const int ReadyMilliseconds = 8_000;
    private readonly FileClipboardStore store;
    private readonly Action openFiles;
    private readonly Label status;
    private readonly ThemedProgressBar progress;
    private readonly Label detail;
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 50 };
    private long hideAt = long.MaxValue;
    /// <summary>
    /// Set when the person closes the notice; it stays away until the store goes quiet again.
    /// </summary>
    private bool dismissed;
    private bool disposing;
    private readonly FileTransferForm.LatestRender latest;

    internal FileTransferNotice(FileClipboardStore store, Action openFiles)
    {
        this.store = store;
        this.openFiles = openFiles;
        latest = new(this, Render);
        Text = "文件复制与粘贴";
        Name = "FileTransferNotice";
        Font = new Font("Microsoft YaHei UI", 9.5f);
        ClientSize = new Size(340, 96);
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 10), ColumnCount = 1, RowCount = 3, Cursor = Cursors.Hand };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        status = new Label { Dock = DockStyle.Fill, Name = "NoticeStatus", AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        progress = new ThemedProgressBar { Dock = DockStyle.Fill, Name = "NoticeProgress" };
        detail = new Label { Dock = DockStyle.Fill, Name = "NoticeDetail", AutoEllipsis = true, ForeColor = Color.SlateGray };
        layout.Controls.Add(status, 0, 0);
        layout.Controls.Add(progress, 0, 1);
        layout.Controls.Add(detail, 0, 2);
        Controls.Add(layout);
        foreach (var control in new Control[] { layout, status, progress, detail })
            control.Click += (_, _) => Open();

        tick.Tick += (_, _) =>
        {
            if (Environment.TickCount64 >= hideAt) Render();
            else if (progress.Style == ProgressBarStyle.Marquee) progress.Invalidate();
        };
        // The handle is made now, hidden, so status changes from the store's threads can be posted
        // before the notice has ever been shown.
        _ = Handle;
        store.StatusChanged += StatusChanged;
    }

    /// <summary>
    /// Appearing must not take the focus from what the person is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    private void StatusChanged(FileTransferStatus value) => latest.Post();

    private void Render()
    {
        var value = store.Status;
        // A busy Waiting is an incoming copy about to be pulled.
        var running = value.Busy && value.Phase is FileTransferPhase.Waiting or FileTransferPhase.Sending or FileTransferPhase.Receiving;
        var ready = value.Phase == FileTransferPhase.Ready;
        var now = Environment.TickCount64;
        if (!running && !ready) dismissed = false;
        // A ready notice gets its own time on screen from the moment it first says "ready".
        if (!ready) hideAt = long.MaxValue;
        else if (hideAt == long.MaxValue) hideAt = now + ReadyMilliseconds;
        if (dismissed || !(running || ready && now < hideAt))
        {
            tick.Enabled = false;
            if (Visible) Hide();
            return;
        }
        status.Text = value.Text;
        progress.Style = value.Total <= 0 && running ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        progress.Value = ready ? progress.Maximum : FileTransferForm.Permille(value);
        detail.Text = ready ? "点击打开“文件复制与粘贴”" : FileTransferForm.Detail(value);
        tick.Enabled = true;
        if (!Visible)
        {
            Show();
            // Placed after Show, when the chrome has set the final size: the bottom-right corner
            // of the working area, where the tray is.
            var area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        }
    }

    private void Open()
    {
        Hide();
        tick.Enabled = false;
        openFiles();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close button only hides the notice; it lives until the tray disposes it.
        if (!disposing && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            dismissed = true;
            tick.Enabled = false;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.disposing = true;
            store.StatusChanged -= StatusChanged;
            tick.Dispose();
        }
        base.Dispose(disposing);
    }
}
