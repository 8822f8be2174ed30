using LanMouse.Core;

namespace LanMouse.Network;

/// <summary>
/// The main's queue for one control session: input batches and identify requests wait here until
/// the heartbeat loop takes them, one message in flight at a time.
/// </summary>
internal sealed class InputOutbox
{
    // Bounds a queue that grows while the link stalls; the heartbeat's 3-second timeout ends such
    // a session long before this fills at normal input rates.
    private const int MaxPending = 4096, MaxBatch = 128, MaxBatchBytes = 24 * 1024;
    private readonly object gate = new();
    private readonly Queue<(SharedInput Input, string Version)> pending = new();
    private readonly SemaphoreSlim signal = new(0, 1);
    private bool identify, inFlight, finished;

    public bool Ready { get { lock (gate) return !finished; } }

    public bool Enqueue(SharedInput input, string topologyVersion)
    {
        lock (gate)
        {
            if (finished || input is null || pending.Count >= MaxPending) return false;
            pending.Enqueue((input, topologyVersion ?? ""));
        }
        Signal();
        return true;
    }

    public bool Identify()
    {
        lock (gate)
        {
            if (finished) return false;
            identify = true;
        }
        Signal();
        return true;
    }

    /// <summary>
    /// The next message to send, or null when nothing waits or the last one is not yet
    /// acknowledged. A batch holds inputs of one topology version and stays well under the frame
    /// limit.
    /// </summary>
    public WireMessage? Take()
    {
        lock (gate)
        {
            if (finished || inFlight) return null;
            if (identify)
            {
                identify = false; inFlight = true;
                return new() { Kind = "Identify" };
            }
            if (pending.Count == 0) return null;
            string version = pending.Peek().Version;
            List<SharedInput> batch = [];
            int bytes = 0;
            while (pending.Count > 0 && batch.Count < MaxBatch && pending.Peek().Version == version &&
                (bytes += 160 + pending.Peek().Input.ScreenId.Length * 6) <= MaxBatchBytes)
                batch.Add(pending.Dequeue().Input);
            inFlight = true;
            return new() { Kind = "Input", TopologyVersion = version, Inputs = [.. batch] };
        }
    }

    public void Acknowledged() { lock (gate) inFlight = false; }

    /// <summary>
    /// Waits until something is queued, or one ping interval (1 second) passes, so an idle session
    /// still pings and learns screen changes.
    /// </summary>
    public async Task WaitAsync(CancellationToken token)
    {
        lock (gate) if (finished || identify || pending.Count > 0) return;
        await signal.WaitAsync(TimeSpan.FromSeconds(1), token);
    }

    public void Finish()
    {
        lock (gate) finished = true;
        Signal();
    }

    private void Signal()
    {
        try { signal.Release(); }
        catch (SemaphoreFullException) { }
    }
}
