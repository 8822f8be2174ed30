using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;

namespace LanMouse.App;

/// <summary>
/// Checks the feed, downloads with resume and SHA512 (UpdateFeedSource over ResumableDownloader)
/// and hands the downloaded release to Velopack's updater for after exit. Changed fires from
/// whichever thread moved the state; the tray marshals it.
/// </summary>
internal sealed class AppUpdater : IDisposable
{
    private readonly object gate = new();
    private readonly string dataDirectory;
    private readonly IVelopackLocator locator;
    private readonly UpdateLog log;
    private readonly ResumableDownloader downloader;
    private UpdateFeedSource source;
    private UpdateManager manager;
    private UpdateInfo? offered;
    private string channel;

    /// <param name="locator">Null for Velopack's own (the installed copy); a test locator makes a
    /// copy Velopack did not install look installed.</param>
    public AppUpdater(string dataDirectory, IVelopackLocator? locator = null)
    {
        this.dataDirectory = dataDirectory;
        log = new UpdateLog(dataDirectory, 524288L);
        // Velopack's own locator is set by VelopackApp.Run at start; a tray built without it (as in
        // tests) gets the platform's, which finds this copy not installed.
        this.locator = locator ?? (VelopackLocator.IsCurrentSet ? VelopackLocator.Current : VelopackLocator.CreateDefaultForPlatform(logger: log));
        string folder = UpdateEndpoints.Directory(dataDirectory);
        downloader = new ResumableDownloader(Path.Combine(folder, "cache"), log);
        channel = ReadChannel(Path.Combine(folder, "channel.txt"));
        (source, manager) = Create();
        State = new(Supported ? UpdateStage.Idle : UpdateStage.Unsupported);
    }

    public event Action<UpdateState>? Changed;

    public UpdateState State { get; private set; }

    /// <summary>False for a copy Velopack did not install: it has no updater to apply a release.</summary>
    public bool Supported => manager.IsInstalled;

    /// <summary>The downloaded release that BeginApply hands to Velopack.</summary>
    public VelopackAsset? ReadyRelease { get; private set; }

    /// <summary>"stable" or "beta", kept in the update folder; saving it may throw IOException.</summary>
    public string Channel
    {
        get => channel;
        set
        {
            string folder = UpdateEndpoints.Directory(dataDirectory);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "channel.txt"), value);
            lock (gate)
            {
                channel = value;
                (source, manager) = Create();
                offered = null;
            }
            log.Info("更新渠道改为 " + value);
            // A running download keeps its own manager; the new channel is read at the next check.
            if (State.Stage is not UpdateStage.Downloading)
                Publish(new(Supported ? UpdateStage.Idle : UpdateStage.Unsupported));
        }
    }

    public async Task<UpdateState> CheckAsync(bool manual)
    {
        UpdateState before;
        UpdateManager current;
        lock (gate)
        {
            before = State;
            if (before.Stage is UpdateStage.Checking or UpdateStage.Downloading) return before;
            current = manager;
        }
        if (!current.IsInstalled)
        {
            if (manual) log.Info("检查更新：此副本不是安装版，不能自动更新");
            return Publish(new(UpdateStage.Unsupported));
        }
        Publish(new(UpdateStage.Checking));
        try
        {
            UpdateInfo? info = await current.CheckForUpdatesAsync().ConfigureAwait(false);
            // A release downloaded earlier (this run or the last) is ready to apply as it is.
            VelopackAsset? pending = current.UpdatePendingRestart;
            lock (gate) offered = info;
            if (info is null)
            {
                log.Info($"检查更新（{channel}）：已是最新版本 {current.CurrentVersion}");
                if (pending is null) return Publish(new(UpdateStage.UpToDate));
            }
            else if (pending is null || pending.Version != info.TargetFullRelease.Version)
            {
                log.Info($"检查更新（{channel}）：发现新版本 {info.TargetFullRelease.Version}");
                return Publish(new(UpdateStage.Available, info.TargetFullRelease.Version.ToString()));
            }
            ReadyRelease = pending;
            log.Info($"已下载的新版本 {pending.Version} 等待重启");
            return Publish(new(UpdateStage.Ready, pending.Version.ToString(), 100));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Warn($"检查更新失败（{(manual ? "手动" : "自动")}）", error);
            // A background check that fails (offline, server down) leaves the page as it was.
            return Publish(manual ? new(UpdateStage.Failed, null, 0, "检查更新失败：" + error.Message) : before);
        }
    }

    /// <summary>Downloads the offered release; false when nothing was offered or it failed.</summary>
    public async Task<bool> DownloadAsync(CancellationToken token)
    {
        UpdateInfo? info;
        UpdateManager current;
        UpdateFeedSource feed;
        lock (gate)
        {
            info = offered;
            if (info is null || State.Stage is UpdateStage.Checking or UpdateStage.Downloading) return false;
            current = manager;
            feed = source;
        }
        string version = info.TargetFullRelease.Version.ToString();
        // Velopack keeps only the package it downloads last (it removes the others even when
        // this download fails), so an earlier ready release is gone from here on.
        if (ReadyRelease?.Version.ToString() != version) ReadyRelease = null;
        log.Info($"开始下载 {version}（{info.TargetFullRelease.FileName}）");
        Publish(new(UpdateStage.Downloading, version));
        int shown = -1;
        try
        {
            await current.DownloadUpdatesAsync(info, percent =>
            {
                if (percent == shown) return;
                shown = percent;
                Publish(new(UpdateStage.Downloading, version, percent));
            }, token).ConfigureAwait(false);
            ReadyRelease = info.TargetFullRelease;
            log.Info($"下载完成 {version}：续传 {downloader.Resumes} 次，重试 {downloader.Retries} 次，SHA512 通过 {feed.Sha512Verified} 个");
            Publish(new(UpdateStage.Ready, version, 100));
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            log.Info("下载已取消，已下载的部分留待续传");
            Publish(new(UpdateStage.Available, version));
            return false;
        }
        catch (ChecksumFailedException error)
        {
            log.Warn("更新包校验失败，已删除", error);
            Publish(new(UpdateStage.Failed, version, 0, "下载的更新包与发布清单的校验值不一致，已删除，请重新下载。"));
            return false;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Warn("下载更新失败", error);
            Publish(new(UpdateStage.Failed, version, 0, "下载更新失败：" + error.Message));
            return false;
        }
    }

    /// <summary>
    /// Starts Velopack's updater, which waits for this process to exit, applies the release and
    /// starts the new version; the caller exits right after a true.
    /// </summary>
    public bool BeginApply()
    {
        VelopackAsset? release = ReadyRelease;
        if (release is null) return false;
        try
        {
            manager.WaitExitThenApplyUpdates(release, silent: false, restart: true);
            log.Info($"退出后安装 {release.Version} 并重启");
            return true;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Warn("未能启动更新程序", error);
            Publish(new(UpdateStage.Failed, release.Version.ToString(), 0, "未能开始安装更新：" + error.Message));
            return false;
        }
    }

    public void Dispose() => downloader.Dispose();

    private (UpdateFeedSource, UpdateManager) Create()
    {
        var feed = new UpdateFeedSource(UpdateEndpoints.Feed(dataDirectory), downloader, log);
        return (feed, new UpdateManager(feed, new UpdateOptions { ExplicitChannel = channel }, locator));
    }

    private UpdateState Publish(UpdateState state)
    {
        State = state;
        Changed?.Invoke(state);
        return state;
    }

    private static string ReadChannel(string path)
    {
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() == UpdateEndpoints.Beta) return UpdateEndpoints.Beta;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return UpdateEndpoints.Stable;
    }
}
