/*
 * Tracks the key and mouse-button presses it injects for one active session, so that they can be
 * released when that session is replaced or ends. Begin releases anything still held and makes the
 * new session active. Apply checks the whole batch against that session and the current display
 * topology version before injecting any of it. End releases the held presses only for the matching
 * session. All state is read and changed under one lock.
 */
namespace LanMouse.Core;

/// Keeps active-session presses so aborted sessions do not leave mouse buttons locked.
public sealed class InputStateTracker(Action<SharedInput> inject,Func<DisplayTopology> topology,Func<SharedInput,bool>? alreadyPressed=null,IDiagnosticSink? diagnostics=null):IInputReceiver
{
    private readonly object gate=new();
    /// <summary>
    /// Keys are matched by code, scan code and extended flag together, so the same code with a
    /// different scan code counts as a separate press.
    /// </summary>
    private readonly Dictionary<(int,int,bool),SharedInput>keys=[];
    private readonly Dictionary<int,SharedInput>buttons=[];
    private Guid active;
    public int OwnedPresses{get{lock(gate)return keys.Count+buttons.Count;}}
    public void Begin(Guid session){lock(gate){Release();active=session;}}
    public void Apply(Guid session,string version,IReadOnlyList<SharedInput> events)
    {
        lock(gate)
        {
            if(session==Guid.Empty||session!=active)throw new InvalidDataException("旧会话输入已丢弃。");
            var current=topology();if(current.Version!=version)throw new InvalidDataException("显示器已变化。");
        foreach(var item in events)
        {
            // The whole batch is checked before anything is injected, so one invalid event rejects
            // the batch without injecting any part of it.
            if(item is null||!Enum.IsDefined(item.Kind)||item.Kind is InputKind.KeyDown or InputKind.KeyUp&&(item.Code is<1 or>255||item.ScanCode is<0 or>511)||item.Kind is InputKind.ButtonDown or InputKind.ButtonUp&&item.Code is<1 or>5||item.Kind==InputKind.Wheel&&(Math.Abs((long)item.Delta)>12000L||item.Code is<0 or>1)||item.Kind==InputKind.ScreenEnter&&!current.Displays.Any(display=>display.Id==item.ScreenId&&display.Bounds.Contains(item.X,item.Y)))throw new InvalidDataException("输入数据或目标屏幕无效。");
        }
        foreach(var item in events)
        {
            var key=(item.Code,item.ScanCode,item.Extended);
            switch(item.Kind)
            {
                // If the key is not owned and the local check reports it already held, the press
                // is skipped and not claimed. A repeated down for an owned key is injected again.
                case InputKind.KeyDown:if(!keys.ContainsKey(key)&&alreadyPressed?.Invoke(item)==true)break;Inject(item);keys[key]=item;break;
                // An up for a key this tracker does not own is dropped.
                case InputKind.KeyUp:if(keys.ContainsKey(key))
                    {
                        Inject(item);keys.Remove(key);
                    }break;
                case InputKind.ButtonDown:if(!buttons.ContainsKey(item.Code)&&alreadyPressed?.Invoke(item)==true)break;Inject(item);buttons[item.Code]=item;break;
                case InputKind.ButtonUp:if(buttons.ContainsKey(item.Code))
                    {
                        Inject(item);buttons.Remove(item.Code);
                    }break;
                case InputKind.ReleaseAll:Release();break;
                default:Inject(item);break;
            }
        }
        }
    }
    public void End(Guid session){lock(gate){if(session!=active)return;Release();active=Guid.Empty;}}
    /// <summary>
    /// The failure is recorded and then rethrown, which stops the rest of the batch. Because the
    /// dictionaries are updated after injecting, the failed press is not recorded.
    /// </summary>
    private void Inject(SharedInput input){try{inject(input);}catch(IOException){diagnostics?.Record(new("input","injection-refused"){SessionId=active});throw;}}
    private void Release()
    {
        if(keys.Count+buttons.Count>0)diagnostics?.Record(new("input","owned-input-release"){SessionId=active,OwnedPresses=keys.Count+buttons.Count});
        // The ups are snapshotted first. A blocked release is logged and skipped, and both maps
        // are still cleared afterwards.
        foreach(var item in keys.Values.Select(k=>k with{Kind=InputKind.KeyUp}).Concat(buttons.Values.Select(b=>b with{Kind=InputKind.ButtonUp})).ToArray())
        {
            try{inject(item);}catch(IOException){diagnostics?.Record(new("input","release-blocked"){SessionId=active});}
        }
        keys.Clear();buttons.Clear();
    }
}
