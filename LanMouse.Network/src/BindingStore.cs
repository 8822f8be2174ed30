using System.Net;
using System.Text.Json;

namespace LanMouse.Network;

/// <summary>
/// A paired device as this computer remembers it: its id, name, last address and control port,
/// the fingerprint its certificate must keep, and the MAC addresses it reported for wake-on-LAN.
/// </summary>
public sealed record PeerBinding(Guid DeviceId, string Name, string[] Addresses, int Port, string Fingerprint)
{
    internal PeerBinding(Guid deviceId, string name, IPAddress address, int port, string fingerprint)
        : this(deviceId, name, [address.ToString()], port, fingerprint) { }

    public string[] MacAddresses { get; init; } = [];
}

/// <summary>
/// A secondary keeps its Main; a main keeps its Peers and the one it selected to connect to.
/// </summary>
public sealed record BindingState(PeerBinding? Main, PeerBinding[] Peers, Guid? SelectedPeer);

/// <summary>
/// The bindings file in the data directory. Every change is written at once, so a restart
/// reconnects without pairing again.
/// </summary>
public sealed class BindingStore
{
    private readonly object gate = new();
    private readonly string path;
    private BindingState state = new(null, [], null);

    public BindingStore(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "bindings.json");
        // A missing or unreadable file means no pairing yet: the next connect joins again.
        try { if (File.Exists(path)) state = Check(JsonSerializer.Deserialize<BindingState>(File.ReadAllBytes(path))) ?? state; }
        catch (JsonException) { }
    }

    public BindingState Snapshot { get { lock (gate) return state; } }

    public void Select(Guid? id) => Update(s => s with { SelectedPeer = id });

    public void ClearMain() => Update(s => s with { Main = null });

    public void SaveMain(PeerBinding main) => Update(s => s with { Main = main });

    /// <summary>Adds or replaces a peer; MAC addresses it reported earlier are kept.</summary>
    public void SavePeer(PeerBinding peer) => Update(s => s with
    {
        Peers = [.. s.Peers.Where(p => p.DeviceId != peer.DeviceId), peer with
        {
            MacAddresses = peer.MacAddresses.Length > 0 ? peer.MacAddresses : s.Peers.FirstOrDefault(p => p.DeviceId == peer.DeviceId)?.MacAddresses ?? []
        }]
    });

    public void SaveMacAddresses(Guid id, string[] macs) => Update(s => s with
    {
        Peers = [.. s.Peers.Select(p => p.DeviceId == id ? p with { MacAddresses = [.. macs.Where(WakeOnLan.ValidMac).Distinct().Take(8)] } : p)]
    });

    private static BindingState? Check(BindingState? loaded) =>
        loaded is null ? null : loaded with { Peers = [.. (loaded.Peers ?? []).Where(p => p is not null && p.DeviceId != Guid.Empty)] };

    private void Update(Func<BindingState, BindingState> change)
    {
        lock (gate)
        {
            BindingState next = change(state);
            if (JsonSerializer.Serialize(next) == JsonSerializer.Serialize(state)) return;
            // Written beside the file and moved over it, so a crash never leaves half a file.
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(next, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
            state = next;
        }
    }
}
