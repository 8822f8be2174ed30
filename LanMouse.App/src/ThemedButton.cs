/*
 * Draws a button by hand as a rounded, antialiased shape. It tracks hover and press state from
 * mouse events and repaints on each change. The fill comes from the `FlatAppearance` colors that
 * `AppTheme.StyleButton` sets.
 */
namespace LanMouse.App;

internal class ThemedButton : Button
{
    private bool hover, pressed;
    internal ThemedButton() { DoubleBuffered = true; }
    /// <summary>
    /// Hides `Control.DeviceDpi` so that painting goes through the Mono-safe DPI lookup.
    /// </summary>
    internal new int DeviceDpi => AppTheme.Dpi(this);
    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true; base.OnMouseEnter(e); Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving also clears the pressed state, so dragging out of the button shows its normal
        // fill.
        hover = pressed = false; base.OnMouseLeave(e); Invalidate();
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        pressed = true; base.OnMouseDown(e); Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        pressed = false; base.OnMouseUp(e); Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // The corners outside the rounded path take the parent's color.
        e.Graphics.Clear(Parent?.BackColor ?? AppTheme.Background);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Width and height are reduced by one so the focus outline drawn on this path stays inside
        // the client pixels.
        using var path = AppTheme.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 8 * DeviceDpi / 96f);
        // The disabled state wins first, then pressed, then hover, and otherwise the button's own
        // `BackColor`.
        using var brush = new SolidBrush(!Enabled ? AppTheme.Surface : pressed ? FlatAppearance.MouseDownBackColor : hover ? FlatAppearance.MouseOverBackColor : BackColor);
        e.Graphics.FillPath(brush, path);
        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(AppTheme.Accent);
            e.Graphics.DrawPath(pen, path);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? ForeColor : AppTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}
