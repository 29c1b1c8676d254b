using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.PathAnalysis;

/// <summary>
/// Helpers for classifying IPv4 addresses: whether an address is in private space, and whether
/// two addresses share the same /16 (class-B) prefix.
/// </summary>
public static class SubnetHelper
{
    /// <summary>
    /// True if the address is in RFC 1918 private space (<c>10/8</c>, <c>172.16/12</c>, <c>192.168/16</c>).
    /// </summary>
    public static bool IsRfc1918(IPAddress ip)
    {
        // Any non-IPv4 address returns false, including IPv4-mapped IPv6 forms.
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            return false;

        byte[] bytes = ip.GetAddressBytes();
        if (bytes.Length < 4)
            return false;

        if (bytes[0] == 10)
            return true;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            return true;
        if (bytes[0] == 192 && bytes[1] == 168)
            return true;

        return false;
    }

    /// <summary>
    /// True when both IPv4 addresses share the first two octets.
    /// </summary>
    public static bool AreSameSlash16(IPAddress a, IPAddress b)
    {
        // Mixed or IPv6 inputs never compare equal, even when their bytes would line up.
        if (a.AddressFamily != AddressFamily.InterNetwork || b.AddressFamily != AddressFamily.InterNetwork)
            return false;

        byte[] aBytes = a.GetAddressBytes();
        byte[] bBytes = b.GetAddressBytes();
        return aBytes[0] == bBytes[0] && aBytes[1] == bBytes[1];
    }
}
