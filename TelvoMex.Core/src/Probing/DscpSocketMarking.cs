using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Stamps a DSCP value onto a traceroute probe socket.
///
/// IPv4 and IPv6 agree structurally — the Traffic Class byte has the same shape as the TOS byte, six high bits of DSCP over two ECN bits — so one shift serves both (<see cref="TosFromDscp"/>).
/// The option number is what differs: IPv6 has no TOS option, and its Traffic Class option number differs per operating system.
/// </summary>
public static class DscpSocketMarking
{
    /// <summary>
    /// The IPv6 Traffic Class option on Linux (linux/in6.h).
    /// </summary>
    public const int Ipv6TrafficClassLinux = 67;

    /// <summary>
    /// The IPv6 Traffic Class option on Windows (ws2ipdef.h).
    /// </summary>
    public const int Ipv6TrafficClassWindows = 39;

    /// <summary>
    /// The IPv6 Traffic Class option on macOS (IPV6_TCLASS in netinet6/in6.h).
    /// </summary>
    public const int Ipv6TrafficClassMacOS = 36;

    /// <summary>
    /// The IPPROTO_IPV6 level (41) — a protocol constant, identical on all platforms, at which the Traffic Class option is set.
    /// </summary>
    public const int Ipv6Level = (int)SocketOptionLevel.IPv6;

    /// <summary>
    /// Resolves the IPv6 Traffic Class option number for a platform.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException"><paramref name="os"/> is not a platform TelvoMex marks IPv6 traffic on.</exception>
    public static int Ipv6TrafficClassOption(OSPlatform os)
    {
        // Order does not matter: each platform maps to exactly one option number, and anything
        // else throws.
        if (os == OSPlatform.Windows)
        {
            return Ipv6TrafficClassWindows;
        }

        if (os == OSPlatform.Linux)
        {
            return Ipv6TrafficClassLinux;
        }

        if (os == OSPlatform.OSX)
        {
            return Ipv6TrafficClassMacOS;
        }

        throw new PlatformNotSupportedException($"IPV6_TCLASS has no known option number on {os}; TelvoMex marks IPv6 traffic on Windows, Linux and macOS only.");
    }

    /// <summary>
    /// Resolves the IPv6 Traffic Class option number for the platform this process is running on.
    /// </summary>
    public static int Ipv6TrafficClassOption() => Ipv6TrafficClassOption(CurrentOs);

    /// <summary>
    /// Gets the <see cref="OSPlatform"/> this process is running on.
    /// </summary>
    public static OSPlatform CurrentOs =>
        OperatingSystem.IsWindows() ? OSPlatform.Windows
        : OperatingSystem.IsLinux() ? OSPlatform.Linux
        : OperatingSystem.IsMacOS() ? OSPlatform.OSX
        : OperatingSystem.IsFreeBSD() ? OSPlatform.FreeBSD
        : OSPlatform.Create(RuntimeInformation.OSDescription);

    /// <summary>
    /// Converts a DSCP code point (0–63) into the TOS / Traffic Class byte: DSCP in the six high bits, ECN bits zero (RFC 2474 DSCP and RFC 3168 ECN).
    /// </summary>
    public static int TosFromDscp(int dscpValue) => dscpValue << 2;

    /// <summary>
    /// Recovers the DSCP code point from a TOS / Traffic Class byte by dropping the two ECN bits.
    /// </summary>
    public static int DscpFromTosWireValue(int tos) => tos >> 2;

    /// <summary>
    /// Stamps a DSCP value onto a probe socket. No-op for dscpValue of 0 or less.
    /// </summary>
    /// <param name="socket">Probe socket. The address family must be InterNetwork or InterNetworkV6.</param>
    /// <param name="dscpValue">DSCP code point 0–63; the caller is responsible for clamping.</param>
    /// <exception cref="ArgumentException">The socket's address family is neither InterNetwork nor InterNetworkV6.</exception>
    public static void Apply(Socket socket, int dscpValue)
    {
        // DSCP 0 is the default marking, so nothing is set; negatives are skipped too, but values
        // above 63 are not clamped and shift past the byte.
        if (dscpValue <= 0)
        {
            return;
        }

        // Example: DSCP 46 becomes 46 << 2 = 184, with ECN bits zero.
        var tos = TosFromDscp(dscpValue);
        switch (socket.AddressFamily)
        {
            case AddressFamily.InterNetwork:
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, tos);
                break;
            case AddressFamily.InterNetworkV6:
                // The option takes a 4-byte int; TryWriteBytes writes in host byte order, which is
                // what setsockopt expects.
                Span<byte> buffer = stackalloc byte[4];
                BitConverter.TryWriteBytes(buffer, tos);
                // Throws PlatformNotSupportedException on platforms without a known option number,
                // after the IPv4 path would already have worked.
                socket.SetRawSocketOption(Ipv6Level, Ipv6TrafficClassOption(), buffer);
                break;
            default:
                throw new ArgumentException($"DSCP marking applies to IPv4 and IPv6 sockets; this socket is {socket.AddressFamily}.", nameof(socket));
        }
    }
}
