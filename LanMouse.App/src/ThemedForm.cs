/*
 * Makes a borderless window that paints its own title bar, rounded outline and close, maximize and
 * minimize buttons. It answers hit tests so that Windows still moves and resizes it. A form can
 * instead be embedded as a plain child of a host control. `EmbedInto` must then run before the
 * form loads, because both paths set `themed`, and `OnLoad` builds the window chrome only when
 * that flag is still unset. The `Embedded` flag turns off the chrome, the custom non-client
 * handling and the outline.
 */
using System.Runtime.InteropServices;

namespace LanMouse.App;

internal class ThemedForm : Form
{
    private int HeaderHeight => 38 * DeviceDpi / 96;
    internal new int DeviceDpi => AppTheme.Dpi(this);
    private Button? close, minimize, maximize;
    private bool themed;

    /// <summary>
    /// Turns a content size into a window size once the chrome exists: one pixel on each side, plus
    /// the header. At 96 dpi, 400x300 becomes 402x340.
    /// </summary>
    protected Size ContentWindowSize(Size size) => !themed ? size :
        new Size(size.Width + 2, size.Height + HeaderHeight + 2);

    protected bool Themed => themed;
    internal bool Embedded { get; private set; }
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // Style bits give the borderless window a sizing frame and minimize and maximize
            // abilities. Handling `WM_NCCALCSIZE` keeps the frame from taking any visible space.
            if (Embedded) { parameters.Style &= ~(WS_SIZEBOX | WS_MINIMIZEBOX | WS_MAXIMIZEBOX); return parameters; }
            parameters.Style |= WS_SIZEBOX;
            if (MinimizeBox) parameters.Style |= WS_MINIMIZEBOX; else parameters.Style &= ~WS_MINIMIZEBOX;
            if (MaximizeBox) parameters.Style |= WS_MAXIMIZEBOX; else parameters.Style &= ~WS_MAXIMIZEBOX;
            return parameters;
        }
    }
    internal ThemedForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        BackColor = AppTheme.Background;
        ForeColor = AppTheme.Text;
        Opacity = 1;
    }
    internal void EmbedInto(Control host)
    {
        if (Embedded) return;
        // `TopLevel` must be false before the form can be added to another control's `Controls`.
        // The form starts hidden so the host decides when to show it.
        Embedded = true; themed = true; Opacity = 1; ShowInTaskbar = false; TopLevel = false;
        FormBorderStyle = FormBorderStyle.None; MinimumSize = Size.Empty; MaximumSize = Size.Empty;
        Padding = Padding.Empty; Dock = DockStyle.Fill; Visible = false;
        AppTheme.Apply(this); OnEmbedded(); host.Controls.Add(this);
    }
    protected virtual void OnEmbedded() { }
    protected override void OnLoad(EventArgs e)
    {
        if (!themed)
        {
            themed = true;
            SuspendLayout();
            AppTheme.Apply(this);
            var chromeHeight = HeaderHeight + 2;
            Padding = new Padding(1, HeaderHeight, 1, 1);
            // Grows the window by the chrome so the designed client area keeps its size. The
            // padding keeps docked content below the header.
            ClientSize = new Size(ClientSize.Width + 2, ClientSize.Height + chromeHeight);
            MinimumSize = new Size(MinimumSize.Width, MinimumSize.Height + chromeHeight);
            close = Chrome("×", "CloseWindow", Close);
            minimize = Chrome("−", "MinimizeWindow", () => WindowState = FormWindowState.Minimized);
            maximize = Chrome("□", "MaximizeWindow", ToggleMaximize);
            maximize.Visible = MaximizeBox;
            minimize.Visible = MinimizeBox;
            ResumeLayout(true);
            PositionChrome();
        }
        // Limits maximizing to the working area of the form's current screen, so a borderless
        // window does not cover the taskbar.
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        base.OnLoad(e);
    }
    private Button Chrome(string text, string name, Action action)
    {
        var button = new ThemedButton
        {
            Text = text, Name = name, TabStop = false,
            Font = new Font("Microsoft YaHei UI", 9f),
            AccessibleName = name == "CloseWindow" ? "关闭窗口" :
                name == "MinimizeWindow" ? "最小化" : "最大化或还原"
        };
        AppTheme.StyleButton(button);
        button.Click += (_, _) => action();
        // Brought to the front so the chrome buttons sit above docked content.
        Controls.Add(button); button.BringToFront();
        return button;
    }
    private void ToggleMaximize()
    {
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }
    /// <summary>
    /// Places the visible buttons from right to left, so hidden ones leave no gap. At 96 dpi and a
    /// width of 600, close sits at x 568, maximize at 536 and minimize at 504. A maximized window
    /// drops its region to get square corners; otherwise the window is rounded again.
    /// </summary>
    private void PositionChrome()
    {
        var buttonSize = 25 * DeviceDpi / 96;
        var margin = 7 * DeviceDpi / 96;
        var x = Width - buttonSize - margin;
        foreach (var button in new[] { close, maximize, minimize })
        {
            if (button is null || !button.Visible) continue;
            button.SetBounds(x, margin, buttonSize, buttonSize);
            button.BringToFront(); x -= buttonSize + margin;
        }
        if (WindowState == FormWindowState.Maximized) { var old = Region; Region = null; old?.Dispose(); }
        else AppTheme.Round(this, 16);
        Invalidate();
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (themed && !Embedded) PositionChrome();
    }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Embedded) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The half-pixel offset puts the one-pixel outline on pixel centers.
        using var outline = AppTheme.Rounded(new RectangleF(.5f, .5f, Width - 1, Height - 1), 16 * DeviceDpi / 96f);
        using var pen = new Pen(AppTheme.Border);
        e.Graphics.DrawPath(pen, outline);
        using var font = new Font("Microsoft YaHei UI", 9f);
        // The title fills the header band, from 15 scaled pixels in, and stops 140 scaled pixels
        // short of the right edge to leave room for the buttons.
        TextRenderer.DrawText(e.Graphics, Text, font,
            new Rectangle(15 * DeviceDpi / 96, 0, Math.Max(1, Width - 140 * DeviceDpi / 96), HeaderHeight),
            AppTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
    protected override void WndProc(ref Message message)
    {
        if (Embedded)
        {
            base.WndProc(ref message);
            return;
        }
        // Returning zero for this message makes the whole window the client area, which hides the
        // system frame.
        if (message.Msg == WM_NCCALCSIZE && message.WParam != IntPtr.Zero)
        {
            message.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref message);
        if (message.Msg != WM_NCHITTEST || WindowState == FormWindowState.Minimized) return;
        // The screen point is packed into the low and high 16 bits, which are cast to short so
        // negative coordinates on other monitors stay negative.
        var point = PointToClient(new Point((short)(long)message.LParam, (short)((long)message.LParam >> 16)));
        var border = 6 * DeviceDpi / 96;
        var left = point.X < border;
        var right = point.X >= Width - border; var top = point.Y < border; var bottom = point.Y >= Height - border;
        // Resize edges apply only when the form can maximize and is not maximized. Corners are
        // tested before the edges so that a corner point does not resolve to a single edge.
        if (MaximizeBox && WindowState != FormWindowState.Maximized)
        {
            var edge = top && left ? HTTOPLEFT : top && right ? HTTOPRIGHT : bottom && left ? HTBOTTOMLEFT :
                bottom && right ? HTBOTTOMRIGHT : left ? HTLEFT : right ? HTRIGHT : top ? HTTOP : bottom ? HTBOTTOM : 0;
            if (edge != 0) { message.Result = (IntPtr)edge; return; }
        }
        // Any other point inside the header counts as the caption, so the system lets the user
        // drag the window from there.
        if (point.Y < HeaderHeight) message.Result = (IntPtr)HTCAPTION;
    }
    private const int WM_NCCALCSIZE = 0x83, WM_NCHITTEST = 0x84;
    private const int WS_SIZEBOX = 0x40000, WS_MINIMIZEBOX = 0x20000, WS_MAXIMIZEBOX = 0x10000;
    private const int HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
}
