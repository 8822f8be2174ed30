using System.Security.Cryptography;
using System.Text;

namespace LanMouse.Network;

/// <summary>
/// The short code both computers can show after a join, so the person can see they paired the
/// computer they meant.
/// </summary>
public static class BootstrapSession
{
    /// <summary>Six digits derived from the main's certificate fingerprint.</summary>
    public static string PairingCode(string fingerprint)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint ?? ""));
        return ((((uint)hash[0] << 24) | ((uint)hash[1] << 16) | ((uint)hash[2] << 8) | hash[3]) % 1_000_000).ToString("D6");
    }
}
