// Stand-in for the release server this machine lacks: a static file host serving a folder of
// Velopack releases (releases.<channel>.json and the packages) over HTTP/1.1 with Range and
// If-Range, bound to 127.0.0.1 only. Each request is logged with its status (e.g. "GET /x 206").
// Runs as a console (Program.cs) or inside the tests on a free loopback port.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanMouse.Stubs;

internal sealed class FeedServer : IDisposable
{
    private readonly string root;
    private readonly long bytesPerSecond;
    private readonly TextWriter log;
    private readonly TcpListener listener;

    /// <param name="port">0 picks a free port.</param>
    /// <param name="bytesPerSecond">0 is unlimited; a limit lets a run cut a download halfway.</param>
    public FeedServer(string root, int port = 0, long bytesPerSecond = 0, TextWriter? log = null)
    {
        this.root = Path.GetFullPath(root);
        this.bytesPerSecond = bytesPerSecond;
        this.log = log ?? TextWriter.Null;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public void Dispose() => listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            var request = (await reader.ReadLineAsync())?.Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
            {
                var colon = line!.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            if (request is not { Length: 3 }) return;
            var path = Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/');
            var file = Path.GetFullPath(Path.Combine(root, path));
            if (request[0] is not ("GET" or "HEAD") || !file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                await RespondAsync(stream, request, 404, "Not Found", [], 0, null, 0);
                return;
            }
            var info = new FileInfo(file);
            var length = info.Length;
            var etag = $"\"{length:x}-{info.LastWriteTimeUtc.Ticks:x}\"";
            var modified = info.LastWriteTimeUtc.ToString("R", CultureInfo.InvariantCulture);
            var fixedHeaders = new List<string> { "ETag: " + etag, "Last-Modified: " + modified, "Accept-Ranges: bytes" };
            long from = 0, to = length - 1;
            var ranged = headers.TryGetValue("Range", out var range) && range.StartsWith("bytes=")
                // If-Range with another validator means the file changed: the whole file is sent.
                && (!headers.TryGetValue("If-Range", out var ifRange) || ifRange == etag || ifRange == modified);
            if (ranged)
            {
                var bounds = range![6..].Split('-');
                from = long.Parse(bounds[0], CultureInfo.InvariantCulture);
                if (bounds.Length > 1 && bounds[1].Length > 0) to = Math.Min(to, long.Parse(bounds[1], CultureInfo.InvariantCulture));
                if (from >= length)
                {
                    await RespondAsync(stream, request, 416, "Range Not Satisfiable", [$"Content-Range: bytes */{length}", .. fixedHeaders], 0, null, 0, range);
                    return;
                }
                fixedHeaders.Add($"Content-Range: bytes {from}-{to}/{length}");
            }
            await RespondAsync(stream, request, ranged ? 206 : 200, ranged ? "Partial Content" : "OK", fixedHeaders,
                to - from + 1, request[0] == "GET" ? file : null, from, range);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or FormatException)
        {
            // The client went away (or the download was cut on purpose); nothing to answer.
        }
    }

    private async Task RespondAsync(NetworkStream stream, string[] request, int status, string reason,
        IEnumerable<string> headers, long count, string? file, long from, string? range = null)
    {
        lock (log)
        {
            log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {string.Join(" ", request.Take(2))} {status}{(range is null ? "" : " " + range)}");
            log.Flush();
        }
        var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
        foreach (var header in headers) head.Append(header).Append("\r\n");
        head.Append($"Content-Length: {count}\r\nConnection: close\r\n\r\n");
        var bytes = Encoding.ASCII.GetBytes(head.ToString());
        await stream.WriteAsync(bytes, 0, bytes.Length);
        if (file is null) return;
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        input.Position = from;
        var buffer = new byte[16384];
        var started = DateTime.UtcNow;
        for (long sent = 0; sent < count;)
        {
            var read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count - sent));
            if (read == 0) return;
            await stream.WriteAsync(buffer, 0, read);
            sent += read;
            // Sleeps until the bytes sent so far fit the rate limit.
            if (bytesPerSecond > 0)
            {
                var due = started.AddSeconds(sent / (double)bytesPerSecond) - DateTime.UtcNow;
                if (due > TimeSpan.Zero) await Task.Delay(due);
            }
        }
    }
}
