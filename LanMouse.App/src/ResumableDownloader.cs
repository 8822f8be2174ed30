/*
 * Downloads a file to `<target>.part` and moves it into place once it is complete, retrying
 * transient failures with a growing delay between attempts. Each attempt reads the JSON manifest
 * stored beside the part. When the manifest matches the URL, the attempt asks for only the missing
 * bytes and appends them, and otherwise it starts over. The manifest is written before any body
 * bytes, so an interrupted attempt leaves enough to resume. The `Retries` and `Resumes` counters,
 * the HTTP client and the backoff are shared by the file, byte and string downloads.
 * `CleanupExcept` prunes the cache directory.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace LanMouse.App;

/// <summary>
/// Velopack 文件下载器：断点续传与失败退避。
///
/// 读到已有的 <c>.part</c> 及其边界清单时先发 <c>Range</c>，断线后不必从头再来；续传响应必须
/// 是 206 且 <c>Content-Range</c> 起点等于本地长度，否则丢弃旧分片重下，绝不拼接错位的字节；
/// 重试用 2s/8s/30s 退避，5xx、408、429、超时、连接断开都算瞬时故障，其余 4xx 是硬失败；
/// 整体无进度 60 s 视为超时。下载完成后 <c>.part</c> 移到目标文件。
/// </summary>
internal sealed class ResumableDownloader : IFileDownloader, IDisposable
{
    /// <summary>
    /// One client serves every request from this instance and is released by `Dispose`.
    /// </summary>
    private readonly HttpClient http;
    private readonly UpdateLog? log;
    private readonly int attempts;
    /// <summary>
    /// Maps the 1-based number of the attempt that just failed to the wait before the next one.
    /// </summary>
    private readonly Func<int, TimeSpan> backoff;
    /// <summary>
    /// Longest wait for response headers or for any single read of the body before the attempt is
    /// cancelled.
    /// </summary>
    private readonly TimeSpan idleTimeout;

    /// <summary>更新缓存目录，<see cref="CleanupExcept"/> 在这里清理。</summary>
    public string CacheDirectory { get; }

    /// <summary>重试次数，供日志。</summary>
    public int Retries { get; private set; }

    /// <summary>续传命中次数，供日志。</summary>
    public int Resumes { get; private set; }

    /// <param name="log">可为 null：此时不写日志。</param>
    /// <param name="handler">可替换为测试桩；默认总时长不限，连接也由空闲超时兜底。</param>
    public ResumableDownloader(string cacheDirectory, UpdateLog? log = null,
        HttpMessageHandler? handler = null, int attempts = 4,
        Func<int, TimeSpan>? backoff = null, TimeSpan? idleTimeout = null)
    {
        CacheDirectory = Path.GetFullPath(cacheDirectory);
        this.log = log;
        // Counts the first try, so the default of 4 means up to three retries, and 0 or a negative
        // value still allows one try.
        this.attempts = Math.Max(1, attempts);
        // With the default, failed attempt 1 waits 2 s, attempt 2 waits 8 s, and attempt 3 or
        // later waits 30 s.
        this.backoff = backoff ?? (n => TimeSpan.FromSeconds(n switch { 1 => 2, 2 => 8, _ => 30 }));
        this.idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
        {
            // net48 has no SocketsHttpHandler (nor its connect timeout); the idle timeout below
            // also bounds connecting.
            handler ??= new HttpClientHandler
            {
                // 更新包本身已经压缩，避免额外 gzip 破坏断点续传的偏移量语义。
                AutomaticDecompression = DecompressionMethods.None,
            };
            // The client-wide timeout is disabled so that large downloads are not cut off; each
            // request instead gets its own cancellation source (idle timer or clamped limit).
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        http.DefaultRequestHeaders.UserAgent.Clear();
        http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("example-maker", ProductIdentity.Version));
    }

    /// <summary>瞬时故障值得重试；其余 4xx 等继续判为硬失败。</summary>
    public static bool Transient(Exception e) => e switch
    {
        HttpRequestException { StatusCode: { } c } => (int)c >= 500 || c is HttpStatusCode.RequestTimeout or Net48Shims.TooManyRequests,
        // No status but an inner cause: the request failed while being sent (refused, reset),
        // which is a connection drop; EnsureSuccessStatusCode's error has no inner cause.
        HttpRequestException { InnerException: not null } => true,
        IOException or TimeoutException or OperationCanceledException => true,
        _ => false,
    };

    /// <summary>带 <c>Range</c> 续传和失败退避的文件下载。</summary>
    public async Task DownloadFile(string url, string targetFile, Action<int>? progress,
        IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
    {
        // The byte offset for resuming is the length of this file; its manifest is stored at `part
        // + ".json"`.
        var part = targetFile + ".part";
        // The loop ends only by returning or by an exception that fails the filter: the last
        // attempt, a non-transient error, or caller cancellation, which stops retries even when
        // the exception itself looks transient.
        for (var attempt = 1; ; attempt++) {
            try {
                await DownloadOnceAsync(url, part, progress, headers, cancelToken).ConfigureAwait(false);
                // The manifest is deleted only after the move succeeds, so a failed move still
                // leaves a resumable part.
                File.Move(part, targetFile, true);
                DeleteQuietly(part + ".json");
                return;
            } catch (Exception e) when (attempt < attempts && Transient(e) && !cancelToken.IsCancellationRequested) {
                Retries++;
                log?.Info($"下载中断（{e.Message}），{backoff(attempt).TotalSeconds:F0} 秒后继续（{attempt}/{attempts - 1}）");
                // The delay observes the caller's token, so a cancellation during the wait ends
                // the download instead of retrying.
                await Task.Delay(backoff(attempt), cancelToken).ConfigureAwait(false);
            }
        }
    }

    private async Task DownloadOnceAsync(string url, string part, Action<int>? progress,
        IDictionary<string, string>? headers, CancellationToken token)
    {
        // This is null unless a manifest exists for this exact URL with a known positive total; a
        // part without one is never trusted.
        var info = ReadInfo(part, url);
        var existing = info is not null && File.Exists(part) ? new FileInfo(part).Length : 0L;
        if (info is null || existing == 0) {
            DeleteQuietly(part);
            // 没有边界清单的旧 .part 不能自己证明起止位置。
            existing = 0;
            info = null;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (k, v) in headers ?? new Dictionary<string, string>()) {
            request.Headers.TryAddWithoutValidation(k, v);
        }
        if (existing > 0) {
            request.Headers.Range = new RangeHeaderValue(existing, null);
            // A strong ETag is preferred over the date as the If-Range validator. If the file
            // changed on the server, the reply is a full 200, and the code below truncates and
            // rewrites the part.
            if (info!.ETag is { } tag && EntityTagHeaderValue.TryParse(tag, out var strong) && !strong.IsWeak) {
                request.Headers.IfRange = new RangeConditionHeaderValue(strong);
            } else if (info.LastModified is { } date) {
                request.Headers.IfRange = new RangeConditionHeaderValue(date);
            }
        }

        // This token fires on caller cancellation or when the idle timer runs out; the timer is
        // restarted before each read.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(idleTimeout);
        using var response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token)
            .ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
            // 416 表示本地偏移恰好等于服务器长度：正文已经可以从 .part 原样提交。
            if (info is not null && existing == info.Total && info.Total > 0) {
                progress?.Invoke(100);
                return;
            }
            DeleteQuietly(part);
            DeleteQuietly(part + ".json");
            throw new IOException("服务器不接受续传位置，已丢弃旧的部分下载。");
        }
        // These statuses are turned into an exception carrying the status code, so that
        // `Transient` sees 5xx, 408 and 429 as retryable.
        if ((int)response.StatusCode >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or Net48Shims.TooManyRequests) {
            throw Net48Shims.WithStatus($"服务器暂时不可用（{(int)response.StatusCode}）。", response.StatusCode);
        }
        // Other failing statuses throw here; by the code's own note this exception has no inner
        // cause, so it is not taken for a connection drop.
        response.EnsureSuccessStatusCode();

        // 只有 206 且起点与本地长度一致时才能续传。
        var resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent
            && response.Content.Headers.ContentRange?.From is {} contentFrom && contentFrom == existing;
        var total = -1L;
        if (resumed) {
            // For `Content-Range: bytes 1000-4999/5000` the total is 5000; a `*` length falls back
            // to the total stored in the manifest.
            total = response.Content.Headers.ContentRange!.Length ?? info!.Total;
            Resumes++;
            log?.Info($"从断点继续下载（{existing}/{total} 字节）");
        } else {
            // A 200, or a 206 from byte 0, means the body is the whole file, so the local part is
            // truncated via FileMode.Create below. A 206 from elsewhere is only a fragment: it
            // must not become the whole file, so the part goes and the retry starts over.
            if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From is not (null or 0)) {
                DeleteQuietly(part);
                DeleteQuietly(part + ".json");
                throw new IOException("服务器返回的续传位置不符，已丢弃旧的部分下载。");
            }
            existing = 0;
            // When the length is unknown (-1), progress is not reported, the completeness check is
            // skipped, and `ReadInfo` rejects the manifest, so a later attempt starts from zero.
            total = response.Content.Headers.ContentLength ?? -1;
        }

        var etag = response.Headers.ETag?.ToString();
        var modified = response.Content.Headers.LastModified;
        var meta = part + ".json";
        // The manifest is written before the body so that a connection dropped mid-stream can
        // resume; its total is the full file length, not the remaining range.
        await File.WriteAllBytesAsync(meta,
            JsonSerializer.SerializeToUtf8Bytes(new PartInfo(url, etag, modified, total)),
            token).ConfigureAwait(false);

        // Append keeps the verified prefix, while Create truncates any stale bytes before a full
        // body is written.
        using (var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, bufferSize: 81920, true)) {
            using var input = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
            var buffer = new byte[81920];
            var done = existing;
            var lastPercent = -1;
            while (true) {
                idle.CancelAfter(idleTimeout);
                // Only a read can stall on the network, so only the read uses the idle token;
                // local writes use the caller's token.
                var read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                done += read;
                if (total > 0) {
                    // For example, with 1000 bytes already on disk, 1500 read and a total of 5000,
                    // progress is 2500*100/5000 = 50; it is reported only when the percentage
                    // changes.
                    var percent = (int)Math.Clamp(done * 100 / total, 0, 100);
                    if (percent != lastPercent) {
                        lastPercent = percent;
                        progress?.Invoke(percent);
                    }
                }
            }
            await output.FlushAsync(token).ConfigureAwait(false);
        }

        // 实际收到的字节与预期长度不符就不能提交，下次从断点继续。
        var written = new FileInfo(part).Length;
        // A short file throws an `IOException`, which counts as transient, and the retry resumes
        // from the bytes already written.
        if (total > 0 && written != total) {
            throw new IOException($"下载不完整（{written}/{total} 字节），稍后从断点继续。");
        }

        progress?.Invoke(100);
    }

    /// <summary>
    /// 小文件下载（发布清单等）：强制 no-cache，整段读取正文，瞬时故障最多尝试三次。
    /// </summary>
    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        // At most `min(attempts, 3)` tries are made; there is no manifest and no Range header, so
        // each try fetches the whole body again.
        for (var attempt = 1; ; attempt++) {
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                foreach (var (k, v) in headers ?? new Dictionary<string, string>()) {
                    request.Headers.TryAddWithoutValidation(k, v);
                }
                // The timeout is clamped to 5–60 s, so 2 becomes 5 and 300 becomes 60; it covers
                // both the send and the body read.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(timeout, 5, 60)));
                // Without `ResponseHeadersRead`, `SendAsync` buffers the whole body within the
                // same limit.
                using var response = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
            } catch (Exception e) when (attempt < Math.Min(attempts, 3) && Transient(e)) {
                Retries++;
                // The method takes no cancellation token, so the wait between tries cannot be cut
                // short.
                await Task.Delay(backoff(attempt)).ConfigureAwait(false);
            }
        }
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        var data = await DownloadBytes(url, headers, timeout).ConfigureAwait(false);
        // The bytes are decoded as UTF-8.
        return System.Text.Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// 删除缓存目录中的文件，只保留 keepUrl 对应的 .part/.part.json。
    /// </summary>
    public void CleanupExcept(string? keepUrl)
    {
        if (!Directory.Exists(CacheDirectory)) return;
        // With a null URL, every file in the directory is deleted.
        var keep = keepUrl is null ? null : CacheName(keepUrl) + ".part";
        foreach (var file in Directory.EnumerateFiles(CacheDirectory)) {
            var name = Path.GetFileName(file);
            if (keep is not null && (name == keep || name == keep + ".json")) continue;
            DeleteQuietly(file);
        }
    }

    internal static string CacheName(string url)
    {
        var uri = new Uri(url);
        var safe = new string(Path.GetFileName(uri.AbsolutePath)
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')
            .ToArray());
        if (safe.Length > 80) safe = safe[..80];
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(uri.GetLeftPart(UriPartial.Path))));
        return safe + "-" + hash[..12];
    }

    /// <summary>
    /// The manifest stored beside a part: the URL it belongs to, the validators used for If-Range,
    /// and the full file length, or -1 when the length is unknown.
    /// </summary>
    private sealed record PartInfo(string Url, string? ETag, DateTimeOffset? LastModified, long Total);

    private static PartInfo? ReadInfo(string part, string url)
    {
        try {
            var info = JsonSerializer.Deserialize<PartInfo>(File.ReadAllBytes(part + ".json"));
            // A manifest for another URL, or one with an unknown total, counts as absent, so the
            // part is discarded and downloaded again.
            return info is not null && info.Url == url && info.Total > 0 ? info : null;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) {
            return null;
        }
    }

    private static void DeleteQuietly(string path)
    {
        // Failed deletes are ignored, and deleting a file that does not exist does not throw.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose() => http.Dispose();
}
