/*
 * Rebuilds a two-computer screen arrangement after either display set changes, using a
 * LayoutMemory that merges past placements and past display bounds keyed by (device id, display
 * id). Recover checks both topologies, folds the saved layout into memory through Remember, then
 * picks a side: the remembered one, else an inferred one, else Right. It anchors the local
 * displays and tries Place, then AttachOnSide as a block, then AttachOnSide as a row, then
 * ScreenLayout.Default, keeping the first candidate that IsValid accepts. Place and InferSide both
 * read remembered sizes through Sizes.
 */
namespace LanMouse.Core;

public static class LayoutRecovery
{
    public const string RearrangeNotice = "屏幕或位置有变化，请重新排列并保存";

    /// <summary>
    /// Rebuilds a saved layout for the current displays. Every display whose
    /// (device, id) is in the layout memory keeps its position; a display the
    /// memory does not know (new screen, replaced screen, re-arranged screen)
    /// is placed again, never silently dropped. If the rebuilt layout is not
    /// valid, the displays are attached on the remembered side, and as a last
    /// resort the default layout is used.
    /// </summary>
    public static ScreenLayout Recover(
        ScreenLayout saved,
        DisplayTopology local,
        DisplayTopology remote,
        DisplayTopology? previousLocal = null,
        DisplayTopology? previousRemote = null,
        LayoutMemory? memory = null)
    {
        // Both topologies are checked first; an empty display list on either computer throws
        // instead of returning a layout.
        local.Validate(local.DeviceId);
        remote.Validate(remote.DeviceId);
        if (local.Displays.Length == 0 || remote.Displays.Length == 0)
        {
            throw new InvalidDataException("屏幕信息尚未稳定，原布局已保留。");
        }

        // The saved layout's placements overwrite remembered ones with the same key. Explicitly
        // passed previous topologies take precedence over those stored in memory as the source of
        // remembered display bounds.
        var remembered = Remember(memory, saved, previousLocal ?? memory?.PreviousLocal,
            previousRemote ?? memory?.PreviousRemote, previousLocal, previousRemote,
            local.DeviceId, remote.DeviceId);
        // Remember has already run InferSide, so the second InferSide call only runs when that
        // produced nothing.
        var side = remembered.Side ?? InferSide(remembered, local.DeviceId, remote.DeviceId)
            ?? ComputerSide.Right;
        var offset = LocalOffset(local, remembered);

        // Each fallback runs only when the candidate before it fails IsValid; the final Validate
        // applies to whichever candidate is left.
        var result = Place(local, remote, remembered, side, offset);
        if (!result.IsValid(local, remote))
        {
            result = AttachOnSide(local, remote, offset, side, row: false);
        }
        if (!result.IsValid(local, remote))
        {
            result = AttachOnSide(local, remote, offset, side, row: true);
        }
        if (!result.IsValid(local, remote))
        {
            result = ScreenLayout.Default(local, remote);
        }

        result.Validate(local, remote);
        return result;
    }

    /// <summary>
    /// Records a layout together with the current topologies, which serve both as the source of
    /// display bounds and as the new previous topologies.
    /// </summary>
    public static LayoutMemory Remember(
        LayoutMemory? previous,
        ScreenLayout layout,
        DisplayTopology local,
        DisplayTopology remote) =>
        Remember(previous, layout, local, remote, local, remote, local.DeviceId, remote.DeviceId);

