using System.Drawing.Drawing2D;

namespace LanMouse.App;

/// <summary>The tray's two icons, drawn in code so no image resource has to ship.</summary>
internal static class TrayArtwork
{
    /// <summary>
    /// A white mouse on a green tile while sharing; on a grey tile with an amber pause mark while
    /// paused, so the state reads at 16 pixels.
    /// </summary>
    public static Icon Create(bool paused)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using (var tile = AppTheme.Rounded(new RectangleF(1, 1, 30, 30), 7))
            using (var fill = new SolidBrush(paused ? Color.FromArgb(104, 112, 108) : AppTheme.Primary))
                graphics.FillPath(fill, tile);
            using (var body = AppTheme.Rounded(new RectangleF(10, 5, 12, 22), 6))
            using (var white = new SolidBrush(AppTheme.Text))
                graphics.FillPath(white, body);
            using (var line = new Pen(paused ? Color.FromArgb(104, 112, 108) : AppTheme.Primary, 1.5f))
            {
                graphics.DrawLine(line, 10, 13, 22, 13);
                graphics.DrawLine(line, 16, 5, 16, 13);
            }
            if (paused)
            {
                using var amber = new SolidBrush(AppTheme.Warning);
                using var outline = new Pen(AppTheme.Background, 1.5f);
                foreach (var x in new[] { 19f, 25f })
                {
                    graphics.FillRectangle(amber, x, 17, 4, 12);
                    graphics.DrawRectangle(outline, x, 17, 4, 12);
                }
            }
        }
        // The clone owns its own handle, so disposing it is safe; the bitmap's HICON itself is
        // left to the process (two per run), which keeps user32's DestroyIcon out of the app.
        using var borrowed = Icon.FromHandle(bitmap.GetHicon());
        return (Icon)borrowed.Clone();
    }
}
