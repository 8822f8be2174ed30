using System.Runtime.InteropServices;
using LanMouse.Core;

namespace LanMouse.App;

/// <summary>
/// Reads this computer's displays and shows their numbers on the screens themselves. Numbers are
/// the 1-based index in the topology, which is sorted by id, so the layout page and both
/// computers' identify windows agree.
/// </summary>
internal static class DisplayEnumeration
{
    private static readonly List<Form> shown = new();
    /// <summary>
    /// Cleared after the first failed call: without shcore (Windows 7, Mono) every read would
    /// otherwise pay for the failed lookup again.
    /// </summary>
    private static bool perMonitorDpi = true;

    internal static DisplayTopology Read(Guid deviceId)
    {
        var system = SystemDpi();
        var displays = Screen.AllScreens.Select(screen =>
        {
            var bounds = screen.Bounds;
            var dpi = MonitorDpi(bounds) ?? system;
            // "\\.\DISPLAY1" on Windows; the short form is what a person reads.
            var name = screen.DeviceName.StartsWith(@"\\.\", StringComparison.Ordinal) ? screen.DeviceName.Substring(4) : screen.DeviceName;
            return new DisplayInfo(screen.DeviceName, name, new PixelRect(bounds.X, bounds.Y, bounds.Width, bounds.Height), dpi.X, dpi.Y, screen.Primary);
        });
        return DisplayTopology.Create(deviceId, displays);
    }

    /// <summary>
    /// Shows the number and the computer's name on each screen for four seconds; a second call
    /// replaces the windows of the first. Runs on the UI thread.
    /// </summary>
    internal static void Identify(Guid deviceId, string displayName)
    {
        foreach (var form in shown.ToArray()) form.Close();
        var displays = Read(deviceId).Displays;
        for (int i = 0; i < displays.Length; i++)
        {
            var bounds = displays[i].Bounds;
            var size = Math.Max(120, Math.Min(360, Math.Min(bounds.Width, bounds.Height) / 3));
            var form = new IdentifyWindow
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, TopMost = true,
                BackColor = AppTheme.Primary, ForeColor = AppTheme.Text,
                Bounds = new Rectangle(bounds.X + (bounds.Width - size) / 2, bounds.Y + (bounds.Height - size) / 2, size, size),
                Name = "IdentifyDisplay" + (i + 1),
            };
            // Added first, docked last: the number fills what the name row leaves.
            form.Controls.Add(new Label { Text = (i + 1).ToString(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", size / 3f, FontStyle.Bold, GraphicsUnit.Pixel) });
            form.Controls.Add(new Label { Text = displayName + "\n" + displays[i].Name, Dock = DockStyle.Bottom, Height = size / 4, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Microsoft YaHei UI", 11f) });
            var timer = new System.Windows.Forms.Timer { Interval = 4_000 };
            timer.Tick += (_, _) => form.Close();
            form.FormClosed += (_, _) => { timer.Dispose(); shown.Remove(form); form.Dispose(); };
            shown.Add(form);
            form.Show();
            timer.Start();
        }
    }

    private static (int X, int Y) SystemDpi()
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return ((int)Math.Round(graphics.DpiX), (int)Math.Round(graphics.DpiY));
    }

    /// <summary>
    /// The effective DPI of the monitor under the display's centre; null where the per-monitor
    /// calls do not exist, and the system DPI is used instead.
    /// </summary>
    private static (int X, int Y)? MonitorDpi(Rectangle bounds)
    {
        if (!perMonitorDpi) return null;
        try
        {
            var monitor = MonitorFromPoint(new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2), 2);
            if (GetDpiForMonitor(monitor, 0, out var x, out var y) == 0) return ((int)x, (int)y);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            perMonitorDpi = false;
        }
        return null;
    }

    private sealed class IdentifyWindow : Form
    {
        // The numbers must not take the focus away from what the person is doing.
        protected override bool ShowWithoutActivation => true;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Point point, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
}
