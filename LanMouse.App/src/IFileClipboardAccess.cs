namespace LanMouse.App;

/// <summary>
/// The clipboard as FileClipboardBridge sees it. A busy clipboard throws ExternalException, which
/// the bridge catches and retries on its next poll.
/// </summary>
internal interface IFileClipboardAccess
{
    /// <summary>Changes whenever anything is put on the clipboard.</summary>
    uint Sequence { get; }

    /// <summary>True when the clipboard holds files this program wrote after receiving them.</summary>
    bool IsRemoteMirror { get; }

    /// <summary>True when the clipboard holds the program's own paste-blocking placeholder.</summary>
    bool IsPlaceholder { get; }

    /// <summary>The copied files and folders; empty when the clipboard holds no file list.</summary>
    string[] ReadFiles();

    /// <summary>Puts received files on the clipboard, marked as a remote mirror.</summary>
    void WriteFiles(string[] paths);

    /// <summary>Replaces the clipboard with a placeholder so nothing is pasted while files arrive.</summary>
    void BlockPaste();

    void Clear();
}
