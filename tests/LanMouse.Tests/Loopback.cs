using System.Net;
using System.Net.Sockets;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// What the tests that run real LanNodes share: nodes that find and reach each other on
/// 127.0.0.1 only, and the small file and wait helpers around them.
/// </summary>
internal static class Loopback
{
    internal static NetworkOptions Options(int discoveryPort) => new()
    {
        Interfaces = () => [new LanInterface(IPAddress.Loopback, IPAddress.Loopback)],
        DiscoveryPort = discoveryPort,
        ControlPort = 0,
        AllowLoopback = true
    };

    internal static int FreeUdpPort()
    {
        using UdpClient probe = new(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    internal static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (int i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    internal static string Write(string path, int length)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = new byte[length];
        new Random(length).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
