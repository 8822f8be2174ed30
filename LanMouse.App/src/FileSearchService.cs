using System.Diagnostics;
using LanMouse.Network;

namespace LanMouse.App;

/// <summary>
/// Finds this computer's files by name: the Search page's local half, and on the secondary the
/// answer to the main's searches. Only metadata leaves this class; each hit's Path stays here and
/// is revealed later through its Token.
/// </summary>
internal sealed class FileSearchService : IDisposable
{
    /// <summary>
    /// The secondary must answer within the network's 18-second window and only 40 hits are ever
    /// shown or sent, so the walk stops at whichever comes first and returns what it found.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(12);
    private const int MaxHits = 40;
    /// <summary>
    /// Hidden and system folders (AppData, and dot folders under Mono) and junctions are not
    /// entered: they hold program data, not the person's files, and junctions can loop.
    /// </summary>
    private const FileAttributes Skipped = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint;
    private readonly string[] roots;
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// Without roots it searches the person's own folders, the likeliest ones first.
    /// </summary>
    internal FileSearchService(params string[] roots)
    {
        this.roots = roots.Length != 0 ? roots : new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.UserProfile,
        }.Select(Environment.GetFolderPath).Where(path => path.Length != 0).ToArray();
    }

    internal Task<FileSearchReply> SearchAsync(FileSearchQuery query, CancellationToken token)
    {
        query = query.Validate();
        return Task.Run(() => Search(query.Text, token), token);
    }

    /// <summary>
    /// Breadth first, so shallow files (Desktop, Documents) are found before deep ones; a folder
    /// reached twice (a root inside another root) is walked once.
    /// </summary>
    private FileSearchReply Search(string text, CancellationToken token)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        var clock = Stopwatch.StartNew();
        var hits = new List<FileSearchHit>();
        var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Queue<string>(roots);
        while (pending.Count > 0 && hits.Count < MaxHits && clock.Elapsed < Budget)
        {
            cancel.Token.ThrowIfCancellationRequested();
            var folder = new DirectoryInfo(pending.Dequeue());
            if (!walked.Add(folder.FullName)) continue;
            try
            {
                foreach (var entry in folder.EnumerateFileSystemInfos())
                {
                    if ((entry.Attributes & Skipped) != 0) continue;
                    if (entry is DirectoryInfo) pending.Enqueue(entry.FullName);
                    else if (entry is FileInfo file && file.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits.Add(new(Guid.NewGuid().ToString("N"), file.FullName, file.Length, file.LastWriteTimeUtc));
                        if (hits.Count == MaxHits) break;
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // A folder that cannot be read is skipped; the rest of the walk still counts.
            }
        }
        return new([.. hits]);
    }

    public void Dispose() => lifetime.Cancel();
}
