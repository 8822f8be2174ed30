namespace LanMouse.Core;

/// <summary>
/// Cursor position on one screen of one device, in that display's own pixel coordinates.
/// </summary>
public sealed record RoutedCursor(Guid DeviceId, string ScreenId, int X, int Y);
