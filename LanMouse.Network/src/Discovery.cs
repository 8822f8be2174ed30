using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace LanMouse.Network;

/// <summary>
/// Packet peers exchange to find each other; Magic and Version default so every packet carries them
/// without being set.
/// </summary>
internal sealed record DiscoveryPacket
{
    public string Magic { get; init; } = "LanMousePlus.Discovery";
    public int Version { get; init; } = 1;
    public required string Kind { get; init; }
    public Guid RequestId { get; init; }
    public Guid DeviceId { get; init; }
    public string Name { get; init; } = "";
    public LanMouse.Core.ComputerRole Role { get; init; }
    public int ControlPort { get; init; }
    public bool Paused { get; init; }
    public Guid? BoundMain { get; init; }
}

internal static class Discovery
{
    /// <summary>How long a scan listens for answers; it also paces LanNode's main loop.</summary>
    private static readonly TimeSpan Window = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Sends one query from each interface to its broadcast address and hands every valid
    /// advertisement answering it, with the sender's control endpoint, to found. Returns when the
    /// window ends or the token is cancelled.
    /// </summary>
    public static async Task ScanAsync(NetworkOptions options, Action<DiscoveryPacket, IPEndPoint> found, CancellationToken token)
    {
        using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(token);
        window.CancelAfter(Window);
        Guid request = Guid.NewGuid();
        byte[] query = JsonSerializer.SerializeToUtf8Bytes(new DiscoveryPacket { Kind = "Query", RequestId = request });
        await Task.WhenAll(options.Interfaces().Select(async nic =>
        {
            try
            {
                using UdpClient udp = new(new IPEndPoint(nic.Address, 0)) { EnableBroadcast = true };
                await udp.SendAsync(query, new IPEndPoint(nic.BroadcastAddress, options.DiscoveryPort), window.Token);
                while (true)
                {
                    UdpReceiveResult result = await udp.ReceiveAsync(window.Token);
                    if (options.Allows(result.RemoteEndPoint.Address) && Read(result.Buffer) is { Kind: "Advertisement" } ad &&
                        ad.RequestId == request && ad.DeviceId != Guid.Empty && ad.ControlPort is > 0 and < 65536)
                        found(ad, new IPEndPoint(result.RemoteEndPoint.Address, ad.ControlPort));
                }
            }
            // An interface that went away or refuses to send is skipped until the next scan.
            catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { }
        }));
        // Waits out the window even with no interface, so the main loop never spins.
        try { await Task.Delay(Timeout.Infinite, window.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Answers each valid query from an allowed address with the current advertisement, until the
    /// socket is closed or the token is cancelled.
    /// </summary>
    public static async Task RespondAsync(UdpClient socket, NetworkOptions options, Func<DiscoveryPacket> advertisement, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await socket.ReceiveAsync(token);
                if (!options.Allows(result.RemoteEndPoint.Address) || Read(result.Buffer) is not { Kind: "Query" } query || query.RequestId == Guid.Empty) continue;
                byte[] reply = JsonSerializer.SerializeToUtf8Bytes(advertisement() with { RequestId = query.RequestId });
                await socket.SendAsync(reply, result.RemoteEndPoint, token);
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) { return; }
            // Windows reports an earlier reply's ICMP "port unreachable" on the next receive.
            catch (SocketException) { }
        }
    }

    /// <summary>A packet of this protocol and version, or null for anything else.</summary>
    private static DiscoveryPacket? Read(byte[] bytes)
    {
        try
        {
            return bytes.Length <= 2048 && JsonSerializer.Deserialize<DiscoveryPacket>(bytes) is { Magic: "LanMousePlus.Discovery", Version: 1 } packet ? packet : null;
        }
        catch (JsonException) { return null; }
    }
}