    /// <summary>
    /// Later writes win in both dictionaries. Placements from the given layout replace those in the
    /// old memory. Display bounds are added in order: old known displays, then the old previous
    /// topologies, then memoryLocal and memoryRemote. For example, if display (A, "1") was stored
    /// as 1920 wide but memoryLocal reports it as 2560 wide, 2560 is kept.
    /// </summary>
    private static LayoutMemory Remember(LayoutMemory? previous, ScreenLayout layout,
        DisplayTopology? memoryLocal, DisplayTopology? memoryRemote,
        DisplayTopology? previousLocal, DisplayTopology? previousRemote,
        Guid localId, Guid remoteId)
    {
        var placements = new Dictionary<(Guid, string), ScreenPlacement>();
        foreach (var placement in previous?.Placements ?? Array.Empty<ScreenPlacement>())
        {
            // Null entries and placements without a screen id are dropped, because they cannot
            // form a key.
            if (placement is not null && !string.IsNullOrEmpty(placement.ScreenId))
            {
                placements[(placement.DeviceId, placement.ScreenId)] = placement;
            }
        }
        foreach (var placement in layout.Screens ?? Array.Empty<ScreenPlacement>())
        {
            if (placement is not null && !string.IsNullOrEmpty(placement.ScreenId))
            {
                placements[(placement.DeviceId, placement.ScreenId)] = placement;
            }
        }

        var displays = new Dictionary<(Guid, string), KnownDisplay>();
        foreach (var known in previous?.Displays ?? Array.Empty<KnownDisplay>())
        {
            if (known?.Display is not null)
            {
                displays[(known.DeviceId, known.Display.Id)] = known;
            }
        }
        AddDisplays(previous?.PreviousLocal);
        AddDisplays(previous?.PreviousRemote);
        AddDisplays(memoryLocal);
        AddDisplays(memoryRemote);

        void AddDisplays(DisplayTopology? topology)
        {
            if (topology?.Displays is null)
            {
                return;
            }
            foreach (var display in topology.Displays)
            {
                displays[(topology.DeviceId, display.Id)] = new KnownDisplay(topology.DeviceId, display);
            }
        }

        // The side is inferred from a temporary memory holding the merged placements and bounds.
        // If no side can be inferred, the old memory's side is kept.
        var side = InferSide(new LayoutMemory(previousLocal, previousRemote,
            placements.Values.ToArray(), displays.Values.ToArray(), previous?.Side),
            localId, remoteId) ?? previous?.Side;
        // When no previous topology is passed, the one already stored in the old memory is carried
        // forward.
        return new LayoutMemory(previousLocal ?? previous?.PreviousLocal,
            previousRemote ?? previous?.PreviousRemote,
            placements.Values.ToArray(), displays.Values.ToArray(), side);
    }

    // The local computer is the anchor: its primary display known to memory
    // keeps its remembered position.
    private static (int, int) LocalOffset(DisplayTopology local, LayoutMemory memory)
    {
        // Only local displays with a remembered placement can serve as the anchor. A primary
        // display is preferred; otherwise the first known display in topology order is used. For
        // example, if the anchor is now at (0,0) but was remembered at (1920,0), the offset is
        // (1920,0), and the whole local arrangement shifts rigidly. With no known display, the
        // offset is (0,0) and operating-system coordinates are used unchanged.
        var known = local.Displays
            .Where(d => memory.Placements.Any(p => p.DeviceId == local.DeviceId && p.ScreenId == d.Id))
            .ToArray();
        var anchor = known.FirstOrDefault(d => d.Primary) ?? known.FirstOrDefault();
        if (anchor is null)
        {
            return (0, 0);
        }
        var place = memory.Placements.First(p => p.DeviceId == local.DeviceId && p.ScreenId == anchor.Id);
        return (place.X - anchor.Bounds.X, place.Y - anchor.Bounds.Y);
    }

