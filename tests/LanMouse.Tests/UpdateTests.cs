/*
 * Tests the update path against a local FeedServer that serves one random 300,000-byte package
 * from a fresh temp folder. ResumableDownloader runs through the Tamper handler, which refuses,
 * cuts or shifts requests, and ResumesOnlyWhereThePartEnds reads the server's request log to see
 * which range was answered. Other tests cover UpdateFeedSource's SHA512 check, AppUpdater's check
 * and download, and the pure timing rules of UpdateRestartGate and UpdateSchedule. xUnit builds a
 * new instance per test, so each test gets its own folder, package and server, and Dispose removes
 * them.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using LanMouse.App;
using LanMouse.Stubs;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Logging;
using Xunit;

namespace LanMouse.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lm-update-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly StringWriter serverLog = new();
    private readonly FeedServer server;
    private readonly byte[] package = new byte[300_000];

    public UpdateTests()
    {
        // A fixed seed gives the same bytes on every run; every download is compared against this
        // array.
        new Random(7).NextBytes(package);
        var releases = Directory.CreateDirectory(Path.Combine(dir, "feed")).FullName;
        File.WriteAllBytes(Path.Combine(releases, "app-1.0.1-full.nupkg"), package);
        // The server writes its requests to serverLog, where the resume test looks for the 206 and
        // the range it served.
        server = new FeedServer(releases, log: serverLog);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    private string Url => server.BaseUrl + "app-1.0.1-full.nupkg";

    /// <summary>
    /// The three digests are of the given bytes, but Size is always the real package length.
    /// </summary>
    private void WriteFeed(byte[] hashed)
    {
        string Hex(HashAlgorithm algorithm) => Convert.ToHexString(algorithm.ComputeHash(hashed));
        File.WriteAllText(Path.Combine(dir, "feed", "releases.stable.json"),
            $$"""{"Assets":[{"PackageId":"app","Version":"1.0.1","Type":"Full","FileName":"app-1.0.1-full.nupkg","SHA1":"{{Hex(SHA1.Create())}}","SHA256":"{{Hex(SHA256.Create())}}","SHA512":"{{Hex(SHA512.Create())}}","Size":{{package.Length}}}]}""");
    }

    // A download cut at 100,000 bytes leaves its part; the next one resumes with Range. When the
    // server's 206 starts elsewhere than the part's end, the part is not spliced: the file is
    // fetched whole again (a 206 from 0 is the whole file, a 206 from the middle is refused).
    [Theory]
    [InlineData(null, 1)]
    [InlineData(0L, 0)]
    [InlineData(50_000L, 0)]
    public async Task ResumesOnlyWhereThePartEnds(long? serverStart, int resumes)
    {
        string target = Path.Combine(dir, "out.nupkg");
        // With one attempt and a cut at 100,000 bytes, the first download fails and leaves a part
        // file of exactly that length for the next downloader to find.
        using (var cut = new ResumableDownloader(dir, null, new Tamper { CutAfter = 100_000 }, attempts: 1))
            await Assert.ThrowsAsync<IOException>(() => cut.DownloadFile(Url, target, null));
        Assert.Equal(100_000, new FileInfo(target + ".part").Length);

        // With RangeFrom null the server answers bytes=100000- and the part is extended, so
        // Resumes is 1; a 206 from 0 or 50,000 does not line up with the part, so it counts no
        // resume. A zero backoff keeps the retries immediate.
        using var downloader = new ResumableDownloader(dir, null, new Tamper { RangeFrom = serverStart }, attempts: 3, backoff: _ => TimeSpan.Zero);
        await downloader.DownloadFile(Url, target, null);

        Assert.Equal(package, File.ReadAllBytes(target));
        Assert.Equal(resumes, downloader.Resumes);
        Assert.Contains($" 206 bytes={serverStart ?? 100_000}-", serverLog.ToString());
        Assert.False(File.Exists(target + ".part"));
    }

    // A refused connection carries no status code; like a cut, it is retried.
    [Fact]
    public async Task RefusedConnectionIsRetried()
    {
        string target = Path.Combine(dir, "out.nupkg");
        // RefuseFirst sends only the first request to a closed port; two attempts leave room for
        // exactly one retry.
        using var downloader = new ResumableDownloader(dir, null, new Tamper { RefuseFirst = true }, attempts: 2, backoff: _ => TimeSpan.Zero);
        await downloader.DownloadFile(Url, target, null);
        Assert.Equal(package, File.ReadAllBytes(target));
        Assert.Equal(1, downloader.Retries);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FeedSourceKeepsOnlyPackagesMatchingTheirSha512(bool matching)
    {
        WriteFeed(package);
        if (!matching)
        {
            // The feed's SHA512 is of other bytes; SHA1/SHA256 still name the real package.
            var text = File.ReadAllText(Path.Combine(dir, "feed", "releases.stable.json"));
            var sha512 = Convert.ToHexString(SHA512.Create().ComputeHash(package));
            // Both sides format with Convert.ToHexString, so Replace finds the exact digest text
            // WriteFeed wrote and swaps in a different value of the same length.
            File.WriteAllText(Path.Combine(dir, "feed", "releases.stable.json"), text.Replace(sha512, new string('0', 128)));
        }
        using var downloader = new ResumableDownloader(dir);
        var source = new UpdateFeedSource(server.BaseUrl, downloader);
        var feed = await source.GetReleaseFeed(NullVelopackLogger.Instance, "app", UpdateEndpoints.Stable);
        string local = Path.Combine(dir, "app.nupkg");

        // The task is kept unawaited so the failing case can await it inside ThrowsAsync.
        Task download = source.DownloadReleaseEntry(NullVelopackLogger.Instance, feed.Assets.Single(), local, _ => { }, default);

        if (matching) await download;
        else await Assert.ThrowsAsync<ChecksumFailedException>(() => download);
        Assert.Equal(matching, File.Exists(local));
        // Sha512Verified counts packages that passed the check: one when the digest matches, none
        // when it is refused.
        Assert.Equal(matching ? 1 : 0, source.Sha512Verified);
    }

    // The program's path: a copy Velopack did not install cannot update; with Velopack's test
    // locator standing in for an installed 1.0.0, a check finds 1.0.1 and the download is ready.
    [Fact]
    public async Task UpdaterChecksAndDownloadsFromTheFeed()
    {
        string data = Path.Combine(dir, "data");
        // Without a locator this copy counts as not installed by Velopack, so a manual check
        // reports Unsupported.
        using (var plain = new AppUpdater(data))
            Assert.Equal(UpdateStage.Unsupported, (await plain.CheckAsync(manual: true)).Stage);

        Directory.CreateDirectory(UpdateEndpoints.Directory(data));
        // feed.txt in the update folder points the updater at the local server.
        File.WriteAllText(Path.Combine(UpdateEndpoints.Directory(data), "feed.txt"), server.BaseUrl);
        WriteFeed(package);
        string packages = Directory.CreateDirectory(Path.Combine(dir, "packages")).FullName;
        // The test locator reports an installed 1.0.0 and keeps downloaded packages in the
        // packages folder checked below.
        using var updater = new AppUpdater(data, new TestVelopackLocator("app", "1.0.0", packages, null));

        var checkedState = await updater.CheckAsync(manual: false);
        Assert.Equal((UpdateStage.Available, "1.0.1"), (checkedState.Stage, checkedState.Version));
        Assert.True(await updater.DownloadAsync(default));

        Assert.Equal(UpdateStage.Ready, updater.State.Stage);
        Assert.Equal("1.0.1", updater.ReadyRelease?.Version.ToString());
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(packages, "app-1.0.1-full.nupkg")));
    }

    [Fact]
    public void RestartWaitsForIdleToLast()
    {
        // The gate needs 3,000 ms of unbroken idle. Traced: idle from 200, busy again at 3,100,
        // idle from 3,200; at 6,199 only 2,999 ms have passed, at 6,200 the full 3,000 have, so it
        // returns true once and stops waiting.
        var gate = new UpdateRestartGate(3_000);
        Assert.False(gate.Evaluate(null, 0));
        gate.Begin();
        Assert.False(gate.Evaluate("正在传输文件", 0));
        Assert.Null(gate.LastReason);
        Assert.False(gate.Evaluate("正在传输文件", 100));
        Assert.Equal("正在传输文件", gate.LastReason);
        Assert.False(gate.Evaluate(null, 200));
        // Busy again before 3 s of idle: the idle clock starts over.
        Assert.False(gate.Evaluate("正在控制另一台电脑", 3_100));
        Assert.False(gate.Evaluate(null, 3_200));
        Assert.False(gate.Evaluate(null, 6_199));
        Assert.True(gate.Evaluate(null, 6_200));
        Assert.False(gate.Waiting);
        Assert.False(gate.Evaluate(null, 9_999));

        // Cancel ends the wait, so even a long idle stretch afterwards gives false.
        gate.Begin();
        gate.Evaluate(null, 10_000);
        gate.Cancel();
        Assert.False(gate.Evaluate(null, 20_000));
    }

    [Fact]
    public void ScheduleWaitsAfterStartThenKeepsItsSpacing()
    {
        // Started at 1,000, the first check falls due at 1,000 plus FirstDelay; TakeDue answers
        // true only once for each due time.
        var schedule = new UpdateSchedule(1_000);
        long first = 1_000 + UpdateSchedule.FirstDelay;
        Assert.False(schedule.TakeDue(first - 1));
        Assert.True(schedule.TakeDue(first));
        Assert.False(schedule.TakeDue(first));
        Assert.False(schedule.TakeDue(first + UpdateSchedule.Interval - 1));
        // After a long sleep one check runs, not one per missed interval.
        long late = first + 5 * UpdateSchedule.Interval;
        // Five missed intervals give one true, and the next check is due one interval after this
        // late one.
        Assert.True(schedule.TakeDue(late));
        Assert.False(schedule.TakeDue(late + 1));
        Assert.True(schedule.TakeDue(late + UpdateSchedule.Interval));
    }

    /// <summary>
    /// Stands between the downloader and the feed: refuses the first connection, cuts the body of
    /// each response (a broken connection), or moves the start of a Range request so the 206
    /// starts elsewhere.
    /// </summary>
    private sealed class Tamper() : DelegatingHandler(new HttpClientHandler())
    {
        public long? CutAfter { get; init; }
        public long? RangeFrom { get; init; }
        public bool RefuseFirst { get; init; }
        private int sent;

        /// <summary>
        /// The port is rewritten before the Range header, the request is sent, and only the
        /// response body is cut.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The first request goes to a port nothing listens on, so the connection is refused.
            if (RefuseFirst && sent++ == 0) request.RequestUri = new UriBuilder(request.RequestUri!) { Port = ClosedPort() }.Uri;
            // Only requests that already carry a Range are changed, so a first full request
            // reaches the server untouched; the new range is open-ended from RangeFrom.
            if (RangeFrom is { } from && request.Headers.Range is not null) request.Headers.Range = new RangeHeaderValue(from, null);
            var response = await base.SendAsync(request, token);
            if (CutAfter is not { } cut) return response;
            // The whole body is read, then wrapped; the new StreamContent has no headers of its
            // own, so length and range are copied over for the downloader to check.
            var body = new CutStream(await response.Content.ReadAsByteArrayAsync(), cut);
            var headers = response.Content.Headers;
            response.Content = new StreamContent(body);
            response.Content.Headers.ContentLength = headers.ContentLength;
            response.Content.Headers.ContentRange = headers.ContentRange;
            return response;
        }
    }

    /// <summary>
    /// The listener binds a free loopback port and stops at once, so nothing listens there when the
    /// request connects.
    /// </summary>
    private static int ClosedPort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class CutStream(byte[] data, long cut) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reads stop at the cut: at position 81,920 with a cut of 100,000 a read of 81,920
            // bytes returns 18,080, and the next read throws.
            if (Position >= cut) throw new IOException("connection cut");
            return base.Read(buffer, offset, (int)Math.Min(count, cut - Position));
        }
    }
}
