// Stand-in for the Windows clipboard's file lists (the file drop list, the program's own marker
// formats and GetClipboardSequenceNumber), which Mono's text-only X11 clipboard cannot carry.
// Compiled into the App only by non-Windows builds (see LanMouse.App.csproj); Windows builds use
// the real clipboard in WindowsFileClipboard. The clipboard is a text file: line 1 the sequence,
// line 2 the kind (files, mirror, placeholder, text, empty), then one path per line. Something
// else "copies" by rewriting the file with a higher sequence (README.md beside this file).
using System.Runtime.InteropServices;

namespace LanMouse.App;

internal sealed class FileClipboardStandIn(string path) : IFileClipboardAccess
{
    internal const string PathVariable = "LANMOUSE_CLIPBOARD_FILE";

    public uint Sequence => Read().Sequence;
    public bool IsRemoteMirror => Read().Kind == "mirror";
    public bool IsPlaceholder => Read().Kind == "placeholder";
    public string[] ReadFiles() => Read() is { Kind: "files" or "mirror" } state ? state.Paths : [];
    public void WriteFiles(string[] paths) => Write("mirror", paths);
    public void BlockPaste() => Write("placeholder", []);
    public void Clear() => Write("empty", []);

    private (uint Sequence, string Kind, string[] Paths) Read()
    {
        try
        {
            if (!File.Exists(path)) return (0, "empty", []);
            var lines = File.ReadAllLines(path);
            return (lines.Length > 0 && uint.TryParse(lines[0], out var sequence) ? sequence : 0,
                lines.Length > 1 ? lines[1].Trim() : "empty", lines.Skip(2).Where(line => line.Length > 0).ToArray());
        }
        // A file held by another writer plays the part of a clipboard another program has open.
        catch (IOException error) { throw new ExternalException("剪贴板正忙", error); }
    }

    private void Write(string kind, string[] paths)
    {
        var sequence = Read().Sequence + 1;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Written beside and renamed over, so a reader never sees half a list.
            File.WriteAllLines(path + ".tmp", [sequence.ToString(), kind, .. paths]);
            File.Move(path + ".tmp", path, true);
        }
        catch (IOException error) { throw new ExternalException("剪贴板正忙", error); }
    }
}

/// <summary>
/// The selection seam: on these builds the bridge's default clipboard reads and writes the stand-in
/// file named by LANMOUSE_CLIPBOARD_FILE, else one under this user's data folder.
/// </summary>
internal sealed partial class WindowsFileClipboard
{
    partial void UseStandIn(ref IFileClipboardAccess? standIn) =>
        standIn = new FileClipboardStandIn(Environment.GetEnvironmentVariable(FileClipboardStandIn.PathVariable) is { Length: > 0 } file
            ? file
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanMousePlus-clipboard.txt"));
}
