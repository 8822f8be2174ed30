/*
 * Replaces the look of radio buttons and check boxes with a shared painter. `ChoicePaint` draws a
 * DPI-scaled circle or rounded box, followed by single-line text. The same helper also gives both
 * controls their preferred size, which ignores the proposed size.
 */
namespace LanMouse.App;

internal sealed class ThemedRadioButton : RadioButton
{
    internal ThemedRadioButton() { DoubleBuffered = true; }
    public override Size GetPreferredSize(Size proposedSize) => ChoicePaint.Size(this);
    protected override void OnPaint(PaintEventArgs e) => ChoicePaint.Draw(this, e.Graphics, Checked, true);
}

internal sealed class ThemedCheckBox : CheckBox
{
    internal ThemedCheckBox() { DoubleBuffered = true; }
    public override Size GetPreferredSize(Size proposedSize) => ChoicePaint.Size(this);
    protected override void OnPaint(PaintEventArgs e) => ChoicePaint.Draw(this, e.Graphics, Checked, false);
}

internal static class ChoicePaint
{
    /// <summary>
    /// The width is the text width plus 30 scaled pixels, which covers the 16-pixel mark, the
    /// 10-pixel gap and spare room. The height is the larger of the text height and 18, plus 4. At
    /// 96 dpi, text of 50x17 gives 80x22.
    /// </summary>
    internal static Size Size(Control control)
    {
        var text = TextRenderer.MeasureText(control.Text, control.Font);
        return new Size(text.Width + 30 * AppTheme.Dpi(control) / 96,
            Math.Max(text.Height,
                18 * AppTheme.Dpi(control) / 96) + 4);
    }
    internal static void Draw(Control control, Graphics graphics, bool selected, bool radio)
    {
        graphics.Clear(control.Parent?.BackColor ?? AppTheme.Background);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var size = 16f * AppTheme.Dpi(control) / 96;
        // The mark is a square of 16 scaled pixels, one pixel from the left edge and centered
        // vertically.
        var box = new RectangleF(1, (control.Height - size) / 2, size, size);
        using var pen = new Pen(selected ? AppTheme.Accent : AppTheme.Muted, 1.4f);
        using var mark = new SolidBrush(AppTheme.Accent);
        if (radio)
        {
            graphics.DrawEllipse(pen, box);
            if (selected)
            {
                var inner = box;
                // Shrinking the box by a quarter of its size on each side leaves a dot of half the
                // diameter, so 8 for a 16-pixel circle.
                inner.Inflate(-size / 4, -size / 4);
                graphics.FillEllipse(mark, inner);
            }
        }
        else
        {
            using var path = AppTheme.Rounded(box, 3f);
            graphics.DrawPath(pen, path);
            if (selected)
            {
                graphics.FillPath(mark, path);
                // The tick is drawn in the background color across the filled accent box, at
                // points placed as fractions of the box size so it scales with DPI.
                using var check = new Pen(AppTheme.Background, 2f);
                graphics.DrawLines(check, [
                    new PointF(box.X + size * .2f, box.Y + size * .5f),
                    new PointF(box.X + size * .43f, box.Y + size * .75f),
                    new PointF(box.X + size * .82f, box.Y + size * .25f)]);
            }
        }
        // The text starts 10 pixels after the mark and is at least 1 pixel wide.
        TextRenderer.DrawText(graphics, control.Text, control.Font,
            new Rectangle((int)size + 10, 0, Math.Max(1, control.Width - (int)size - 10), control.Height),
            control.Enabled ? AppTheme.Text : AppTheme.Muted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}
