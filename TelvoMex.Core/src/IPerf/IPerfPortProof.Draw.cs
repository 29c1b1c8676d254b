using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

internal static partial class IPerfPortProof
{
    /// <summary>
    /// Draws a port from the dynamic range and proves it free for both protocols by
    /// holding a started TCP listener and a bound UDP socket on it. A draw whose either
    /// bind fails releases what it took and draws again, up to
    /// <paramref name="attempts"/> draws; the last bind failure is then thrown as an
    /// <see cref="IPerfPortRefusedException"/>. The caller owns both binds.
    /// </summary>
    private static (UdpClient Udp, TcpListener Tcp, int Port) DrawCore(IPAddress bindAddress, int attempts)
    {
        ArgumentNullException.ThrowIfNull(bindAddress);
        if (attempts < 1)
            throw new ArgumentOutOfRangeException(nameof(attempts), attempts, "At least one draw is needed.");

        SocketException? lastFailure = null;
        int lastPort = 0;
        ProtocolType lastProtocol = ProtocolType.Tcp;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            int port = Random.Shared.Next(DynamicRangeStart, DynamicRangeEnd + 1);
            TcpListener tcp = new(bindAddress, port);
            try
            {
                tcp.Start();
            }
            catch (SocketException ex)
            {
                tcp.Stop();
                (lastFailure, lastPort, lastProtocol) = (ex, port, ProtocolType.Tcp);
                continue;
            }

            try
            {
                UdpClient udp = new(new IPEndPoint(bindAddress, port));
                return (udp, tcp, port);
            }
            catch (SocketException ex)
            {
                // The TCP proof alone is worthless: release it and draw a fresh port.
                tcp.Stop();
                (lastFailure, lastPort, lastProtocol) = (ex, port, ProtocolType.Udp);
            }
        }

        throw new IPerfPortRefusedException(lastPort, lastProtocol, lastFailure!);
    }
}
