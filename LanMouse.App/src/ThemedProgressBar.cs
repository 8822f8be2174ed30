/*
 * Draws a progress bar as a thin, DPI-scaled rounded track with an accent fill that is clipped to
 * the track. In normal mode the fill width follows `Value` over `Maximum`. In marquee mode a
 * segment is placed by the tick count at paint time. Setting `Value` or `Style` repaints the bar.
 */
namespace LanMouse.App;

internal sealed class ThemedProgressBar : Control
{
    private int value;
    private ProgressBarStyle style;
    internal new int DeviceDpi => AppTheme.Dpi(this);
    internal ThemedProgressBar()
    {
        DoubleBuffered = true;
        AccessibleName = "文件同步进度";
        AccessibleRole = AccessibleRole.ProgressBar;
    }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal int Value
    {
        get => value;
        // Clamped to the range from 0 to `Maximum` when set, which is 1000 by default.
        set { this.value = Math.Clamp(value, 0, Maximum); Invalidate(); }
    }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal int Maximum { get; set; } = 1000;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal ProgressBarStyle Style
    {
        get => style;
        set { style = value; Invalidate(); }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? AppTheme.Background);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The track is 6 scaled pixels high but at least 4, and is centered vertically. A radius
        // of half its height makes both ends round.
        var height = Math.Max(4f, 6f * DeviceDpi / 96f);
        var track = new RectangleF(0, (Height - height) / 2, Width - 1, height);
        using var trackPath = AppTheme.Rounded(track, height / 2);
        using var trackBrush = new SolidBrush(AppTheme.Button);
        e.Graphics.FillPath(trackBrush, trackPath);
        var previous = e.Graphics.Save();
        // Clipping to the track rounds the ends of the fill. The saved state is restored
        // afterwards.
        e.Graphics.SetClip(trackPath);
        using var fill = new SolidBrush(AppTheme.Accent);
        if (Style == ProgressBarStyle.Marquee)
        {
            // The tick count modulo 2000 gives a fraction from 0 to 1, and the segment's left edge
            // runs from -0.3 to 1.0 times the width. It therefore enters past the left edge and
            // leaves at the right; at 0.5 it starts at 0.35 times the width.
            var marquee = new RectangleF(
                ((Environment.TickCount64 % 2000L) / 2000f * 1.3f - 0.3f) * Width,
                track.Y, Width * 0.3f, height);
            e.Graphics.FillRectangle(fill, marquee);
        }
        else
        {
            // A value of 250 out of 1000 on a 200-pixel bar fills 50 pixels. `Maximum` is held at
            // 1 or more for the division.
            var filled = new RectangleF(0, track.Y,
                Width * Value / (float)Math.Max(1, Maximum), height);
            e.Graphics.FillRectangle(fill, filled);
        }
        e.Graphics.Restore(previous);
    }
}
