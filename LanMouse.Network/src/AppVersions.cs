namespace LanMouse.Network;

/// <summary>
/// App versions are useful context, but they are not a compatibility contract: every
/// protocol change still needs a wire/protocol version gate. This helper only derives
/// display and conservative UI suggestions.
/// </summary>
public static class AppVersions
{
    /// <summary>
    /// Blank versions are shown as the pre-1.3 fallback label rather than empty.
    /// </summary>
    public static string Describe(string version) => string.IsNullOrWhiteSpace(version)
        ? "1.2.x或更早（未报告版本）"
        : version.Trim();

    /// <summary>True when the peer reports no version or a lower version than our own.</summary>
    public static bool IsOlder(string own, string peer)
    {
        // An unparseable own version never flags a peer as older, so no update hint is shown.
        if (!Version.TryParse(Core(own), out var ownVersion)) return false;
        // A missing or blank peer version counts as older, since only older builds omit it.
        if (string.IsNullOrWhiteSpace(peer)) return true; // older than v1.3.0 builds
        // An unparseable peer version is not treated as older.
        return Version.TryParse(Core(peer), out var peerVersion) && peerVersion < ownVersion;
    }

    public static string OlderPeerHint(string own, string peer) =>
        IsOlder(own, peer) ? "（对方是旧版本，建议更新）" : "";

    // Drops pre-release ("-...") and build metadata ("+...") suffixes before parsing.
    private static string Core(string value) =>
        (value ?? "").Trim().Split('-', '+')[0];
}
