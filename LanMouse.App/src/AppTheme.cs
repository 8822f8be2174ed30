/*
 * Provides the application's dark green palette, a DPI helper that also works on Mono, and helpers
 * that round a control's shape with a window region. `Apply` walks a control tree from the root
 * down, picking each control's colors by its type and its current foreground color, and records
 * every control it styles. Buttons, grids and white panels get a `SizeChanged` handler so their
 * rounded region follows each resize. Context menus are styled separately through `StyleMenu`,
 * which plugs its own color table into the professional renderer.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms.Layout;

namespace LanMouse.App;

internal static class AppTheme
{
    internal static readonly Color Background = Color.FromArgb(16, 25, 20);
    internal static readonly Color Surface = Color.FromArgb(23, 35, 28);
    internal static readonly Color Button = Color.FromArgb(47, 67, 55);
    internal static readonly Color Hover = Color.FromArgb(63, 87, 72);
    internal static readonly Color Primary = Color.FromArgb(55, 90, 69);
    internal static readonly Color Border = Color.FromArgb(54, 75, 62);
    internal static readonly Color Text = Color.FromArgb(235, 244, 238);
    internal static readonly Color Muted = Color.FromArgb(169, 190, 177);
    internal static readonly Color Accent = Color.FromArgb(128, 212, 173);
    internal static readonly Color Warning = Color.FromArgb(237, 193, 125);
    internal static readonly Color Error = Color.FromArgb(247, 150, 150);
    /// <summary>
    /// Holds every control that `Apply` has styled. Weak keys let disposed controls be collected
    /// while the table still stops a second call from restyling them or subscribing their resize
    /// handlers again.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> themedControls = new();
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// Control.DeviceDpi, which Mono's Windows Forms lacks (reading it there throws
    /// MissingMethodException). Mono does not scale windows by DPI, so 96 matches its layout.
    /// </summary>
    internal static int Dpi(Control control) => OnMono ? 96 : DeviceDpi(control);

    // Out of line so that Mono never compiles the missing member's reference.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpi(Control control) => control.DeviceDpi;

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, going clockwise from the top-left
    /// corner. The diameter is twice the radius, capped at the shorter side and kept at least 1, so
    /// 8 on a 100x30 box gives 16, while 8 on a 10-high box gives 10 and a pill shape.
    /// </summary>
    internal static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var diameter = Math.Max(1f, Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height)));
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Clips the control to a rounded region whose radius is scaled by DPI, so 8 at 144 dpi becomes
    /// 12. A control with no width or height is left unchanged.
    /// </summary>
    internal static void Round(Control control, float radius)
    {
        if (control.Width < 1 || control.Height < 1) return;
        using var path = Rounded(new RectangleF(0, 0, control.Width, control.Height), radius * Dpi(control) / 96f);
        var previous = control.Region;
        control.Region = new Region(path);
        // The new region is assigned before the old one is disposed, so the control never holds a
        // disposed region.
        previous?.Dispose();
    }

    internal static void StyleButton(Button button, bool primary = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = primary ? Primary : Button;
        button.ForeColor = Text;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Hover;
        button.FlatAppearance.MouseDownBackColor = Surface;
        button.Cursor = Cursors.Hand;
        // The region is fixed to the size at the time of the call, so it is rebuilt on every
        // resize as well as once now.
        button.SizeChanged += (_, _) => Round(button, 8);
        Round(button, 8);
    }

    /// <summary>
    /// Styles the control and then recurses into its children. The parent is themed first, so a
    /// child panel that copies its parent's `BackColor` receives the themed color.
    /// </summary>
    internal static void Apply(Control control)
    {
        // A control seen before is not restyled, but its children are still visited, so controls
        // added since the last call get themed.
        if (themedControls.TryGetValue(control, out _))
        {
            foreach (Control child in control.Controls) Apply(child);
            return;
        }
        themedControls.Add(control, control);
        var originalForeground = control.ForeColor;
        // Read before any colors change. `ToArgb` matches a white built with `FromArgb` as well as
        // the named white.
        var whitePanel = control is Panel && control.BackColor.ToArgb() == Color.White.ToArgb();
        // Maps the control's original foreground color to a theme color. (200,50,50) becomes
        // `Error`. Only the named `DarkOrange` becomes `Warning`, because `Color` equality also
        // compares the name. (0,120,215) becomes `Accent`, (100,110,130) becomes `Muted`, and
        // black falls through to `Text`.
        control.ForeColor = originalForeground.R > 150 && originalForeground.G < 100 ? Error :
            originalForeground == Color.DarkOrange ? Warning :
            originalForeground.B > originalForeground.R + 60 && originalForeground.B > 170 ? Accent :
            originalForeground.R is >= 60 and <= 125 && originalForeground.B > originalForeground.R ? Muted : Text;
        switch (control)
        {
            case Button button:
                // These button names get the primary fill; every other button gets the plain
                // `Button` color.
                var primary = button.Name is "ConnectPeer" or "SaveSettings" or "SaveLayout"
                    or "ConfirmPath" or "DialogOK";
                StyleButton(button, primary);
                button.Padding = new Padding(10, 3, 10, 3);
                if (button.AutoSize) button.MinimumSize = new Size(0, 34 * Dpi(button) / 96);
                break;
            case DataGridView grid:
                grid.BackgroundColor = Surface;
                grid.GridColor = Border;
                grid.EnableHeadersVisualStyles = false;
                grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
                // The grid's font is given to both styles: Mono paints with the style's own font
                // and throws when it is null.
                grid.ColumnHeadersDefaultCellStyle = new()
                {
                    BackColor = Button, ForeColor = Text, Font = grid.Font,
                    SelectionBackColor = Button, SelectionForeColor = Text,
                    Padding = new(8, 7, 8, 7)
                };
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                grid.DefaultCellStyle = new()
                {
                    BackColor = Surface, ForeColor = Text, Font = grid.Font,
                    SelectionBackColor = Primary, SelectionForeColor = Text,
                    Padding = new(8, 6, 8, 6)
                };
                grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(27, 40, 32);
                grid.SizeChanged += (_, _) => Round(grid, 12);
                Round(grid, 12);
                break;
            case TextBox text:
                text.BackColor = Surface;
                text.ForeColor = Text;
                text.BorderStyle = BorderStyle.FixedSingle;
                break;
            case ListBox list:
                list.BackColor = Surface;
                list.ForeColor = Text;
                list.BorderStyle = BorderStyle.None;
                break;
            case ComboBox combo:
                combo.BackColor = Surface;
                combo.ForeColor = Text;
                combo.FlatStyle = FlatStyle.Flat;
                break;
            case CheckBox check:
                check.BackColor = Color.Transparent;
                check.FlatStyle = FlatStyle.Flat;
                break;
            case RadioButton radio:
                radio.BackColor = Color.Transparent;
                radio.FlatStyle = FlatStyle.Flat;
                break;
            case Label label:
                label.BackColor = Color.Transparent;
                break;
            case Panel panel:
                // White panels become rounded `Surface` cards. Any other panel blends into its
                // parent, which is already themed, or into `Background` when it has no parent.
                panel.BackColor = whitePanel ? Surface : panel.Parent?.BackColor ?? Background;
                if (!whitePanel) break;
                panel.SizeChanged += (_, _) => Round(panel, 14);
                Round(panel, 14);
                break;
            case Form form:
                form.BackColor = Background;
                break;
        }
        foreach (Control child in control.Controls) Apply(child);
    }

    internal static void StyleMenu(ContextMenuStrip menu)
    {
        menu.BackColor = Surface; menu.ForeColor = Text;
        menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors()) { RoundedEdges = true };
    }
    /// <summary>
    /// Replaces the renderer's default colors for the drop-down background, the image margin, the
    /// selected item, the borders and the separators.
    /// </summary>
    private sealed class MenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Surface;
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
        public override Color MenuItemSelected => Primary;
        public override Color MenuItemBorder => Border;
        public override Color MenuBorder => Border;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Surface;
    }
}