    // Local displays keep their offset; a remembered remote display is put
    // back beside the neighbour it used to touch; the rest follow a known
    // remote display or are attached on the side.
    private static ScreenLayout Place(
        DisplayTopology local,
        DisplayTopology remote,
        LayoutMemory memory,
        ComputerSide side,
        (int X, int Y) offset)
    {
        // Every local display is placed up front, so local displays can serve as neighbours from
        // the first pass.
        var placements = local.Displays.ToDictionary(
            d => (local.DeviceId, d.Id),
            d => new ScreenPlacement(local.DeviceId, d.Id, local.Version,
                d.Bounds.X + offset.X, d.Bounds.Y + offset.Y));

        var oldPlace = memory.Placements
            .Where(p => p is not null)
            .GroupBy(p => (p.DeviceId, p.ScreenId))
            .ToDictionary(g => g.Key, g => g.Last());
        // Remembered bounds per key, used to rebuild where each display sat in the old layout.
        var oldSize = Sizes(memory);

        // Starts with all local displays. Each remote display joins once placed, so a later remote
        // display can chain off an earlier one.
        var kept = new HashSet<(Guid, string)>(
            local.Displays.Select(d => (local.DeviceId, d.Id)));

        var pending = remote.Displays.Select(d => (remote.DeviceId, d.Id)).ToList();
        // Passes repeat until one places nothing. Each productive pass removes at least one
        // pending key, so the loop ends.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var key in pending.ToArray())
            {
                // Both a remembered position and a remembered size are needed; otherwise the
                // display is left for the later stages.
                if (!oldPlace.TryGetValue(key, out var place) || !oldSize.TryGetValue(key, out var size))
                {
                    continue;
                }
                var previousRect = new PixelRect(place.X, place.Y, size.Width, size.Height);
                // Neighbours are already-placed displays that touched this one in the old layout,
                // judged by old positions and old sizes.
                var neighbours = kept
                    .Where(k => oldPlace.TryGetValue(k, out var other)
                        && oldSize.TryGetValue(k, out var otherSize)
                        && ScreenLayout.Touches(
                            previousRect,
                            new PixelRect(other.X, other.Y, otherSize.Width, otherSize.Height)))
                    .ToArray();
                if (neighbours.Length == 0)
                {
                    continue;
                }
                // A local neighbour is preferred, then the ordinally smallest id, so the choice is
                // deterministic.
                var neighbour = neighbours
                    .OrderBy(k => k.Item1 == local.DeviceId ? 0 : 1)
                    .ThenBy(k => k.Item2, StringComparer.Ordinal)
                    .First();
                if (!placements.TryGetValue(neighbour, out var target))
                {
                    continue;
                }

                var oldNeighbour = oldPlace[neighbour];
                var oldNeighbourSize = oldSize[neighbour];
                // The neighbour's current size is used to scale the old offset along the shared
                // edge.
                var currentRect = (neighbour.Item1 == local.DeviceId ? local : remote).Displays
                    .Single(d => d.Id == neighbour.Item2).Bounds;
                var newRect = remote.Displays.Single(d => d.Id == key.Item2).Bounds;
                // With at least 8 pixels on each side, each clamp range below stays non-empty.
                // Math.Clamp throws when its minimum exceeds its maximum.
                if (newRect.Width < 8
                    || newRect.Height < 8
                    || currentRect.Width < 8
                    || currentRect.Height < 8)
                {
                    continue;
                }
                int x, y;
                // The left-right case applies when the old right edge met the neighbour's left
                // edge, or the old left edge met its right edge.
                if (previousRect.Right == oldNeighbour.X || place.X == oldNeighbour.X + oldNeighbourSize.Width)
                {
                    // The display goes flush left or right of the neighbour's new placement,
                    // depending on which side it touched before.
                    x = previousRect.Right == oldNeighbour.X
                        ? target.X - newRect.Width
                        : target.X + currentRect.Width;
                    // The vertical offset is scaled to the new neighbour height. For example, an
                    // offset of 540 against an old height of 1080 becomes 1080 against a new
                    // height of 2160. The clamp then keeps at least 4 pixels of overlap along the
                    // shared edge.
                    y = target.Y + (int)Math.Round((place.Y - oldNeighbour.Y) *
                        (double)currentRect.Height / oldNeighbourSize.Height);
                    y = Math.Clamp(y, target.Y - newRect.Height + 4,
                        target.Y + currentRect.Height - 4);
                }
                else if (previousRect.Bottom == oldNeighbour.Y || place.Y == oldNeighbour.Y + oldNeighbourSize.Height)
                {
                    // This is the same rule turned to the vertical, used when the shared edge was
                    // horizontal.
                    y = previousRect.Bottom == oldNeighbour.Y
                        ? target.Y - newRect.Height
                        : target.Y + currentRect.Height;
                    x = target.X + (int)Math.Round((place.X - oldNeighbour.X) *
                        (double)currentRect.Width / oldNeighbourSize.Width);
                    x = Math.Clamp(x, target.X - newRect.Width + 4,
                        target.X + currentRect.Width - 4);
                }
                else
                {
                    // When no edge pair lines up exactly, the display stays pending.
                    continue;
                }

                // Marking the display as kept lets the next pass use it as a neighbour.
                placements[key] = new ScreenPlacement(remote.DeviceId, key.Item2, remote.Version, x, y);
                pending.Remove(key);
                kept.Add(key);
                changed = true;
            }
        }

