using System.Runtime.InteropServices;

namespace LanMouse.App;

/// <summary>
/// Power and activity calls the two computers make for each other: the main reports recent local
/// input, the secondary asks Windows to stay reachable while the main is active.
/// </summary>
internal static class PeerPower
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint Size, Time; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// True when this computer's person used the mouse or keyboard within the last 5 seconds;
    /// sent to the secondary with each message so it stays awake while it may be needed.
    /// </summary>
    public static bool MainIsActive()
    {
        LASTINPUTINFO info = new() { Size = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Both clocks are the millisecond tick count, so the unsigned difference survives the
        // 49-day wrap.
        return GetLastInputInfo(ref info) && unchecked((uint)Environment.TickCount - info.Time) < 5_000;
    }

    /// <summary>
    /// Resets the system idle timer once (ES_SYSTEM_REQUIRED, not the display), so the secondary
    /// stays reachable while the main is active; the callers repeat it while that lasts. The call
    /// made as the main's activity arrives (mainOnly) needs the same request as the periodic one.
    /// </summary>
    public static void KeepAvailable(bool mainOnly = false) => SetThreadExecutionState(0x00000001);

    /// <summary>
    /// Shows the file selected in its Explorer folder (the search page's open action, and the
    /// secondary's answer to the main's reveal). False when the path is gone or Explorer cannot start.
    /// </summary>
    public static bool Reveal(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return false;
        try
        {
            using var explorer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
            return explorer is not null;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }
}
