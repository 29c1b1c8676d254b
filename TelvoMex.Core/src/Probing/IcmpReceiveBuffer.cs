using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Receive-buffer sizing for the ICMP raw sockets.
///
/// <para>A small receive buffer overflows in bursts, and a datagram dropped there is
/// never recovered. This is a cap, not an allocation: the kernel charges memory only
/// for what sits queued.</para>
///
/// <para><b>Best-effort, and that is deliberate.</b> The kernel may cap the value it
/// accepts, and a container may forbid the option outright; neither should cost the
/// probe.</para>
/// </summary>
internal static class IcmpReceiveBuffer
{
    /// <summary>The receive-buffer size TelvoMex requests.</summary>
    internal const int Bytes = 1_048_576;

    /// <summary>
    /// Raises <paramref name="socket"/>'s receive buffer toward <see cref="Bytes"/>,
    /// best-effort.
    /// </summary>
    internal static void Request(IRawSocket socket)
    {
        // Requests 1 MiB. On a SocketException or disposal the socket keeps the size it had, and
        // any other exception still propagates.
        try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, Bytes); }
        catch (SocketException) { /* namespace forbids or caps below its floor — keep the default */ }
        catch (ObjectDisposedException) { /* raced a concurrent Dispose — nothing left to tune */ }
    }
}
