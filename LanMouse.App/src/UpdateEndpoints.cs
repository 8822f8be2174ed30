namespace LanMouse.App;

/// <summary>
/// The update folder inside the data folder (channel, download cache, firewall-declined.txt and
/// the feed address) and the feed each channel reads: releases.&lt;channel&gt;.json under the
/// address, which is a setting (feed.txt) so a test machine can point it at its own server.
/// </summary>
internal static class UpdateEndpoints
{
    internal const string Stable = "stable";
    internal const string Beta = "beta";

    /// <summary>Used while feed.txt does not name another address.</summary>
    internal const string DefaultFeed = "https://updates.example.com/lanmouse-plus/";

    public static string Directory(string dataDirectory) => Path.Combine(dataDirectory, "update");

    /// <summary>The feed address: the first line of feed.txt when it is an http(s) URL.</summary>
    public static string Feed(string dataDirectory)
    {
        try
        {
            string path = Path.Combine(Directory(dataDirectory), "feed.txt");
            string? line = File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null;
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                return uri.ToString();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return DefaultFeed;
    }
}
