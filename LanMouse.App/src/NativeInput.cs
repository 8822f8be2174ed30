using System.Runtime.InteropServices;
using LanMouse.Core;

namespace LanMouse.App;

/// <summary>
/// The Windows input calls: injection on the secondary (SendInput, key state) and the low-level
/// hooks, message loop and cursor calls the main's capture thread uses.
/// </summary>
internal static class NativeInput
{
    internal const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_QUIT = 0x12;
    internal const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204,
        WM_RBUTTONUP = 0x205, WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20A,
        WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C, WM_MOUSEHWHEEL = 0x20E;
    internal const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80, LLMHF_INJECTED = 0x01;

    internal delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSLLHOOKSTRUCT { public POINT Pt; public uint MouseData, Flags, Time; public UIntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KBDLLHOOKSTRUCT { public uint VkCode, ScanCode, Flags, Time; public UIntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG { public IntPtr Hwnd; public uint Message; public IntPtr WParam, LParam; public uint Time; public POINT Pt; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int Dx, Dy; public int MouseData; public uint Flags, Time; public UIntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public UIntPtr ExtraInfo; }

    // The union is as large as MOUSEINPUT, its largest member; Windows checks the INPUT size.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT Mouse; [FieldOffset(0)] public KEYBDINPUT Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint Type; public InputUnion Data; }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int hook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    internal static extern int GetMessage(out MSG message, IntPtr hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    internal static extern bool PostThreadMessage(uint threadId, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    internal static extern bool SetCursorPos(int x, int y);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    internal static extern IntPtr GetModuleHandle(string? name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Injects one event; a Move or ScreenEnter goes to that absolute point of the virtual
    /// desktop. Throws IOException when Windows refuses (for example a higher-integrity window).
    /// </summary>
    public static void Inject(SharedInput input)
    {
        INPUT item = new();
        if (input.Kind is InputKind.KeyDown or InputKind.KeyUp)
        {
            item.Type = 1;
            item.Data.Keyboard = new()
            {
                Vk = (ushort)input.Code,
                Scan = (ushort)input.ScanCode,
                Flags = (input.Extended ? 1u : 0) | (input.Kind == InputKind.KeyUp ? 2u : 0),
            };
        }
        else
        {
            MOUSEINPUT mouse = new();
            switch (input.Kind)
            {
                case InputKind.Move or InputKind.ScreenEnter:
                    // Absolute coordinates are 0..65535 over the virtual desktop; rounding up makes
                    // Windows' x * width / 65536 land on the same pixel.
                    var desk = SystemInformation.VirtualScreen;
                    mouse.Dx = (int)(((long)(input.X - desk.X) * 65536 + desk.Width - 1) / desk.Width);
                    mouse.Dy = (int)(((long)(input.Y - desk.Y) * 65536 + desk.Height - 1) / desk.Height);
                    mouse.Flags = 0x0001 | 0x4000 | 0x8000;
                    break;
                case InputKind.ButtonDown or InputKind.ButtonUp:
                    bool up = input.Kind == InputKind.ButtonUp;
                    // Left, right and middle have their own flags; 4 and 5 are the X buttons.
                    mouse.Flags = input.Code switch { 1 => 0x02u, 2 => 0x08u, 3 => 0x20u, _ => 0x80u } << (up ? 1 : 0);
                    if (input.Code > 3) mouse.MouseData = input.Code - 3;
                    break;
                case InputKind.Wheel:
                    mouse.Flags = input.Code == 1 ? 0x1000u : 0x0800u;
                    mouse.MouseData = input.Delta;
                    break;
                default:
                    return;
            }
            item.Data.Mouse = mouse;
        }
        if (SendInput(1, [item], Marshal.SizeOf<INPUT>()) != 1)
            throw new IOException($"系统拒绝了模拟输入（错误 {Marshal.GetLastWin32Error()}）。");
    }

    /// <summary>
    /// Whether the key or button is already held on this computer, so the session does not take
    /// over a press it did not make.
    /// </summary>
    public static bool AlreadyPressed(SharedInput input)
    {
        int key = input.Kind is InputKind.ButtonDown or InputKind.ButtonUp
            ? input.Code switch { 1 => 0x01, 2 => 0x02, 3 => 0x04, 4 => 0x05, _ => 0x06 }
            : input.Code;
        return (GetAsyncKeyState(key) & 0x8000) != 0;
    }
}
