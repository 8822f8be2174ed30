/*
 * Runs the app from the notification area: it owns the tray icon and menu, one main window whose
 * pages are built on demand, the network node, and the input capture engine that shares keyboard
 * and mouse. Background callbacks reach the UI thread through Post, which queues work on a hidden
 * dispatcher control. RestartNetwork replaces the node behind a semaphore and a revision counter,
 * and each node snapshot flows into ApplySnapshot. ApplySnapshot refreshes the tray and the
 * devices page and calls CheckSharing, which starts or stops capture. A 100 ms timer drives the
 * periodic work. Shutdown sets exiting first, then StopNetwork disposes the node in the background
 * and publishes that work as ShutdownCompletion.
 */
using System.Net.NetworkInformation;
using Velopack;
using LanMouse.Core;
using LanMouse.Network;
using Microsoft.Win32;

namespace LanMouse.App;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly SettingsStore store;
    private readonly DiagnosticLog diagnostics;
    private readonly StartupRegistration startup;
    /// <summary>
    /// Hidden control used only as a marshalling target. Its handle is created in the constructor,
    /// so BeginInvoke from thread-pool callbacks lands on the UI thread.
    /// </summary>
    private readonly Control dispatcher = new();
    private readonly Icon activeIcon = TrayArtwork.Create(false);
    private readonly Icon pausedIcon = TrayArtwork.Create(true);
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu;
    private readonly ToolStripMenuItem pauseItem;
    private DiagnosticsForm? diagnosticsWindow;
    private DeviceSettings? settings;
    private SettingsForm? setupWindow;
    private MainWindow? mainWindow;
    private SettingsForm? settingsPage;
    private AiSettingsForm? aiPage;
    private Control? layoutPage;
    private PagePlaceholder? transfersPlaceholder;
    /// <summary>
    /// Admits one node build or teardown at a time. RestartNetwork and StopNetwork both wait on it
    /// before touching node.
    /// </summary>
    private readonly SemaphoreSlim networkGate = new(1);
    /// <summary>
    /// Cancelled once, by StopNetwork. Restart tasks check it so that no node is published after
    /// shutdown has begun.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private bool exiting;
    private readonly bool recovered;
    private readonly bool enableNetwork;
    private readonly NetworkOptions? networkOptions;
    private LanNode? node;
    private DevicesForm? devices;
    /// <summary>
    /// Generation counter. Every RestartNetwork and StopNetwork increments it, and node callbacks
    /// compare their captured value so that stale generations are ignored.
    /// </summary>
    private long networkRevision;
    /// <summary>
    /// Placeholder snapshot shown until the first real node snapshot arrives.
    /// </summary>
    private NetworkSnapshot snapshot = new("正在启动连接", null, null, Array.Empty<PeerView>());
    /// <summary>
    /// True only with networking enabled and no injected options. It gates the file clipboard,
    /// input capture, scheduled updates, the firewall offer and peer power handling.
    /// </summary>
    private readonly bool nativeCapture;
    private DisplayCatalog? catalog;
    private InputStateTracker? receiver;
    private InputCaptureEngine? capture;
    /// <summary>
    /// Guarantees at most one pending continuation on captureStopped, however often CheckSharing
    /// runs while an old engine is still stopping.
    /// </summary>
    private bool captureResumePending;
    private FileClipboardStore? fileClipboard;
    private FileClipboardBridge? clipboardBridge;
    private FileTransferForm? transfersWindow;
    private FileTransferNotice? transferNotice;
    /// <summary>
    /// Accumulates the Stopped tasks of every disposed engine, so a new engine and shutdown can
    /// both wait for all of them.
    /// </summary>
    private Task captureStopped = Task.CompletedTask;
    private ToolStripMenuItem? filesItem;
    /// <summary>
    /// Topology versions that the running engine was built for. CheckSharing keeps the engine only
    /// while both still match.
    /// </summary>
    private string captureLocalVersion = "";
    private string captureRemoteVersion = "";
    /// <summary>
    /// Last remote topology version seen. An empty value means none has been seen yet, so the first
    /// report does not start a settle delay.
    /// </summary>
    private string observedRemoteVersion = "";
    private string sharingStatus = "";
    private readonly FileSearchService fileFinder = new();
    private readonly AiConfigurationStore aiConfiguration;
    private FileSearchForm? searchWindow;
    private readonly AppUpdater updater;
    private readonly UpdateSchedule? updateSchedule;
    private readonly System.Windows.Forms.Timer maintenance = new() { Interval = 100 };
    private readonly UpdateRestartGate restartGate = new(3_000);
    private readonly ToolStripMenuItem updateItem;
    private UpdateForm? updateWindow;
    /// <summary>
    /// Update version the person has already seen or dismissed. The background check does not
    /// reopen the update page for this version.
    /// </summary>
    private string? dismissedUpdate;
    /// <summary>
    /// Earliest tick for the firewall offer, five seconds after construction.
    /// </summary>
    private readonly long firewallAskAt = Environment.TickCount64 + 5_000;
    private bool firewallAsked;
    private CancellationTokenSource? updateDownload;
    /// <summary>
    /// These timestamps start far in the past so the first elapsed-time tests behave as if nothing
    /// happened recently. For example, at tick 3,000, now minus lastPeerInput is 103,000, which is
    /// not below 5,000, so a secondary is not reported as busy.
    /// </summary>
    private long lastPeerInput = -100_000;
    private long lastPeerActivity = -100_000;
    private long lastPowerRequest = -100_000;
    /// <summary>
    /// The capture engine may not start before this tick. It is pushed 1.5 s ahead whenever either
    /// side's screen topology changes.
    /// </summary>
    private long displaySettlesAt;
    private long lastRecoveryCheck = -100_000;
    /// <summary>
    /// Stays at MaxValue, which disables the cache sweep, unless the file clipboard exists and
    /// schedules the first run.
    /// </summary>
    private long nextCacheSweep = long.MaxValue;
    /// <summary>
    /// Set to 1 while a sweep runs on the thread pool and back to 0 when it finishes, so sweeps
    /// never overlap.
    /// </summary>
    private int cacheSweepRunning;

    /// <summary>
    /// Builds the menu, the optional file-clipboard pieces, the updater and the tray icon. It then
    /// starts the timer and, when networking is enabled, the display catalog and the first network
    /// node.
    /// </summary>
    public TrayApplicationContext(
        SettingsStore store,
        SettingsLoadResult loaded,
        bool enableNetwork = true,
        NetworkOptions? networkOptions = null,
        StartupRegistration? startupRegistration = null)
    {
        this.store = store;
        aiConfiguration = new(store.DirectoryPath);
        diagnostics = new(store.DirectoryPath);
        // The default registration writes under the Windows Run key path for the current process
        // executable.
        startup = startupRegistration ?? new(Environment.ProcessPath, @"Software\Microsoft\Windows\CurrentVersion\Run");
        diagnostics.Record(new("application", "started") { DeviceId = loaded.Settings?.DeviceId, Reason = ProductIdentity.Version });
        this.enableNetwork = enableNetwork;
        this.networkOptions = networkOptions;
        nativeCapture = enableNetwork && networkOptions is null;
        settings = loaded.Settings;
        recovered = loaded.RecoveredFromBackup;
        // Reading Handle forces the window handle to be created on this UI thread. Without it,
        // IsHandleCreated stays false and Post would silently drop every action.
        _ = dispatcher.Handle;
        menu = new ContextMenuStrip();
        AppTheme.StyleMenu(menu);
        var openItem = new ToolStripMenuItem($"打开{ProductIdentity.Name}（查找文件）", null, (_, _) => ShowMain(MainPage.Search)) { Name = "OpenMainWindow" };
        openItem.Font = new Font(openItem.Font, FontStyle.Bold);
        menu.Items.Add(openItem);
        menu.Items.Add("设备与连接…", null, (_, _) => ShowMain(MainPage.Devices));
        menu.Items.Add("屏幕位置…", null, (_, _) => ShowMain(MainPage.Layout));
        menu.Items.Add("电脑设置…", null, (_, _) => ShowMain(MainPage.Settings));
        menu.Items.Add("诊断与日志…", null, (_, _) => ShowMain(MainPage.Diagnostics));
        if (nativeCapture)
        {
            fileClipboard = new(store.DirectoryPath, diagnostics);
            // The first cache sweep waits for the janitor's startup delay. After that, each sweep
            // schedules the next one.
            nextCacheSweep = Environment.TickCount64 + (long)TransferCacheJanitor.StartupDelay.TotalMilliseconds;
            transferNotice = new(fileClipboard, () => ShowMain(MainPage.Files));
            clipboardBridge = new(
                fileClipboard,
                Post,
                () => settings is not null && !settings.SharingPaused);
            filesItem = new("文件复制与粘贴…", null, (_, _) => ShowMain(MainPage.Files));
            menu.Items.Add(filesItem);
            // The status can change off the UI thread, so the menu text and the balloon are
            // updated through Post.
            fileClipboard.StatusChanged += value => Post(() =>
            {
                // Long statuses are shortened for the menu. A 50-character text shows its first 42
                // characters followed by an ellipsis.
                filesItem.Text = "文件：" + (value.Text.Length > 42 ? value.Text[..42] + "…" : value.Text);
                // Only a status with this exact ordinal prefix and suffix raises a balloon. Every
                // other status just updates the menu text.
                if (value.Text.StartsWith("已接收", StringComparison.Ordinal) && value.Text.EndsWith("可以粘贴", StringComparison.Ordinal))
                {
                    // The null-conditional covers a status that arrives before tray is assigned
                    // further down the constructor.
                    tray?.ShowBalloonTip(3000, "文件已同步", value.Text, ToolTipIcon.Info);
                }
            });
        }
        pauseItem = new ToolStripMenuItem("暂停共享", null, (_, _) => TogglePaused());
        menu.Items.Add(pauseItem);
        updater = new(store.DirectoryPath);
        // Updater state changes may come from background work, so rendering is posted to the UI
        // thread.
        updater.Changed += state => Post(() => RenderUpdate(state));
        updateItem = new ToolStripMenuItem("检查更新…", null, (_, _) => ShowUpdates(true)) { Name = "CheckForUpdates" };
        menu.Items.Add(updateItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => ExitThread());
        // Schedule only; the first check waits until the schedule reports it due.
        if (nativeCapture) updateSchedule = new(Environment.TickCount64);
        tray = new NotifyIcon { Icon = activeIcon, ContextMenuStrip = menu, Visible = true };
        // Only the left button opens the search page. The right button is left to the context
        // menu.
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) TrayLeftClick(); };
        maintenance.Tick += (_, _) =>
        {
            long now = Environment.TickCount64;
            // The cache sweep runs on its own interval and stays off the UI thread.
            var files = fileClipboard;
            // Exchange returns the previous flag value. A result of 1 means a sweep is still
            // running, and this tick skips it.
            if (files is not null && now >= nextCacheSweep && Interlocked.Exchange(ref cacheSweepRunning, 1) == 0)
            {
                // The next run is scheduled before the sweep starts, so a slow or failing sweep
                // still keeps the fixed interval.
                nextCacheSweep = now + (long)TransferCacheJanitor.Interval.TotalMilliseconds;
                _ = Task.Run(() =>
                {
                    try
                    {
                        files.CleanupExpiredBatches();
                    }
                    catch (Exception error) when (
                        error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                    {
                        // A locked/deleted cache directory is retried on the
                        // next interval and must never interrupt pairing.
                    }
                    finally
                    {
                        // Clearing the flag in finally re-arms the sweep even when cleanup threw.
                        Volatile.Write(ref cacheSweepRunning, 0);
                    }
                });
            }
            // TakeDue is asked on every tick. The check itself runs unawaited, so the timer tick
            // never blocks on the network.
            if (updateSchedule?.TakeDue(now) == true) AutoCheckUpdatesAsync();
            // One-time Windows Firewall offer, a few seconds in, only if the
            // person has not left the settings form open (handled then, later).
            if (!firewallAsked && nativeCapture && settings is not null
                && setupWindow is not { Visible: true } && now >= firewallAskAt)
                OfferFirewall();
            // While a restart is deferred, each tick re-evaluates the busy reason. The gate
            // decides when to apply, and the open update page is redrawn only when the reason text
            // changes.
            if (restartGate.Waiting)
            {
                string? reason = UpdateBusyReason(now);
                if (restartGate.Evaluate(reason, now)) ApplyUpdateNow();
                else if (updateWindow is { Visible: true } && reason != restartGate.LastReason) RenderUpdate(updater.State);
            }
            // Throttled to one CheckSharing per second, only while no engine exists and the
            // display has settled.
            if (nativeCapture && capture is null && now >= displaySettlesAt
                && now - lastRecoveryCheck >= 1_000)
            {
                lastRecoveryCheck = now;
                // Retry after display/peer restarts even when the runtime signal
                // was missed; topology+peer gates prevent tight-loop restarts.
                CheckSharing();
            }
            // While a main has shown activity within the last 6 s, a secondary asks PeerPower to
            // stay available, at most once every 2 s.
            if (nativeCapture && settings is { Role: ComputerRole.Secondary, SharingPaused: false, WakePeerWhenActive: true }
                && now - lastPeerActivity < 6_000 && now - lastPowerRequest >= 2_000)
            {
                lastPowerRequest = now;
                // Keep a deliberately sleeping NIC reachable while main scans or
                // rides out brief wireless packet loss.  This is display-free.
                PeerPower.KeepAvailable();
            }
        };
        maintenance.Start();
        UpdateTray();
        // Deferred with BeginInvoke so the setup window opens after the message loop starts.
        // Missing or backup-recovered settings both require it.
        if (settings is null || recovered) dispatcher.BeginInvoke(ShowSettings);
        if (enableNetwork)
        {
            EnsureCatalog();
            // Both handlers are removed again in StopNetwork.
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
            SystemEvents.PowerModeChanged += PowerModeChanged;
            RestartNetwork();
        }
    }

    /// <summary>
    /// Completed until StopNetwork replaces it with the background task that disposes the node and
    /// the diagnostic log.
    /// </summary>
    internal Task ShutdownCompletion { get; private set; } = Task.CompletedTask;

    internal UpdateForm? UpdateWindow => updateWindow;
    internal ToolStripMenuItem UpdateMenuItem => updateItem;
    internal AppUpdater Updater => updater;
    internal SettingsForm? SetupWindow => setupWindow;

    internal void TrayLeftClick() => ShowMain(MainPage.Search);

    internal bool TrayVisible => tray.Visible;
    internal ContextMenuStrip TrayMenu => menu;
    internal MainWindow? MainWindow => mainWindow;
    internal SettingsForm? SettingsPage => settingsPage;
    internal DevicesForm? DevicesWindow => devices;
    internal FileSearchForm? SearchPage => searchWindow;

    /// <summary>
    /// Without saved settings, every page request falls back to the setup flow. Otherwise the page
    /// is built, shown, and given keyboard focus if it is the search page.
    /// </summary>
    internal void ShowMain(MainPage page, bool activate = true)
    {
        if (exiting) return;
        if (settings is null)
        {
            ShowSettings();
            return;
        }
        var window = EnsureMainWindow();
        Navigate(page);
        window.ShowWindow(activate);
        if (activate && page == MainPage.Search) searchWindow?.FocusQuery();
    }

    /// <summary>
    /// Reuses the window until it is disposed. Event handlers are attached once per window
    /// instance, and the status bar is filled right away.
    /// </summary>
    private MainWindow EnsureMainWindow()
    {
        if (mainWindow is { IsDisposed: false } existing) return existing;
        var window = mainWindow = new MainWindow();
        window.NavigationRequested += Navigate;
        window.PauseRequested += TogglePaused;
        UpdateMainStatus();
        return window;
    }

    /// <summary>
    /// The default arm builds the update page, so MainPage.About and any value not listed here all
    /// land there.
    /// </summary>
    private void Navigate(MainPage page)
    {
        if (exiting || settings is null) return;
        var window = EnsureMainWindow();
        Control content = page switch
        {
            MainPage.Search => SearchView(),
            MainPage.Devices => DevicesView(),
            MainPage.Layout => LayoutView(),
            MainPage.Files => FilesView(),
            MainPage.Settings => SettingsView(),
            MainPage.Ai => AiView(),
            MainPage.Diagnostics => DiagnosticsView(),
            _ => UpdateView(),
        };
        window.ShowPage(page, content);
        if (page == MainPage.Search && window.Visible) searchWindow?.FocusQuery();
    }

    /// <summary>
    /// Created once and embedded into the main window's content host. The node is passed as a
    /// function so each search reads whichever node is current at that moment.
    /// </summary>
    private Control SearchView()
    {
        if (searchWindow is null || searchWindow.IsDisposed)
        {
            searchWindow = new(fileFinder, () => node, aiConfiguration, settings!.DisplayName);
            searchWindow.AiSettingsRequested += () => Navigate(MainPage.Ai);
            searchWindow.EmbedInto(mainWindow!.ContentHost);
        }
        searchWindow.LocalName = settings!.DisplayName;
        searchWindow.RefreshAiState();
        return searchWindow;
    }

    /// <summary>
    /// Handlers are wired only when the page is created. Settings, the snapshot and any non-empty
    /// sharing status are pushed on every visit so the page never shows stale state.
    /// </summary>
    private Control DevicesView()
    {
        if (devices is null || devices.IsDisposed)
        {
            devices = new(settings!);
            devices.SettingsRequested += () => Navigate(MainPage.Settings);
            devices.FilesRequested += () => Navigate(MainPage.Files);
            devices.RefreshRequested += () => RunNetworkAction(node => node.RefreshAsync());
            devices.ConnectRequested += id => RunNetworkAction(async node => await node.ConnectAsync(id));
            devices.AddressRequested += address => RunNetworkAction(async node => await node.ConnectAddressAsync(address));
            devices.LayoutRequested += () => Navigate(MainPage.Layout);
            devices.DiagnosticsRequested += () => Navigate(MainPage.Diagnostics);
            devices.DisconnectRequested += () => RunNetworkAction(node => node.DisconnectAsync());
            devices.UnbindRequested += () => RunNetworkAction(node => node.ClearMainBindingAsync());
            devices.EmbedInto(mainWindow!.ContentHost);
        }
        devices.UpdateSettings(settings!);
        devices.UpdateSnapshot(snapshot);
        if (sharingStatus.Length != 0) devices.SetSharingStatus(sharingStatus);
        return devices;
    }

    /// <summary>
    /// Captures the node at the moment of the click and runs the action on the thread pool.
    /// Cancellation is silent, and a failure is shown only if that same node is still current, so
    /// errors from a node that a restart replaced are dropped.
    /// </summary>
    private void RunNetworkAction(Func<LanNode, Task> action)
    {
        var current = node;
        if (current is null)
        {
            devices?.ShowError("连接组件尚未就绪，请稍后重试");
            return;
        }
        _ = Task.Run(async () =>
        {
            try { await action(current); }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                Post(() =>
                {
                    if (ReferenceEquals(node, current))
                        devices?.ShowError(LanNode.ErrorMessage(error));
                });
            }
        });
    }

    /// <summary>
    /// The address-change event arrives on a system thread, so the restart is posted to the UI
    /// thread.
    /// </summary>
    private void NetworkAddressChanged(object? sender, EventArgs e) => Post(RestartNetwork);

    /// <summary>
    /// Only a resume matters. The display catalog is re-read before the network restarts, so the
    /// new node publishes the current topology.
    /// </summary>
    private void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            Post(() =>
            {
                catalog?.RefreshNow();
                RestartNetwork();
            });
    }

    /// <summary>
    /// Kept in a field so a devices page created later still receives the last status.
    /// </summary>
    private void SetSharingStatus(string text)
    {
        sharingStatus = text;
        devices?.SetSharingStatus(text);
    }

    /// <summary>
    /// Called from network callbacks. lastPeerInput is always stamped because UpdateBusyReason
    /// reads it. The one-off multicast fires only when activity resumes after at least 10 s of
    /// quiet: for calls at 0, 4,000 and 12,000 ms, only the first sends, because each call moves
    /// lastPeerActivity forward.
    /// </summary>
    private void PeerIsActive()
    {
        Post(() =>
        {
            lastPeerInput = Environment.TickCount64;
            if (settings is not { Role: ComputerRole.Secondary, SharingPaused: false, WakePeerWhenActive: true }) return;
            long now = Environment.TickCount64;
            bool refresh = now - lastPeerActivity >= 10_000;
            lastPeerActivity = now;
            if (!refresh) return;
            // UDP multicast briefly lifts Windows out of modern-standby networking;
            // run it off the capture callback and do not collide with discovery.
            Task.Run(() => PeerPower.KeepAvailable(mainOnly: true));
        });
    }

    /// <summary>
    /// Rebuilt on every visit. The previous page is disposed through Post, after the new one is
    /// embedded and the current message has finished.
    /// </summary>
    private Control DiagnosticsView()
    {
        var previous = diagnosticsWindow;
        diagnosticsWindow = new(diagnostics, CaptureDiagnosticSnapshot);
        diagnosticsWindow.EmbedInto(mainWindow!.ContentHost);
        if (previous is not null) Post(previous.Dispose);
        return diagnosticsWindow;
    }

    /// <summary>
    /// Without a file clipboard (test or isolated runs), a single placeholder is created lazily and
    /// reused.
    /// </summary>
    private Control FilesView()
    {
        if (fileClipboard is null)
        {
            return transfersPlaceholder ??= new(
                "FilesUnavailable",
                "文件复制与粘贴",
                "当前是测试或隔离运行，文件复制未启用。");
        }
        if (transfersWindow is null || transfersWindow.IsDisposed)
        {
            transfersWindow = new(
                fileClipboard,
                () => clipboardBridge?.RestoreReceived() == true);
            transfersWindow.EmbedInto(mainWindow!.ContentHost);
        }
        return transfersWindow;
    }

    /// <summary>
    /// Rebuilt on every visit so it loads the stored configuration again. Saving refreshes the AI
    /// state of the search page.
    /// </summary>
    private Control AiView()
    {
        var previous = aiPage;
        aiPage = new(aiConfiguration);
        aiPage.Saved += () => searchWindow?.RefreshAiState();
        aiPage.EmbedInto(mainWindow!.ContentHost);
        if (previous is not null) Post(previous.Dispose);
        return aiPage;
    }

    /// <summary>
    /// A layout that fails to load is recorded and the snapshot is taken without one. settings is
    /// non-null here because Navigate refuses to build pages without it.
    /// </summary>
    private DiagnosticSnapshot CaptureDiagnosticSnapshot()
    {
        ScreenLayout? layout = null;
        try { layout = new LayoutStore(store.DirectoryPath).Load(); }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException)
        {
            diagnostics.Record(new("layout", "load-failed") { ErrorType = error.GetType().Name });
        }
        return new(settings!, snapshot, catalog?.Get(), node?.RemoteTopology, layout);
    }

    /// <summary>
    /// Idempotent. It does nothing once a catalog exists, before settings exist, or with networking
    /// disabled. The receiver created here injects input that arrives from the main.
    /// </summary>
    private void EnsureCatalog()
    {
        if (catalog is not null || settings is null || !enableNetwork) return;
        catalog = new(settings.DeviceId);
        receiver = new(NativeInput.Inject, catalog.Get, NativeInput.AlreadyPressed, diagnostics);
        // The change event disposes the engine at once on the raising thread. The UI thread then
        // clears the field, tracks its Stopped task, and sets the 1.5 s settle window that
        // CheckSharing waits out.
        catalog.Changed += () =>
        {
            diagnostics.Record(new("display", "local-topology-changed")
            {
                DeviceId = settings.DeviceId,
                TopologyVersion = catalog.Get().Version,
            });
            capture?.Dispose();
            Post(() =>
            {
                StopCapture();
                displaySettlesAt = Environment.TickCount64 + 1_500;
                SetSharingStatus("屏幕信息变化，正在沿用原布局恢复共享…");
            });
        };
    }

    /// <summary>
    /// The field is cleared before disposing, so code that runs meanwhile already sees no engine.
    /// Stopping engines A and then B leaves captureStopped as WhenAll(WhenAll(earlier, A.Stopped),
    /// B.Stopped).
    /// </summary>
    private void StopCapture()
    {
        var current = capture;
        capture = null;
        if (current is null) return;
        current.Dispose();
        captureStopped = Task.WhenAll(captureStopped, current.Stopped);
    }

    /// <summary>
    /// Only a main computer with native capture drives sharing. Every call either keeps the
    /// matching engine, stops it, defers, or builds a new one from the stored layout.
    /// </summary>
    private void CheckSharing()
    {
        if (!nativeCapture || settings is null || settings.Role != ComputerRole.Main) return;
        var currentNode = node;
        var remote = currentNode?.RemoteTopology;
        var local = catalog?.Get();
        // A fresh main session starts sharing without forcing the person to open
        // the layout page first.
        if (currentNode is null || !currentNode.CanSendInput || remote is null || local is null || settings.SharingPaused)
        {
            StopCapture();
            SetSharingStatus(settings.SharingPaused ? "共享已暂停" : "正在等待副电脑连接；原布局和绑定已保留");
            return;
        }
        // The peer may return from sleep with a newly read monitor layout. Do
        // not start until both ends have the same stable topology; stale remote
        // values then cannot receive main-local coordinates.
        if (observedRemoteVersion.Length != 0 && observedRemoteVersion != remote.Version)
            displaySettlesAt = Environment.TickCount64 + 1_500;
        observedRemoteVersion = remote.Version;
        if (Environment.TickCount64 < displaySettlesAt)
        {
            StopCapture();
            return;
        }
        // The running engine already matches both topologies, so nothing is rebuilt.
        if (capture is not null && captureLocalVersion == local.Version && captureRemoteVersion == remote.Version) return;
        StopCapture();
        // A superseded engine may still be stopping. Retry once it has finished;
        // never overlap it with a new engine.
        if (!captureStopped.IsCompleted)
        {
            if (!captureResumePending)
            {
                captureResumePending = true;
                _ = captureStopped.ContinueWith(_ => Post(() =>
                {
                    captureResumePending = false;
                    CheckSharing();
                }), TaskScheduler.Default);
            }
            return;
        }
        try
        {
            var layout = new LayoutStore(store.DirectoryPath)
                .LoadCompatible(local, remote, out bool adjusted);
            // Without a compatible layout the person has to arrange the screens;
            // an adjusted layout is used, and the layout page is opened.
            if (layout is null)
            {
                // With either side reporting zero displays, the status says it is waiting for
                // screens. Otherwise the person is asked to arrange the screens and save.
                SetSharingStatus(local.Displays.Length == 0 || remote.Displays.Length == 0
                    ? "正在等待屏幕信息稳定，原布局已保留"
                    : "请打开屏幕位置，排列两端屏幕并保存后启用键鼠共享");
                return;
            }
            if (adjusted)
            {
                diagnostics.Record(new("layout", "auto-recovered")
                {
                    DeviceId = settings.DeviceId,
                    TopologyVersion = local.Version,
                    Reason = LayoutRecovery.RearrangeNotice,
                });
                SetSharingStatus(LayoutRecovery.RearrangeNotice);
                // Opening the layout page lets the person check the automatically adjusted
                // arrangement while sharing starts with it.
                ShowMain(MainPage.Layout);
            }
            // Validation comes before the engine is built. An exception of the types caught below
            // leaves capture null and only changes the status text.
            layout.Validate(local, remote);
            // 27u is the Esc key code: Ctrl+Alt+Esc hands control back to this computer.
            var engine = new InputCaptureEngine(currentNode, catalog!, layout, remote, 27u);
            capture = engine;
            captureLocalVersion = local.Version;
            captureRemoteVersion = remote.Version;
            // Status and readiness callbacks from an engine that has since been replaced are
            // ignored by the reference check.
            engine.Status += text => Post(() =>
            {
                if (ReferenceEquals(capture, engine)) SetSharingStatus(text);
            });
            engine.Ready.ContinueWith(task => Post(() =>
            {
                if (!ReferenceEquals(capture, engine)) return;
                if (task.IsFaulted) SetSharingStatus(task.Exception.GetBaseException().Message);
                else if (task.IsCompletedSuccessfully) SetSharingStatus("键鼠共享已就绪 · Ctrl+Alt+Esc返回本机");
            }), TaskScheduler.Default);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            SetSharingStatus("原布局已保留，暂未恢复跨屏：" + error.Message);
        }
    }

    /// <summary>
    /// Rebuilt on every visit so it reflects current topologies. The old page is disposed through
    /// Post after the swap.
    /// </summary>
    private Control LayoutView()
    {
        var previous = layoutPage;
        layoutPage = BuildLayoutView();
        if (previous is not null && previous != layoutPage) Post(previous.Dispose);
        return layoutPage;
    }

    /// <summary>
    /// Picks a placeholder for a secondary, for a missing catalog, for an absent or empty remote
    /// topology, or for no local displays. Otherwise it builds the editor from the best layout that
    /// loads.
    /// </summary>
    private Control BuildLayoutView()
    {
        var current = settings!;
        // The main arranges the screens of both computers; the secondary only
        // gets the identify helper.
        if (current.Role == ComputerRole.Secondary)
        {
            return new PagePlaceholder("LayoutSecondary", "屏幕位置",
                "这台是副电脑，屏幕位置由主电脑统一安排。\n点下面的按钮，可以在本机每块屏幕上显示编号，方便在主电脑上对照。",
                "识别本机屏幕", () => DisplayEnumeration.Identify(current.DeviceId, current.DisplayName));
        }
        if (catalog is null)
            return new PagePlaceholder("LayoutUnavailable", "屏幕位置", "当前是测试或隔离运行，没有读取屏幕信息。");
        var remote = node?.RemoteTopology;
        if (remote is null || remote.Displays.Length == 0)
            return new PagePlaceholder("LayoutWaiting", "屏幕位置",
                "请先在“设备与连接”里连接副电脑（两端使用相同版本），连上后这里会显示两台电脑的所有屏幕，拖动排好位置后保存。",
                "去连接副电脑", () => Navigate(MainPage.Devices));
        var local = catalog.Get();
        if (local.Displays.Length == 0)
            return new PagePlaceholder("LayoutLocalMissing", "屏幕位置", "本机屏幕信息暂时读不到，已保留原布局。请确认显示器已接通后稍后再打开这一页。");
        var layoutStore = new LayoutStore(this.store.DirectoryPath);
        ScreenLayout? layout = null;
        string? notice = null;
        try
        {
            // adjusted is true when the stored layout had to be adapted; the store's own notice
            // takes precedence over the generic text.
            layout = layoutStore.LoadCompatible(local, remote, out bool adjusted);
            // The store's own notice wins over the generic notice, which is shown only when the
            // layout was adjusted.
            notice = layoutStore.AdjustmentNotice() ?? (adjusted ? LayoutRecovery.RearrangeNotice : null);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Fall back to the main's own remembered arrangement when it still loads.
            try { layout = layoutStore.Load(); } catch (Exception error2) when (error2 is IOException or System.Text.Json.JsonException) { layout = null; }
            notice = LayoutRecovery.RearrangeNotice;
            diagnostics.Record(new("layout", "load-failed")
            {
                DeviceId = current.DeviceId,
                TopologyVersion = local.Version,
                ErrorType = error.GetType().Name,
                Reason = error.Message,
            });
        }
        var window = new LayoutForm(local, remote, layout);
        // The person is told which physical screen is which on BOTH computers.
        window.IdentifyRequested += () =>
        {
            DisplayEnumeration.Identify(current.DeviceId, current.DisplayName);
            // The node current at the press, as a restart since the page opened replaces it.
            node?.IdentifyRemote();
        };
        // After a successful save the engine is stopped and CheckSharing runs at once, so sharing
        // starts with the new layout without waiting for the timer.
        window.Saved += savedLayout =>
        {
            try
            {
                // Validate against the exact inventory the user arranged; a
                // disconnecting peer must not turn this save into an exception.
                var arrangedRemote = node?.RemoteTopology ?? throw new IOException("副电脑已断开，请重新连接。");
                new LayoutStore(this.store.DirectoryPath).Save(savedLayout, catalog.Get(), arrangedRemote, clearNotice: true);
                diagnostics.Record(new("layout", "saved")
                {
                    DeviceId = current.DeviceId,
                    TopologyVersion = arrangedRemote.Version,
                });
                StopCapture();
                CheckSharing();
                window.ShowError("已保存，键鼠共享已启用。Ctrl+Alt+Esc 可随时返回本机。");
            }
            catch (Exception error) when (error is IOException or InvalidDataException)
            {
                window.ShowError(error.Message);
            }
        };
        window.EmbedInto(mainWindow!.ContentHost);
        if (notice is not null) window.ShowError(notice);
        return window;
    }

    /// <summary>
    /// Stops capture and bumps the revision on the UI thread. The rebuild then runs on the pool
    /// behind the gate. A restart superseded while waiting for the gate returns without touching
    /// node.
    /// </summary>
    private void RestartNetwork()
    {
        if (!enableNetwork || exiting) return;
        EnsureCatalog();
        StopCapture();
        // Only the latest generation wins, so a superseded restart cannot
        // publish a second node.
        var revision = Interlocked.Increment(ref networkRevision);
        // Settings are captured now, so the node is built with the values current when the restart
        // was requested.
        var currentSettings = settings;
        _ = Task.Run(async () =>
        {
            await networkGate.WaitAsync();
            try
            {
                if (revision != Interlocked.Read(ref networkRevision) || lifetime.IsCancellationRequested) return;
                var previous = node;
                // Mark the replacement unavailable before publishing it. This
                // prevents a late status callback on the old node from marking
                // restored main/secondary sharing as unavailable.
                node = null;
                // The old node is fully disposed before a new one is created, so two nodes never
                // run at once.
                if (previous is not null) await previous.DisposeAsync();
                if (currentSettings is null || lifetime.IsCancellationRequested) return;
                // Injected options, which tests use, are taken as they are. Otherwise the options
                // wire the node to the catalog, receiver, clipboard, power, search and display
                // helpers.
                var networkOptions = this.networkOptions ?? new()
                {
                    TopologyProvider = _ => catalog!.Get(),
                    InputReceiver = receiver,
                    FileClipboard = fileClipboard,
                    // A sleeping laptop: while main controls us we describe
                    // our power state and watch the shared mouse, so it wakes us —
                    // or drops us once we are idle. No-ops without the capability.
                    MainIsActive = PeerPower.MainIsActive,
                    MainActivity = PeerIsActive,
                    // For the peer to wake us next time.
                    MacAddresses = WakeOnLan.LocalMacAddresses,
                    // Main searches this peer, streamed back under its flow control.
                    SearchFiles = fileFinder.SearchAsync,
                    // And may ask us to show one of those files in its folder.
                    RevealFile = PeerPower.Reveal,
                    IdentifyDisplays = () => Post(() => DisplayEnumeration.Identify(
                        currentSettings.DeviceId, currentSettings.DisplayName)),
                };
                // The app owns its own diagnostic log and exposes it as a page.
                networkOptions = networkOptions with { Diagnostics = diagnostics, AppVersion = ProductIdentity.Version };
                var created = new LanNode(currentSettings, store.DirectoryPath, networkOptions);
                node = created;
                created.Changed += value =>
                {
                    // Checked once on the network thread, to skip posting, and again on the UI
                    // thread, because another restart may have happened in between.
                    if (ReferenceEquals(node, created) && revision == Interlocked.Read(ref networkRevision))
                        Post(() =>
                        {
                            if (ReferenceEquals(node, created) && revision == Interlocked.Read(ref networkRevision))
                                ApplySnapshot(value);
                        });
                };
                await created.StartAsync();
                // Publishes the snapshot as it stands after start-up, in case no Changed event
                // followed.
                Post(() =>
                {
                    if (ReferenceEquals(node, created) && revision == Interlocked.Read(ref networkRevision))
                        ApplySnapshot(created.Snapshot);
                });
            }
            catch (Exception error)
            {
                // Disposes whatever node was published before the failure and reports the error.
                // The error snapshot is applied only if no newer restart has begun.
                var failed = node;
                node = null;
                if (failed is not null) await failed.DisposeAsync();
                if (!lifetime.IsCancellationRequested)
                {
                    ReportActivationError(error);
                    Post(() =>
                    {
                        if (revision == Interlocked.Read(ref networkRevision))
                            ApplySnapshot(
                                new(LanNode.ErrorMessage(error), null, null, Array.Empty<PeerView>()));
                    });
                }
            }
            finally { networkGate.Release(); }
        });
    }

    /// <summary>
    /// Stores the snapshot, refreshes the devices page and the tray, and lets CheckSharing react to
    /// the new connection state.
    /// </summary>
    private void ApplySnapshot(NetworkSnapshot value)
    {
        if (exiting) return;
        snapshot = value;
        devices?.UpdateSnapshot(value);
        CheckSharing();
        UpdateTray();
        // When the peer finally reports a layout while the waiting notice is on
        // screen, swap in the real layout page instead of leaving the old notice up.
        if (mainWindow is { Visible: true } window && window.CurrentPage == MainPage.Layout && layoutPage is PagePlaceholder { Name: "LayoutWaiting" } && node?.RemoteTopology is { Displays.Length: > 0 })
            Navigate(MainPage.Layout);
    }

    /// <summary>
    /// Actions are dropped silently once exiting or without a live handle. BeginInvoke can still
    /// throw InvalidOperationException if the handle is destroyed in between, and that is swallowed
    /// too.
    /// </summary>
    private void Post(Action action)
    {
        if (exiting || dispatcher.IsDisposed || !dispatcher.IsHandleCreated) return;
        try { dispatcher.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void ShowSettings()
    {
        if (exiting) return;
        // When a person is already using the main window, the settings page is
        // shown inside it — see SettingsView. Opening the separate wizard
        // would put two settings windows on top of each other.
        if (settings is not null && !recovered && setupWindow is not { Visible: true })
        {
            ShowMain(MainPage.Settings);
            return;
        }
        if (setupWindow is null || setupWindow.IsDisposed)
        {
            // The second argument marks first-time setup and the third marks recovery.
            // StartWithWindows always reflects the current startup registration, not the stored
            // value.
            setupWindow = new((settings ?? InstallationDefaults.Create()) with { StartWithWindows = startup.Enabled }, settings is null, recovered);
            // Capture the exact window that owns these handlers. The setup
            // wizard and settings page are separate instances; a save must
            // never retarget/close the other one.
            var wizard = setupWindow;
            wizard.SettingsSaved += proposed => SaveSettings(wizard, proposed);
        }
        else if (!setupWindow.Visible)
        {
            // A hidden wizard is reloaded. Before any settings exist, it keeps its own draft so
            // earlier input survives.
            setupWindow.LoadSettings((settings ?? setupWindow.Draft) with { StartWithWindows = startup.Enabled }, isInitialSetup: settings is null);
        }
        setupWindow.Show();
        // Restores a minimized wizard before it is brought to the front.
        if (setupWindow.WindowState == FormWindowState.Minimized) setupWindow.WindowState = FormWindowState.Normal;
        setupWindow.BringToFront();
        setupWindow.Activate();
    }

    /// The settings page inside the main window. Reloaded on each visit, so
    /// it always shows what is in effect rather than a stale draft.
    private Control SettingsView()
    {
        if (settingsPage is null || settingsPage.IsDisposed)
        {
            var page = settingsPage = new(settings! with { StartWithWindows = startup.Enabled }, false, false);
            page.SettingsSaved += proposed => SaveSettings(page, proposed);
            page.EmbedInto(mainWindow!.ContentHost);
        }
        // Reloaded on every visit, including right after creation, so startup state changed
        // elsewhere is picked up.
        settingsPage.LoadSettings(settings! with { StartWithWindows = startup.Enabled }, false);
        return settingsPage;
    }

    /// <summary>
    /// Public entry point that may be called off the UI thread. It marshals through the dispatcher
    /// and chooses search or setup with the same rules as the tray.
    /// </summary>
    public void ActivateMainWindow()
    {
        if (dispatcher.IsDisposed || !dispatcher.IsHandleCreated) return;
        try
        {
            dispatcher.BeginInvoke(() =>
            {
                if (settings is not null && setupWindow is not { Visible: true })
                    ShowMain(MainPage.Search);
                else ShowSettings();
            });
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Records the error type, then overwrites a single text file with a UTC timestamp and the
    /// message. A failure to write that file is ignored.
    /// </summary>
    public void ReportActivationError(Exception error)
    {
        diagnostics.Record(new("application", "operation-failed") { ErrorType = error.GetType().Name });
        try
        {
            Directory.CreateDirectory(store.DirectoryPath);
            File.WriteAllText(Path.Combine(store.DirectoryPath, "activation-error.txt"),
                $"{DateTimeOffset.UtcNow:O} {error.GetType().Name}: {error.Message}");
        }
        catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The startup registration changes first and is put back if the settings file cannot be saved,
    /// so the two never disagree. In-memory state and the network change only after both succeed.
    /// </summary>
    private void SaveSettings(SettingsForm source, DeviceSettings proposed)
    {
        try
        {
            bool wasEnabled = startup.Enabled;
            startup.SetEnabled(proposed.StartWithWindows);
            try
            {
                store.Save(proposed);
            }
            catch
            {
                startup.SetEnabled(wasEnabled);
                throw;
            }
            diagnostics.Record(new("startup", "preference-saved")
            {
                Reason = proposed.StartWithWindows ? "enabled" : "disabled",
            });
            settings = proposed;
            UpdateTray();
            devices?.UpdateSettings(proposed);
            if (searchWindow is not null) searchWindow.LocalName = proposed.DisplayName;
            RestartNetwork();
            // Only the wizard is hidden, followed by the devices page when networking is on. An
            // embedded settings page stays open and shows a saved notice.
            if (ReferenceEquals(source, setupWindow))
            {
                setupWindow.Hide();
                if (enableNetwork) ShowMain(MainPage.Devices);
            }
            else
            {
                source.ShowSaved();
            }
        }
        catch (Exception error)
        when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            source.ShowError("未能保存设置：" + error.Message);
        }
    }

    /// <summary>
    /// Saves the flipped flag before changing anything in memory. A synthetic snapshot keeps the
    /// bound main name and peer list so the UI does not blank out while the network restarts.
    /// </summary>
    private void TogglePaused()
    {
        if (settings is null)
        {
            ShowSettings();
            return;
        }
        DeviceSettings proposed = settings with { SharingPaused = !settings.SharingPaused };
        try
        {
            store.Save(proposed);
            settings = proposed;
            UpdateTray();
            setupWindow?.UpdateRuntimeState(settings.SharingPaused);
            settingsPage?.UpdateRuntimeState(settings.SharingPaused);
            devices?.UpdateSettings(settings);
            ApplySnapshot(new(
                settings.SharingPaused ? "共享已暂停" : "正在恢复连接",
                null,
                snapshot.BoundMainName,
                snapshot.Peers));
            RestartNetwork();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ThemeDialogs.Message(null, "未能保存暂停状态：" + error.Message, ProductIdentity.Name, false);
        }
    }

    /// <summary>
    /// Keeps the tooltip within 63 characters. If index 62 is a high surrogate, the cut falls at 62
    /// so a surrogate pair is not split.
    /// </summary>
    private void UpdateTray()
    {
        bool paused = settings?.SharingPaused == true;
        tray.Icon = paused ? pausedIcon : activeIcon;
        pauseItem.Checked = paused;
        pauseItem.Enabled = settings is not null;
        pauseItem.Text = paused ? "恢复共享" : "暂停共享";
        string role = settings?.Role == ComputerRole.Secondary ? "副电脑" : "主电脑";
        string text = settings is null
            ? $"{ProductIdentity.Name} · 请设置电脑"
            : $"{ProductIdentity.Name} · {settings.DisplayName} · {role} · {(paused ? "已暂停" : enableNetwork ? snapshot.Status : "设置已就绪")}";
        if (text.Length > 63) text = text[..(char.IsHighSurrogate(text[62]) ? 62 : 63)];
        tray.Text = text;
        UpdateMainStatus();
    }

    /// <summary>
    /// The third status value is null without settings, true when paused, and false otherwise.
    /// </summary>
    private void UpdateMainStatus()
    {
        if (mainWindow is null || mainWindow.IsDisposed) return;
        bool paused = settings?.SharingPaused == true;
        string role = settings?.Role == ComputerRole.Secondary ? "副电脑" : "主电脑";
        mainWindow.UpdateStatus(
            settings is null ? "请先设置电脑" : settings.DisplayName + " · " + role,
            settings is null ? "" : paused ? "共享已暂停" : enableNetwork ? snapshot.Status : "设置已就绪",
            settings is null ? null : paused);
    }

    // The background check, used by the update schedule. Only an available or
    // ready version that the person has not dismissed opens the update page.
    private async Task AutoCheckUpdatesAsync()
    {
        if (exiting) return;
        UpdateState state = await updater.CheckAsync(manual: false);
        diagnostics.Record(new("update", "update-check") { Reason = $"{state.Stage}{(state.Version is null ? "" : " " + state.Version)}" });
        Post(() =>
        {
            if (!exiting && state.Stage is UpdateStage.Available or UpdateStage.Ready && state.Version != dismissedUpdate)
                ShowUpdates(false);
        });
    }

    /// <summary>
    /// A manual request with Ctrl held shows the channel switch. A new check starts only when no
    /// check, download or ready release is already in progress. updateWindow is non-null because
    /// navigating to About builds it.
    /// </summary>
    internal void ShowUpdates(bool manual)
    {
        if (exiting || settings is null)
        {
            if (manual) ShowSettings();
            return;
        }
        // Holding Ctrl while opening the update page shows the update channel switch.
        bool switching = manual && (Control.ModifierKeys & Keys.Control) != 0;
        if (manual)
        {
            ShowMain(MainPage.About);
            updateWindow!.ShowChannelSwitch(switching);
            if (updater.State.Stage is not (UpdateStage.Checking or UpdateStage.Available or UpdateStage.Downloading or UpdateStage.Ready))
                ManualCheckAsync();
        }
        else ShowMain(MainPage.About);
    }

    /// <summary>
    /// Handlers are wired once per page instance. Every visit redraws from the updater's current
    /// state.
    /// </summary>
    private Control UpdateView()
    {
        if (updateWindow is null || updateWindow.IsDisposed)
        {
            updateWindow = new(updater.Channel, false, true);
            updateWindow.CheckRequested += () => ManualCheckAsync();
            updateWindow.DownloadRequested += StartUpdateDownload;
            updateWindow.RestartRequested += RequestUpdateRestart;
            updateWindow.CancelWaitRequested += () => { restartGate.Cancel(); RenderUpdate(updater.State); };
            // Later remembers the offered version and hides the main window.
            updateWindow.LaterRequested += () => { dismissedUpdate = updater.State.Version; mainWindow?.Hide(); };
            updateWindow.BetaChanged += beta =>
            {
                try
                {
                    updater.Channel = beta ? UpdateEndpoints.Beta : UpdateEndpoints.Stable;
                    ManualCheckAsync();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    ThemeDialogs.Message(mainWindow, "未能保存更新渠道：" + error.Message, ProductIdentity.Name, false);
                }
            };
            // Leaving the page means having seen the offer.
            updateWindow.VisibleChanged += (_, _) =>
            {
                // Hiding the page while a version is Available or Ready counts as having seen it,
                // so the background check will not reopen the page for it.
                if (updateWindow is { Visible: false } && updater.State.Stage is UpdateStage.Available or UpdateStage.Ready)
                    dismissedUpdate = updater.State.Version;
            };
            updateWindow.EmbedInto(mainWindow!.ContentHost);
        }
        RenderUpdate(updater.State);
        return updateWindow;
    }

    /// <summary>
    /// Check results are recorded for diagnostics. The page itself updates through the updater's
    /// Changed event.
    /// </summary>
    private async Task ManualCheckAsync()
    {
        var state = await updater.CheckAsync(manual: true);
        diagnostics.Record(new("update", "update-check") { Reason = $"manual {state.Stage}{(state.Version is null ? "" : " " + state.Version)}" });
    }

    /// <summary>
    /// Only one download runs at a time. The source is cleared on the UI thread only if it is still
    /// the current one, and it is disposed there.
    /// </summary>
    private void StartUpdateDownload()
    {
        if (updateDownload is not null) return;
        var cts = updateDownload = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                bool ok = await updater.DownloadAsync(cts.Token);
                diagnostics.Record(new("update", ok ? "update-downloaded" : "update-download-failed") { Reason = updater.State.Version });
                if (ok) Post(() =>
                {
                    // The balloon appears only when the update page is not on screen.
                    if (updateWindow is not { Visible: true })
                        tray.ShowBalloonTip(5000, "新版本已下载", "无疆鼠 " + updater.State.Version + " 已下载，点托盘菜单“重启完成更新”即可。", ToolTipIcon.Info);
                });
            }
            finally
            {
                Post(() =>
                {
                    if (ReferenceEquals(updateDownload, cts)) updateDownload = null;
                    cts.Dispose();
                });
            }
        });
    }

    // Null while it is safe to interrupt: no file transfer in progress, no
    // remote control session held, and no recent input from the main.
    internal string? UpdateBusyReason(long now)
    {
        var transfer = fileClipboard?.Status;
        var busy = transfer is { Busy: true, Phase: FileTransferPhase.Waiting or FileTransferPhase.Receiving }
            // Sending only holds the update back while the peer is connected.
            || transfer is { Busy: true, Phase: FileTransferPhase.Sending } && snapshot.ConnectedName is not null;
        if (busy) return "正在传输文件";
        if (capture?.ControllingRemote == true) return "正在控制另一台电脑";
        if (settings?.Role == ComputerRole.Secondary && now - lastPeerInput < 5_000)
            return "主电脑正在控制这台电脑";
        return null;
    }

    /// <summary>
    /// Applies at once when nothing is busy. Otherwise it arms the restart gate, which the timer
    /// re-checks on every tick.
    /// </summary>
    private void RequestUpdateRestart()
    {
        if (updater.ReadyRelease is null) return;
        string? blocked = UpdateBusyReason(Environment.TickCount64);
        if (blocked is null) ApplyUpdateNow();
        else
        {
            restartGate.Begin();
            diagnostics.Record(new("update", "update-restart-deferred") { Reason = blocked });
            RenderUpdate(updater.State);
        }
    }

    // First-run Windows Firewall remediation: one quiet offer after launch,
    // not repeated for this version once declined.
    private void OfferFirewall()
    {
        firewallAsked = true;
        if (!updater.Supported) return;
        string exe = Environment.ProcessPath!;
        string marker = Path.Combine(UpdateEndpoints.Directory(store.DirectoryPath), "firewall-declined.txt");
        try { if (File.Exists(marker) && File.ReadAllText(marker).Trim() == ProductIdentity.Version) return; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        // Present is null when the rules' state is unknown. Only then is the install attempted,
        // with a two-minute limit.
        _ = Task.Run(() =>
            // Present rules, else install them; elevation asks the person first.
            FirewallRules.Present(exe) ?? (bool?)FirewallRules.Run("Install", exe, System.TimeSpan.FromMinutes(2), null))
            .ContinueWith(done => Post(() =>
            {
                if (exiting) return;
                // A null result counts as declined and writes the marker with this version. A true
                // or false result shows a balloon with the outcome.
                bool decided = done.Result is not null;
                if (!decided) { try { Directory.CreateDirectory(Path.GetDirectoryName(marker)!); File.WriteAllText(marker, ProductIdentity.Version); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
                diagnostics.Record(new("update", "firewall") { Reason = done.Result == true ? "ok" : decided ? "failed" : "declined" });
                if (decided) tray.ShowBalloonTip(5000,
                    done.Result == true ? "已允许局域网通信" : "没有添加防火墙规则",
                    done.Result == true ? "防火墙规则已添加。" : "可以重新打开无疆鼠再试，或在 Windows 弹出防火墙提示时选择允许“专用网络”。",
                    ToolTipIcon.Info);
            }), TaskScheduler.Default);
    }

    /// <summary>
    /// Exits only after BeginApply succeeds. ExitThread then runs ExitThreadCore, which shuts the
    /// network down.
    /// </summary>
    private void ApplyUpdateNow()
    {
        if (exiting || !updater.BeginApply()) return;
        diagnostics.Record(new("update", "update-apply") { Reason = updater.ReadyRelease?.Version.ToString() });
        ExitThread();
    }

    private void RenderUpdate(UpdateState state)
    {
        if (exiting) return;
        // A deferred restart takes priority over the stage text in the menu item.
        updateItem.Text = restartGate.Waiting ? "更新：等空闲后自动重启…" : state.Stage switch
        {
            UpdateStage.Available => "发现新版本 " + state.Version + "…",
            UpdateStage.Downloading => $"正在下载更新 {state.Progress}%",
            UpdateStage.Ready => "重启完成更新（" + state.Version + "）",
            _ => "检查更新…",
        };
        if (updateWindow is not null && !updateWindow.IsDisposed)
            updateWindow.Render(state, restartGate.Waiting ? restartGate.LastReason ?? UpdateBusyReason(Environment.TickCount64) : null);
    }

    internal void NotifyRestartedAfterUpdate(string version)
        => tray.ShowBalloonTip(4000, "更新完成", "无疆鼠已更新到 " + version + "。", ToolTipIcon.Info);

    /// <summary>
    /// exiting is set first so posted callbacks and page builders stop. Windows are flagged
    /// AllowExit before closing so their close handling lets them go.
    /// </summary>
    protected override void ExitThreadCore()
    {
        exiting = true;
        updateDownload?.Cancel();
        if (updateWindow is not null) updateWindow.AllowExit = true;
        StopNetwork();
        tray.Visible = false;
        if (setupWindow is not null)
        {
            setupWindow.AllowExit = true;
            setupWindow.Close();
        }
        if (devices is not null) devices.AllowExit = true;
        if (settingsPage is not null) settingsPage.AllowExit = true;
        if (mainWindow is not null)
        {
            mainWindow.AllowExit = true;
            mainWindow.Close();
        }
        base.ExitThreadCore();
    }

    /// <summary>
    /// Runs only once, guarded by the lifetime token. The revision bump invalidates callbacks from
    /// the current node. Disposing the node waits on the gate, and the log is closed only after all
    /// capture engines have stopped.
    /// </summary>
    private void StopNetwork()
    {
        if (lifetime.IsCancellationRequested) return;
        lifetime.Cancel();
        clipboardBridge?.Dispose();
        clipboardBridge = null;
        StopCapture();
        Interlocked.Increment(ref networkRevision);
        NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        SystemEvents.PowerModeChanged -= PowerModeChanged;
        ShutdownCompletion = Task.Run(async () =>
        {
            await networkGate.WaitAsync();
            try
            {
                var current = node;
                node = null;
                if (current is not null) await current.DisposeAsync();
            }
            finally
            {
                networkGate.Release();
                await captureStopped;
                diagnostics.Record(new("application", "stopped"));
                await diagnostics.DisposeAsync();
            }
        });
    }

    /// <summary>
    /// Also stops the network, in case ExitThread never ran, then disposes every form, page and
    /// helper this context created.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            exiting = true;
            StopNetwork();
            tray.Visible = false;
            tray.Dispose();
            menu.Dispose();
            maintenance.Stop();
            maintenance.Dispose();
            searchWindow?.Dispose();
            fileFinder.Dispose();
            setupWindow?.Dispose();
            mainWindow?.Dispose();
            settingsPage?.Dispose();
            aiPage?.Dispose();
            layoutPage?.Dispose();
            transfersPlaceholder?.Dispose();
            devices?.Dispose();
            catalog?.Dispose();
            diagnosticsWindow?.Dispose();
            transfersWindow?.Dispose();
            updateWindow?.Dispose();
            updater.Dispose();
            transferNotice?.Dispose();
            dispatcher.Dispose();
            activeIcon.Dispose();
            pausedIcon.Dispose();
        }
        base.Dispose(disposing);
    }
}
