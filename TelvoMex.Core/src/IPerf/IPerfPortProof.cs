using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// The proven-free port draw shared by the dual-protocol test servers: a port
/// is drawn with both its TCP and UDP binds held, and each entry point keeps or
/// releases the binds it needs.
/// </summary>
internal static partial class IPerfPortProof
{
    /// <summary>The number of draws a port search may make.</summary>
    public const int DefaultDrawAttempts = 200;

    /// <summary>The IANA dynamic/private range's lower edge.</summary>
    public const int DynamicRangeStart = 49152;

    /// <summary>The dynamic/private range's top edge: 65535 is the highest port there is.</summary>
    public const int DynamicRangeEnd = 65535;

    /// <summary>The number of server starts made before a start's fault is surfaced.</summary>
    public const int DefaultServerStartAttempts = 3;

    /// <summary>
    /// Draws a free dual-protocol port and releases both binds, returning the port.
    /// </summary>
    public static int DrawDualProtocolPort(
        IPAddress bindAddress, int attempts = DefaultDrawAttempts)
    {
        // Both binds are released, so the port is free again but no longer held; another process
        // could take it before the caller binds it.
        var (udp, tcp, port) = DrawCore(bindAddress, attempts);
        tcp.Stop();
        udp.Dispose();
        return port;
    }

    /// <summary>
    /// Draws a free dual-protocol port and sheds the TCP proof, handing back the
    /// held UDP bind.
    /// </summary>
    public static (UdpClient Udp, int Port) DrawPortHoldingUdp(
        IPAddress bindAddress, int attempts = DefaultDrawAttempts)
    {
        var (udp, tcp, port) = DrawCore(bindAddress, attempts);
        // Stop releases the listener's socket, so only the UDP bind stays held.
        tcp.Stop(); // released, not disposed: a stopped listener returns its handle too
        return (udp, port);
    }

    /// <summary>
    /// Draws a free dual-protocol port and returns both held binds: the TCP
    /// listener and the UDP client on the same port.
    /// </summary>
    public static (TcpListener Tcp, UdpClient Udp) StartPairOnOnePort(
        IPAddress bindAddress, int attempts = DefaultDrawAttempts)
    {
        // The caller owns both binds and must release them.
        var (udp, tcp, _) = DrawCore(bindAddress, attempts);
        return (tcp, udp);
    }

    /// <summary>
    /// Starts the server on a freshly drawn port, drawing again when the start
    /// faults at once, up to <paramref name="attempts"/> starts; the last start's
    /// fault is thrown. Returns the running serve task and its port.
    /// </summary>
    public static (Task Server, int Port) StartServer(
        IPerfServer server, IPAddress bindAddress, CancellationToken ct,
        int attempts = DefaultServerStartAttempts)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(bindAddress);
        if (attempts < 1)
            throw new ArgumentOutOfRangeException(nameof(attempts), attempts, "At least one start attempt is needed.");
        for (int attempt = 1; ; attempt++)
        {
            // A fresh port on every attempt, so a port lost to a race is not retried.
            int port = DrawDualProtocolPort(bindAddress);
            var start = server.StartAsync(bindAddress, port, ct);
            // Only a synchronous fault counts as a failed start; a start that fails later is
            // returned to the caller.
            if (!start.IsFaulted)
                return (start, port);
            // On the final attempt, GetResult rethrows the start's own exception instead of an
            // AggregateException.
            if (attempt == attempts) // surface the last start's own fault
                start.GetAwaiter().GetResult();
            // Reading Exception marks the fault as observed before the task is dropped and another
            // port is drawn.
            _ = start.Exception; // observed, so the discarded fault goes unreported
        }
    }
}
