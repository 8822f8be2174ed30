/*
 * Fetches the channel's release feed and records the SHA512 given for each asset file name. After
 * the base class downloads a package, it hashes the file and compares the result with that record.
 * A mismatch deletes the file and throws a checksum error, while a missing entry only logs a
 * warning. The hash table is rebuilt on every feed fetch, so the checks use the most recently
 * fetched feed.
 */
using System.IO;
using System.Text.Json;
using Velopack;
using Velopack.Exceptions;
using Velopack.Logging;
using Velopack.Sources;

namespace LanMouse.App;

/// <summary>
/// HTTP 更新源：经由 <see cref="ResumableDownloader"/> 下载（断点续传），并用发布清单里的
/// SHA512 对已下载的包再校验一遍；不一致时删除文件并报校验失败。
/// </summary>
internal sealed class UpdateFeedSource : SimpleWebSource
{
    private readonly UpdateLog? log;
    /// <summary>
    /// Maps asset file names to expected hex SHA512 values, compared case-insensitively; it is
    /// filled by `GetReleaseFeed` and read by `DownloadReleaseEntry`.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> sha512;

    public UpdateFeedSource(string baseUrl, ResumableDownloader downloader, UpdateLog? log = null)
        : base(baseUrl, downloader, 30)
    {
        this.log = log;
        sha512 = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>SHA512 校验通过的包数，供日志。</summary>
    public int Sha512Verified { get; private set; }

    public override async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId,
        string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        var baseUrl = BaseUri.ToString();
        var url = new Uri(new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
            $"releases.{channel}.json").ToString();
        log?.Info($"检查更新：{url}");
        var json = await Downloader.DownloadString(url, null, Timeout).ConfigureAwait(false);

        // 期望哈希只在这里取一次，按文件名记下来，供 DownloadReleaseEntry 校验。
        sha512.Clear();
        try {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Assets", out var assets)
                && assets.ValueKind == JsonValueKind.Array) {
                foreach (var item in assets.EnumerateArray()) {
                    if (!item.TryGetProperty("FileName", out var nameEl)
                        || !item.TryGetProperty("SHA512", out var hashEl)) continue;
                    var name = nameEl.GetString();
                    if (name is null || name.Length == 0) continue;
                    var hash = hashEl.GetString();
                    // Only 128-character strings are recorded, which is the hex length of a
                    // 512-bit digest; any other value leaves that file unchecked.
                    if (hash is not null && hash.Length == 128) sha512[name] = hash;
                }
            }
        } catch (JsonException e) {
            // Only the manual hash scan is wrapped; the feed itself is parsed separately by
            // `FromJson` below.
            throw new InvalidDataException("更新清单格式无效。", e);
        }

        return VelopackAssetFeed.FromJson(json);
    }

    /// <summary>
    /// 下载后比对 SHA512，不等则丢弃。
    ///
    /// 清单没有这个文件名的 SHA512 时只记一笔、照装。
    /// </summary>
    public override async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry,
        string localFile, Action<int> progress, CancellationToken cancelToken)
    {
        // The base download goes through the downloader passed to the constructor, so the resume
        // and retry behaviour applies before the hash check.
        await base.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken).ConfigureAwait(false);

        var name = releaseEntry.FileName;
        if (name is null || !sha512.TryGetValue(name, out var expected)) {
            log?.Warn("清单未提供 SHA512，仅按大小和 SHA256 校验：" + releaseEntry.FileName);
            return;
        }

        string actual;
        using (var stream = File.OpenRead(localFile)) {
            // `ToHexString` yields uppercase hex, and the comparison below ignores case, so
            // lowercase hashes in the feed still match.
            actual = Convert.ToHexString(
                await System.Security.Cryptography.SHA512.HashDataAsync(stream, cancelToken).ConfigureAwait(false));
        }
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
            // The file is removed before the exception is thrown, so a mismatched package is not
            // left behind; a failed delete does not hide the checksum error.
            try { File.Delete(localFile); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            log?.Warn("SHA512 校验不一致，已丢弃：" + name);
            throw new ChecksumFailedException(localFile, "SHA512 doesn't match.");
        }
        Sha512Verified++;
        log?.Info("SHA512 校验通过：" + name);
    }
}
