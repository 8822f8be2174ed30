using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanMouse.Core;

namespace LanMouse.Network;

/// <summary>
/// One local IPv4 interface: the address the node binds and the broadcast address it scans.
/// </summary>
public sealed record LanInterface(IPAddress Address, IPAddress BroadcastAddress);

/// <summary>
/// What a LanNode needs from the rest of the program. The defaults are the real program's; tests
/// and two copies on one machine replace the interfaces, ports and loopback rule.
/// </summary>
public sealed record NetworkOptions
{
    /// <summary>This computer's current screens; the argument is the main asking for them.</summary>
    public Func<Guid, DisplayTopology>? TopologyProvider { get; init; }
    public IInputReceiver? InputReceiver { get; init; }
    public FileClipboardStore? FileClipboard { get; init; }
    /// <summary>Whether the person is using the main right now (keep-awake and wake-on-LAN).</summary>
    public Func<bool>? MainIsActive { get; init; }
    /// <summary>Called on the secondary when the main reports it is in use.</summary>
    public Action? MainActivity { get; init; }
    /// <summary>This computer's MAC addresses, reported to the main so it can wake this one.</summary>
    public Func<string[]>? MacAddresses { get; init; }
    public Func<FileSearchQuery, CancellationToken, Task<FileSearchReply>>? SearchFiles { get; init; }
    /// <summary>Shows a local file selected in its folder; false when it is gone.</summary>
    public Func<string, bool>? RevealFile { get; init; }
    public Action? IdentifyDisplays { get; init; }
    public IDiagnosticSink? Diagnostics { get; init; }
    public string AppVersion { get; init; } = "";
    public Func<IReadOnlyList<LanInterface>> Interfaces { get; init; } = PrivateInterfaces;
    public int DiscoveryPort { get; init; } = 41870;
    /// <summary>0 binds an ephemeral port.</summary>
    public int ControlPort { get; init; } = 41871;
    /// <summary>Lists a second copy running on this machine (two-copy runs).</summary>
    public bool AllowSameHostPeers { get; init; }
    public bool AllowLoopback { get; init; }
    /// <summary>Replaces the pairing code the secondary shows after a join.</summary>
    public Func<string?>? ExternalPairingCode { get; init; }

    public bool Allows(IPAddress address) =>
        NetworkScope.IsPrivate(address) || AllowLoopback && IPAddress.IsLoopback(address);

    /// <summary>
    /// The machine's up, non-loopback interfaces with a private IPv4 address, with the broadcast
    /// address their mask gives.
    /// </summary>
    private static IReadOnlyList<LanInterface> PrivateInterfaces()
    {
        List<LanInterface> found = [];
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation item in nic.GetIPProperties().UnicastAddresses)
                {
                    if (item.Address.AddressFamily != AddressFamily.InterNetwork || !NetworkScope.IsPrivate(item.Address)) continue;
                    byte[] address = item.Address.GetAddressBytes();
                    byte[] mask = item.IPv4Mask?.GetAddressBytes() ?? [255, 255, 255, 0];
                    for (int i = 0; i < 4; i++) address[i] |= (byte)~mask[i];
                    found.Add(new(item.Address, new IPAddress(address)));
                }
            }
        }
        catch (NetworkInformationException) { }
        return found;
    }
}
