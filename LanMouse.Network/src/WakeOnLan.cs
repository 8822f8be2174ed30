/*
 * Finds local adapter hardware addresses on private networks and sends Wake-on-LAN packets through
 * each given LAN interface.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LanMouse.Network;

// 收集本机连在私有网络上的有线/无线网卡地址，并经由每张局域网网卡向其广播地址发出 Magic Packet。
public static class WakeOnLan {
  public static string[] LocalMacAddresses() => [.. NetworkInterface.GetAllNetworkInterfaces()
    .Where(n => n.OperationalStatus == OperationalStatus.Up
      && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
      && n.GetIPProperties().UnicastAddresses.Any(a => NetworkScope.IsPrivate(a.Address)))
    .Select(n => n.GetPhysicalAddress().ToString())
    .Where(ValidMac)
    .Distinct()
    .Take(8)];

  /// <summary>
  /// Accepts only 12 unseparated hex digits, the form PhysicalAddress.ToString produces.
  /// </summary>
  public static bool ValidMac(string? mac)
    => mac is { Length: 12 } && mac.All(Uri.IsHexDigit) && mac != "000000000000" && mac != "FFFFFFFFFFFF";

  public static byte[] Packet(string mac) {
    if (!ValidMac(mac)) {
      throw new ArgumentException("网卡地址无效。");
    }
    var address = Convert.FromHexString(mac);
    // Six 0xFF bytes plus the address sixteen times gives 6 + 16 × 6 = 102 bytes.
    var packet = new byte[102];
    Array.Fill(packet, (byte)0xff, 0, 6);
    for (var i = 0; i < 16; ++i) {
      address.CopyTo(packet, 6 + i * 6);
    }
    return packet;
  }

  public static async Task SendAsync(IEnumerable<string> macs, IReadOnlyList<LanInterface> interfaces, CancellationToken token) {
    foreach (var nic in interfaces) {
      // A socket bound to each interface's address makes the broadcast leave through that adapter.
      using var udp = new UdpClient(new IPEndPoint(nic.Address, 0)) { EnableBroadcast = true };
      foreach (var mac in macs.Where(ValidMac).Distinct().Take(8)) {
        await udp.SendAsync(Packet(mac), new IPEndPoint(nic.BroadcastAddress, 9), token);
      }
    }
  }
}
