using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanMouse.Core;

namespace LanMouse.App;

/// <summary>
/// The app's diagnostics log: one JSON line per event in diagnostics.log of the data folder.
/// Record only queues the line (the network records from its own threads, the UI must not wait
/// on the disk); a single background drain appends queued lines in order.
/// </summary>
internal sealed class DiagnosticLog : IDiagnosticSink, IAsyncDisposable
{
    // Past 1 MiB the file becomes diagnostics.log.old, so at most about 2 MiB is kept.
    private const long MaxBytes = 1L << 20;
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Chinese reasons stay readable in the file and in the exported ZIP.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private readonly object queueGate = new();
    private readonly object fileGate = new();
    private readonly List<string> pending = new();
    private Task drain = Task.CompletedTask;
    private bool draining;
    private bool disposed;

    public DiagnosticLog(string dataDirectory) => FilePath = Path.Combine(Path.GetFullPath(dataDirectory), "diagnostics.log");

    public string FilePath { get; }

    public void Record(DiagnosticEvent item)
    {
        // The time goes first in each line; the event's own JSON always starts with "{" and holds
        // at least Area and Name.
        string line = $"{{\"Time\":\"{DateTime.UtcNow:O}\"," + JsonSerializer.Serialize(item, Json)[1..];
        lock (queueGate)
        {
            if (disposed) return;
            pending.Add(line);
            if (draining) return;
            draining = true;
            drain = Task.Run(Drain);
        }
    }

    /// <summary>The newest lines, oldest first, including those not yet on disk.</summary>
    public IReadOnlyList<string> Recent(int max)
    {
        var lines = new List<string>();
        // The file gate keeps a drain from being half way through its batch while reading.
        lock (fileGate)
        {
            foreach (var path in new[] { FilePath + ".old", FilePath })
            {
                try
                {
                    using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                    while (reader.ReadLine() is { } line) if (line.Length != 0) lines.Add(line);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            lock (queueGate) lines.AddRange(pending);
        }
        return lines.Skip(Math.Max(0, lines.Count - max)).ToArray();
    }

    private void Drain()
    {
        while (true)
        {
            lock (fileGate)
            {
                string[] batch;
                lock (queueGate)
                {
                    batch = pending.ToArray();
                    pending.Clear();
                    if (batch.Length == 0) { draining = false; return; }
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > MaxBytes) File.Move(FilePath, FilePath + ".old", true);
                    File.AppendAllLines(FilePath, batch);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // Diagnostics are best effort: a locked or read-only folder drops the batch
                    // rather than disturbing sharing.
                }
            }
        }
    }

    /// <summary>Stops taking events and waits until every queued line is on disk.</summary>
    public async ValueTask DisposeAsync()
    {
        Task last;
        lock (queueGate)
        {
            disposed = true;
            last = drain;
        }
        await last.ConfigureAwait(false);
    }
}