        if (pending.Count != 0)
        {
            // A display with no known place keeps its offset to another remote
            // display that is known; its own size in memory is not needed.
            var pendingDisplays = pending
                .Select(k => (Key: k, Display: remote.Displays.Single(d => d.Id == k.Item2)))
                .ToList();
            foreach (var item in pendingDisplays)
            {
                // The anchor is the first remote key in placements that has a remembered size,
                // looked for only once some remote display has been kept. When there is none,
                // default leaves Item2 null.
                var anchorKey = kept.Any(k => k.Item1 == remote.DeviceId)
                    ? placements.Keys.FirstOrDefault(k => k.Item1 == remote.DeviceId && oldSize.ContainsKey(k))
                    : default;
                // The current offset between the two displays is preserved. For example, if the
                // anchor was placed at (1920,0) with current bounds X=0, a display with bounds
                // X=2560 goes to 4480.
                if (anchorKey.Item2 is not null && placements.TryGetValue(anchorKey, out var target)
                    && remote.Displays.Any(d => d.Id == anchorKey.Item2))
                {
                    var anchorRect = remote.Displays.Single(d => d.Id == anchorKey.Item2).Bounds;
                    placements[item.Key] = new ScreenPlacement(remote.DeviceId, item.Display.Id, remote.Version,
                        target.X + item.Display.Bounds.X - anchorRect.X,
                        target.Y + item.Display.Bounds.Y - anchorRect.Y);
                    kept.Add(item.Key);
                }
            }
            // Pending is recomputed so that only displays still without a placement reach the side
            // fallback.
            pending = pending.Where(k => !placements.ContainsKey(k)).ToList();
            if (pending.Count != 0)
            {
                // Passing only the leftover ids and the existing placements keeps everything
                // already placed. Only the leftover remote placements are copied back.
                var fallback = AttachOnSide(local, remote, offset, side, row: false,
                    pending.Select(k => k.Item2).ToHashSet(), placements);
                foreach (var placement in fallback.Screens.Where(
                    p => p.DeviceId == remote.DeviceId && pending.Any(k => k.Item2 == p.ScreenId)))
                {
                    placements[(placement.DeviceId, placement.ScreenId)] = placement;
                }
            }
        }

