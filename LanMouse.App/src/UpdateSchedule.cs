namespace LanMouse.App;

/// <summary>
/// When the background update check runs: once a while after start (so start-up and pairing are
/// not slowed), then at a fixed spacing. Times are Environment.TickCount64 milliseconds.
/// </summary>
internal sealed class UpdateSchedule(long now)
{
    internal const long FirstDelay = 3 * 60_000;
    internal const long Interval = 6 * 3_600_000;

    private long next = now + FirstDelay;

    /// <summary>
    /// True once per due time. The next one counts from now, so after a long sleep the missed
    /// checks do not run back to back.
    /// </summary>
    public bool TakeDue(long now)
    {
        if (now < next) return false;
        next = now + Interval;
        return true;
    }
}
