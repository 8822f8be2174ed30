/*
 * Shared types for input sharing between computers: event kinds, computer roles and screen sides,
 * receiver and diagnostic contracts, and the event record.
 */
namespace LanMouse.Core;

public enum InputKind
{
    Move,
    ButtonDown,
    ButtonUp,
    Wheel,
    KeyDown,
    KeyUp,
    ReleaseAll,
    ScreenEnter
}

public enum ComputerRole
{
    Main,
    Secondary
}

public enum ComputerSide
{
    Right,
    Left,
    Top,
    Bottom
}

public interface IInputReceiver
{
    void Begin(Guid session);
    /// <summary>
    /// Events arrive in batches, each tagged with the session and a topology version string.
    /// </summary>
    void Apply(Guid session, string topologyVersion, IReadOnlyList<SharedInput> events);
    void End(Guid session);
}

public interface IDiagnosticSink
{
    void Record(DiagnosticEvent item);
}

public sealed record SharedInput(
    InputKind Kind,
    int X = 0,
    int Y = 0,
    int Code = 0,
    int Delta = 0,
    int ScanCode = 0,
    bool Extended = false,
    string ScreenId = "");
