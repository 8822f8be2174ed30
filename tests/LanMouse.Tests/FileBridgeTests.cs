using LanMouse.App;
using LanMouse.Core;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// FileClipboardBridge on the clipboard stand-in (stubs/clipboard), joined to real stores as the
/// tray joins them; the copy runs through two loopback LanNodes.
/// </summary>
public sealed class FileBridgeTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "lm-bridge-" + Guid.NewGuid().ToString("N"));
    readonly object ui = new();
    uint sequence;

    public FileBridgeTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        try { Directory.Delete(root, true); }
        catch (IOException) { }
    }

    [Fact]
    public async Task CopiedFolderIsPastedOnTheOtherComputerAndNotEchoedBack()
    {
        var folder = Path.Combine(root, "src", "资料");
        var sources = new[] { Loopback.Write(Path.Combine(folder, "a.txt"), 11), Loopback.Write(Path.Combine(folder, "b.bin"), 200_000) };
        var (mainStore, peerStore) = (new FileClipboardStore(Path.Combine(root, "main")), new FileClipboardStore(Path.Combine(root, "peer")));
        var (mainFile, peerFile) = (Path.Combine(root, "main.clip"), Path.Combine(root, "peer.clip"));
        var (mainClipboard, peerClipboard) = (new FileClipboardStandIn(mainFile), new FileClipboardStandIn(peerFile));
        var incoming = 0;
        peerStore.Receiving += _ => Interlocked.Increment(ref incoming);
        var secondary = new DeviceSettings { DisplayName = "副机", Role = ComputerRole.Secondary };
        NetworkOptions Options(FileClipboardStore store) => Loopback.Options(Loopback.FreeUdpPort()) with
        {
            FileClipboard = store,
            TopologyProvider = _ => DisplayTopology.Create(secondary.DeviceId, [new DisplayInfo("D1", "屏幕1", new PixelRect(0, 0, 1920, 1080), 96, 96, true)])
        };
        await using var peer = new LanNode(secondary, Path.Combine(root, "peer"), Options(peerStore));
        await using var main = new LanNode(new() { DisplayName = "主机", Role = ComputerRole.Main }, Path.Combine(root, "main"), Options(mainStore));
        using var mainBridge = Bridge(mainStore, mainClipboard);
        using var peerBridge = Bridge(peerStore, peerClipboard);
        void Pump()
        {
            lock (ui) { mainBridge.Poll(); peerBridge.Poll(); }
        }
        Pump();
        await peer.StartAsync();
        await main.StartAsync();
        Assert.True(await main.ConnectAddressAsync("127.0.0.1:" + peer.ListeningPort));

        Put(mainFile, "files", folder);
        var copied = mainClipboard.Sequence;
        await Loopback.Until(() => { Pump(); return peerClipboard.IsRemoteMirror && peerClipboard.ReadFiles().Length > 0; }, 20);
        var pasted = Assert.Single(peerClipboard.ReadFiles());
        Assert.Equal(peerStore.LastReceived!.Paths, [pasted]);
        Assert.Equal("资料", Path.GetFileName(pasted));
        foreach (var source in sources)
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(pasted, Path.GetFileName(source))));

        // The secondary's clipboard now holds the received files: they do not travel back, and the
        // main's clipboard keeps the person's own copy.
        await Settle(Pump);
        Assert.Equal(copied, mainClipboard.Sequence);
        Assert.Null(mainStore.LastReceived);

        // Copying text on the main sends nothing.
        Put(mainFile, "text");
        await Settle(Pump);
        Assert.Equal(1, incoming);

        // After the clipboard was emptied, the last batch goes back on it, and that write of the
        // bridge's own is not offered to the main either.
        Put(peerFile, "empty");
        Pump();
        Assert.Empty(peerClipboard.ReadFiles());
        lock (ui) Assert.True(peerBridge.RestoreReceived());
        Assert.Equal([pasted], peerClipboard.ReadFiles());
        await Settle(Pump);
        Assert.Null(peerStore.Shared);
        Assert.Null(mainStore.LastReceived);
    }

    [Fact]
    public async Task ClipboardChangingWhileReadIsReadAgain()
    {
        var store = new FileClipboardStore(Path.Combine(root, "s"));
        var file = Path.Combine(root, "c.clip");
        var (first, second) = (Loopback.Write(Path.Combine(root, "first.txt"), 1), Loopback.Write(Path.Combine(root, "second.txt"), 2));
        Put(file, "files", first);
        // Another copy lands while the bridge is reading the first one's list.
        var clipboard = new Torn(new FileClipboardStandIn(file), () => Put(file, "files", second));
        using var bridge = Bridge(store, clipboard);

        bridge.Poll();
        Assert.Equal(FileTransferPhase.Idle, store.Status.Phase);
        Assert.Null(store.Shared);

        bridge.Poll();
        await Loopback.Until(() => store.Shared is not null, 20);
        Assert.Equal(["second.txt"], store.Shared!.Roots);
    }

    [Fact]
    public async Task TurningSharingOffCancelsTheRunningTransferOnce()
    {
        var store = new FileClipboardStore(Path.Combine(root, "s"));
        var clipboard = new FileClipboardStandIn(Path.Combine(root, "c.clip"));
        var enabled = true;
        using var bridge = new FileClipboardBridge(store, action => action(), () => enabled, clipboard, startTimer: false);
        bridge.Poll();
        var offer = new FileOffer(Guid.NewGuid(), 5, [new("x.bin", false, 10, 0)]);
        var first = store.ReceiveAsync(new Stalled(), offer, default);
        // The bridge owns the clipboard while files arrive, so nothing stale is pasted.
        Assert.True(clipboard.IsPlaceholder);

        enabled = false;
        bridge.Poll();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        Assert.Equal("已取消接收文件", store.Status.Text);

        // Still off: a later transfer is not cancelled again by every poll.
        var later = offer with { Id = Guid.NewGuid() };
        var second = store.ReceiveAsync(new Stalled(), later, default);
        bridge.Poll();
        bridge.Poll();
        Assert.True(store.IsReceiving(later.Id));
        store.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
    }

    FileClipboardBridge Bridge(FileClipboardStore store, IFileClipboardAccess clipboard) =>
        new(store, action => { lock (ui) action(); }, () => true, clipboard, startTimer: false);

    /// <summary>Writes the stand-in's file as another program copying would: a new sequence.</summary>
    void Put(string file, string kind, params string[] paths) =>
        File.WriteAllLines(file, [(++sequence + 100).ToString(), kind, .. paths]);

    /// <summary>Keeps polling long enough for a wrong transfer to have started.</summary>
    static async Task Settle(Action pump)
    {
        for (var i = 0; i < 15; i++)
        {
            pump();
            await Task.Delay(100);
        }
    }

    sealed class Torn(IFileClipboardAccess inner, Action? change) : IFileClipboardAccess
    {
        public uint Sequence => inner.Sequence;
        public bool IsRemoteMirror => inner.IsRemoteMirror;
        public bool IsPlaceholder => inner.IsPlaceholder;
        public void WriteFiles(string[] paths) => inner.WriteFiles(paths);
        public void BlockPaste() => inner.BlockPaste();
        public void Clear() => inner.Clear();

        public string[] ReadFiles()
        {
            var paths = inner.ReadFiles();
            change?.Invoke();
            change = null;
            return paths;
        }
    }

    /// <summary>A connection that sends nothing until the transfer is cancelled.</summary>
    sealed class Stalled : MemoryStream
    {
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        }
    }
}
