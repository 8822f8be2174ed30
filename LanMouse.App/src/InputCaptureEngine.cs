using System.Runtime.InteropServices;
using LanMouse.Core;
using LanMouse.Network;
using static LanMouse.App.NativeInput;

namespace LanMouse.App;

/// <summary>
/// The main's side of input sharing: low-level hooks on a thread of their own watch the local
/// mouse and keyboard; crossing the layout's shared edge hands control to the secondary, whose
/// events then travel through the node while the local cursor is held and local input swallowed.
/// </summary>
internal sealed class InputCaptureEngine : IDisposable
{
    private readonly LanNode node;
    private readonly CursorRouter router;
    private readonly DisplayTopology local;
    private readonly string remoteVersion;
    private readonly uint hotkey;
    private readonly string hotkeyName;
    private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Kept in fields so the delegates Windows calls are not collected while hooked.
    private readonly HookProc mouseProc, keyboardProc;
    /// <summary>
    /// Keys (virtual key) and buttons (negative button number) held now, true when their press
    /// went to the secondary; a release always follows its press to the same side.
    /// </summary>
    private readonly Dictionary<int, bool> held = [];
    private POINT last, park;
    private volatile bool remote;
    private int disposed;
    private int threadId;

    public InputCaptureEngine(LanNode node, DisplayCatalog catalog, ScreenLayout layout, DisplayTopology remote, uint hotkey)
        : this(node, catalog.Get(), layout, remote, hotkey) { }

    internal InputCaptureEngine(LanNode node, DisplayTopology local, ScreenLayout layout, DisplayTopology remote, uint hotkey)
    {
        this.node = node;
        this.local = local;
        this.hotkey = hotkey;
        remoteVersion = remote.Version;
        router = new(layout, local, remote);
        hotkeyName = "Ctrl+Alt+" + (hotkey == 27 ? "Esc" : ((Keys)hotkey).ToString());
        mouseProc = OnMouse;
        keyboardProc = OnKeyboard;
        new Thread(Run) { IsBackground = true, Name = "LanMouse input capture" }.Start();
    }

    /// <summary>Texts for the person, raised on the capture thread.</summary>
    public event Action<string>? Status;
    public Task Ready => ready.Task;
    public Task Stopped => stopped.Task;
    public bool ControllingRemote => remote;

