using System.Net.Sockets;
using System.Runtime.InteropServices;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Network;

/// <summary>
/// Sets the Don't Fragment bit on probe sockets, per OS, and verifies that it reads back set.
/// </summary>
/// <remarks>
/// The IPv6 option number differs per OS: IPV6_DONTFRAG is 14 on Windows and 62 on Linux and macOS.
/// IPv4 uses IP_DONTFRAG on macOS and Socket.DontFragment elsewhere.
/// </remarks>
public static class DontFragmentOption
{
    public const string OptionName = "Don't Fragment";

    public const int IpLevel = 0;                  // IPPROTO_IP
    public const int IpDontFragMacOS = 28;    // <netinet/in.h>
    public const int Ipv6Level = 41;               // IPPROTO_IPV6
    public const int Ipv6DontFragWindows = 14;     // <ws2ipdef.h>
    public const int Ipv6DontFragLinux = 62;       // <linux/in6.h>
    /// <summary>
    /// Equal to the Linux value, but each OS maps to its own constant, so changing one leaves the
    /// other intact.
    /// </summary>
    public const int Ipv6DontFragMacOS = 62;       // <netinet6/in6.h>

    /// <summary>
    /// Apply and IsSet reject every other family with ArgumentException.
    /// </summary>
    public static bool Supports(AddressFamily family) =>
        family == AddressFamily.InterNetwork || family == AddressFamily.InterNetworkV6;

    /// <remarks>
    /// macOS sets IPv4 Don't Fragment through IP_DONTFRAG; Windows and Linux use Socket.DontFragment.
    /// Any other OS throws rather than guessing.
    /// </remarks>
    public static bool UsesRawOption(OSPlatform os)
    {
        if (os == OSPlatform.OSX) return true;
        if (os == OSPlatform.Windows || os == OSPlatform.Linux) return false;
        // An OS other than these three throws here, so Apply and IsSet also throw for IPv4 sockets
        // on it.
        throw new PlatformNotSupportedException(
            $"{OptionName} has no measured route on {os}; TelvoMex sets it on Windows, Linux and macOS only.");
    }

    public static int Ipv6DontFragOption(OSPlatform os)
    {
        if (os == OSPlatform.Windows) return Ipv6DontFragWindows;
        if (os == OSPlatform.Linux) return Ipv6DontFragLinux;
        if (os == OSPlatform.OSX) return Ipv6DontFragMacOS;
        // IPv6 sockets on any other OS fail here before any option is set.
        throw new PlatformNotSupportedException(
            $"{OptionName} has no measured IPV6_DONTFRAG number on {os}; TelvoMex sets it on Windows, Linux and macOS only.");
    }

    public static int Ipv6DontFragOption() => Ipv6DontFragOption(DscpSocketMarking.CurrentOs);

    /// <summary>
    /// Sets Don't Fragment on the socket and throws unless it reads back set.
    /// </summary>
    public static void Apply(Socket socket)
    {
        // Null is rejected before the family check, which reads socket.AddressFamily.
        ArgumentNullException.ThrowIfNull(socket);
        if (!Supports(socket.AddressFamily))
            throw new ArgumentException(
                $"{OptionName} applies to IPv4 and IPv6 sockets only; this socket is {socket.AddressFamily}.",
                nameof(socket));

        // Options take an int; this writes 1 in host byte order into the 4-byte buffer.
        Span<byte> value = stackalloc byte[4];
        BitConverter.TryWriteBytes(value, 1);
        // IPv6 always goes through the raw IPV6_DONTFRAG option, even on Windows and Linux, where
        // IPv4 uses Socket.DontFragment.
        if (socket.AddressFamily == AddressFamily.InterNetworkV6)
            socket.SetRawSocketOption(Ipv6Level, Ipv6DontFragOption(), value);
        else if (UsesRawOption(DscpSocketMarking.CurrentOs))
            socket.SetRawSocketOption(IpLevel, IpDontFragMacOS, value);
        else
            socket.DontFragment = true;

        // A wrong option number can be accepted without setting the bit, so only the read-back
        // shows whether the route works.
        if (!IsSet(socket))
            throw new DontFragmentNotSetException(
                $"{OptionName} was accepted on this {socket.AddressFamily} socket and reads back clear " +
                $"({DescribeRoute(socket)}). The option number or the route is wrong for this OS.");
    }

    /// <remarks>
    /// Raw options are read back as an int of whatever width the OS returns, rather than trusting a bool.
    /// </remarks>
    internal static bool IsSet(Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        if (!Supports(socket.AddressFamily))
            throw new ArgumentException("Don't Fragment is readable on IPv4 and IPv6 sockets only.", nameof(socket));
        if (socket.AddressFamily == AddressFamily.InterNetworkV6)
            return ReadRawInt(socket, Ipv6Level, Ipv6DontFragOption());
        if (UsesRawOption(DscpSocketMarking.CurrentOs))
            return ReadRawInt(socket, IpLevel, IpDontFragMacOS);
        return socket.DontFragment;
    }

    static string DescribeRoute(Socket socket) => socket.AddressFamily == AddressFamily.InterNetworkV6
        ? $"IPV6_DONTFRAG {Ipv6DontFragOption()} at IPPROTO_IPV6 {Ipv6Level}"
        : UsesRawOption(DscpSocketMarking.CurrentOs) ? $"IP_DONTFRAG {IpDontFragMacOS} at IPPROTO_IP {IpLevel}"
        : "Socket.DontFragment";

    static bool ReadRawInt(Socket socket, int level, int option)
    {
        Span<byte> buffer = stackalloc byte[4];
        int written = socket.GetRawSocketOption(level, option, buffer);
        // With 4 bytes returned, the whole int is tested. With 1 to 3 bytes, only the first byte
        // is tested. With 0 bytes, the result is false.
        return written >= 4 ? BitConverter.ToInt32(buffer) != 0 : written > 0 && buffer[0] != 0;
    }

    /// <summary>Plain text for an apply result, or null when there is nothing to say.</summary>
    public static string? Describe(DontFragmentApplyResult? result) => result switch
    {
        DontFragmentApplyResult.Applied =>
            "Don't Fragment set on the sender sockets: a datagram larger than an MTU on the path is refused, not fragmented.",
        _ => null,
    };
}