        // Results are listed local then remote, in topology order. Any remote display still
        // without a placement gets (0,0).
        return new ScreenLayout(1,
            local.Displays.Select(d => placements[(local.DeviceId, d.Id)])
                .Concat(remote.Displays.Select(d =>
                    placements.TryGetValue((remote.DeviceId, d.Id), out var placement)
                        ? placement
                        : new ScreenPlacement(remote.DeviceId, d.Id, remote.Version, 0, 0)))
                .ToArray());
    }

    /// <summary>
    /// Places all local displays by offset, then places the remote displays (all of them, or just
    /// those in only) against the local display on the chosen side. With row false, the remote
    /// arrangement moves as one block; with row true, the displays are laid in a line.
    /// </summary>
    private static ScreenLayout AttachOnSide(
        DisplayTopology local,
        DisplayTopology remote,
        (int X, int Y) offset,
        ComputerSide side,
        bool row,
        HashSet<string>? only = null,
        Dictionary<(Guid, string), ScreenPlacement>? already = null)
    {
        // The dictionary is copied, so the caller's dictionary is not changed.
        var placements = already is null
            ? new Dictionary<(Guid, string), ScreenPlacement>()
            : new Dictionary<(Guid, string), ScreenPlacement>(already);
        foreach (var display in local.Displays)
        {
            placements[(local.DeviceId, display.Id)] = new ScreenPlacement(local.DeviceId, display.Id,
                local.Version, display.Bounds.X + offset.X, display.Bounds.Y + offset.Y);
        }

        // Primary first, then ordinal id. This sets the order of the row, and breaks ties in
        // anchor selection because OrderBy is stable.
        var remoteDisplays = remote.Displays.Where(d => only is null || only.Contains(d.Id))
            .OrderByDescending(d => d.Primary).ThenBy(d => d.Id, StringComparer.Ordinal).ToArray();
        // With nothing to place, every remote display must already be present in already, or the
        // indexer throws.
        if (remoteDisplays.Length == 0)
        {
            return new ScreenLayout(1,
                local.Displays.Select(d => placements[(local.DeviceId, d.Id)])
                    .Concat(remote.Displays.Select(d => placements[(remote.DeviceId, d.Id)]))
                    .ToArray());
        }

        var localPlaced = local.Displays.Select(d => (Display: d, Placement: placements[(local.DeviceId, d.Id)]))
            .ToArray();
        // The contact display is the outermost local display on the chosen side: smallest X for
        // Left, smallest Y for Top, largest bottom edge for Bottom, and largest right edge
        // otherwise. Ties are broken by id.
        var contact = side switch
        {
            ComputerSide.Left => localPlaced.OrderBy(p => p.Placement.X).ThenBy(p => p.Display.Id, StringComparer.Ordinal).First(),
            ComputerSide.Top => localPlaced.OrderBy(p => p.Placement.Y).ThenBy(p => p.Display.Id, StringComparer.Ordinal).First(),
            ComputerSide.Bottom => localPlaced.OrderByDescending(p => p.Placement.Y + p.Display.Bounds.Height).ThenBy(p => p.Display.Id, StringComparer.Ordinal).First(),
            _ => localPlaced.OrderByDescending(p => p.Placement.X + p.Display.Bounds.Width).ThenBy(p => p.Display.Id, StringComparer.Ordinal).First(),
        };

        // Row mode aligns every display with the contact's top or left edge and steps outward. For
        // example, with Left, a contact at x=0, and widths 1920 and 1280, the displays land at
        // -1920 and -3200.
        if (row)
        {
            int x;
            int y;
            if (side == ComputerSide.Left)
            {
                x = contact.Placement.X;
                y = contact.Placement.Y;
                foreach (var display in remoteDisplays)
                {
                    x -= display.Bounds.Width;
                    placements[(remote.DeviceId, display.Id)] = new ScreenPlacement(remote.DeviceId, display.Id,
                        remote.Version, x, y);
                }
            }
            else if (side == ComputerSide.Top)
            {
                x = contact.Placement.X;
                y = contact.Placement.Y;
                foreach (var display in remoteDisplays)
                {
                    y -= display.Bounds.Height;
                    placements[(remote.DeviceId, display.Id)] = new ScreenPlacement(remote.DeviceId, display.Id,
                        remote.Version, x, y);
                }
            }
            else if (side == ComputerSide.Bottom)
            {
                // The row is stacked downward from the contact's bottom edge.
                x = contact.Placement.X;
                y = contact.Placement.Y + contact.Display.Bounds.Height;
                foreach (var display in remoteDisplays)
                {
                    placements[(remote.DeviceId, display.Id)] = new ScreenPlacement(remote.DeviceId, display.Id,
                        remote.Version, x, y);
                    y += display.Bounds.Height;
                }
            }
            else
            {
                // The row runs rightward from the contact's right edge.
                x = contact.Placement.X + contact.Display.Bounds.Width;
                y = contact.Placement.Y;
                foreach (var display in remoteDisplays)
                {
                    placements[(remote.DeviceId, display.Id)] = new ScreenPlacement(remote.DeviceId, display.Id,
                        remote.Version, x, y);
                    x += display.Bounds.Width;
                }
            }
        }
        else
        {
            // The anchor is the remote display nearest the local computer in the remote's own
            // coordinates. For example, with Right it is the display with the smallest X.
            var anchor = side switch
            {
                ComputerSide.Left => remoteDisplays.OrderByDescending(d => d.Bounds.X + d.Bounds.Width).First(),
                ComputerSide.Top => remoteDisplays.OrderByDescending(d => d.Bounds.Y + d.Bounds.Height).First(),
                ComputerSide.Bottom => remoteDisplays.OrderBy(d => d.Bounds.Y).First(),
                _ => remoteDisplays.OrderBy(d => d.Bounds.X).First(),
            };
            int targetX;
            int targetY;
            if (side == ComputerSide.Left)
            {
                targetX = contact.Placement.X - anchor.Bounds.Width;
                targetY = contact.Placement.Y;
            }
            else if (side == ComputerSide.Top)
            {
                targetX = contact.Placement.X;
                targetY = contact.Placement.Y - anchor.Bounds.Height;
            }
            else if (side == ComputerSide.Bottom)
            {
                targetX = contact.Placement.X;
                targetY = contact.Placement.Y + contact.Display.Bounds.Height;
            }
            else
            {
                targetX = contact.Placement.X + contact.Display.Bounds.Width;
                targetY = contact.Placement.Y;
            }
            // One delta moves every remote display, so their relative arrangement survives. For
            // example, with Right, a contact at (0,0) that is 1920 wide, and an anchor with
            // X=-1280, the delta is 3200; a display with X=0 then goes to 3200.
            var deltaX = targetX - anchor.Bounds.X;
            var deltaY = targetY - anchor.Bounds.Y;
            foreach (var display in remoteDisplays)
            {
                placements[(remote.DeviceId, display.Id)] = new ScreenPlacement(remote.DeviceId, display.Id,
                    remote.Version, display.Bounds.X + deltaX, display.Bounds.Y + deltaY);
            }
        }

        // Remote displays excluded by only and missing from already keep their raw bounds.
        foreach (var display in remote.Displays)
        {
            if (!placements.ContainsKey((remote.DeviceId, display.Id)))
            {
                placements[(remote.DeviceId, display.Id)] = new ScreenPlacement(remote.DeviceId, display.Id,
                    remote.Version, display.Bounds.X, display.Bounds.Y);
            }
        }

        return new ScreenLayout(1,
            local.Displays.Select(d => placements[(local.DeviceId, d.Id)])
                .Concat(remote.Displays.Select(d => placements[(remote.DeviceId, d.Id)]))
                .ToArray());
    }

    /// <summary>
    /// Previous topologies are added first and overwrite one another. Known displays only fill keys
    /// that are still missing, so topology bounds win over remembered ones.
    /// </summary>
    private static Dictionary<(Guid, string), PixelRect> Sizes(LayoutMemory memory)
    {
        var sizes = new Dictionary<(Guid, string), PixelRect>();
        Add(memory.PreviousLocal);
        Add(memory.PreviousRemote);
        foreach (var known in memory.Displays)
        {
            if (known.Display is not null && !sizes.ContainsKey((known.DeviceId, known.Display.Id)))
            {
                sizes[(known.DeviceId, known.Display.Id)] = known.Display.Bounds;
            }
        }
        return sizes;

        void Add(DisplayTopology? topology)
        {
            if (topology?.Displays is null)
            {
                return;
            }
            foreach (var display in topology.Displays)
            {
                sizes[(topology.DeviceId, display.Id)] = display.Bounds;
            }
        }
    }

    /// <summary>
    /// Only placements with a remembered size take part; each becomes a rectangle at its remembered
    /// position.
    /// </summary>
    public static ComputerSide? InferSide(LayoutMemory memory, Guid localId, Guid remoteId)
    {
        var sizes = Sizes(memory);
        var local = memory.Placements
            .Where(p => p.DeviceId == localId && sizes.ContainsKey((p.DeviceId, p.ScreenId)))
            .Select(p => { var s = sizes[(p.DeviceId, p.ScreenId)]; return new PixelRect(p.X, p.Y, s.Width, s.Height); })
            .ToArray();
        var remote = memory.Placements
            .Where(p => p.DeviceId == remoteId && sizes.ContainsKey((p.DeviceId, p.ScreenId)))
            .Select(p => { var s = sizes[(p.DeviceId, p.ScreenId)]; return new PixelRect(p.X, p.Y, s.Width, s.Height); })
            .ToArray();
        // Without rectangles on both computers, the stored side is returned unchanged.
        if (local.Length == 0 || remote.Length == 0)
        {
            return memory.Side;
        }
        // Each touching pair votes by the edge that matches exactly. For example, a remote right
        // edge equal to a local left edge means the remote is on the Left.
        var votes = new Dictionary<ComputerSide, int>();
        foreach (var remoteRect in remote)
        {
            foreach (var localRect in local)
            {
                if (!ScreenLayout.Touches(remoteRect, localRect))
                {
                    continue;
                }
                ComputerSide? side = null;
                if (remoteRect.Right == localRect.X) side = ComputerSide.Left;
                else if (remoteRect.X == localRect.Right) side = ComputerSide.Right;
                else if (remoteRect.Bottom == localRect.Y) side = ComputerSide.Top;
                else if (remoteRect.Y == localRect.Bottom) side = ComputerSide.Bottom;
                if (!side.HasValue)
                {
                    continue;
                }
                votes[side.Value] = votes.GetValueOrDefault(side.Value) + 1;
            }
        }
        if (votes.Count != 0)
        {
            // Most votes wins; a tie goes to the lower ComputerSide value.
            return votes.OrderByDescending(p => p.Value).ThenBy(p => p.Key).First().Key;
        }
        // With no edge votes, the bounding-box centres are compared, and horizontal wins when the
        // distances are equal. For example, a local centre at (960,540) and a remote centre at
        // (-640,540) give dx=-1600 and dy=0, so the result is Left.
        var localBox = Box(local);
        var remoteBox = Box(remote);
        var dx = remoteBox.X + remoteBox.Width / 2.0 - (localBox.X + localBox.Width / 2.0);
        var dy = remoteBox.Y + remoteBox.Height / 2.0 - (localBox.Y + localBox.Height / 2.0);
        return Math.Abs(dx) >= Math.Abs(dy) ? (dx < 0 ? ComputerSide.Left : ComputerSide.Right)
            : (dy < 0 ? ComputerSide.Top : ComputerSide.Bottom);
    }

    /// <summary>
    /// Returns the bounding rectangle. It needs a non-empty array, because Min throws on empty, and
    /// InferSide only calls it after its emptiness check.
    /// </summary>
    private static PixelRect Box(PixelRect[] rects) => new(
        rects.Min(r => r.X), rects.Min(r => r.Y),
        rects.Max(r => r.Right) - rects.Min(r => r.X),
        rects.Max(r => r.Bottom) - rects.Min(r => r.Y));
}
