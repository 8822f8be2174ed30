// Console for the stand-in release server (see FeedServer.cs):
//   mono FeedServer.exe --root <folder> [--port N] [--rate bytes-per-second]
// Prints the base address, then one line per request; runs until it is stopped.
namespace LanMouse.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var root = Option("--root");
        if (root is null || !Directory.Exists(root))
        {
            Console.Error.WriteLine("usage: FeedServer --root <folder> [--port N] [--rate bytes-per-second]");
            return 2;
        }
        using var server = new FeedServer(root, int.Parse(Option("--port") ?? "0"), long.Parse(Option("--rate") ?? "0"), Console.Out);
        Console.WriteLine("listening " + server.BaseUrl);
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
