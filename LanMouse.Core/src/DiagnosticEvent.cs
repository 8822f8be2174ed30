namespace LanMouse.Core;

/// <summary>
/// One entry of the diagnostics log; members a given event does not concern stay null.
/// </summary>
public sealed record DiagnosticEvent(string Area, string Name)
{
    public Guid? DeviceId { get; init; }
    public Guid? PeerId { get; init; }
    public Guid? SessionId { get; init; }
    public string? TopologyVersion { get; init; }
    public string? Reason { get; init; }
    public string? ErrorType { get; init; }
    public long? Sequence { get; init; }
    public long? LatencyMs { get; init; }
    public int? OwnedPresses { get; init; }
}
