using System.Diagnostics;
using LanMouse.Core;

namespace LanMouse.Network;

/// <summary>
/// This computer's side of the shared file clipboard: the offer it holds (copied here or received),
/// the batches received into the cache under the data directory, and the transfer status.
/// Revisions work as a Lamport clock that also never falls behind the wall clock, so the latest
/// copy on either computer wins, also after a restart.
/// </summary>
public sealed class FileClipboardStore
{
    const int Chunk = 81920;
    readonly object gate = new();
    readonly string cache;
    readonly IDiagnosticSink? diagnostics;
    FileTransferStatus status = new("还没有复制文件");
    FileOffer? shared, current;
    // Full local path of each entry of the shared offer; null when its files are not here (a
    // declined offer), so it can never be sent.
    string[]? sources;
    string[]? selection;
    ReceivedFiles? lastReceived;
    CancellationTokenSource? transfer;
    Guid? receiving, delivered, peer;
    long revision, floor, generation, linkBytesPerSecond, peerBytesPerSecond;
    bool sharedIsLocal;

    public FileClipboardStore(string dataDirectory, IDiagnosticSink? diagnostics = null)
    {
        cache = Path.Combine(dataDirectory, "TransferCache");
        this.diagnostics = diagnostics;
    }

    public event Action<FileTransferStatus>? StatusChanged;
    public event Action<ReceivedFiles>? Received;
    public event Action<FileOffer>? Receiving;
    public FileTransferStatus Status { get { lock (gate) return status; } }
    public FileOffer? Shared { get { lock (gate) return shared; } }
    /// <summary>The offer of the latest transfer: the last local copy or the incoming one.</summary>
    public FileOffer? Current { get { lock (gate) return current; } }
    public ReceivedFiles? LastReceived { get { lock (gate) return lastReceived; } }
    /// <summary>What this end's link can take, in bytes per second; 0 when unknown.</summary>
    public long ReceiveBytesPerSecond => Interlocked.Read(ref linkBytesPerSecond);

    public void RememberPeer(Guid? deviceId)
    {
        lock (gate)
        {
            // Another computer does not hold what the previous one received.
            if (peer != deviceId) delivered = null;
            peer = deviceId;
        }
    }

    /// <summary>Takes the interface speed in bits per second (0 or less when unknown).</summary>
    public void ConfigureLink(long linkSpeed) => Interlocked.Exchange(ref linkBytesPerSecond, Math.Max(0, linkSpeed / 8));

    public void ConfigurePeer(long bytesPerSecond) => Interlocked.Exchange(ref peerBytesPerSecond, Math.Max(0, bytesPerSecond));

    /// <summary>Records the other side's offer header: its revision advances the clock, and
    /// seeing our own offer there means the other side already holds it.</summary>
    public void Observe(FileOffer? offer)
    {
        if (offer is null) return;
        lock (gate)
        {
            revision = Math.Max(revision, offer.Revision);
            if (offer.Id == shared?.Id) delivered = offer.Id;
        }
    }

    /// <summary>
    /// The copy the other side holds as far as transfers go: its offer when it is newer than this
    /// computer's latest clipboard change, else our shared offer once it has been delivered (so it
    /// is not pushed again after the other side copied text), else null.
    /// </summary>
    public FileOffer? VisibleRemote(FileOffer? offer)
    {
        FileTransferStatus? waiting = null;
        lock (gate)
        {
            if (offer is null || offer.Revision <= floor)
                return shared is not null && shared.Id == delivered ? shared : null;
            // A newer copy over there is about to be pulled.
            if (receiving is null && FileOffer.Compare(offer, shared) > 0)
                status = waiting = new("另一台电脑有新复制，准备接收", 0, 0, true, FileTransferPhase.Waiting);
        }
        if (waiting is not null) StatusChanged?.Invoke(waiting);
        return offer;
    }

    public void NoteClipboard(uint sequence, int count)
    {
        lock (gate) selection = null;
        if (count > 0) Record(new("files", "clipboard-files") { Sequence = sequence, Reason = count + " items" });
    }

    /// <summary>The clipboard now holds files received from the other side: a local copy that was
    /// shared or is being prepared is withdrawn, and nothing is offered back.</summary>
    public void NoteRemoteClipboard(uint sequence)
    {
        lock (gate)
        {
            generation++;
            selection = null;
            if (sharedIsLocal) (shared, sources, sharedIsLocal) = (null, null, false);
        }
        Record(new("files", "clipboard-mirror") { Sequence = sequence });
    }

