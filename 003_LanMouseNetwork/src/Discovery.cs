namespace LanMouse.Network;

/// <summary>
/// Packet peers exchange to find each other; Magic and Version default so every packet carries them
/// without being set.
/// </summary>
internal sealed record DiscoveryPacket
{
    public string Magic { get; init; } = "LanMousePlus.Discovery";
    public int Version { get; init; } = 1;
    public required string Kind { get; init; }
    public Guid RequestId { get; init; }
    public Guid DeviceId { get; init; }
    public string Name { get; init; } = "";
    public LanMouse.Core.ComputerRole Role { get; init; }
    public int ControlPort { get; init; }
    public bool Paused { get; init; }
    public Guid? BoundMain { get; init; }
}

internal static class Discovery
{
}
