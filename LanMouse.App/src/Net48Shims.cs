using System.Diagnostics;
using System.Net;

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

    // net48's HttpRequestException carries no status code and HttpStatusCode has no 429, while
    // ResumableDownloader classifies failures by both; the code travels in the exception's Data.
    internal const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

    internal static HttpRequestException WithStatus(string message, HttpStatusCode status)
    {
        var error = new HttpRequestException(message);
        error.Data["StatusCode"] = status;
        return error;
    }

    extension(HttpRequestException error)
    {
        public HttpStatusCode? StatusCode => error.Data["StatusCode"] as HttpStatusCode?;
    }
}
