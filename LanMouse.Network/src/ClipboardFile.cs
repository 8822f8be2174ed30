/*
 * Describes one file or directory placed on the shared clipboard.
 */
namespace LanMouse.Network;

public sealed record ClipboardFile(string Path, bool Directory, long Length, long ModifiedUtcTicks);
