using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Shared rules the executors and the executor ladder use to tell a refused probe method from a
/// lost probe, and what to tell the operator when a method is refused.
/// </summary>
public static class ProbeExecutorSelection
{
    /// <summary>
    /// True when the error says the system has no route to the destination: nothing left the host,
    /// so the probe was refused rather than lost.
    /// </summary>
    public static bool IsRoutingFailure(SocketError error) =>
        error is SocketError.NetworkUnreachable
            or SocketError.HostUnreachable
            or SocketError.NetworkDown;

    /// <summary>
    /// True when the local stack refused a connect before any SYN left — a local firewall rule, an
    /// unusable source address or a family the stack does not carry — as opposed to an answer
    /// (RST, SYN-ACK) or silence from the network.
    /// </summary>
    public static bool IsLocalConnectRefusal(SocketError error) =>
        error is SocketError.AccessDenied
            or SocketError.AddressNotAvailable
            or SocketError.AddressFamilyNotSupported
            or SocketError.ProtocolNotSupported
            or SocketError.OperationNotSupported;

    /// <summary>
    /// True when the error says this process is not allowed, or this host not able, to use the
    /// socket the probe needs: elevation or a capability would change the answer.
    /// </summary>
    public static bool IsPrivilegeOrSupportRefusal(SocketError error) =>
        error is SocketError.AccessDenied
            or SocketError.ProtocolNotSupported
            or SocketError.ProtocolType
            or SocketError.SocketNotSupported
            or SocketError.OperationNotSupported
            or SocketError.AddressFamilyNotSupported;

    /// <summary>
    /// The two remedies for a raw-socket refusal on the running host: how to run elevated, and how
    /// to grant the capability (or its nearest equivalent) instead.
    /// </summary>
    public static (string SudoRemedy, string CapRemedy) RemedyForCurrentHost()
    {
        var binary = Environment.ProcessPath ?? "<TelvoMex-binary>";

        if (OperatingSystem.IsWindows())
        {
            return (
                "Restart TelvoMex as Administrator.",
                "Right-click TelvoMex and choose \"Run as administrator\", or start it from an elevated prompt; " +
                "raw sockets are only given to elevated processes on Windows.");
        }

        if (OperatingSystem.IsMacOS())
        {
            return (
                $"Run TelvoMex with sudo: sudo \"{binary}\".",
                "macOS has no per-binary raw-socket capability; the unprivileged datagram ICMP path is used " +
                "when TelvoMex runs as an ordinary user.");
        }

        return (
            $"Run TelvoMex as root: sudo \"{binary}\".",
            $"Or grant the raw-socket capability once: sudo setcap cap_net_raw+eip \"{binary}\".");
    }
}
