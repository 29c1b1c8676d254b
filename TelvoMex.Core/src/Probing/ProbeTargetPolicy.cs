using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// The one rule for which destinations TelvoMex sends probes to. Every address that would reach
/// more than one host, or no host at all, is refused here, so the trace, the dashboard pinger and
/// the subnet sweep all refuse the same addresses.
/// </summary>
public static class ProbeTargetPolicy
{
    /// <summary>
    /// Parses <paramref name="targetIp"/> and screens it. <paramref name="address"/> is the parsed
    /// address whenever the string is an IP address, refused or not; null otherwise.
    /// </summary>
    public static ProbeTargetRefusal Screen(string? targetIp, out IPAddress? address)
    {
        address = null;
        // Only a literal address is screened; hostnames are resolved by the caller first.
        if (string.IsNullOrWhiteSpace(targetIp) || !IPAddress.TryParse(targetIp, out var parsed))
            return ProbeTargetRefusal.NotAnAddress;

        address = parsed;
        return Screen(parsed);
    }

    /// <summary>
    /// Screens an already parsed address.
    /// </summary>
    public static ProbeTargetRefusal Screen(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // An IPv4-mapped IPv6 address goes to the IPv4 host it names, so it is judged as that host.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return ProbeTargetRefusal.Unspecified;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            Span<byte> b = stackalloc byte[4];
            address.TryWriteBytes(b, out _);
            if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255)
                return ProbeTargetRefusal.LimitedBroadcast;
            // 224.0.0.0/4: the top four bits are 1110.
            if ((b[0] & 0xF0) == 0xE0)
                return ProbeTargetRefusal.Multicast;
            // 240.0.0.0/4 (RFC 1112 reserved) and 0.0.0.0/8 (RFC 1122 "this network").
            if ((b[0] & 0xF0) == 0xF0 || b[0] == 0)
                return ProbeTargetRefusal.Reserved;
            return ProbeTargetRefusal.None;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6Multicast ? ProbeTargetRefusal.Multicast : ProbeTargetRefusal.None;

        // Neither IPv4 nor IPv6: nothing a probe could be sent to.
        return ProbeTargetRefusal.NotAnAddress;
    }

    /// <summary>
    /// True for an address no probe is ever sent to, whatever the caller: unspecified, broadcast,
    /// multicast or reserved.
    /// </summary>
    public static bool IsNeverAProbeTarget([NotNullWhen(false)] IPAddress? address) =>
        address is null || Screen(address) != ProbeTargetRefusal.None;

    /// <summary>
    /// Whether <paramref name="ipAddress"/> is a unicast address suitable for probing: it parses, it
    /// passes <see cref="Screen(string?, out IPAddress?)"/>, and it is not loopback.
    /// </summary>
    public static bool IsSafeProbeTarget(string ipAddress) =>
        Screen(ipAddress, out var address) == ProbeTargetRefusal.None
        && !IPAddress.IsLoopback(address!);

    /// <summary>
    /// True for an IPv4 address whose last octet is 255 — the directed broadcast of the /24 it sits
    /// in. Inside a wider subnet such an address looks like an ordinary host, so a sweep can skip it.
    /// </summary>
    public static bool IsDirectedBroadcastShaped(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        Span<byte> b = stackalloc byte[4];
        address.TryWriteBytes(b, out _);
        return b[3] == 255;
    }
}
