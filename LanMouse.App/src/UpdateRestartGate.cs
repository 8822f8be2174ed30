namespace LanMouse.App;

/// <summary>
/// Holds a requested update restart back while the program is busy (a file transfer, one computer
/// controlling the other) and lets it through once no busy reason has held for idleMs, so a
/// short lull between two busy spells does not cut the next one off.
/// </summary>
internal sealed class UpdateRestartGate(long idleMs)
{
    private long? idleSince;
    private string? previous;

    public bool Waiting { get; private set; }

    /// <summary>
    /// The busy reason seen at both of the last two evaluations; null right after the reason
    /// changed or while idle, so the tray re-renders on a change and shows the live reason then.
    /// </summary>
    public string? LastReason { get; private set; }

    public void Begin()
    {
        Waiting = true;
        idleSince = null;
        previous = LastReason = null;
    }

    public void Cancel()
    {
        Waiting = false;
        idleSince = null;
        previous = LastReason = null;
    }

    /// <summary>True once, when the wait is over; the gate then stops waiting.</summary>
    public bool Evaluate(string? reason, long now)
    {
        if (!Waiting) return false;
        LastReason = reason is not null && reason == previous ? reason : null;
        previous = reason;
        if (reason is not null)
        {
            idleSince = null;
            return false;
        }
        idleSince ??= now;
        if (now - idleSince < idleMs) return false;
        Waiting = false;
        return true;
    }
}