    /// <summary>True for the selection already being shared or the last received batch, so a
    /// repeated clipboard notice for the same files does not publish them again.</summary>
    public bool IsPendingSelection(string[] paths)
    {
        var wanted = Normalize(paths);
        lock (gate)
            return selection is not null && wanted.SetEquals(selection)
                || lastReceived is not null && wanted.SetEquals(Normalize(lastReceived.Paths));
    }

    /// <summary>
    /// A new local clipboard change: any publish still running becomes stale, the shared offer is
    /// withdrawn, and every remote offer made before now stops being pulled.
    /// </summary>
    public long InvalidateLocal()
    {
        bool stale;
        long result;
        lock (gate)
        {
            floor = revision = Math.Max(revision, DateTime.UtcNow.Ticks);
            (shared, sources, sharedIsLocal, selection) = (null, null, false, null);
            // A listing or a waiting local copy that this change replaced no longer describes
            // the clipboard.
            stale = status.Phase == FileTransferPhase.Preparing || status is { Phase: FileTransferPhase.Waiting, Busy: false };
            result = ++generation;
        }
        if (stale) SetStatus("本机剪贴板已变化", 0, 0, false, FileTransferPhase.Idle);
        return result;
    }

    public void PublishPaths(string[] paths, long generation)
    {
        lock (gate)
        {
            if (generation != this.generation) return;
            selection = Normalize(paths).ToArray();
        }
        SetStatus("正在读取文件和文件夹清单…", 0, 0, true, FileTransferPhase.Preparing);
        var entries = new List<ClipboardFile>();
        var files = new List<string>();
        foreach (var path in paths)
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            if (!info.Exists) throw new FileNotFoundException("找不到文件：" + full);
            List(info, info.Name, entries, files, generation);
        }
        var offer = new FileOffer(Guid.NewGuid(), 1, [.. entries]).Validate();
        FileChannel.CheckManifestSize(offer);
        lock (gate)
        {
            // A newer copy or InvalidateLocal won while the list was built.
            if (generation != this.generation) return;
            revision = Math.Max(revision + 1, DateTime.UtcNow.Ticks);
            offer = offer with { Revision = revision };
            (shared, sources, sharedIsLocal, current) = (offer, files.ToArray(), true, offer);
        }
        Record(new("files", "files-shared") { Reason = $"{entries.Count} entries, {offer.TotalBytes} bytes" });
        SetStatus($"已复制{offer.Roots.Length}个项目，等待另一台电脑同步", 0, offer.TotalBytes, false, FileTransferPhase.Waiting);
    }

    // Depth first, so each folder is listed before its children; linked folders are listed but
    // not entered, which keeps a link loop from running forever.
    void List(FileSystemInfo info, string relative, List<ClipboardFile> entries, List<string> files, long generation)
    {
        if (Volatile.Read(ref this.generation) != generation) throw new OperationCanceledException();
        var directory = info as DirectoryInfo;
        entries.Add(new(relative, directory is not null, (info as FileInfo)?.Length ?? 0, info.LastWriteTimeUtc.Ticks));
        files.Add(info.FullName);
        if (directory is null || directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        foreach (var child in directory.EnumerateFileSystemInfos().OrderBy(c => c.Name, StringComparer.Ordinal))
            List(child, relative + "/" + child.Name, entries, files, generation);
    }

    public bool IsReceiving(Guid id)
    {
        lock (gate) return receiving == id;
    }

    /// <summary>
    /// Stops the running transfer. An outgoing copy is withdrawn; an incoming one is kept as this
    /// side's offer without its files, so the sender sees it delivered and does not push it again.
    /// </summary>
    public void Cancel()
    {
        lock (gate)
        {
            if (transfer is null) return;
            transfer.Cancel();
            if (receiving is not null && current is not null)
                (shared, sources, sharedIsLocal, delivered) = (current, null, false, current.Id);
            else if (sharedIsLocal)
                (shared, sources, sharedIsLocal) = (null, null, false);
        }
    }

    /// <summary>Ages out old batches; the batch on the clipboard and the one being received stay.</summary>
    public TransferCacheSweep CleanupExpiredBatches()
    {
        var keep = new List<string>();
        lock (gate)
        {
            if (lastReceived is not null) keep.Add(Batch(lastReceived.Offer.Id));
            if (shared is not null) keep.Add(Batch(shared.Id));
            if (receiving is { } id) keep.Add(Batch(id) + ".partial");
        }
        var result = TransferCacheJanitor.Sweep(cache, keep, DateTime.UtcNow);
        if (result.Deleted + result.Failed > 0)
            Record(new("files", "cache-swept") { Reason = $"deleted {result.Deleted}, kept {result.Kept}, failed {result.Failed}" });
        return result;
    }

    public void SetStatus(string text, long completed, long total, bool busy, FileTransferPhase phase, double? remainingSeconds = null)
    {
        var value = new FileTransferStatus(text, completed, total, busy, phase, remainingSeconds);
        lock (gate) status = value;
        StatusChanged?.Invoke(value);
    }

    /// <summary>Sends a "Data" frame with the full offer, then each file's bytes in entry order.</summary>
    internal async Task SendAsync(Stream stream, Guid id, CancellationToken token)
    {
        FileOffer offer;
        string[] paths;
        CancellationTokenSource run;
        lock (gate)
        {
            if (shared?.Id != id || sources is null) throw new InvalidDataException("要发送的文件已被新的复制替换。");
            (offer, paths) = (shared, sources);
            transfer = run = CancellationTokenSource.CreateLinkedTokenSource(token);
        }
        try
        {
            await FileChannel.WriteAsync(stream, new FileCommand("Data", offer), run.Token);
            var progress = new Progress(this, "正在发送", offer.TotalBytes, FileTransferPhase.Sending);
            var rate = new[] { ReceiveBytesPerSecond, Interlocked.Read(ref peerBytesPerSecond) }.Where(r => r > 0).DefaultIfEmpty(0).Min();
            var buffer = new byte[Chunk];
            using var watch = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
            for (var i = 0; i < offer.Entries.Length; i++)
            {
                if (offer.Entries[i].Directory) continue;
                using var file = new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, Chunk, true);
                for (var left = offer.Entries[i].Length; left > 0;)
                {
                    watch.CancelAfter(TimeSpan.FromSeconds(30));
                    var read = await file.ReadAsync(buffer, 0, (int)Math.Min(Chunk, left), watch.Token);
                    if (read == 0) throw new IOException("文件在发送时被改短了：" + offer.Entries[i].Path);
                    await Timed(stream.WriteAsync(buffer, 0, read, watch.Token), run.Token);
                    left -= read;
                    progress.Add(read);
                    // Paces to the slower end: waits until the bytes sent so far fit the rate.
                    if (rate > 0 && progress.Done * 1000 / rate - progress.Elapsed is var wait and > 0)
                        await Task.Delay(TimeSpan.FromMilliseconds(wait), run.Token);
                }
            }
            await stream.FlushAsync(run.Token);
            Record(new("files", "files-sent") { PeerId = peer, Reason = $"{offer.Entries.Length} entries, {offer.TotalBytes} bytes" });
            SetStatus("已发送，等待另一台电脑确认", offer.TotalBytes, offer.TotalBytes, true, FileTransferPhase.Sending, 0);
        }
        catch (Exception error)
        {
            Failed(error, run, "发送");
            throw;
        }
        finally
        {
            Finish(run);
        }
    }

    /// <summary>
    /// Writes the offer's files into "&lt;id&gt;.partial" in the cache and renames it to "&lt;id&gt;"
    /// only when every length matched; any failure deletes the partial batch.
    /// </summary>
    internal async Task ReceiveAsync(Stream stream, FileOffer offer, CancellationToken token)
    {
        var batch = Batch(offer.Id);
        var partial = batch + ".partial";
        CancellationTokenSource run;
        lock (gate)
        {
            (current, receiving) = (offer, offer.Id);
            transfer = run = CancellationTokenSource.CreateLinkedTokenSource(token);
        }
        Receiving?.Invoke(offer);
        try
        {
            Directory.CreateDirectory(cache);
            TransferCacheJanitor.DeleteBatch(cache, partial);
            Directory.CreateDirectory(partial);
            var progress = new Progress(this, "正在接收", offer.TotalBytes, FileTransferPhase.Receiving);
            var buffer = new byte[Chunk];
            using var watch = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
            foreach (var entry in offer.Entries)
            {
                var target = Path.Combine(partial, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                if (entry.Directory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, Chunk, true))
                {
                    for (var left = entry.Length; left > 0;)
                    {
                        watch.CancelAfter(TimeSpan.FromSeconds(30));
                        var read = await Timed(stream.ReadAsync(buffer, 0, (int)Math.Min(Chunk, left), watch.Token), run.Token);
                        if (read == 0) throw new EndOfStreamException("文件传输提前结束。");
                        await file.WriteAsync(buffer, 0, read, run.Token);
                        left -= read;
                        progress.Add(read);
                    }
                }
                if (new FileInfo(target).Length != entry.Length) throw new IOException("接收的文件长度不符：" + entry.Path);
                File.SetLastWriteTimeUtc(target, new DateTime(entry.ModifiedUtcTicks, DateTimeKind.Utc));
            }
            // Folders last and deepest first, since writing their children moved their times.
            foreach (var entry in offer.Entries.Where(e => e.Directory).Reverse())
                Directory.SetLastWriteTimeUtc(Path.Combine(partial, entry.Path.Replace('/', Path.DirectorySeparatorChar)), new DateTime(entry.ModifiedUtcTicks, DateTimeKind.Utc));
            run.Token.ThrowIfCancellationRequested();
            TransferCacheJanitor.DeleteBatch(cache, batch);
            Directory.Move(partial, batch);
            var received = new ReceivedFiles(offer, offer.Roots.Select(r => Path.Combine(batch, r)).ToArray());
            lock (gate)
            {
                revision = Math.Max(revision, offer.Revision);
                (shared, sources, sharedIsLocal, delivered, lastReceived) =
                    (offer, offer.Entries.Select(e => Path.Combine(batch, e.Path.Replace('/', Path.DirectorySeparatorChar))).ToArray(), false, offer.Id, received);
            }
            Record(new("files", "files-received") { PeerId = peer, Reason = $"{offer.Entries.Length} entries, {offer.TotalBytes} bytes" });
            SetStatus($"已接收{received.Paths.Length}个项目", offer.TotalBytes, offer.TotalBytes, false, FileTransferPhase.Ready, 0);
            Received?.Invoke(received);
        }
        catch (Exception error)
        {
            try { TransferCacheJanitor.DeleteBatch(cache, partial); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            Failed(error, run, "接收");
            // Empty paths tell the bridge to lift its paste block.
            Received?.Invoke(new(offer, []));
            throw;
        }
        finally
        {
            Finish(run);
        }
    }

    string Batch(Guid id) => Path.Combine(cache, id.ToString("N"));

    static HashSet<string> Normalize(IEnumerable<string> paths) =>
        new(paths.Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))), StringComparer.OrdinalIgnoreCase);

    // Raw file bytes have no frame, so each chunk gets the same 30-second limit as a frame; a
    // timeout is reported as IOException, which the session's callers handle.
    static async Task<T> Timed<T>(Task<T> io, CancellationToken run)
    {
        try { return await io; }
        catch (OperationCanceledException) when (!run.IsCancellationRequested) { throw new IOException("文件传输超时。"); }
    }

    static async Task Timed(Task io, CancellationToken run)
    {
        try { await io; }
        catch (OperationCanceledException) when (!run.IsCancellationRequested) { throw new IOException("文件传输超时。"); }
    }

    void Failed(Exception error, CancellationTokenSource run, string verb)
    {
        var cancelled = run.IsCancellationRequested;
        Record(new("files", "file-transfer-failed") { PeerId = peer, ErrorType = error.GetType().Name, Reason = cancelled ? "cancelled" : verb });
        SetStatus(cancelled ? $"已取消{verb}文件" : $"文件{verb}失败：{error.Message}", 0, 0, false, FileTransferPhase.Error);
    }

    void Finish(CancellationTokenSource run)
    {
        lock (gate)
        {
            if (transfer == run) (transfer, receiving) = (null, null);
        }
        run.Dispose();
    }

    void Record(DiagnosticEvent item) => diagnostics?.Record(item);

    /// <summary>Counts bytes and reports them at most every 200 ms with the remaining time.</summary>
    sealed class Progress(FileClipboardStore store, string verb, long total, FileTransferPhase phase)
    {
        readonly Stopwatch clock = Stopwatch.StartNew();
        long reported = -1000;
        public long Done { get; private set; }
        public long Elapsed => clock.ElapsedMilliseconds;

        public void Add(long bytes)
        {
            Done += bytes;
            if (Elapsed - reported < 200 && Done < total) return;
            reported = Elapsed;
            double? remaining = Done > 0 && Elapsed >= 500 ? (total - Done) * (Elapsed / 1000.0) / Done : null;
            store.SetStatus($"{verb}文件…", Done, total, true, phase, remaining);
        }
    }
}
