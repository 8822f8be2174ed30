/*
 * Runs one device's side of a LAN link between a main and its secondary computers. A secondary
 * binds a TCP listener on each private interface and answers UDP discovery; a main loops over
 * discovery scans and, when idle, opens a TLS control session to the selected peer. Both ends
 * present device certificates, which are checked against the claimed device id and, for known
 * peers, a pinned fingerprint. An accepted session runs a lockstep heartbeat that carries queued
 * input or pings, while file sync and remote search open separate TLS connections tied to the
 * control session id. The gate lock guards the peer table, session fields and status text; every
 * state change then raises Changed with a fresh snapshot, and background tasks are tracked so
 * disposal can wait for them.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LanMouse.Core;

namespace LanMouse.Network;

/// <summary>
/// Discovers, binds, connects, and supervises one device's pure-LAN connections.
/// </summary>
public sealed partial class LanNode : IAsyncDisposable
{
    private readonly DeviceSettings settings;
    private readonly NetworkOptions options;
    private readonly BindingStore bindings;
    private readonly X509Certificate2 certificate;
    /// <summary>
    /// Cancelled once in StopAsync; every loop, session and timeout source links to it, so
    /// cancelling it ends all work this node started.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Guards peers, status, connectedPeer and connectedName, and the client and server session
    /// fields, so a session is installed or torn down as one unit.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// connectGate serializes ConnectCoreAsync with DisconnectAsync, and serverGate is taken only
    /// by ClearMainBindingAsync in this file. fileGate admits one served file channel at a time and
    /// is tried with a zero wait.
    /// </summary>
    private readonly SemaphoreSlim connectGate = new(1), serverGate = new(1), fileGate = new(1);
    /// <summary>
    /// Keyed by device id; holds both discovered peers and peers seeded from saved bindings.
    /// Discovery adds new entries only while fewer than 128 are held.
    /// </summary>
    private readonly Dictionary<Guid, SeenPeer> peers = [];
    private readonly List<TcpListener> listeners = [];
    /// <summary>
    /// Tasks started through Track, keyed by an increasing id and removed when they complete;
    /// StopAsync waits on whatever is still here.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> workers = new();
    /// <summary>
    /// Listener, discovery and main-loop tasks. StartAsync treats a non-empty list as already
    /// started.
    /// </summary>
    private readonly List<Task> loops = [];
    /// <summary>
    /// Session id of the accepted Hello. A Hello that repeats this id may replace a running session
    /// instead of being refused as Busy.
    /// </summary>
    private Guid serverSessionId;
    private UdpClient? discoverySocket;
    /// <summary>
    /// clientSession belongs to a main's outgoing control session and serverSession to a
    /// secondary's accepted one. Each is replaced under gate and cleared by its owning task only
    /// while it is still the current instance.
    /// </summary>
    private CancellationTokenSource? clientSession, serverSession;
    /// <summary>
    /// A non-null value makes MainLoopAsync skip connecting on that pass.
    /// </summary>
    private Guid? connectedPeer;
    private string? connectedName;
    private string status = "正在启动连接";
    /// <summary>
    /// port stays 0 until the first listener binds; later listeners reuse the number the first one
    /// got.
    /// </summary>
    private int workerId, port;
    private long lastWakeAttempt = -30_000;
    private Task? disposal;
    /// <summary>
    /// On the serving side, lets only one Search run at a time.
    /// </summary>
    private readonly SemaphoreSlim utilityGate = new(1);
    /// <summary>
    /// Maps a hit token to the session id and path it came from. It is cleared on each completed
    /// search, so only hits from the latest reply can be revealed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Guid Session, string Path)> revealTickets = new(StringComparer.Ordinal);
    // The topology, endpoint, and queue of one authenticated control session move together.
    private InputOutbox? inputOutbox;
    /// <summary>
    /// Written by ReportError as type name, message and inner message.
    /// </summary>
    public string LastDiagnostic { get; private set; } = "";
    private DisplayTopology? remoteTopology;
    private Guid clientSessionId;
    private IPEndPoint? clientEndpoint;
    /// <summary>
    /// Set true on each successful client connect and false when that session ends;
    /// UtilityRequestAsync refuses to run while it is false.
    /// </summary>
    private bool supportsUtilities;
    /// <summary>
    /// These fields are written under gate but read here without it, so Volatile reads are used to
    /// see the latest value.
    /// </summary>
    public bool SupportsUtilities => Volatile.Read(in supportsUtilities);
    public DisplayTopology? RemoteTopology => Volatile.Read(in remoteTopology);
    public bool CanSendInput => Volatile.Read(in inputOutbox)?.Ready == true;
    /// <summary>
    /// Returns false when there is no session outbox or the outbox refuses the input.
    /// </summary>
    public bool TrySendInput(SharedInput input, string topologyVersion) =>
        Volatile.Read(in inputOutbox)?.Enqueue(input, topologyVersion) == true;
    public bool IdentifyRemote() => Volatile.Read(in inputOutbox)?.Identify() == true;
    /// <summary>
    /// Stamps every diagnostic with this device's id before passing it to the optional sink.
    /// </summary>
    public void RecordDiagnostic(DiagnosticEvent item) =>
        options.Diagnostics?.Record(item with { DeviceId = settings.DeviceId });
    /// <summary>
    /// Cancels on the thread pool, so the caller never blocks on gate. Cancelling clientSession
    /// ends the heartbeat loop, and that loop's finally clears the session fields.
    /// </summary>
    public void AbortInputSession() => _ = Task.Run(() =>
    {
        lock (gate) clientSession?.Cancel();
    });
    public event Action<NetworkSnapshot>? Changed;
    public int ListeningPort => port;
    public BindingState Binding => bindings.Snapshot;

    /// <summary>
    /// Validates the settings, loads or creates this device's certificate in the directory, and
    /// seeds the peer table from saved bindings, so remembered secondaries are listed before any
    /// discovery reply arrives.
    /// </summary>
    public LanNode(DeviceSettings settings, string directory, NetworkOptions? options = null)
    {
        this.settings = settings.Validate();
        this.options = options ?? new();
        bindings = new(directory);
        certificate = DeviceCredential.LoadOrCreate(directory, settings.DeviceId);
        // The file clipboard is told the counterpart device: for a main the selected peer, for a
        // secondary the bound main.
        this.options.FileClipboard?.RememberPeer(settings.Role == ComputerRole.Main
            ? bindings.Snapshot.SelectedPeer : bindings.Snapshot.Main?.DeviceId);
        foreach (PeerBinding saved in bindings.Snapshot.Peers)
        {
            // Saved peers are seeded as secondary advertisements that use the saved port.
            SeenPeer item = new(new() { Kind = "Advertisement", DeviceId = saved.DeviceId, Name = saved.Name, Role = ComputerRole.Secondary, ControlPort = saved.Port });
            foreach (string text in saved.Addresses)
                if (IPAddress.TryParse(text, out IPAddress? address))
                    item.Endpoints[new(address, saved.Port)] = DateTimeOffset.MinValue;
            peers[saved.DeviceId] = item;
        }
    }

    public Task StartAsync()
    {
        // Throws on a second start once any loop exists.
        if (loops.Count > 0) throw new InvalidOperationException("连接组件已启动。");
        // A paused main starts nothing and adds no loop, so a later StartAsync call does not
        // throw.
        if (settings.SharingPaused && settings.Role == ComputerRole.Main)
        {
            SetStatus("共享已暂停");
            return Task.CompletedTask;
        }
        var interfaces = options.Interfaces();
        // With no usable interface, only the main loop runs. No listener or discovery responder
        // starts, even on a secondary.
        if (interfaces.Count == 0)
        {
            SetStatus("未找到可用的私有局域网，请检查网线或Wi-Fi");
            loops.Add(Task.Run(MainLoopAsync)); return Task.CompletedTask;
        }
        if (settings.Role == ComputerRole.Secondary)
        {
            // Listeners are bound first so that port holds the real control port before the
            // responder starts advertising it.
            StartListeners(interfaces);
            discoverySocket = new(AddressFamily.InterNetwork);
            // Exclusive address use makes the bind fail if another socket already holds the
            // discovery port; ErrorMessage maps the AddressAlreadyInUse case.
            discoverySocket.Client.ExclusiveAddressUse = true;
            discoverySocket.Client.Bind(new IPEndPoint(IPAddress.Any, options.DiscoveryPort));
            // The responder receives the Advertisement method, not a packet, so each reply
            // reflects the current port, pause flag and bound main.
            loops.Add(Task.Run(() => Discovery.RespondAsync(discoverySocket, options, Advertisement, stop.Token)));
            SetStatus(settings.SharingPaused ? "共享已暂停" : bindings.Snapshot.Main is null ? "等待主电脑选择本机" : "等待已绑定主电脑：" + bindings.Snapshot.Main.Name);
        }
        else SetStatus("正在搜索局域网副电脑");
        // Both roles run the main loop; a secondary uses it only to keep scanning.
        loops.Add(Task.Run(MainLoopAsync));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first listener uses ControlPort, where 0 lets the system choose; every later interface
    /// reuses that port. For example, with ControlPort 0 the first bind gets some port P and the
    /// second listener binds P as well. The backlog is 16 pending connections.
    /// </summary>
    private void StartListeners(IReadOnlyList<LanInterface> interfaces)
    {
        foreach (LanInterface item in interfaces)
        {
            TcpListener listener = new(item.Address, port == 0 ? options.ControlPort : port);
            listener.Start(16);
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listeners.Add(listener);
            loops.Add(Task.Run(() => AcceptLoopAsync(listener)));
        }
    }

    private DiscoveryPacket Advertisement() => new()
    {
        Kind = "Advertisement",
        DeviceId = settings.DeviceId,
        Name = settings.DisplayName,
        Role = settings.Role,
        ControlPort = port,
        Paused = settings.SharingPaused,
        BoundMain = bindings.Snapshot.Main?.DeviceId
    };

    /// <summary>
    /// Each pass waits for one discovery scan. On a main with no connected peer, it then wakes and
    /// connects to the selected peer, provided that peer is still among the saved bindings.
    /// </summary>
    private async Task MainLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            await RefreshAsync(stop.Token);
            // A secondary only rescans on each pass.
            if (settings.Role != ComputerRole.Main) continue;
            Guid selectedId;
            lock (gate)
            {
                // Leaving the lock block through continue releases gate and starts the next pass.
                if (connectedPeer is not null) continue;
                Guid? selected = bindings.Snapshot.SelectedPeer;
                if (selected is null ||
                    bindings.Snapshot.Peers.FirstOrDefault(p => p.DeviceId == selected) is null) continue;
                selectedId = selected.Value;
            }
            await WakeIfOfflineAsync(selectedId);
            // Passing false labels the diagnostic as an automatic attempt; failures end as peer
            // state, and the next pass retries.
            _ = await ConnectAsync(selectedId, stop.Token, false);
        }
    }

    /// <summary>
    /// Prunes stale peers, merges each discovery reply into the table under gate, prunes again,
    /// updates a main's search status, and then notifies.
    /// </summary>
    public async Task RefreshAsync(CancellationToken token = default)
    {
        lock (gate) PruneDiscoveredPeers();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
        await Discovery.ScanAsync(options, (ad, endpoint) =>
        {
            // Ignores this device's own advertisement.
            if (ad.DeviceId == settings.DeviceId) return;
            // Unless same-host or loopback peers are allowed, replies that come from one of this
            // machine's own interface addresses are dropped.
            if (!options.AllowSameHostPeers && !options.AllowLoopback && options.Interfaces().Any(n => n.Address.Equals(endpoint.Address))) return;
            ad = ad with { Name = DeviceName.Normalize(ad.Name) };
            lock (gate)
            {
                if (!peers.TryGetValue(ad.DeviceId, out SeenPeer? item))
                {
                    // New peers are admitted only while the table holds fewer than 128; known
                    // peers are updated at any size.
                    if (peers.Count >= 128) return;
                    peers[ad.DeviceId] = item = new(ad);
                }
                // The latest advertisement replaces the stored one, so name, pause and bound-main
                // flags follow the peer.
                item.Advertisement = ad;
                // Sticky states are cleared once the advertisement no longer supports them:
                // BoundElsewhere when the peer is unbound or bound to this main, Paused when it
                // resumes. Snapshot then derives the state from the advertisement again.
                if (item.State is PeerStatus.BoundElsewhere && (ad.BoundMain is null || ad.BoundMain == settings.DeviceId)) { item.State = null; item.Detail = ""; }
                if (item.State is PeerStatus.Paused && !ad.Paused) { item.State = null; item.Detail = ""; }
                // Each peer keeps at most 32 endpoints, but an endpoint it already holds always
                // gets its time refreshed.
                if (item.Endpoints.Count < 32 || item.Endpoints.ContainsKey(endpoint))
                    item.Endpoints[endpoint] = DateTimeOffset.UtcNow;
            }
        }, linked.Token);
        lock (gate)
        {
            PruneDiscoveredPeers();
            // Only a main reports its search; a secondary's status tells of its main and session.
            if (settings.Role == ComputerRole.Main && connectedPeer is null && bindings.Snapshot.SelectedPeer is null)
                status = options.Interfaces().Count == 0 ? "未找到可用的私有局域网" :
                    peers.Count == 0 ? "正在搜索副电脑；请确认副电脑已运行，并检查防火墙或Wi-Fi隔离" : $"已发现{peers.Count}台副电脑，选择后直接连接";
        }
        Notify();
    }

    private void PruneDiscoveredPeers()
    {
        // Do not delete a remembered, selected, or connected peer merely because it was not
        // seen during the latest discovery window.
        BindingState saved = bindings.Snapshot;
        // Remembered peers are exempt, so a saved secondary stays listed while it is offline.
        HashSet<Guid> remembered = saved.Peers.Select(p => p.DeviceId).ToHashSet();
        // The same 8-second window Snapshot uses for showing a peer as offline.
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(8);
        // A peer is removed only when it is not remembered, selected, connected or connecting, and
        // every endpoint is older than 8 seconds. A peer with no endpoints passes the All check
        // and is removed when otherwise eligible.
        foreach (Guid id in peers.Where(p => !remembered.Contains(p.Key) &&
            p.Key != saved.SelectedPeer && p.Key != connectedPeer &&
            p.Value.State != PeerStatus.Connecting &&
            p.Value.Endpoints.Values.All(seen => seen < cutoff)).Select(p => p.Key).ToArray())
            peers.Remove(id);
    }

    public Task<bool> ConnectAsync(Guid id, CancellationToken token = default, bool manualSelection = true)
    {
        // Tracked so that disposal waits for the attempt.
        Task<bool> task = ConnectCoreAsync(id, token, manualSelection);
        Track(task);
        return task;
    }

    public Task<bool> ConnectAddressAsync(string address, CancellationToken token = default)
    {
        Task<bool> task = ConnectAddressCoreAsync(address, token);
        Track(task);
        return task;
    }

    /// <summary>
    /// Validates a typed address, probes it over TLS for the secondary's identity, records the
    /// endpoint as freshly seen, and then hands off to the normal connect path.
    /// </summary>
    private async Task<bool> ConnectAddressCoreAsync(string address, CancellationToken token)
    {
        RecordDiagnostic(new("network", "manual-ip-requested"));
        string[] split = address.Trim().Split(':');
        int targetPort = options.ControlPort == 0 ? 41871 : options.ControlPort;
        // Validation throws before the role check, so bad input throws even on a secondary. A port
        // outside 1 to 65535 or a non-number is rejected.
        if (split.Length > 2 || !IPAddress.TryParse(split[0], out IPAddress? ip) ||
            !options.Allows(ip) ||
            split.Length == 2 && (!int.TryParse(split[1], out targetPort) || targetPort is < 1 or > 65535))
            throw new ArgumentException("请填写同一局域网的IPv4地址，例如192.168.1.9；可选填端口。");
        // A secondary or a paused main returns false after the input has been validated.
        if (settings.Role != ComputerRole.Main || settings.SharingPaused) return false;
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
        // One 4-second budget covers the TCP connect, the TLS handshake and the probe exchange
        // together.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        using TcpClient tcp = new(AddressFamily.InterNetwork) { NoDelay = true };
        await tcp.ConnectAsync(ip, targetPort, timeout.Token);
        using SslStream stream = new(tcp.GetStream(), false, static (_, remote, _, _) => DeviceCredential.Matches(remote));
        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "LanMousePlus",
            ClientCertificates = [certificate],
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, timeout.Token);
        // Probe only asks for identity; HandleClientAsync answers it and closes the connection
        // without touching any session state.
        await WireProtocol.WriteAsync(stream, new()
        {
            Kind = "Probe",
            AppVersion = options.AppVersion,
            DeviceId = settings.DeviceId,
            Name = settings.DisplayName,
            Role = settings.Role
        }, timeout.Token);
        WireMessage identity = await WireProtocol.ReadAsync(stream, timeout.Token);
        // The reply must be a version 1 Identity from a secondary with a non-empty id that matches
        // its certificate.
        if (identity.Kind != "Identity" || identity.Version != 1 ||
            identity.Role != ComputerRole.Secondary || identity.DeviceId == Guid.Empty ||
            !DeviceCredential.Matches(stream.RemoteCertificate, identity.DeviceId))
            throw new InvalidDataException("这个地址不是兼容的副电脑。");
        string name = DeviceName.Normalize(identity.Name);
        PeerBinding? saved = bindings.Snapshot.Peers.FirstOrDefault(p => p.DeviceId == identity.DeviceId);
        lock (gate)
        {
            // The probed endpoint is stamped now, so ConnectCoreAsync treats it as fresh.
            if (!peers.TryGetValue(identity.DeviceId, out SeenPeer? item)) peers[identity.DeviceId] = item = new(new()
            {
                Kind = "Advertisement",
                DeviceId = identity.DeviceId,
                Name = name,
                Role = ComputerRole.Secondary,
                ControlPort = targetPort
            });
            item.Endpoints[new(ip, targetPort)] = DateTimeOffset.UtcNow;
            // For a remembered peer whose fingerprint differs, the peer is marked IdentityChanged
            // and the method stops without connecting.
            if (saved is not null && saved.Fingerprint != DeviceCredential.Fingerprint(stream.RemoteCertificate))
            {
                item.State = PeerStatus.IdentityChanged;
                item.Detail = "设备凭据已变化，原绑定已保留";
            }
        }
        Notify();
        if (saved is not null && saved.Fingerprint != DeviceCredential.Fingerprint(stream.RemoteCertificate)) return false;
        // The public ConnectAsync is used, so the attempt is tracked and passes through
        // connectGate. It gets the caller's token rather than the expired probe budget.
        return await ConnectAsync(identity.DeviceId, token);
    }

    /// <summary>
    /// Under connectGate, builds a list of candidate endpoints for the peer and tries each with a
    /// 4-second budget until one completes the Hello and Accepted exchange. It then installs the
    /// session and starts the heartbeat and file tasks. If every candidate fails, the peer is set
    /// to Reconnecting and the method returns false.
    /// </summary>
    private async Task<bool> ConnectCoreAsync(Guid id, CancellationToken token, bool manualSelection)
    {
        RecordDiagnostic(new("network", manualSelection ? "manual-connect-started" : "automatic-connect-started") { PeerId = id });
        await connectGate.WaitAsync(token);
        try
        {
            // A null pin means a first pairing: the Hello then asks to join, and the accepted
            // binding is saved.
            PeerBinding? pin = bindings.Snapshot.Peers.FirstOrDefault(p => p.DeviceId == id);
            SeenPeer? seen = null;
            IPEndPoint[] fresh;
            IPEndPoint[] candidates;
            lock (gate)
            {
                if (peers.TryGetValue(id, out SeenPeer? item))
                {
                    seen = item;
                    var now = DateTimeOffset.UtcNow;
                    // Fresh endpoints were seen within 12 seconds and are allowed, distinct and
                    // capped at 8. They come first, followed by every allowed endpoint seen within
                    // 6 minutes, newest first.
                    fresh = item.Endpoints.Where(e => now - e.Value <= TimeSpan.FromSeconds(12)).Select(e => e.Key)
                        .Where(e => options.Allows(e.Address)).Distinct().Take(8).ToArray();
                    candidates = [.. fresh, .. item.Endpoints.Where(e => now - e.Value <= TimeSpan.FromMinutes(6)).OrderByDescending(e => e.Value).Select(e => e.Key)
                        .Where(e => options.Allows(e.Address))];
                    // Connecting also shields the peer from pruning during the attempt.
                    item.State = PeerStatus.Connecting;
                    item.Detail = "正在连接";
                }
                else fresh = candidates = [];
            }
            Notify();
            // An unknown id triggers a rescan and returns false; the next main-loop pass can then
            // find it.
            if (seen is null) { SetStatus("正在寻找这个副电脑"); await RefreshAsync(token); return false; }
            // Stays the default when no candidate is reached. An empty candidate list therefore
            // ends with the generic interrupted message.
            Exception? failure = new TimeoutException("这个副电脑没有响应");
            foreach (IPEndPoint target in candidates)
            {
                TcpClient? tcp = null;
                SslStream? stream = null;
                bool identityChanged = false;
                try
                {
                    // The socket family follows the target, so IPv6 candidates get an IPv6 socket.
                    tcp = new(target.AddressFamily == AddressFamily.InterNetworkV6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork) { NoDelay = true };
                    using CancellationTokenSource attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
                    attemptTimeout.CancelAfter(TimeSpan.FromSeconds(4));
                    await tcp.ConnectAsync(target, attemptTimeout.Token);
                    // The certificate must name the requested id. For a pinned peer, a different
                    // fingerprint sets identityChanged and rejects the handshake, and the catch
                    // then stops trying further endpoints.
                    stream = new(tcp.GetStream(), false, (_, remote, _, _) =>
                    {
                        bool matches = DeviceCredential.Matches(remote, id);
                        if (matches && pin is not null && DeviceCredential.Fingerprint(remote) != pin.Fingerprint)
                            identityChanged = true;
                        return matches && !identityChanged;
                    });
                    WireMessage hello = new()
                    {
                        Kind = "Hello",
                        SessionId = Guid.NewGuid(),
                        AppVersion = options.AppVersion,
                        DeviceId = settings.DeviceId,
                        Name = settings.DisplayName,
                        Role = settings.Role,
                        Join = pin is null
                    };
                    await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = $"LanMousePlus-{id:N}",
                        ClientCertificates = [certificate],
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                    }, attemptTimeout.Token);
                    await WireProtocol.WriteAsync(stream, hello, attemptTimeout.Token);
                    WireMessage reply = await WireProtocol.ReadAsync(stream, attemptTimeout.Token);
                    // A Busy reply becomes UnauthorizedAccessException, which the message switch
                    // reports as the peer being controlled by another main.
                    if (reply.Code == "Busy") throw new UnauthorizedAccessException(reply.Code);
                    // Accepted, version 1, the requested device and the echoed session id are all
                    // required; any code the peer sent becomes the error text.
                    if (reply.Kind != "Accepted" || reply.Version != 1 || reply.DeviceId != id ||
                        reply.SessionId != hello.SessionId)
                        throw new InvalidDataException(reply.Code.Length == 0 ? "副电脑身份不匹配。" : reply.Code);
                    string name = DeviceName.Normalize(reply.Name);
                    // Linked only to stop, not to the caller's token, so the session outlives this
                    // call.
                    CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    InputOutbox outbox = new();
                    lock (gate)
                    {
                        // Cancelling the previous session ends its heartbeat. Its finally then
                        // sees a different clientSession and leaves the new fields alone.
                        clientSession?.Cancel();
                        clientSession = session;
                        clientSessionId = reply.SessionId;
                        clientEndpoint = target;
                        inputOutbox = outbox;
                        supportsUtilities = true;
                        connectedPeer = id;
                        connectedName = name;
                    }
                    // A first join saves the binding with the peer's fingerprint. Selecting the
                    // peer lets MainLoopAsync reconnect to it after a drop.
                    if (hello.Join) bindings.SavePeer(new(id, name, target.Address, target.Port, DeviceCredential.Fingerprint(stream.RemoteCertificate)));
                    bindings.Select(id);
                    options.FileClipboard?.RememberPeer(id);
                    SetPeer(id, PeerStatus.Connected, "已连接");
                    SetStatus("已连接副电脑：" + name);
                    // Ownership of the transport moves to the heartbeat task, which disposes it;
                    // the locals are cleared so nothing here touches it again.
                    TcpClient ownedTcp = tcp;
                    SslStream ownedStream = stream;
                    tcp = null; stream = null;
                    // The token is read now because the heartbeat's finally disposes the source,
                    // and reading Token from a disposed source throws.
                    CancellationToken sessionToken = session.Token;
                    Track(Task.Run(() => ClientHeartbeatAsync(id, reply.SessionId, ownedTcp, ownedStream, session, outbox)));
                    // The file channel runs only when a file clipboard store is configured.
                    if (options.FileClipboard is not null)
                        Track(Task.Run(() => FileClientAsync(id, reply.SessionId, target, sessionToken)));
                    return true;
                }
                catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or
                    AuthenticationException or InvalidDataException or FormatException or UnauthorizedAccessException or
                    ProtocolViolationException or System.Text.Json.JsonException)
                {
                    stream?.Dispose();
                    tcp?.Dispose();
                    failure = error;
                    ReportError(error);
                    // A changed credential stops the loop, so no other endpoint for the same peer
                    // is tried.
                    if (identityChanged)
                    {
                        SetPeer(id, PeerStatus.IdentityChanged, "设备凭据已变化，原绑定已保留");
                        return false;
                    }
                }
            }
            // The message comes from the last failure. For example, a Busy reply yields the
            // controlled-by-another-main text, and a timeout yields the generic text.
            string message = failure switch
            {
                InvalidDataException or FormatException or ProtocolViolationException => "连接校验失败，正在恢复：" + failure.Message,
                UnauthorizedAccessException => "这台副电脑正在作为支配设备使用",
                _ => "连接中断，正在恢复"
            };
            SetPeer(id, PeerStatus.Reconnecting, message);
            return false;
        }
        finally { connectGate.Release(); }
    }

    /// <summary>
    /// One connection attempt owns its TCP transport exclusively.
    /// </summary>
    private async Task ClientHeartbeatAsync(Guid id, Guid sessionId, TcpClient tcp, SslStream stream, CancellationTokenSource session, InputOutbox outbox)
    {
        // Counts exchanges in this session; the first message carries sequence 1.
        long sequence = 0;
        try
        {
            while (!session.IsCancellationRequested)
            {
                try
                {
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                    // Each write and its reply together get 3 seconds.
                    timeout.CancelAfter(TimeSpan.FromSeconds(3));
                    // Take yields a queued input message or null; on null a Ping carrying the
                    // current topology version is sent.
                    WireMessage outgoing = outbox.Take() ?? new()
                    {
                        Kind = "Ping",
                        TopologyVersion = RemoteTopology?.Version ?? ""
                    };
                    long start = Environment.TickCount64;
                    // Each outgoing message is stamped with the session id, the next sequence and
                    // KeepAwake. KeepAwake is true only when the settings ask for it and the main
                    // reports itself active.
                    await WireProtocol.WriteAsync(stream, outgoing with { SessionId = sessionId, Sequence = ++sequence, KeepAwake = settings.WakePeerWhenActive && options.MainIsActive?.Invoke() == true }, timeout.Token);
                    WireMessage response = await WireProtocol.ReadAsync(stream, timeout.Token);
                    // The exchange runs in lockstep: a Ping expects a Pong, anything else an Ack,
                    // with the same session and sequence and an empty code. Any other reply ends
                    // the session.
                    if (response.Kind != (outgoing.Kind == "Ping" ? "Pong" : "Ack") || response.SessionId != sessionId ||
                        response.Sequence != sequence || response.Code.Length != 0)
                        throw new InvalidDataException(response.Code.Length == 0 ? "连接响应无效。" : response.Code);
                    if (response.Topology is { } remote)
                    {
                        // The topology is validated against the peer id before it is stored;
                        // readers see it through the Volatile RemoteTopology getter.
                        remoteTopology = remote.Validate(id);
                        RecordDiagnostic(new("display", "remote-topology-changed") { PeerId = id, SessionId = sessionId, TopologyVersion = remote.Version });
                        Notify();
                    }
                    // Reported MAC addresses are saved on this peer's binding.
                    if (response.WakeMacAddresses.Length > 0) bindings.SaveMacAddresses(id, response.WakeMacAddresses);
                    long latency = Environment.TickCount64 - start;
                    // Only exchanges that take 100 ms or longer are logged.
                    if (latency >= 100) RecordDiagnostic(new("network", "slow-ack") { PeerId = id, SessionId = sessionId, Sequence = sequence, LatencyMs = latency });
                    outbox.Acknowledged();
                    // After a Ping, the loop waits on the outbox before the next round; after an
                    // input message it goes straight on.
                    if (outgoing.Kind is "Ping") await outbox.WaitAsync(session.Token);
                }
                catch (Exception error) when (error is IOException or OperationCanceledException or SocketException or InvalidDataException or System.Text.Json.JsonException)
                {
                    // A cancellation from this side ends quietly. Other failures are reported, and
                    // the peer is marked Reconnecting for the main loop to retry.
                    if (session.IsCancellationRequested) return;
                    ReportError(error);
                    SetPeer(id, PeerStatus.Reconnecting, "连接中断，正在自动重连");
                    return;
                }
            }
        }
        finally
        {
            // Cancelling first stops the linked file client; finishing the outbox stops further
            // input from being queued into a dead session.
            session.Cancel();
            stream.Dispose();
            tcp.Dispose();
            outbox.Finish();
            RecordDiagnostic(new("network", "client-session-ended") { PeerId = id, SessionId = sessionId });
            lock (gate)
            {
                // Shared fields are cleared only while this session is still current, so a newer
                // session that ConnectCoreAsync installed is left intact.
                if (ReferenceEquals(clientSession, session))
                {
                    inputOutbox = null;
                    remoteTopology = null;
                    clientSession = null;
                    connectedPeer = null;
                    connectedName = null;
                    supportsUtilities = false;
                    clientEndpoint = null;
                    clientSessionId = Guid.Empty;
                    // DisconnectAsync clears the selection before cancelling, so a user disconnect
                    // reads as disconnected rather than waiting to recover.
                    status = bindings.Snapshot.SelectedPeer is null ? "已断开连接" : "连接中断，正在等待恢复";
                }
            }
            session.Dispose();
            Notify();
        }
    }

    /// <summary>
    /// One loop per listener. Connections from disallowed addresses are closed at once, and the
    /// rest are handled on tracked tasks. The loop ends when the accept call throws after stop is
    /// cancelled or the listener stops.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient tcp = await listener.AcceptTcpClientAsync(stop.Token);
            var endpoint = tcp.Client.RemoteEndPoint as IPEndPoint;
            if (endpoint is null || !options.Allows(endpoint.Address)) { tcp.Close(); continue; }
            Track(Task.Run(() => HandleClientAsync(tcp, endpoint)));
        }
    }

    /// <summary>
    /// Runs the TLS server side for one accepted connection and dispatches on the first message:
    /// Probe, Files, Search and Reveal are answered and closed, and Hello becomes a control
    /// session. A failure is reported back in a final Ack where possible, and the finally clears
    /// the session fields only if they still belong to this connection.
    /// </summary>
    private async Task HandleClientAsync(TcpClient tcp, IPEndPoint endpoint)
    {
        SslStream? stream = null;
        CancellationTokenSource? session = null;
        Guid peerId = Guid.Empty, sessionId = Guid.Empty;
        try
        {
            // Any device credential passes the TLS check; the claimed id is matched to the
            // certificate after the first message.
            stream = new(tcp.GetStream(), false, static (_, remote, _, _) => DeviceCredential.Matches(remote));
            using CancellationTokenSource handshake = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // 10 seconds cover the handshake, the first message and the Accepted reply; the same
            // token bounds the side-channel setup.
            handshake.CancelAfter(TimeSpan.FromSeconds(10));
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, handshake.Token);
            WireMessage hello = await WireProtocol.ReadAsync(stream, handshake.Token);
            // A Probe is answered only on a secondary and only for a version 1 main with a
            // non-empty id; no session state is touched.
            if (hello.Kind is "Probe")
            {
                if (settings.Role != ComputerRole.Secondary || hello.Role != ComputerRole.Main ||
                    hello.Version != 1 || hello.DeviceId == Guid.Empty)
                    throw new InvalidDataException("探测请求身份无效。");
                await WireProtocol.WriteAsync(stream, new()
                {
                    Kind = "Identity",
                    AppVersion = options.AppVersion,
                    DeviceId = settings.DeviceId,
                    Name = settings.DisplayName,
                    Role = settings.Role
                }, handshake.Token);
                return;
            }
            // The claimed device id must be the one the certificate names.
            if (hello.Kind is not ("Hello" or "Files" or "Search" or "Reveal") || hello.Version != 1 ||
                !DeviceCredential.Matches(stream.RemoteCertificate, hello.DeviceId) || hello.SessionId == Guid.Empty)
                throw new InvalidDataException("副电脑请求身份无效。");
            // These side channels require the live control session, which ServeFilesAsync checks.
            if (hello.Kind == "Files")
            {
                // Peripheral links must never occupy input, heartbeat, or the binding slot.
                // Authenticate the device, then run a bounded low-priority file side channel.
                await ServeFilesAsync(stream, hello, DeviceCredential.Fingerprint(stream.RemoteCertificate), handshake.Token);
                return;
            }
            if (hello.Kind is "Search" or "Reveal")
            {
                await ServeUtilityAsync(stream, hello, DeviceCredential.Fingerprint(stream.RemoteCertificate), handshake.Token);
                return;
            }
            // Only the bound main's device id counts as an existing binding; any other device must
            // ask to join. A hello under that id, joining or not, must carry the pinned certificate.
            PeerBinding? binding = bindings.Snapshot.Main is { } main && main.DeviceId == hello.DeviceId ? main : null;
            if (binding is null)
            {
                if (!hello.Join) throw new UnauthorizedAccessException("这台副电脑尚未被此主电脑绑定。");
                // Not saved here: a join saves it below, once the session is accepted.
                binding = new(hello.DeviceId, hello.Name, endpoint.Address, endpoint.Port, DeviceCredential.Fingerprint(stream.RemoteCertificate));
            }
            else if (binding.Fingerprint != DeviceCredential.Fingerprint(stream.RemoteCertificate))
            {
                // PairingCode "-" selects the text Rebind, which the catch sends back as the code.
                // Any other mismatch is sent as the generic identity-changed code rather than this
                // message.
                throw new UnauthorizedAccessException(hello.PairingCode == "-" ? "Rebind"
                    : "副电脑凭据已变化");
            }

            lock (gate)
            {
                // Busy when sharing is paused or another live session has a different id. A Hello
                // with the same id overwrites serverSession; the earlier source is not cancelled
                // here, and its handler's finally leaves the fields alone because it is no longer
                // current.
                if (settings.SharingPaused || serverSession is not null && !serverSession.IsCancellationRequested && serverSessionId != hello.SessionId)
                    throw new UnauthorizedAccessException("Busy");
                session = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                serverSession = session; serverSessionId = hello.SessionId;
            }
            peerId = hello.DeviceId; sessionId = hello.SessionId;
            // A join saves this main with the fingerprint it presented and tells the file store
            // about it.
            if (hello.Join) { bindings.SaveMain(binding with { Fingerprint = DeviceCredential.Fingerprint(stream.RemoteCertificate) }); options.FileClipboard?.RememberPeer(peerId); }
            SetPeer(hello.DeviceId, PeerStatus.Connected, "已连接");
            SetStatus("已连接主电脑：" + (connectedName = binding.Name));
            RecordDiagnostic(new("network", "server-session-started") { PeerId = hello.DeviceId, SessionId = hello.SessionId });
            await WireProtocol.WriteAsync(stream, new()
            {
                Kind = "Accepted",
                DeviceId = settings.DeviceId,
                SessionId = hello.SessionId,
                Name = settings.DisplayName,
                Role = settings.Role,
                PairingCode = hello.Join && options.ExternalPairingCode is null
                    ? BootstrapSession.PairingCode(DeviceCredential.Fingerprint(stream.RemoteCertificate))
                    : options.ExternalPairingCode?.Invoke() ?? (hello.Join ? hello.Name + "-" + FormatCode(DeviceCredential.Fingerprint(certificate)) : "")
            }, handshake.Token);
            // The link-speed hint is set before the heartbeat runs for the life of the session.
            ConfigureFileLink(tcp);
            await ServerHeartbeatAsync(peerId, sessionId, stream, session!.Token);
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or SocketException or AuthenticationException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Busy passes through as is; every other error becomes either Rebind or a generic
            // identity code.
            string? message = error is UnauthorizedAccessException && error.Message == "Busy" ? error.Message :
                null;
            try
            {
                // The error reply is best effort, and a failed write is swallowed.
                if (stream is not null) await WireProtocol.WriteAsync(stream, new()
                {
                    Kind = "Ack",
                    SessionId = sessionId,
                    DeviceId = settings.DeviceId,
                    Name = settings.DisplayName,
                    Role = settings.Role,
                    Code = message is null ? error.Message == "Rebind" ? "Rebind" : "身份已变化，未重新绑定" : message
                }, stop.Token);
            }
            catch { }
            // Failures before a session exists, or after it was cancelled, are not reported.
            if (session is not null && !session.IsCancellationRequested) ReportError(error);
        }
        finally
        {
            session?.Cancel();
            stream?.Dispose();
            tcp.Dispose();
            RecordDiagnostic(new("network", "server-session-ended") { PeerId = peerId, SessionId = sessionId });
            lock (gate)
            {
                if (ReferenceEquals(serverSession, session))
                {
                    serverSession = null;
                    serverSessionId = Guid.Empty;
                    connectedName = null;
                    // The waiting text depends on whether a main is still bound.
                    status = bindings.Snapshot.Main is null ? "等待主电脑选择本机" : "等待主电脑重新连接";
                }
            }
            session?.Dispose();
            Notify();
        }
    }

    /// <summary>
    /// Looks up the speed of the interface that is up and owns the local address; it stays 0 for
    /// loopback, when no interface matches, or when the lookup throws.
    /// </summary>
    private void ConfigureFileLink(TcpClient tcp)
    {
        if (options.FileClipboard is not { } store) return;
        long speed = 0;
        // IPv6 link-local zones and virtual adapters can carry non-NetworkInterface scope ids.
        // The wire protocol itself identifies the device; do not fail an authenticated connection
        // merely while trying to read an optional link-speed hint.
        try
        {
            if (tcp.Client.LocalEndPoint is IPEndPoint local && !IPAddress.IsLoopback(local.Address))
                speed = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local.Address)))
                    .Select(n => n.Speed).FirstOrDefault();
        }
        catch (NetworkInformationException) { }
        store.ConfigureLink(speed);
    }

    /// <summary>
    /// Serve one authenticated peripheral side channel for the current control session
    /// without blocking input or changing the accepting computer.
    /// </summary>
    private async Task ServeFilesAsync(SslStream stream, WireMessage hello, string fingerprint, CancellationToken handshake)
    {
        FileClipboardStore? store = options.FileClipboard;
        // Without a store, the method returns and the caller closes the connection.
        if (store is null) return;
        CancellationToken sessionToken;
        lock (gate)
        {
            PeerBinding? binding = bindings.Snapshot.Main;
            // The file channel is admitted only for the live server session whose id, bound main
            // id and pinned fingerprint all match.
            if (settings.SharingPaused || serverSession is null || serverSession.IsCancellationRequested ||
                serverSessionId != hello.SessionId || binding?.DeviceId != hello.DeviceId ||
                binding.Fingerprint != fingerprint)
                throw new InvalidDataException("文件通道身份无效。");
            sessionToken = serverSession.Token;
        }
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, stop.Token);
        // The zero wait turns away a second concurrent channel at once, with no reply, and the
        // caller then closes it.
        if (!await fileGate.WaitAsync(0, handshake)) return;
        try
        {
            await WireProtocol.WriteAsync(stream, new()
            {
                Kind = "FilesAccepted",
                DeviceId = settings.DeviceId,
                SessionId = hello.SessionId
            }, lifetime.Token);
            await FileChannel.ServeAsync(stream, store, lifetime.Token);
        }
        finally { fileGate.Release(); }
    }

    /// <summary>
    /// Keeps one file connection open to the secondary's control endpoint for the life of the
    /// control session, reconnecting 1.5 seconds after each listed failure.
    /// </summary>
    private async Task FileClientAsync(Guid id, Guid sessionId, IPEndPoint target, CancellationToken control)
    {
        FileClipboardStore store = options.FileClipboard!;
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(control, stop.Token);
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                using TcpClient tcp = new(AddressFamily.InterNetwork) { NoDelay = true };
                using CancellationTokenSource initial = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                initial.CancelAfter(TimeSpan.FromSeconds(4));
                // First throws when the peer's binding is gone; that exception is outside the
                // catch filter, so it ends this loop.
                PeerBinding pin = bindings.Snapshot.Peers.First(p => p.DeviceId == id);
                await tcp.ConnectAsync(target, initial.Token);
                ConfigureFileLink(tcp);
                using SslStream stream = new(tcp.GetStream(), false, (_, remote, _, _) =>
                    DeviceCredential.Matches(remote, id) && DeviceCredential.Fingerprint(remote) == pin.Fingerprint);
                await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "LanMousePlus",
                    ClientCertificates = [certificate],
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, initial.Token);
                // The request carries the control session id, so the server ties the channel to
                // that session.
                await WireProtocol.WriteAsync(stream, new()
                {
                    Kind = "Files",
                    DeviceId = settings.DeviceId,
                    Name = settings.DisplayName,
                    Role = settings.Role,
                    SessionId = sessionId
                }, initial.Token);
                WireMessage reply = await WireProtocol.ReadAsync(stream, initial.Token);
                // The reply must come from the expected device and echo the session id.
                if (reply.Kind != "FilesAccepted" || reply.DeviceId != id || reply.SessionId != sessionId)
                    throw new InvalidDataException("文件通道身份无效。");
                RecordDiagnostic(new("files", "file-channel-started") { PeerId = id, SessionId = sessionId });
                // Runs until the stream fails or the lifetime is cancelled.
                await FileChannel.SynchronizeAsync(stream, store, lifetime.Token);
            }
            catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or AuthenticationException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                RecordDiagnostic(new("files", "file-transfer-failed")
                {
                    ErrorType = error.GetType().Name,
                    Reason = lifetime.IsCancellationRequested ? "control-ended" : "client-transfer-interrupted"
                });
                // A cancelled lifetime means the control session ended; other failures show a
                // retry message.
                store.SetStatus(lifetime.IsCancellationRequested ? "文件连接已断开，未完成内容不会写入剪贴板" : "文件同步失败，正在重连：" + error.Message,
                    0, 0, false, FileTransferPhase.Error, null);
            }
            if (!lifetime.IsCancellationRequested)
            {
                try { await Task.Delay(1500, lifetime.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// Runs under connectGate, so it cannot interleave with an attempt that is installing a
    /// session.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await connectGate.WaitAsync(stop.Token);
        try
        {
            // Do not leave a previously selected peer to be retried on the next launch.
            bindings.Select(null);
            lock (gate)
            {
                // Cancelling ends the heartbeat, whose finally clears the remaining session fields
                // because this is still the current session.
                clientSession?.Cancel();
                connectedPeer = null; connectedName = null; status = "已断开连接";
                foreach (SeenPeer peer in peers.Values)
                    if (peer.State == PeerStatus.Connected) { peer.State = null; peer.Detail = ""; }
            }
        }
        finally { connectGate.Release(); }
        Notify();
    }

    /// <summary>
    /// Clear this computer's main binding and end the current server session.
    /// </summary>
    public async Task ClearMainBindingAsync()
    {
        // Clears the binding first, so a reconnecting main is refused unless it asks to join.
        await serverGate.WaitAsync(stop.Token);
        try
        {
            bindings.ClearMain();
            lock (gate)
            {
                // Ending the server session ends its heartbeat and the connection.
                serverSession?.Cancel();
                connectedName = null;
                status = "已解除绑定，等待主电脑选择本机";
            }
        }
        finally { serverGate.Release(); }
        Notify();
    }

    /// <summary>
    /// Each task gets a unique id from the interlocked counter and is removed by a continuation,
    /// whatever its outcome, so workers only holds running tasks.
    /// </summary>
    private void Track(Task task)
    {
        int id = Interlocked.Increment(ref workerId);
        workers[id] = task;
        _ = task.ContinueWith(_ => workers.TryRemove(id, out Task? _), TaskScheduler.Default);
    }

    /// <summary>
    /// Unknown ids still log a diagnostic but change no state.
    /// </summary>
    private void SetPeer(Guid id, PeerStatus state, string detail)
    {
        RecordDiagnostic(new("network", "peer-state") { PeerId = id, Reason = state.ToString() });
        lock (gate)
            if (peers.TryGetValue(id, out SeenPeer? peer))
            {
                peer.State = state;
                peer.Detail = detail;
            }
        Notify();
    }

    private void SetStatus(string text)
    {
        lock (gate) status = text;
        RecordDiagnostic(new("network", "status-changed") { Reason = text });
        Notify();
    }

    private void ReportError(Exception error)
    {
        // The inner message is appended when present, and left empty otherwise.
        LastDiagnostic = $"{error.GetType().Name}: {error.Message} {error.InnerException?.Message}";
        RecordDiagnostic(new("network", error is OperationCanceledException ? "timeout-or-cancel" : "operation-failed") { ErrorType = error.GetType().Name });
    }

    /// <summary>
    /// Snapshot takes gate, so this is called outside the lock; handlers run on the calling thread.
    /// </summary>
    private void Notify() => Changed?.Invoke(Snapshot);

    /// <summary>
    /// Maps common failures to user text; the address-in-use pattern comes before the general
    /// SocketException case so it is matched first.
    /// </summary>
    public static string ErrorMessage(Exception error) => error switch
    {
        SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse } => "连接端口被其他程序占用，请退出重复运行的软件后重试",
        SocketException => "网络连接失败，请检查副电脑和局域网；防火墙可能阻止连接",
        AuthenticationException => "设备身份验证失败，请检查已有绑定和系统时间",
        OperationCanceledException => "连接超时，正在等待恢复",
        _ => error.Message
    };

    /// <summary>
    /// Builds an immutable view under gate. An explicit state wins; otherwise the state is Offline
    /// after 8 seconds unseen, then Paused, then BoundElsewhere, then Available. Only Connecting,
    /// Connected and IdentityChanged survive the 8-second rule, so a Reconnecting peer last seen 10
    /// seconds ago shows as Offline.
    /// </summary>
    public NetworkSnapshot Snapshot
    {
        get
        {
            lock (gate)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                HashSet<Guid> remembered = bindings.Snapshot.Peers.Select(p => p.DeviceId).ToHashSet();
                PeerView[] snapshot = peers.Select(p =>
                    {
                        // A peer with no endpoints gets MinValue and therefore reads as offline.
                        DateTimeOffset lastSeen = p.Value.Endpoints.Values.DefaultIfEmpty(DateTimeOffset.MinValue).Max();
                        DiscoveryPacket advertisement = p.Value.Advertisement;
                        PeerStatus state = p.Value.State ?? (now - lastSeen > TimeSpan.FromSeconds(8) ? PeerStatus.Offline :
                            advertisement.Paused ? PeerStatus.Paused : advertisement.BoundMain is { } m && m != settings.DeviceId ? PeerStatus.BoundElsewhere : PeerStatus.Available);
                        if (state is not (PeerStatus.Connecting or PeerStatus.Connected or PeerStatus.IdentityChanged) &&
                            now - lastSeen > TimeSpan.FromSeconds(8))
                            state = PeerStatus.Offline;
                        // Addresses are made distinct because several ports can share one address.
                        return new PeerView(p.Key, advertisement.Name, [.. p.Value.Endpoints.Keys.Select(e => e.Address.ToString()).Distinct()],
                            state, p.Value.Detail, lastSeen) { Remembered = remembered.Contains(p.Key) };
                    })
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id).ToArray();
                return new(status, connectedName, bindings.Snapshot.Main?.Name, snapshot);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        // The first call stores the stop task; later calls return the same task, so stopping
        // happens once.
        lock (gate) return new(disposal ??= StopAsync());
    }

    private async Task StopAsync()
    {
        // Cancelling first lets loops see the stop. Disposing the socket and stopping the
        // listeners unblocks pending receive and accept calls.
        stop.Cancel();
        Volatile.Read(in inputOutbox)?.Finish();
        discoverySocket?.Dispose();
        foreach (TcpListener listener in listeners) listener.Stop();
        // Waits up to 6 seconds for loops and tracked workers; a timeout or fault is reported
        // rather than thrown.
        try { await Task.WhenAll(loops.Concat(workers.Values)).WaitAsync(TimeSpan.FromSeconds(6)); }
        catch (Exception error) { ReportError(error); }
        certificate.Dispose();
        stop.Dispose();
    }

    /// <summary>Ask a paired peer for metadata-only hits.</summary>
    public async Task<FileSearchReply> SearchRemoteAsync(FileSearchQuery query, CancellationToken token)
    {
        // The query is validated locally before any connection is made.
        query.Validate();
        WireMessage reply = await UtilityRequestAsync(new()
        {
            Kind = "Search",
            Search = query
        }, token);
        // A reply without search results is turned into an IOException.
        return reply.SearchReply ?? throw new IOException("副电脑没有返回搜索结果。");
    }

    public async Task RevealRemoteAsync(string resultToken, CancellationToken token)
    {
        // The token must be 32 hex digits, matching the length the serving side checks.
        if (resultToken is not { Length: 32 } || !resultToken.All(Uri.IsHexDigit))
            throw new ArgumentException("查找结果已失效，请重新搜索。");
        _ = await UtilityRequestAsync(new() { Kind = "Reveal", ResultToken = resultToken }, token);
    }

    /// <summary>
    /// Copies the current client session under gate, then opens a new TLS connection to the same
    /// endpoint with the pinned fingerprint. It sends the request stamped with the session id and
    /// expects the request kind plus Result in reply, all within 20 seconds.
    /// </summary>
    private async Task<WireMessage> UtilityRequestAsync(WireMessage request, CancellationToken token)
    {
        Guid id;
        IPEndPoint? endpoint;
        Guid sessionId;
        CancellationToken sessionToken;
        lock (gate)
        {
            // Refuses unless a live client session with utility support and a known endpoint
            // exists.
            if (!supportsUtilities || connectedPeer is not { } connected || clientEndpoint is null ||
                clientSession is null || clientSession.IsCancellationRequested)
                throw new IOException("副电脑未连接或版本尚未支持文件查找，请在两端升级。");
            id = connected; endpoint = clientEndpoint; sessionId = clientSessionId; sessionToken = clientSession.Token;
        }
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token, sessionToken, stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // Single requires exactly one saved binding for the connected peer.
        PeerBinding pin = bindings.Snapshot.Peers.Single(p => p.DeviceId == id);
        using TcpClient tcp = new(AddressFamily.InterNetwork) { NoDelay = true };
        await tcp.ConnectAsync(endpoint, timeout.Token);
        using SslStream stream = new(tcp.GetStream(), false, (_, remote, _, _) =>
            DeviceCredential.Matches(remote, id) && DeviceCredential.Fingerprint(remote) == pin.Fingerprint);
        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = $"LanMousePlus-{id:N}",
            ClientCertificates = [certificate],
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, timeout.Token);
        await WireProtocol.WriteAsync(stream, request with
        {
            DeviceId = settings.DeviceId,
            Name = settings.DisplayName,
            Role = settings.Role,
            SessionId = sessionId
        }, timeout.Token);
        WireMessage reply = await WireProtocol.ReadAsync(stream, timeout.Token);
        // For example, a Search request must be answered by SearchResult from the same device and
        // session.
        if (reply.Version != 1 || reply.SessionId != sessionId || reply.DeviceId != id ||
            reply.Kind != request.Kind + "Result")
            throw new InvalidDataException("副电脑查找响应无效。");
        // Busy means another search is running on the peer; any other code is treated as an
        // expired result.
        if (reply.Code.Length != 0)
            throw new IOException(reply.Code == "Busy" ? "副电脑正在搜索，请稍后重试。" : "查找结果已失效或文件已移动，请重新搜索。");
        return reply;
    }

    /// <summary>
    /// Answers a Search or Reveal request from the bound main during its live session; the
    /// 18-second budget stays below the client's 20.
    /// </summary>
    private async Task ServeUtilityAsync(SslStream stream, WireMessage request, string fingerprint, CancellationToken handshake)
    {
        CancellationToken sessionToken;
        lock (gate)
        {
            PeerBinding? binding = bindings.Snapshot.Main;
            if (settings.SharingPaused || serverSession is null || serverSession.IsCancellationRequested ||
                serverSessionId != request.SessionId || binding?.DeviceId != request.DeviceId ||
                binding.Fingerprint != fingerprint || options.SearchFiles is null)
                throw new InvalidDataException("文件查找需要当前已绑定的控制会话。");
            sessionToken = serverSession.Token;
        }
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(18));
        WireMessage response = new()
        {
            Kind = request.Kind + "Result",
            DeviceId = settings.DeviceId,
            SessionId = request.SessionId
        };
        // Reveal does not take utilityGate, so it can run while a search is in progress.
        if (request.Kind == "Reveal")
        {
            // The reveal ticket is scoped to the authenticated control session.
            timeout.Token.ThrowIfCancellationRequested();
            // The reply becomes Expired when the token is malformed, unknown, or from another
            // session, or when the reveal callback does not return true.
            if (request.ResultToken is not { Length: 32 } ||
                !revealTickets.TryGetValue(request.ResultToken, out (Guid Session, string Path) ticket) ||
                ticket.Session != request.SessionId || options.RevealFile?.Invoke(ticket.Path) != true)
                response = response with { Code = "Expired" };
            await WireProtocol.WriteAsync(stream, response, timeout.Token);
            return;
        }
        // Only one search may be active at a time.
        if (!await utilityGate.WaitAsync(0, handshake))
        {
            await WireProtocol.WriteAsync(stream, response with { Code = "Busy" }, handshake);
            return;
        }
        try
        {
            if (request.Kind == "Search")
            {
                // A missing or invalid query ends the connection with an error.
                FileSearchQuery query = request.Search?.Validate() ?? throw new InvalidDataException("搜索条件无效。");
                FileSearchReply result = await options.SearchFiles!(query, timeout.Token);
                // At most 40 hits are sent. Hits are then trimmed from the end until the
                // serialized reply fits one wire frame, possibly down to zero.
                FileSearchHit[] hits = [.. result.Hits.Take(40)];
                // For example, 55 hits are first cut to 40. If those 40 still serialize past
                // MaxBytes, hits are dropped one at a time, perhaps down to 37.
                while (hits.Length > 0 && JsonSerializer.SerializeToUtf8Bytes(response with { SearchReply = result with { Hits = hits } }).Length > WireProtocol.MaxBytes)
                    Array.Resize(ref hits, hits.Length - 1);
                // Checked before the tickets change, so a search that timed out leaves the
                // previous tickets in place.
                timeout.Token.ThrowIfCancellationRequested();
                // Replacing all tickets makes only the hits actually sent revealable.
                revealTickets.Clear();
                foreach (FileSearchHit hit in hits) revealTickets[hit.Token] = (request.SessionId, hit.Path);
                response = response with { SearchReply = result with { Hits = hits } };
            }
            await WireProtocol.WriteAsync(stream, response, timeout.Token);
        }
        finally { utilityGate.Release(); }
    }

    /// <summary>
    /// Mutable record of one peer, accessed only under gate.
    /// </summary>
    private sealed class SeenPeer(DiscoveryPacket advertisement)
    {
        public DiscoveryPacket Advertisement = advertisement;
        /// <summary>
        /// Maps each endpoint to the time it was last seen; seeded endpoints start at MinValue.
        /// </summary>
        public readonly Dictionary<IPEndPoint, DateTimeOffset> Endpoints = new();
        /// <summary>
        /// Null means Snapshot derives the state from the advertisement and the last-seen time.
        /// </summary>
        public PeerStatus? State;
        public string Detail = "";
    }
}
