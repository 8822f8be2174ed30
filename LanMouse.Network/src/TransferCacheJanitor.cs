/*
 * Removes stale transfer batch directories from a cache directory and leaves everything else in it
 * alone. Sweep checks each immediate subdirectory and passes the ones that fail no check to
 * DeleteBatch. DeleteBatch repeats the location and name checks itself, so it can also be called
 * directly.
 */
using System.Text.RegularExpressions;

namespace LanMouse.Network;

// 清理只认识本软件的暂存批次名；用户放在缓存目录里的文件永远不碰。
public sealed record TransferCacheSweep(int Deleted, int Kept, int Failed);

public static class TransferCacheJanitor {
  public static readonly TimeSpan CompletedMaxAge = TimeSpan.FromHours(24);
  public static readonly TimeSpan PartialMaxAge = TimeSpan.FromHours(1);
  public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);
  public static readonly TimeSpan Interval = TimeSpan.FromHours(1);
  /// <summary>
  /// Matches exactly 32 hex digits with an optional ".partial" suffix, in either letter case.
  /// </summary>
  static readonly Regex batchName = new("^[0-9a-f]{32}(\\.partial)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

  public static bool IsBatchName(string name) => batchName.IsMatch(name);

  // 缓存目录本身是链接时不做任何清理；名称不符、受保护、是链接或仍在活动期内的批次会被保留。
  public static TransferCacheSweep Sweep(
    string cacheDirectory,
    IEnumerable<string> protectedBatches,
    DateTime nowUtc,
    TimeSpan? completedMaxAge = null,
    TimeSpan? partialMaxAge = null) {
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheDirectory));
    if (!Directory.Exists(root) || File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) {
      return new(0, 0, 0);
    }
    // Protected paths are normalized like the batch full names, so the case-insensitive lookup
    // compares like with like.
    var protectedRoots = protectedBatches
      .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)))
      .ToHashSet(StringComparer.OrdinalIgnoreCase);
    int deleted = 0, kept = 0, failed = 0;
    foreach (var batch in new DirectoryInfo(root).GetDirectories()) {
      // The age limit is chosen before the name check. With the defaults, a ".partial" batch idle
      // for 40 minutes is kept and one idle for 90 minutes is deleted.
      var maxAge = batch.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
        ? partialMaxAge ?? PartialMaxAge
        : completedMaxAge ?? CompletedMaxAge;
      if (!IsBatchName(batch.Name) || protectedRoots.Contains(batch.FullName)
        || batch.Attributes.HasFlag(FileAttributes.ReparsePoint)
        || nowUtc - LastActivityUtc(batch) < maxAge) {
        ++kept;
        continue;
      }
      try {
        DeleteBatch(root, batch.FullName);
        ++deleted;
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        ++failed;
      }
    }
    return new(deleted, kept, failed);
  }

  public static DateTime LastActivityUtc(DirectoryInfo directory) {
    // Refresh drops cached timestamps, and the later of creation and write time is used.
    directory.Refresh();
    return directory.CreationTimeUtc > directory.LastWriteTimeUtc
      ? directory.CreationTimeUtc : directory.LastWriteTimeUtc;
  }

  // 只删除缓存目录正下方、名称合规且本身不是链接的批次；遇到只读文件时先去掉只读属性再删一次。
  public static void DeleteBatch(string cacheDirectory, string batch) {
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheDirectory));
    var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(batch));
    // The parent must be the cache directory itself, so nested paths and paths that resolve
    // elsewhere are rejected.
    if (!string.Equals(Path.GetDirectoryName(target), root, StringComparison.OrdinalIgnoreCase)
      || !IsBatchName(Path.GetFileName(target))) {
      throw new IOException("只允许删除本软件暂存目录下的批次。");
    }
    var info = new DirectoryInfo(target);
    if (!info.Exists) {
      return;
    }
    if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
      throw new IOException("暂存批次不能是链接。");
    }
    try {
      info.Delete(true);
    } catch (UnauthorizedAccessException) {
      // Read-only is cleared on nested files, skipping links, before the second delete. A further
      // failure reaches the caller.
      foreach (var file in info.EnumerateFiles("*", new EnumerationOptions {
        RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint
      })) {
        if (file.Attributes.HasFlag(FileAttributes.ReadOnly)) {
          file.Attributes &= ~FileAttributes.ReadOnly;
        }
      }
      info.Delete(true);
    }
  }
}
