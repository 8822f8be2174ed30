/*
 * Describes a device's displays and builds a topology whose Version is a SHA-256 hash of the
 * displays' JSON after sorting them by Id. Validate checks a received topology against an expected
 * device id and fixed limits, then recomputes that hash. ScreenPlacement ties a screen id and
 * position to a device and topology version.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LanMouse.Core;

public sealed record DisplayInfo(
    string Id,
    string Name,
    PixelRect Bounds,
    int DpiX,
    int DpiY,
    bool Primary);

public sealed record DisplayTopology(
    Guid DeviceId,
    string Version,
    DisplayInfo[] Displays)
{
    public static DisplayTopology Create(Guid id, IEnumerable<DisplayInfo> displays)
    {
        // Ordinal sorting by Id makes the hash independent of input order and culture.
        var ordered = displays.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(ordered);
        var version = Convert.ToHexString(SHA256.HashData(bytes));
        return new DisplayTopology(id, version, ordered);
    }

    public DisplayTopology Validate(Guid expected)
    {
        // Up to 32 displays are allowed, and duplicate Ids shrink the Distinct count, so they are
        // rejected.
        if (DeviceId != expected
            || Displays is null
            || Displays.Length > 32
            || Displays.Any(p => p is null)
            || Displays
                .Select(p => p.Id)
                .Distinct()
                .Count() != Displays.Length)
        {
            throw new InvalidDataException("显示器信息无效。");
        }
        foreach (var display in Displays)
        {
            if (string.IsNullOrWhiteSpace(display.Id)
                || display.Id.Length > 512
                || display.Name is null
                || display.Name.Length > 128
                || display.Bounds is null
                || display.Bounds.Width is < 1 or > 65536
                || display.Bounds.Height is < 1 or > 65536
                || Math.Abs((long)display.Bounds.X) > 500_000
                || Math.Abs((long)display.Bounds.Y) > 500_000
                || display.DpiX is < 48 or > 1000
                || display.DpiY is < 48 or > 1000)
            {
                throw new InvalidDataException("显示器尺寸无效。");
            }
        }
        // Create re-sorts the displays, so any order matches as long as the content hashes the
        // same.
        if (Version != Create(DeviceId, Displays).Version)
        {
            throw new InvalidDataException("显示器版本不匹配。");
        }
        return this;
    }
}

public sealed record ScreenPlacement(
    Guid DeviceId,
    string ScreenId,
    string TopologyVersion,
    int X,
    int Y);
