using System.Collections.Concurrent;
using LanMouse.App;
using LanMouse.Core;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// File search as the program joins it: FileSearchService answers locally and, wired into the
/// secondary's NetworkOptions, answers the main's searches over two loopback nodes.
/// </summary>
public sealed class SearchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "lanmouse-search-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, true);

    private string Write(string relative, int length)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    [Fact]
    public async Task LocalSearchFindsByPartOfTheNameSkipsHiddenFoldersAndStopsAt40()
    {
        var shallow = Write("Report.TXT", 3);
        var deep = Write(Path.Combine("a", "b", "final-report.pdf"), 1234);
        Write("notes.md", 1);
        var hidden = Directory.CreateDirectory(Path.Combine(root, ".secret"));
        hidden.Attributes |= FileAttributes.Hidden;
        Write(Path.Combine(".secret", "report-hidden.txt"), 1);
        File.SetLastWriteTimeUtc(deep, new DateTime(2021, 2, 3, 4, 5, 6, DateTimeKind.Utc));
        using var service = new FileSearchService(root);

        // The query has surrounding spaces and different case, so a match here shows it is trimmed
        // and compared without regard to case.
        var one = (await service.SearchAsync(new("  FINAL "), CancellationToken.None)).Hits;

        var hit = Assert.Single(one);
        Assert.Equal(deep, hit.Path);
        Assert.Equal(1234, hit.Length);
        // DateTime equality compares ticks only, so this unspecified-kind value still equals the
        // UTC stamp set above.
        Assert.Equal(new DateTime(2021, 2, 3, 4, 5, 6), hit.ModifiedUtc);
        Assert.Matches("^[0-9a-f]{32}$", hit.Token);

        // 45 more matches one level down: the walk is breadth first, so the shallow file is kept
        // and the list stops at 40 without entering the hidden folder.
        for (int i = 0; i < 45; i++) Write(Path.Combine("many", $"report-{i}.log"), 0);
        var many = (await service.SearchAsync(new("report"), CancellationToken.None)).Hits;

        Assert.Equal(40, many.Length);
        Assert.Contains(many, h => h.Path == shallow);
        Assert.DoesNotContain(many, h => h.Path.Contains(".secret"));
        // Tokens must stay unique across all 40 hits.
        Assert.Equal(40, many.Select(h => h.Token).Distinct().Count());
    }

    [Fact]
    public async Task MainSearchesTheSecondaryAndRevealsOnlyTheLatestSearchesHits()
    {
        // A non-ASCII name shows the path and query cross the wire unchanged.
        var remoteFile = Write(Path.Combine("secondary-files", "项目计划.xlsx"), 10);
        var revealed = new ConcurrentQueue<string>();
        using var finder = new FileSearchService(Path.Combine(root, "secondary-files"));
        var remote = DisplayTopology.Create(Guid.NewGuid(), [new DisplayInfo("R", "R", new PixelRect(0, 0, 800, 600), 96, 96, true)]);
        await using var secondary = new LanNode(
            new() { DeviceId = remote.DeviceId, DisplayName = "副电脑", Role = ComputerRole.Secondary },
            Path.Combine(root, "secondary"), Loopback.Options(0) with
            {
                TopologyProvider = _ => remote,
                // As the tray wires them; the reveal records instead of opening Explorer.
                SearchFiles = finder.SearchAsync,
                RevealFile = path => { revealed.Enqueue(path); return File.Exists(path); },
            });
        await secondary.StartAsync();
        await using var main = new LanNode(new() { DeviceId = Guid.NewGuid(), DisplayName = "主电脑", Role = ComputerRole.Main },
            Path.Combine(root, "main"), new() { Interfaces = () => [], AllowLoopback = true, ControlPort = 0 });
        Assert.True(await main.ConnectAddressAsync("127.0.0.1:" + secondary.ListeningPort));
        Assert.True(main.SupportsUtilities);

        var older = Assert.Single((await main.SearchRemoteAsync(new("计划"), CancellationToken.None)).Hits);
        var latest = Assert.Single((await main.SearchRemoteAsync(new("计划"), CancellationToken.None)).Hits);
        Assert.Equal(remoteFile, latest.Path);
        // Each search issues fresh tokens, even for the same file, so only the newest list can be
        // revealed.
        Assert.NotEqual(older.Token, latest.Token);

        await main.RevealRemoteAsync(latest.Token, CancellationToken.None);
        Assert.Equal([remoteFile], revealed);

        // The stale token is refused before RevealFile runs, which is why the queue still holds
        // one path below.
        var refused = await Assert.ThrowsAsync<IOException>(() => main.RevealRemoteAsync(older.Token, CancellationToken.None));
        Assert.Equal("查找结果已失效或文件已移动，请重新搜索。", refused.Message);
        Assert.Single(revealed);
    }
}
