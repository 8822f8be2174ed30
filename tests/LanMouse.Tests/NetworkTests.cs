using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using LanMouse.Core;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// Two real LanNodes on 127.0.0.1, each with its own data folder, as two computers.
/// </summary>
public sealed class NetworkTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "lanmouse-net-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// All nodes in one test share this discovery port, which is how RefreshAsync finds the
    /// secondary.
    /// </summary>
    private readonly int discoveryPort = Loopback.FreeUdpPort();
    // Fixed for the run, so each device's certificate is made once (key generation is slow under
    // Mono) and copied into every test's data folder.
    private static readonly DeviceSettings mainSettings = new() { DisplayName = "主机", Role = ComputerRole.Main };
    private static readonly DeviceSettings secondarySettings = new() { DisplayName = "副机", Role = ComputerRole.Secondary };
    private static readonly DeviceSettings otherSettings = new() { DisplayName = "另一台主机", Role = ComputerRole.Main };
    /// <summary>
    /// Shared by every test in the run; the lock in DataDirectory serialises creating and copying
    /// into it.
    /// </summary>
    private static readonly string credentials = Path.Combine(Path.GetTempPath(), "lanmouse-net-keys-" + Guid.NewGuid().ToString("N"));
    private readonly List<SharedInput> injected = [];
    private readonly DisplayTopology topology;
    private readonly InputStateTracker tracker;

    public NetworkTests()
    {
        topology = DisplayTopology.Create(secondarySettings.DeviceId, [new DisplayInfo("D1", "屏幕1", new PixelRect(0, 0, 1920, 1080), 96, 96, true)]);
        // Input arrives on network threads, so the list is guarded by its own lock, which Injected
        // also takes.
        tracker = new(input => { lock (injected) injected.Add(input); }, () => topology);
    }

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task MainFindsPairsReconnectsAndDrivesTheSecondary()
    {
        await using LanNode secondary = await StartSecondaryAsync();
        LanNode main = await StartMainAsync();
        await main.RefreshAsync();
        // The secondary is found as available before any pairing.
        Assert.Contains(main.Snapshot.Peers, p => p.Id == secondarySettings.DeviceId && p.Status == PeerStatus.Available);

        Assert.True(await main.ConnectAsync(secondarySettings.DeviceId));
        await Loopback.Until(() => main.RemoteTopology is not null);
        Assert.Equal(topology.Version, main.RemoteTopology!.Version);
        // Both sides kept the pairing: the main pins the secondary's certificate.
        using (var cert = DeviceCredential.LoadOrCreate(Path.Combine(credentials, "secondary"), secondarySettings.DeviceId))
            Assert.Equal(DeviceCredential.Fingerprint(cert), Assert.Single(main.Binding.Peers).Fingerprint);
        Assert.Equal(mainSettings.DeviceId, secondary.Binding.Main?.DeviceId);

        Assert.True(main.TrySendInput(new(InputKind.Move, 100, 200), topology.Version));
        Assert.True(main.TrySendInput(new(InputKind.ButtonDown, Code: 1), topology.Version));
        Assert.True(main.TrySendInput(new(InputKind.ButtonUp, Code: 1), topology.Version));
        await Loopback.Until(() => Injected().Length == 3);
        Assert.Equal([InputKind.Move, InputKind.ButtonDown, InputKind.ButtonUp], Injected().Select(i => i.Kind));
        Assert.Equal((100, 200), (Injected()[0].X, Injected()[0].Y));
        // 300 is not a valid IPv4 octet, so the address is refused before any connection is tried.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => main.ConnectAddressAsync("300.1.1.1"));
        Assert.Contains("IPv4", error.Message);

        // A restarted main reconnects by itself from the saved binding, without Join.
        await main.DisposeAsync();
        await using LanNode restarted = await StartMainAsync();
        await Loopback.Until(() => restarted.RemoteTopology is not null, 20);
        Assert.Equal(PeerStatus.Connected, restarted.Snapshot.Peers.Single().Status);

        // Disconnecting clears only the selection; the pairing itself is kept.
        await restarted.DisconnectAsync();
        Assert.Null(restarted.Binding.SelectedPeer);
        Assert.Equal("已断开连接", restarted.Snapshot.Status);
        Assert.Single(restarted.Binding.Peers);
        Assert.False(restarted.CanSendInput);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ChangedCertificateIsRefusedAndBindingKept(bool secondaryChanged)
    {
        LanNode secondary = await StartSecondaryAsync();
        LanNode main = await StartMainAsync();
        await PairAsync(main);
        string pinned = main.Binding.Peers.Single().Fingerprint;
        await main.DisposeAsync();
        await secondary.DisposeAsync();
        // The other computer's certificate no longer matches the fingerprint this side saved.
        string bindings = Path.Combine(root, secondaryChanged ? "main" : "secondary", "bindings.json");
        string fingerprint = secondaryChanged ? pinned : secondary.Binding.Main!.Fingerprint;
        File.WriteAllText(bindings, File.ReadAllText(bindings).Replace(fingerprint, new string('0', 64)));

        await using LanNode secondaryAgain = await StartSecondaryAsync();
        // Not started, so the only connection attempt is the one below.
        await using LanNode mainAgain = await StartMainAsync(connectsItself: false);
        await mainAgain.RefreshAsync();
        Assert.False(await mainAgain.ConnectAsync(secondarySettings.DeviceId));
        PeerView peer = mainAgain.Snapshot.Peers.Single();
        // A mismatch seen by the main shows as IdentityChanged, while one refused by the secondary
        // shows only in Detail.
        if (secondaryChanged) Assert.Equal(PeerStatus.IdentityChanged, peer.Status);
        else Assert.Contains("身份已变化", peer.Detail);
        // The refused attempt leaves the saved fingerprint as it was.
        Assert.Equal(secondaryChanged ? new string('0', 64) : pinned, mainAgain.Binding.Peers.Single().Fingerprint);
        Assert.Equal(mainSettings.DeviceId, secondaryAgain.Binding.Main?.DeviceId);
    }

    // Another computer that names the bound main's id, with its own certificate, asks to join.
    [Fact]
    public async Task JoinUnderTheBoundMainsIdWithAnotherCertificateIsRefused()
    {
        LanNode secondary = await StartSecondaryAsync();
        LanNode main = await StartMainAsync(connectsItself: false);
        await PairAsync(main);
        string pinned = secondary.Binding.Main!.Fingerprint;
        await main.DisposeAsync();
        await secondary.DisposeAsync();

        await using LanNode secondaryAgain = await StartSecondaryAsync();
        // It has the same device id as the main but a new data folder, and so a different
        // certificate.
        await using LanNode other = new(mainSettings, DataDirectory("other-main", mainSettings), Options());
        await other.RefreshAsync();
        Assert.False(await other.ConnectAsync(secondarySettings.DeviceId));
        Assert.Contains("身份已变化", other.Snapshot.Peers.Single().Detail);
        Assert.Equal(pinned, secondaryAgain.Binding.Main!.Fingerprint);
    }

    [Fact]
    public async Task SecondMainIsBusyWhileTheFirstHoldsTheSession()
    {
        await using LanNode secondary = await StartSecondaryAsync();
        await using LanNode main = await StartMainAsync();
        await PairAsync(main);
        await using LanNode other = new(otherSettings, DataDirectory("other", otherSettings), Options());
        await other.RefreshAsync();

        // A different main is turned away as busy, is not paired, and the first session keeps
        // running.
        Assert.False(await other.ConnectAsync(secondarySettings.DeviceId));
        Assert.Equal("这台副电脑正在作为支配设备使用", other.Snapshot.Peers.Single().Detail);
        Assert.Empty(other.Binding.Peers);
        Assert.Equal(mainSettings.DeviceId, secondary.Binding.Main?.DeviceId);
        Assert.True(main.CanSendInput);
    }

    [Fact]
    public async Task RefusedBatchEndsTheSessionWithItsCode()
    {
        await using LanNode secondary = await StartSecondaryAsync();
        await using LanNode main = await StartMainAsync(connectsItself: false);
        await PairAsync(main);

        // The send is accepted locally; the secondary refuses the batch for its version, which
        // ends the session before anything is injected.
        Assert.True(main.TrySendInput(new(InputKind.Move, 5, 5), "old-version"));
        await Loopback.Until(() => !main.CanSendInput);
        Assert.Contains("显示器已变化", main.LastDiagnostic);
        Assert.Empty(Injected());
    }

    // The person is at the main and its saved secondary does not answer: the MAC that secondary
    // reported goes out as a magic packet to the interface's broadcast address, port 9. An idle
    // main sends none.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ActiveMainWakesItsOfflineSecondary(bool active)
    {
        string directory = DataDirectory("main", mainSettings);
        BindingStore saved = new(directory);
        saved.SavePeer(new(secondarySettings.DeviceId, "副机", ["127.0.0.1"], 1, new string('0', 64)) { MacAddresses = ["0A1B2C3D4E5F"] });
        saved.Select(secondarySettings.DeviceId);
        IPAddress broadcast = IPAddress.Parse("127.255.255.255");
        using UdpClient listener = new(new IPEndPoint(broadcast, 9));
        await using LanNode main = new(mainSettings, directory, Options() with
        {
            Interfaces = () => [new LanInterface(IPAddress.Loopback, broadcast)],
            MainIsActive = () => active
        });
        await main.StartAsync();

        Task<UdpReceiveResult> packet = listener.ReceiveAsync();
        // Five seconds is the window: an idle main must send nothing within it.
        Assert.Equal(active, await Task.WhenAny(packet, Task.Delay(5000)) == packet);
        if (active)
            Assert.Equal([.. Enumerable.Repeat((byte)0xFF, 6), .. Enumerable.Repeat(new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F }, 16).SelectMany(b => b)], (await packet).Buffer);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(WireProtocol.MaxBytes + 1)]
    public async Task FrameWithBadLengthIsRejectedBeforeReading(int length)
    {
        byte[] frame = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(frame, length);
        await Assert.ThrowsAsync<InvalidDataException>(() => WireProtocol.ReadAsync(new MemoryStream(frame), default));
    }

    [Fact]
    public async Task OversizeMessageIsNotWritten()
    {
        using MemoryStream stream = new();
        // A Code of MaxBytes characters exceeds the limit once serialised, and nothing may reach
        // the stream.
        WireMessage message = new() { Kind = "Ack", Code = new string('x', WireProtocol.MaxBytes) };
        await Assert.ThrowsAsync<InvalidDataException>(() => WireProtocol.WriteAsync(stream, message, default));
        Assert.Equal(0, stream.Length);
    }

    private NetworkOptions Options() => Loopback.Options(discoveryPort);

    private async Task<LanNode> StartSecondaryAsync()
    {
        LanNode node = new(secondarySettings, DataDirectory("secondary", secondarySettings), Options() with
        {
            TopologyProvider = _ => topology,
            InputReceiver = tracker
        });
        await node.StartAsync();
        return node;
    }

    /// <summary>
    /// A started main runs its loop and reconnects to a saved selection; an unstarted one only acts
    /// when asked, which keeps a test's connect attempts its own.
    /// </summary>
    private async Task<LanNode> StartMainAsync(bool connectsItself = true)
    {
        LanNode node = new(mainSettings, DataDirectory("main", mainSettings), Options());
        if (connectsItself) await node.StartAsync();
        return node;
    }

    private string DataDirectory(string name, DeviceSettings settings)
    {
        string directory = Path.Combine(root, name), target = Path.Combine(directory, "device.pfx");
        Directory.CreateDirectory(directory);
        lock (credentials)
        {
            // The first call for a name creates the certificate and later calls load it; it is
            // copied only into a data folder that has none yet.
            using (DeviceCredential.LoadOrCreate(Path.Combine(credentials, name), settings.DeviceId)) { }
            if (!File.Exists(target)) File.Copy(Path.Combine(credentials, name, "device.pfx"), target);
        }
        return directory;
    }

    private async Task PairAsync(LanNode main)
    {
        await main.RefreshAsync();
        Assert.True(await main.ConnectAsync(secondarySettings.DeviceId));
        await Loopback.Until(() => main.RemoteTopology is not null);
    }

    private SharedInput[] Injected()
    {
        lock (injected) return [.. injected];
    }

}
