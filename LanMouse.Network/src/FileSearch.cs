namespace LanMouse.Network;

/// <summary>
/// A name search the main sends to the secondary; the same record drives the local search.
/// </summary>
public sealed record FileSearchQuery(string Text)
{
    /// <summary>
    /// Returns the trimmed query. InvalidDataException keeps a bad remote query inside the error
    /// kinds the control session answers with a refusal.
    /// </summary>
    public FileSearchQuery Validate()
    {
        string text = Text?.Trim() ?? "";
        if (text.Length == 0) throw new InvalidDataException("请输入要查找的文件名。");
        if (text.Length > 128 || text.Any(char.IsControl)) throw new InvalidDataException("查找内容最多128个字符，且不能包含控制字符。");
        return this with { Text = text };
    }
}

/// <summary>
/// Metadata of one matching file. Token (32 hex characters) names the hit when it is revealed;
/// Path is the file on the computer that holds it.
/// </summary>
public sealed record FileSearchHit(string Token, string Path, long Length, DateTime ModifiedUtc);

public sealed record FileSearchReply(FileSearchHit[] Hits);
