namespace LanMouse.App;

/// <summary>Where the updater stands; the tray names Available, Downloading and Ready.</summary>
internal enum UpdateStage
{
    Idle,
    /// <summary>This copy was not installed by Velopack, so it cannot update itself.</summary>
    Unsupported,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Ready,
    Failed,
}

/// <summary>
/// One snapshot for the tray and the update page: the offered or downloaded version, the download
/// percentage, and the Chinese text of a failure.
/// </summary>
internal sealed record UpdateState(UpdateStage Stage, string? Version = null, int Progress = 0, string? Message = null);
