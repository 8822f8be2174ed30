using LanMouse.Core;

namespace LanMouse.App;

/// <summary>
/// The main's arrange page: both computers' screens in one space, the other computer's screens
/// draggable. The tray validates and stores what Saved hands it, and answers through ShowError.
/// </summary>
internal sealed class LayoutForm : ThemedForm
{
    private readonly Label message;
    private readonly ScreenCanvas canvas;

    public event Action<ScreenLayout>? Saved;
    public event Action? IdentifyRequested;

    internal LayoutForm(DisplayTopology local, DisplayTopology remote, ScreenLayout? layout)
    {
        Text = "屏幕位置";
        Name = "LayoutForm";
        Font = new Font("Microsoft YaHei UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, 520);
        MinimumSize = new Size(560, 420);
        // A stored layout that names a screen keeps its position there; a screen it does not know
        // starts where the default row puts it.
        var start = ScreenLayout.Default(local, remote);
        Tile Place(DisplayTopology topology, DisplayInfo display, int index)
        {
            var placement = layout?.Screens?.FirstOrDefault(p => p?.DeviceId == topology.DeviceId && p.ScreenId == display.Id)
                ?? start.Screens.First(p => p.DeviceId == topology.DeviceId && p.ScreenId == display.Id);
            return new(topology, display, index + 1, topology == remote, placement.X, placement.Y);
        }
        canvas = new ScreenCanvas(local.Displays.Select((d, i) => Place(local, d, i))
            .Concat(remote.Displays.Select((d, i) => Place(remote, d, i))).ToList())
        { Dock = DockStyle.Fill, Name = "ScreenCanvas", Margin = new Padding(0, 8, 0, 8) };

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 5, ColumnCount = 1 };
        foreach (var (type, height) in new[] { (SizeType.Absolute, 48f), (SizeType.Absolute, 52f), (SizeType.Percent, 100f), (SizeType.Absolute, 44f), (SizeType.Absolute, 46f) })
            table.RowStyles.Add(new RowStyle(type, height));
        table.Controls.Add(new Label { Text = "屏幕位置", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold) }, 0, 0);
        table.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "每块屏幕上写着它属于哪台电脑和它的编号（与“识别屏幕”时屏幕上显示的一致）。把副电脑的屏幕拖到它实际摆放的位置，贴齐相邻边缘后保存。",
        }, 0, 1);
        table.Controls.Add(canvas, 0, 2);
        // DarkOrange is the designer colour AppTheme turns into its warning colour.
        message = new Label { Dock = DockStyle.Fill, Name = "LayoutMessage", ForeColor = Color.DarkOrange, AutoEllipsis = true };
        table.Controls.Add(message, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var save = new ThemedButton { Text = "保存布局", Name = "SaveLayout", AutoSize = true };
        save.Click += (_, _) => Saved?.Invoke(new ScreenLayout(1, canvas.Tiles
            .Select(t => new ScreenPlacement(t.Topology.DeviceId, t.Display.Id, t.Topology.Version, t.X, t.Y)).ToArray()));
        var identify = new ThemedButton { Text = "识别屏幕", Name = "IdentifyScreens", AutoSize = true };
        identify.Click += (_, _) => IdentifyRequested?.Invoke();
        buttons.Controls.Add(save);
        buttons.Controls.Add(identify);
        table.Controls.Add(buttons, 0, 4);
        Controls.Add(table);
    }

    internal void ShowError(string text) => message.Text = text;

    internal sealed class Tile(DisplayTopology topology, DisplayInfo display, int number, bool remote, int x, int y)
    {
        public DisplayTopology Topology { get; } = topology;
        public DisplayInfo Display { get; } = display;
        public int Number { get; } = number;
        public bool Remote { get; } = remote;
        public int X { get; set; } = x;
        public int Y { get; set; } = y;
        public PixelRect Rect => new(X, Y, Display.Bounds.Width, Display.Bounds.Height);
    }

    /// <summary>
    /// Draws the tiles scaled into the control. The view is fitted again only when a drag ends or
    /// the control resizes, so the scale does not shift under the mouse.
    /// </summary>
    internal sealed class ScreenCanvas : Control
    {
        private const int SnapPixels = 12;
        private double scale = 1, left, top, originX, originY;
        private Tile? dragged;
        private double grabX, grabY;

        internal ScreenCanvas(List<Tile> tiles)
        {
            Tiles = tiles;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = AppTheme.Surface;
        }

        internal List<Tile> Tiles { get; }

        internal Point ToView(double x, double y) =>
            new((int)Math.Round(originX + (x - left) * scale), (int)Math.Round(originY + (y - top) * scale));

        private Rectangle ViewRect(Tile tile)
        {
            var a = ToView(tile.X, tile.Y);
            var b = ToView(tile.X + tile.Display.Bounds.Width, tile.Y + tile.Display.Bounds.Height);
            return Rectangle.FromLTRB(a.X, a.Y, b.X, b.Y);
        }

        /// <summary>
        /// Leaves room of one remote screen on every side, so a screen can be dragged to any edge.
        /// </summary>
        private void Fit()
        {
            var room = Tiles.Where(t => t.Remote).Select(t => t.Display.Bounds).ToArray();
            int padX = room.Select(r => r.Width).DefaultIfEmpty(0).Max(), padY = room.Select(r => r.Height).DefaultIfEmpty(0).Max();
            left = Tiles.Min(t => t.X) - padX;
            top = Tiles.Min(t => t.Y) - padY;
            double width = Tiles.Max(t => t.Rect.Right) + padX - left, height = Tiles.Max(t => t.Rect.Bottom) + padY - top;
            scale = Math.Max(1e-4, Math.Min((Width - 16) / width, (Height - 16) / height));
            originX = (Width - width * scale) / 2;
            originY = (Height - height * scale) / 2;
        }

        internal void Press(Point point)
        {
            dragged = Tiles.LastOrDefault(t => t.Remote && ViewRect(t).Contains(point));
            if (dragged is null) return;
            grabX = (point.X - originX) / scale + left - dragged.X;
            grabY = (point.Y - originY) / scale + top - dragged.Y;
        }

        internal void Drag(Point point)
        {
            if (dragged is null) return;
            int x = (int)Math.Round((point.X - originX) / scale + left - grabX);
            int y = (int)Math.Round((point.Y - originY) / scale + top - grabY);
            (dragged.X, dragged.Y) = Snap(dragged, x, y, SnapPixels / scale);
            Invalidate();
        }

        internal void Release()
        {
            dragged = null;
            Fit();
            Invalidate();
        }

        /// <summary>
        /// Within the snap distance of a nearby screen, each axis moves to the closest edge that
        /// makes the screens touch (or lines them up), because the layout only accepts screens
        /// that share an edge exactly.
        /// </summary>
        private (int X, int Y) Snap(Tile tile, int x, int y, double distance)
        {
            int w = tile.Display.Bounds.Width, h = tile.Display.Bounds.Height, reach = (int)Math.Ceiling(distance);
            var near = Tiles.Where(o => o != tile).Select(o => o.Rect)
                .Where(o => x - reach < o.Right && o.X < x + w + reach && y - reach < o.Bottom && o.Y < y + h + reach).ToArray();
            int Closest(int value, IEnumerable<int> candidates) =>
                candidates.OrderBy(c => Math.Abs(c - value)).Where(c => Math.Abs(c - value) <= distance).DefaultIfEmpty(value).First();
            return (Closest(x, near.SelectMany(o => new[] { o.Right, o.X - w, o.X, o.Right - w })),
                Closest(y, near.SelectMany(o => new[] { o.Bottom, o.Y - h, o.Y, o.Bottom - h })));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Width > 16 && Height > 16) Fit();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) Press(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragged is not null) Drag(e.Location);
            else Cursor = Tiles.Any(t => t.Remote && ViewRect(t).Contains(e.Location)) ? Cursors.SizeAll : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragged is not null) Release();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawn in list order with the dragged tile last, so it stays on top while it moves.
            foreach (var tile in Tiles.Where(t => t != dragged).Append(dragged).OfType<Tile>())
            {
                var rect = Rectangle.Inflate(ViewRect(tile), -1, -1);
                if (rect.Width < 2 || rect.Height < 2) continue;
                using var fill = new SolidBrush(tile == dragged ? AppTheme.Hover : tile.Remote ? AppTheme.Button : AppTheme.Primary);
                using var pen = new Pen(tile.Remote ? AppTheme.Accent : AppTheme.Border, tile.Display.Primary ? 2 : 1);
                e.Graphics.FillRectangle(fill, rect);
                e.Graphics.DrawRectangle(pen, rect);
                using var big = new Font(Font.FontFamily, Math.Max(8f, Math.Min(rect.Height / 3f, 40f)), FontStyle.Bold, GraphicsUnit.Pixel);
                var split = rect.Y + rect.Height * 3 / 5;
                TextRenderer.DrawText(e.Graphics, tile.Number.ToString(), big, Rectangle.FromLTRB(rect.X, rect.Y, rect.Right, split), AppTheme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(e.Graphics, $"{(tile.Remote ? "副电脑" : "本机")} {tile.Display.Bounds.Width}×{tile.Display.Bounds.Height}", Font,
                    Rectangle.FromLTRB(rect.X + 2, split, rect.Right - 2, rect.Bottom), AppTheme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }
    }
}