    private void Run()
    {
        IntPtr mouseHook = IntPtr.Zero, keyboardHook = IntPtr.Zero;
        try
        {
            IntPtr module = GetModuleHandle(null);
            mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
            keyboardHook = mouseHook == IntPtr.Zero ? IntPtr.Zero : SetWindowsHookEx(WH_KEYBOARD_LL, keyboardProc, module, 0);
            if (keyboardHook == IntPtr.Zero)
                throw new IOException($"无法监听本机键盘鼠标（错误 {Marshal.GetLastWin32Error()}），键鼠共享未启用");
            GetCursorPos(out last);
            // Published before the disposed check; Dispose reads it after setting the flag, so one
            // of the two sees the other and the loop cannot miss its quit.
            Interlocked.Exchange(ref threadId, unchecked((int)GetCurrentThreadId()));
            node.RecordDiagnostic(new("input", "capture-started") { TopologyVersion = remoteVersion });
            ready.TrySetResult(true);
            // The hooks are called from inside GetMessage; it returns 0 on WM_QUIT.
            if (Volatile.Read(ref disposed) == 0)
                while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
        }
        catch (Exception error) when (error is IOException or DllNotFoundException or EntryPointNotFoundException)
        {
            node.RecordDiagnostic(new("input", "capture-failed") { ErrorType = error.GetType().Name, Reason = error.Message });
            ready.TrySetException(error is IOException ? error : new IOException("本机不支持键鼠监听，键鼠共享未启用", error));
        }
        finally
        {
            if (remote) Leave("stopped", null);
            if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
            if (keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(keyboardHook);
            node.RecordDiagnostic(new("input", "capture-stopped"));
            stopped.TrySetResult(true);
        }
    }

    private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            // Events another program injected are left alone.
            if ((data.Flags & LLMHF_INJECTED) == 0 && Guard(() => Mouse((int)wParam, data))) return (IntPtr)1;
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if ((data.Flags & LLKHF_INJECTED) == 0 && Guard(() => Keyboard(data))) return (IntPtr)1;
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    /// <summary>
    /// An exception must not leave a hook callback (it would end the process); control comes home
    /// and the event passes to this computer.
    /// </summary>
    private bool Guard(Func<bool> handle)
    {
        try { return handle(); }
        catch (Exception error)
        {
            node.RecordDiagnostic(new("input", "capture-error") { ErrorType = error.GetType().Name, Reason = error.Message });
            if (remote) Leave("error", null);
            return false;
        }
    }

    /// <summary>Returns true when the event is swallowed.</summary>
    private bool Mouse(int message, MSLLHOOKSTRUCT data)
    {
        if (message == WM_MOUSEMOVE) return Move(data.Pt);
        int delta = (short)(data.MouseData >> 16);
        if (message is WM_MOUSEWHEEL or WM_MOUSEHWHEEL)
            return remote && Send(new(InputKind.Wheel, Code: message == WM_MOUSEHWHEEL ? 1 : 0, Delta: Math.Clamp(delta, -12000, 12000)));
        int button = message switch
        {
            WM_LBUTTONDOWN or WM_LBUTTONUP => 1,
            WM_RBUTTONDOWN or WM_RBUTTONUP => 2,
            WM_MBUTTONDOWN or WM_MBUTTONUP => 3,
            WM_XBUTTONDOWN or WM_XBUTTONUP => delta == 2 ? 5 : 4,
            _ => 0,
        };
        if (button == 0) return remote;
        bool down = message is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN;
        return Press(-button, down, new(down ? InputKind.ButtonDown : InputKind.ButtonUp, Code: button));
    }

    private bool Keyboard(KBDLLHOOKSTRUCT data)
    {
        int vk = (int)data.VkCode;
        bool down = (data.Flags & LLKHF_UP) == 0;
        if (remote && down && vk == hotkey && IsHeld(0x11, 0xA2, 0xA3) && IsHeld(0x12, 0xA4, 0xA5))
        {
            // Its release is swallowed too, the secondary never saw the press.
            held[vk] = true;
            Leave("hotkey", null);
            return true;
        }
        // The wire carries virtual keys 1..255 only; anything else stays on the side it is on.
        if (vk is < 1 or > 255) return remote;
        return Press(vk, down, new(down ? InputKind.KeyDown : InputKind.KeyUp, Code: vk, ScanCode: (int)data.ScanCode & 0x1FF,
            Extended: (data.Flags & LLKHF_EXTENDED) != 0));
    }

    private bool IsHeld(params int[] keys) => keys.Any(held.ContainsKey);

    /// <summary>
    /// A press goes where control is; a release goes where its press went, so a key held across a
    /// crossing is released on the side that saw it pressed.
    /// </summary>
    private bool Press(int key, bool down, SharedInput input)
    {
        bool known = held.TryGetValue(key, out bool wentRemote);
        if (down)
        {
            // A repeat of a held key stays with its first press.
            if (!known) held[key] = wentRemote = remote;
            return wentRemote && (!remote || Send(input));
        }
        held.Remove(key);
        if (!known) return remote;
        // A press sent before control came back was already released by ReleaseAll.
        return wentRemote && (!remote || Send(input));
    }

    private bool Move(POINT pt)
    {
        if (!remote)
        {
            int dx = pt.X - last.X, dy = pt.Y - last.Y;
            var from = last;
            last = pt;
            if (dx == 0 && dy == 0) return false;
            var entered = router.TryLeaveLocal(pt.X, pt.Y, dx, dy);
            if (entered is null) return false;
            if (!node.TrySendInput(new(InputKind.ScreenEnter, entered.X, entered.Y, ScreenId: entered.ScreenId), remoteVersion))
            {
                node.RecordDiagnostic(new("input", "enter-refused") { TopologyVersion = remoteVersion });
                return false;
            }
            // The cursor waits in the middle of the screen it left, so moves in every direction
            // still reach the hook while it is held there.
            var screen = local.Displays.FirstOrDefault(d => d.Bounds.Contains(from.X, from.Y)) ?? local.Displays[0];
            park = new() { X = screen.Bounds.X + screen.Bounds.Width / 2, Y = screen.Bounds.Y + screen.Bounds.Height / 2 };
            SetCursorPos(park.X, park.Y);
            remote = true;
            node.RecordDiagnostic(new("input", "remote-entered") { TopologyVersion = remoteVersion, Reason = entered.ScreenId });
            Status?.Invoke($"正在控制副电脑 · {hotkeyName}返回本机");
            return true;
        }
        if (pt.X == park.X && pt.Y == park.Y) return true;
        var cursor = router.MoveRemote(pt.X - park.X, pt.Y - park.Y);
        if (cursor.DeviceId == local.DeviceId)
        {
            Leave("edge", new POINT { X = cursor.X, Y = cursor.Y });
            return true;
        }
        Send(new(InputKind.Move, cursor.X, cursor.Y, ScreenId: cursor.ScreenId));
        return true;
    }

    /// <summary>
    /// Sends while the secondary has control; an event that cannot be sent ends the control, since
    /// a lost release would leave a key pressed there.
    /// </summary>
    private bool Send(SharedInput input)
    {
        if (node.TrySendInput(input, remoteVersion)) return true;
        node.RecordDiagnostic(new("input", "send-failed") { TopologyVersion = remoteVersion, Reason = input.Kind.ToString() });
        Leave("lost", null);
        return true;
    }

    /// <summary>
    /// Returns control to this computer: everything the secondary holds is released, or the
    /// session is dropped so the secondary releases it when the session ends.
    /// </summary>
    private void Leave(string reason, POINT? to)
    {
        remote = false;
        if (!node.TrySendInput(new(InputKind.ReleaseAll), remoteVersion))
        {
            node.RecordDiagnostic(new("input", "session-aborted") { TopologyVersion = remoteVersion, Reason = reason });
            node.AbortInputSession();
        }
        last = to ?? park;
        SetCursorPos(last.X, last.Y);
        node.RecordDiagnostic(new("input", "remote-left") { TopologyVersion = remoteVersion, Reason = reason });
        Status?.Invoke(reason is "lost" or "error" ? "与副电脑的键鼠会话已中断，已返回本机" : $"键鼠共享已就绪 · {hotkeyName}返回本机");
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        int id = Volatile.Read(ref threadId);
        if (id != 0) PostThreadMessage(unchecked((uint)id), WM_QUIT, IntPtr.Zero, IntPtr.Zero);
    }
}
