/*
 * Plain enum states and immutable records describing each peer and a whole network snapshot,
 * including its peer list.
 */
namespace LanMouse.Network;

public enum PeerStatus
{
    Available,
    Connecting,
    Connected,
    Reconnecting,
    Offline,
    Paused,
    BoundElsewhere,
    IdentityChanged,
    Error
}

public enum FileTransferPhase
{
    Idle,
    Preparing,
    Waiting,
    Sending,
    Receiving,
    Ready,
    Sent,
    Error
}

public sealed record PeerView(
    Guid Id,
    string Name,
    string[] Addresses,
    PeerStatus Status,
    string Detail,
    DateTimeOffset LastSeen)
{
    public bool Remembered { get; init; }

    /// <summary>
    /// Appends the first eight hex digits of Id, upper-cased, to Name, e.g. "Desk · 3F2A9C1B",
    /// which tells apart peers that share a Name.
    /// </summary>
    public string Label => Name + " · " + Id.ToString("N")[..8].ToUpperInvariant();
}

public sealed record NetworkSnapshot(
    string Status,
    string ConnectedName,
    string BoundMainName,
    IReadOnlyList<PeerView> Peers);
