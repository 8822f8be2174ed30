using LanMouse.Core;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

public sealed class FileClipboardStoreTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "lm-files-" + Guid.NewGuid().ToString("N"));

    public FileClipboardStoreTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        // Ignored because the node may still hold a file open when cleanup runs.
        try { Directory.Delete(root, true); }
        catch (IOException) { }
    }

    [Fact]
    public async Task CopiedFolderAndFileArriveOnTheOtherComputerAndCopyComesBack()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "src", "资料")).FullName;
        // An empty file, a nested folder and a file of several hundred kilobytes are all covered.
        var sources = new[] { Loopback.Write(Path.Combine(folder, "a.txt"), 5), Loopback.Write(Path.Combine(folder, "深", "b.bin"), 300_000), Loopback.Write(Path.Combine(root, "src", "loose.txt"), 0) };
        foreach (var source in sources)
            File.SetLastWriteTimeUtc(source, new DateTime(2020, 5, 6, 7, 8, source.Length % 60, DateTimeKind.Utc));
        var mainStore = new FileClipboardStore(Path.Combine(root, "main"));
        var peerStore = new FileClipboardStore(Path.Combine(root, "peer"));
        // Handlers are attached before the nodes start, so no arrival is missed.
        var peerGot = Arrival(peerStore);
        var mainGot = Arrival(mainStore);
        var secondary = Settings("副机", ComputerRole.Secondary);
        NetworkOptions Options(FileClipboardStore store) => Loopback.Options(Loopback.FreeUdpPort()) with
        {
            FileClipboard = store,
            TopologyProvider = _ => DisplayTopology.Create(secondary.DeviceId, [new("1", "屏幕", new(0, 0, 800, 600), 96, 96, true)])
        };
        await using var peer = new LanNode(secondary, Path.Combine(root, "peer"), Options(peerStore));
        await using var main = new LanNode(Settings("主机", ComputerRole.Main), Path.Combine(root, "main"), Options(mainStore));
        await peer.StartAsync();
        await main.StartAsync();
        Assert.True(await main.ConnectAddressAsync("127.0.0.1:" + peer.ListeningPort));

        // PublishPaths needs the token from the latest InvalidateLocal, or it shares nothing.
        mainStore.PublishPaths([folder, sources[2]], mainStore.InvalidateLocal());
        var got = await peerGot.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(["资料", "loose.txt"], got.Paths.Select(Path.GetFileName));
        var batch = Path.GetDirectoryName(got.Paths[0])!;
        // Each received batch gets its own folder under TransferCache, named by the offer id.
        Assert.Equal(Path.Combine(Cache("peer"), got.Offer.Id.ToString("N")), batch);
        foreach (var source in sources)
        {
            // Paths relative to the src folder are rebuilt inside the batch.
            var copy = Path.Combine(batch, source.Substring(Path.Combine(root, "src").Length + 1));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));
            Assert.Equal(File.GetLastWriteTimeUtc(source), File.GetLastWriteTimeUtc(copy));
        }
        Assert.Same(got, peerStore.LastReceived);

        // A copy made on the secondary travels back, and is not echoed to the secondary again.
        var back = Loopback.Write(Path.Combine(root, "back", "回来.txt"), 7);
        peerStore.PublishPaths([back], peerStore.InvalidateLocal());
        var returned = await mainGot.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(File.ReadAllBytes(back), File.ReadAllBytes(returned.Paths.Single()));
        // The delay gives any echo time to arrive. A second folder in the peer's cache would mean
        // the returned copy was sent back.
        await Task.Delay(600);
        Assert.Single(Directory.GetDirectories(Cache("peer")));
    }

    [Fact]
    public void OlderRemoteCopyIsNotPulledAndStaleOrInvalidSelectionIsNotShared()
    {
        var store = new FileClipboardStore(Path.Combine(root, "a"));
        var file = Loopback.Write(Path.Combine(root, "x.txt"), 3);
        var remote = new FileOffer(Guid.NewGuid(), 5, []);
        store.Observe(remote);
        Assert.Same(remote, store.VisibleRemote(remote));
        // Copying here after the remote copy was seen makes that copy older than the clipboard.
        var stale = store.InvalidateLocal();
        Assert.Null(store.VisibleRemote(remote));
        var fresh = store.InvalidateLocal();
        // A token older than the latest InvalidateLocal is ignored.
        store.PublishPaths([file], stale);
        Assert.Null(store.Shared);

        store.PublishPaths([file], fresh);
        var shared = store.Shared!;
        Assert.True(FileOffer.Compare(shared, remote) > 0);
        Assert.True(store.IsPendingSelection([file]));
        // Once the other side showed it holds our copy, it is not pushed again after it copied text.
        store.Observe(shared);
        Assert.Same(shared, store.VisibleRemote(null));

        // CON is a reserved Windows device name even with an extension, and the shared offer stays
        // empty.
        var reserved = Loopback.Write(Path.Combine(root, "CON.txt"), 1);
        var error = Assert.Throws<InvalidDataException>(() => store.PublishPaths([reserved], store.InvalidateLocal()));
        Assert.Equal("文件名不是有效的Windows文件名。", error.Message);
        Assert.Null(store.Shared);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ShortOrCancelledTransferLeavesNoBatch(bool cancel)
    {
        var dir = "r";
        var store = new FileClipboardStore(Path.Combine(root, dir));
        // x.bin declares 10 bytes. The short case supplies only 4, and the cancel case supplies
        // all 10 but cancels when receiving starts.
        var offer = new FileOffer(Guid.NewGuid(), 9, [new("d", true, 0, 0), new("d/x.bin", false, 10, 0)]);
        ReceivedFiles? result = null;
        store.Received += r => result = r;
        store.Receiving += o => { Assert.True(store.IsReceiving(o.Id)); if (cancel) store.Cancel(); };

        await Assert.ThrowsAnyAsync<Exception>(() => store.ReceiveAsync(new MemoryStream(new byte[cancel ? 10 : 4]), offer, default));

        Assert.Empty(Directory.GetFileSystemEntries(Cache(dir)));
        // Received still fires, with no paths. Arrival ignores such results.
        Assert.Empty(result!.Paths);
        Assert.Null(store.LastReceived);
        Assert.False(store.IsReceiving(offer.Id));
        Assert.Equal(FileTransferPhase.Error, store.Status.Phase);
        // A cancelled copy is kept as declined, so the sender sees it delivered and stops pushing.
        Assert.Equal(cancel ? offer.Id : null, store.Shared?.Id);
    }

    [Fact]
    public async Task JanitorKeepsTheBatchOnTheClipboard()
    {
        var dir = "j";
        var store = new FileClipboardStore(Path.Combine(root, dir));
        var offer = new FileOffer(Guid.NewGuid(), 3, [new("f.txt", false, 2, 0)]);
        await store.ReceiveAsync(new MemoryStream(new byte[2]), offer, default);
        var inUse = Path.GetDirectoryName(store.LastReceived!.Paths[0])!;
        // An expired GUID-named folder is removed. A folder with any other name, and the batch
        // still on the clipboard, are kept.
        var old = Directory.CreateDirectory(Path.Combine(Cache(dir), Guid.NewGuid().ToString("N"))).FullName;
        var mine = Directory.CreateDirectory(Path.Combine(Cache(dir), "mine")).FullName;
        foreach (var path in new[] { inUse, old, mine })
            Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));

        Assert.Equal(new TransferCacheSweep(1, 2, 0), store.CleanupExpiredBatches());
        Assert.True(Directory.Exists(inUse));
        Assert.True(Directory.Exists(mine));
        Assert.False(Directory.Exists(old));
    }

    string Cache(string node) => Path.Combine(root, node, "TransferCache");

    static TaskCompletionSource<ReceivedFiles> Arrival(FileClipboardStore store)
    {
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // store's event handler.
        var done = new TaskCompletionSource<ReceivedFiles>(TaskCreationOptions.RunContinuationsAsynchronously);
        store.Received += r => { if (r.Paths.Length > 0) done.TrySetResult(r); };
        return done;
    }

    static DeviceSettings Settings(string name, ComputerRole role) => new() { DisplayName = name, Role = role };
}
