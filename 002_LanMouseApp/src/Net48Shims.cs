using System.Diagnostics;

namespace LanMouse.App;

// net48 stand-ins for the newer BCL members the app's lines call and Polyfill lacks (the Network
// part keeps its own internal copy).
internal static class Net48Shims
{
    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, like .NET's TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
