using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace LanMouse.App;

/// <summary>
/// The Windows clipboard's file drop list. Two private formats mark what the program put there
/// itself: received files (a remote mirror) and the placeholder that blocks pasting.
/// </summary>
internal sealed partial class WindowsFileClipboard : IFileClipboardAccess
{
    private const string MirrorFormat = "LanMousePlus.RemoteMirror";
    private const string PlaceholderFormat = "LanMousePlus.Placeholder";
    /// <summary>
    /// Set only by a build that compiles stubs/clipboard (not on Windows), where the host has no
    /// clipboard file lists; null on Windows, so every member below uses the real clipboard.
    /// </summary>
    private readonly IFileClipboardAccess? standIn;

    internal WindowsFileClipboard() => UseStandIn(ref standIn);

    partial void UseStandIn(ref IFileClipboardAccess? standIn);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    public uint Sequence => standIn?.Sequence ?? GetClipboardSequenceNumber();

    public bool IsRemoteMirror => standIn?.IsRemoteMirror ?? Clipboard.ContainsData(MirrorFormat);

    public bool IsPlaceholder => standIn?.IsPlaceholder ?? Clipboard.ContainsData(PlaceholderFormat);

    public string[] ReadFiles()
    {
        if (standIn is not null) return standIn.ReadFiles();
        return Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToArray() : [];
    }

    public void WriteFiles(string[] paths)
    {
        if (standIn is not null) { standIn.WriteFiles(paths); return; }
        var list = new StringCollection();
        list.AddRange(paths);
        var data = new DataObject();
        data.SetFileDropList(list);
        data.SetData(MirrorFormat, true);
        // Retries cover a clipboard briefly held by another program; after that ExternalException
        // reaches the bridge.
        Clipboard.SetDataObject(data, true, 5, 50);
    }

    public void BlockPaste()
    {
        if (standIn is not null) { standIn.BlockPaste(); return; }
        var data = new DataObject();
        data.SetData(PlaceholderFormat, true);
        Clipboard.SetDataObject(data, true, 5, 50);
    }

    public void Clear()
    {
        if (standIn is not null) standIn.Clear();
        else Clipboard.Clear();
    }
}
