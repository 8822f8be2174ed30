using System.Net.Security;
using System.Net.Sockets;
using LanMouse.Core;

namespace LanMouse.Network;

public sealed partial class LanNode
{
    /// <summary>
    /// The secondary's half of ClientHeartbeatAsync: one reply per message, echoing its session and
    /// sequence. Input goes through the receiver for this session only; a refused batch is
    /// answered with its reason in Code.
    /// </summary>
    private async Task ServerHeartbeatAsync(Guid peerId, Guid sessionId, SslStream stream, CancellationToken token)
    {
        IInputReceiver? receiver = options.InputReceiver;
        receiver?.Begin(sessionId);
        bool macsSent = false;
        try
        {
            while (true)
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The main pings at least once a second; silence this long means the link is gone.
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                WireMessage message = await WireProtocol.ReadAsync(stream, timeout.Token);
                if (message.SessionId != sessionId || message.Kind is not ("Ping" or "Input" or "Identify"))
                    throw new InvalidDataException("连接消息无效。");
                if (message.KeepAwake) options.MainActivity?.Invoke();
                WireMessage reply = new()
                {
                    Kind = message.Kind == "Ping" ? "Pong" : "Ack",
                    DeviceId = settings.DeviceId,
                    SessionId = sessionId,
                    Sequence = message.Sequence
                };
                if (message.Kind == "Ping")
                {
                    DisplayTopology? topology = options.TopologyProvider?.Invoke(peerId);
                    reply = reply with { Topology = topology?.Version == message.TopologyVersion ? null : topology };
                    // The MAC addresses go once per session, for the main to wake this computer later.
                    if (!macsSent && options.MacAddresses is { } macs) { reply = reply with { WakeMacAddresses = macs() }; macsSent = true; }
                }
                else if (message.Kind == "Identify") options.IdentifyDisplays?.Invoke();
                else
                {
                    try
                    {
                        if (receiver is null) throw new InvalidDataException("本机未启用输入共享。");
                        receiver.Apply(sessionId, message.TopologyVersion, message.Inputs ?? []);
                    }
                    catch (Exception error) when (error is InvalidDataException or IOException)
                    {
                        RecordDiagnostic(new("input", "batch-refused") { PeerId = peerId, SessionId = sessionId, Sequence = message.Sequence, Reason = error.Message });
                        reply = reply with { Code = error.Message };
                    }
                }
                await WireProtocol.WriteAsync(stream, reply, timeout.Token);
            }
        }
        finally { receiver?.End(sessionId); }
    }

    /// <summary>
    /// While this main is in use and its selected peer is offline, sends the MAC addresses that
    /// peer reported a wake-on-LAN packet, at most every 30 seconds.
    /// </summary>
    private async Task WakeIfOfflineAsync(Guid id)
    {
        if (!settings.WakePeerWhenActive || options.MainIsActive?.Invoke() != true ||
            Environment.TickCount64 - lastWakeAttempt < 30_000 ||
            Snapshot.Peers.FirstOrDefault(p => p.Id == id)?.Status != PeerStatus.Offline ||
            bindings.Snapshot.Peers.FirstOrDefault(p => p.DeviceId == id)?.MacAddresses is not { Length: > 0 } macs) return;
        lastWakeAttempt = Environment.TickCount64;
        try
        {
            await WakeOnLan.SendAsync(macs, options.Interfaces(), stop.Token);
            RecordDiagnostic(new("network", "wake-sent") { PeerId = id });
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException) { ReportError(error); }
    }

    /// <summary>A fingerprint shown as three groups of four hex digits, e.g. 1A2B-3C4D-5E6F.</summary>
    private static string FormatCode(string fingerprint) =>
        string.Join("-", Enumerable.Range(0, 3).Select(i => fingerprint.PadRight(12, '0').Substring(i * 4, 4)));
}
