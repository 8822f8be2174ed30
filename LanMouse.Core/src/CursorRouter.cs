namespace LanMouse.Core;

/// <summary>
/// Tracks the cursor across the local and remote screens in a shared layout space; edges are 0
/// right, 1 left, 2 bottom, 3 top.
/// </summary>
public sealed class CursorRouter
{
    private readonly Screen[] screens;
    private readonly Guid localId;
    private readonly bool fullEdgeMapping;
    private Screen? current;
    private double x;
    private double y;
    public CursorRouter(ScreenLayout layout, DisplayTopology local, DisplayTopology remote, bool fullEdgeMapping = false)
    {
        this.fullEdgeMapping = fullEdgeMapping;
        layout.Validate(local, remote);
        localId = local.DeviceId;
        screens = new[] { local, remote }.SelectMany(t => t.Displays.Select(d =>
        {
            var p = layout.Screens.Single(s => s.DeviceId == t.DeviceId && s.ScreenId == d.Id);
            return new Screen(t.DeviceId, d, new(p.X, p.Y, d.Bounds.Width, d.Bounds.Height));
        })).ToArray();
    }
    /// <summary>
    /// px,py is the new local position and dx,dy the last move; returns null unless the step leaves
    /// a local edge onto a remote screen.
    /// </summary>
    public RoutedCursor? TryLeaveLocal(int px, int py, int dx, int dy)
    {
        int fromX = px - dx, fromY = py - dy;
        // Prefer the screen holding the previous point, since the new point may already sit
        // outside every local screen.
        var source = screens.FirstOrDefault(s => s.Device == localId && s.Info.Bounds.Contains(fromX, fromY)) ?? screens.FirstOrDefault(s => s.Device == localId && s.Info.Bounds.Contains(px, py));
        if (source == null) return null;
        var bounds = source.Info.Bounds;
        fromX = Math.Clamp(fromX, bounds.X, bounds.Right - 1); fromY = Math.Clamp(fromY, bounds.Y, bounds.Bottom - 1);
        // Recompute the delta after clamping so the crossing fractions below stay within the
        // source bounds.
        dx = px - fromX; dy = py - fromY;
        var candidates = new List<(int, double)>();
        if (dx > 0 && px >= bounds.Right - 1) candidates.Add((0, (bounds.Right - 1d - fromX) / dx));
        if (dx < 0 && px <= bounds.X) candidates.Add((1, (bounds.X - (double)fromX) / dx));
        if (dy > 0 && py >= bounds.Bottom - 1) candidates.Add((2, (bounds.Bottom - 1d - fromY) / dy));
        if (dy < 0 && py <= bounds.Y) candidates.Add((3, (bounds.Y - (double)fromY) / dy));
        if (candidates.Count == 0) return null;
        // Earliest crossing wins; on a tie, such as a corner, the axis with the larger movement
        // wins.
        var hit = candidates.OrderBy(e => e.Item2).ThenBy(e => e.Item1 < 2 ? -Math.Abs(dx) : -Math.Abs(dy)).First();
        // Position along the crossed edge, converted to layout coordinates.
        var level = hit.Item1 < 2 ? source.World.Y + fromY + dy * hit.Item2 - bounds.Y : source.World.X + fromX + dx * hit.Item2 - bounds.X;
        var target = Neighbor(source, hit.Item1, level);
        if (target == null || target.Device == localId) return null;
        // Land 8 pixels in from the edge so the next small move does not cross straight back.
        current = target; Enter(source, target, hit.Item1, level, 8); return Position();
    }
    /// <summary>
    /// Moves at most 8 screen hops per call; stops on returning to a local screen so local input
    /// takes over.
    /// </summary>
    public RoutedCursor MoveRemote(int dx, int dy)
    {
        if (current == null) throw new InvalidOperationException("未进入副电脑。");
        double vx = dx, vy = dy;
        for (int i = 0; i < 8; i++)
        {
            var world = current.World;
            // A value of 2 means this axis does not reach an edge during the step, since real
            // fractions are at most 1.
            double toXEdge = vx > 0 && x + vx >= world.Right ? (world.Right - x) / vx : vx < 0 && x + vx < world.X ? (world.X - x) / vx : 2;
            double toYEdge = vy > 0 && y + vy >= world.Bottom ? (world.Bottom - y) / vy : vy < 0 && y + vy < world.Y ? (world.Y - y) / vy : 2;
            double t = Math.Min(toXEdge, toYEdge);
            if (t > 1) { x += vx; y += vy; break; }
            int edge = toXEdge <= toYEdge ? (vx > 0 ? 0 : 1) : (vy > 0 ? 2 : 3);
            x += vx * t; y += vy * t;
            var n = Neighbor(current, edge, edge < 2 ? y : x);
            // A wall stops only the crossing axis; the rest of the move slides along the edge.
            if (n == null) { vx = edge < 2 ? 0 : vx * (1 - t); vy = edge < 2 ? vy * (1 - t) : 0; continue; }
            // Screens of the same device are entered 1 pixel in, another device 8 pixels in.
            var s = current; var inset = n.Device == s.Device ? 1 : 8;
            current = n;
            Enter(s, n, edge, edge < 2 ? y : x, inset);
            // Only the part of the move left after the crossing carries on to the next screen.
            vx *= 1 - t; vy *= 1 - t; if (n.Device == localId) break;
        }
        return Position();
    }
    private void Enter(Screen source, Screen screen, int edge, double tangent, int inset)
    {
        var w = screen.World;
        if (CanMapFullEdge(source, screen, edge))
        {
            int sourceOrigin = edge < 2 ? source.World.Y : source.World.X, sourceSpan = edge < 2 ? source.World.Height : source.World.Width;
            int targetOrigin = edge < 2 ? w.Y : w.X, targetSpan = edge < 2 ? w.Height : w.Width;
            // Scales the edge position proportionally, e.g. 540 on a 1080-tall source maps to
            // about 719 on a 1440-tall target.
            tangent = targetOrigin + Math.Clamp((tangent - sourceOrigin) / Math.Max(1, sourceSpan - 1), 0, 1) * (targetSpan - 1);
        }
        // Limits the inset to half the screen so tiny screens still get a point inside them.
        int h = Math.Min(inset, (w.Width - 1) / 2), v = Math.Min(inset, (w.Height - 1) / 2);
        x = edge switch { 0 => w.X + h, 1 => w.Right - 1 - h, _ => tangent };
        y = edge switch { 2 => w.Y + v, 3 => w.Bottom - 1 - v, _ => tangent };
    }
    private Screen[] Adjacent(Screen source, int edge) => screens.Where(s => s != source && ScreenLayout.Touches(source.World, s.World) && (edge switch { 0 => s.World.X == source.World.Right, 1 => s.World.Right == source.World.X, 2 => s.World.Y == source.World.Bottom, _ => s.World.Bottom == source.World.Y })).ToArray();
    /// <summary>
    /// Full-edge mapping applies only between devices whose facing edges each touch exactly one
    /// screen.
    /// </summary>
    private bool CanMapFullEdge(Screen source, Screen target, int edge) => fullEdgeMapping && source.Device != target.Device && Adjacent(source, edge).Length == 1 && Adjacent(target, edge ^ 1).Length == 1;
    private Screen? Neighbor(Screen source, int edge, double tangent)
    {
        var adjacent = Adjacent(source, edge);
        int start = edge < 2 ? source.World.Y : source.World.X, end = edge < 2 ? source.World.Bottom : source.World.Right;
        if (adjacent.Length == 1 && tangent >= start + 1 && tangent < end - 1 && CanMapFullEdge(source, adjacent[0], edge)) return adjacent[0];
        // Excludes the outer pixel at each end so corners lead nowhere.
        return adjacent.FirstOrDefault(s => edge < 2 ? tangent >= s.World.Y + 1 && tangent < s.World.Bottom - 1 : tangent >= s.World.X + 1 && tangent < s.World.Right - 1);
    }
    private RoutedCursor Position()
    {
        var screen = current!; var w = screen.World;
        x = Math.Clamp(x, w.X, w.Right - 1d); y = Math.Clamp(y, w.Y, w.Bottom - 1d);
        // Truncates toward the screen origin; the clamp above keeps the result on the screen.
        return new(screen.Device, screen.Info.Id, screen.Info.Bounds.X + (int)(x - w.X), screen.Info.Bounds.Y + (int)(y - w.Y));
    }
    private sealed record Screen(Guid Device, DisplayInfo Info, PixelRect World);
}
