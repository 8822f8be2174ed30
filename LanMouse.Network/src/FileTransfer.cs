/*
 * Describes a set of files offered for transfer and checks that the list can be recreated on
 * Windows. Validate checks each slash-separated relative path, size and timestamp, requires
 * parents to come before their children, and caps the total size. Offers sort by revision, then by
 * id.
 */
using LanMouse.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanMouse.Network;

public sealed record FileOffer(Guid Id, long Revision, ClipboardFile[] Entries)
{
    public long TotalBytes => Entries.Sum(e => e.Length);
    public string[] Roots => Entries.Where(e => !e.Path.Contains('/')).Select(e => e.Path).ToArray();
    /// <summary>
    /// Null sorts first. Otherwise offers order by Revision, with Id breaking ties, so revision 3
    /// sorts before revision 5 whatever the Ids.
    /// </summary>
    public static int Compare(FileOffer? a, FileOffer? b) => a is null || b is null ? a is null ? b is null ? 0 : -1 : 1 : a.Revision == b.Revision ? a.Id.CompareTo(b.Id) : a.Revision.CompareTo(b.Revision);
    public FileOffer Validate()
    {
        if (Id == Guid.Empty || Revision is < 1 or > long.MaxValue - 2 || Entries == null || Entries.Length > 20000) throw new InvalidDataException("文件清单无效或项目过多。");
        // Maps each path already seen, ignoring case, to whether it is a folder. Later entries use
        // it to find their parent, and paths that differ only in case count as duplicates.
        var parents = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var entry in Entries)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Path) || entry.Path.Length > 1024 || entry.Path.Contains('\\')) throw new InvalidDataException("文件路径无效。");
            foreach (var name in entry.Path.Split('/'))
            {
                // The stem is the text before the first dot, so "con.txt" gives CON and is
                // rejected like a bare device name.
                var stem = name.Split('.')[0].ToUpperInvariant();
                if (name.Length is < 1 or > 255 || name == "." || name == ".." || name.EndsWith(' ') || name.EndsWith('.') || name.Any(c => c < ' ' || "<>:\"|?*".Contains(c)) || stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && (char.IsDigit(stem[3]) || "¹²³".Contains(stem[3]))) throw new InvalidDataException("文件名不是有效的Windows文件名。");
            }
            if (entry.Length is < 0 or > 107374182400 || (entry.Directory && entry.Length != 0) || entry.ModifiedUtcTicks < DateTime.MinValue.Ticks || entry.ModifiedUtcTicks > DateTime.MaxValue.Ticks || !parents.TryAdd(entry.Path, entry.Directory)) throw new InvalidDataException("文件清单包含重复或无效条目。");
            var separator = entry.Path.LastIndexOf('/');
            // A parent must appear earlier in Entries as a folder: "a/b.txt" passes only if "a"
            // was already added with Directory set.
            if (separator >= 0 && (!parents.TryGetValue(entry.Path[..separator], out var isParent) || !isParent)) throw new InvalidDataException("文件清单缺少父文件夹。");
            // checked makes an overflowing sum throw instead of wrapping past the cap.
            total = checked(total + entry.Length); if (total > 107374182400) throw new InvalidDataException("单次复制超过100GB。");
        }
        return this;
    }
}
public sealed record FileTransferStatus(string Text, long Completed = 0, long Total = 0, bool Busy = false, FileTransferPhase Phase = FileTransferPhase.Idle, double? RemainingSeconds = null);
public sealed record ReceivedFiles(FileOffer Offer, string[] Paths);
