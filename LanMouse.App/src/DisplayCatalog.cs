using LanMouse.Core;
using Microsoft.Win32;

namespace LanMouse.App;

/// <summary>
/// This computer's current displays. Re-read on a two-second poll (DPI changes and Mono raise no
/// display event) and at once when Windows reports a display change; Changed fires on the poll's
/// thread whenever the topology version differs from the last one read.
/// </summary>
internal sealed class DisplayCatalog : IDisposable
{
    private const int PollMs = 2_000;
    private readonly Guid deviceId;
    private readonly object gate = new();
    private readonly System.Threading.Timer poll;
    private DisplayTopology current;
    private bool disposed;

    public event Action? Changed;

    public DisplayCatalog(Guid deviceId)
    {
        this.deviceId = deviceId;
        current = DisplayEnumeration.Read(deviceId);
        poll = new(_ => RefreshNow(), null, PollMs, PollMs);
        SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
    }

    /// <summary>
    /// Called by the network and the input receiver on their own threads: the last topology read,
    /// never a blocking read.
    /// </summary>
    public DisplayTopology Get() => Volatile.Read(ref current);

    public void RefreshNow()
    {
        lock (gate)
        {
            if (disposed) return;
            DisplayTopology next;
            // A display being switched can fail to read for a moment; the next poll reads it.
            try { next = DisplayEnumeration.Read(deviceId); }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException) { return; }
            if (next.Version == current.Version) return;
            Volatile.Write(ref current, next);
        }
        Changed?.Invoke();
    }

    // The handler runs on whatever thread SystemEvents picks; moving the read to the poll keeps
    // Changed on the catalog's own thread, as the tray expects.
    private void DisplaySettingsChanged(object? sender, EventArgs e)
    {
        lock (gate)
            if (!disposed) poll.Change(0, PollMs);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
            poll.Dispose();
        }
    }
}
