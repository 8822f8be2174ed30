using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace LanMouse.Network;

// net48 stand-ins for the newer BCL members this project calls and Polyfill lacks. Each maps
// onto the net48 call; cancellation closes the socket or stream, the only way net48 can stop them.

internal sealed class SslClientAuthenticationOptions
{
    public string TargetHost { get; set; } = "";
    public X509CertificateCollection ClientCertificates { get; set; } = [];
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
}

internal sealed class SslServerAuthenticationOptions
{
    public X509Certificate? ServerCertificate { get; set; }
    public bool ClientCertificateRequired { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
}

internal static class Net48Shims
{
    public static Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options, CancellationToken token) =>
        Cancellable(stream.Dispose, token, () => stream.AuthenticateAsClientAsync(options.TargetHost, options.ClientCertificates,
            options.EnabledSslProtocols, options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck));

    public static Task AuthenticateAsServerAsync(this SslStream stream, SslServerAuthenticationOptions options, CancellationToken token) =>
        Cancellable(stream.Dispose, token, () => stream.AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired,
            options.EnabledSslProtocols, options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck));

    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token)
    {
        TcpClient? client = null;
        await Cancellable(listener.Stop, token, async () => client = await listener.AcceptTcpClientAsync());
        return client!;
    }

    /// <summary>
    /// net48's NetworkStream and SslStream ignore the token once a read has started, so a
    /// heartbeat timeout would never fire on a silent link; closing the stream ends the read, and
    /// the caller drops that session anyway.
    /// </summary>
    public static Task ReadExactlyAsync(this Stream stream, byte[] buffer, CancellationToken token) =>
        Cancellable(stream.Dispose, token, async () =>
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = await stream.ReadAsync(buffer, read, buffer.Length - read)) == 0) throw new EndOfStreamException();
        });

    private static async Task Cancellable(Action close, CancellationToken token, Func<Task> run)
    {
        token.ThrowIfCancellationRequested();
        using (token.Register(close))
        {
            try { await run(); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }

    extension(Volatile)
    {
        // A plain read followed by a full barrier orders like Volatile.Read's acquire.
        public static T Read<T>(in T location) { T value = location; Interlocked.MemoryBarrier(); return value; }
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            for (int i = startIndex; i < startIndex + count; i++) array[i] = value;
        }
    }

    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, like .NET's TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
