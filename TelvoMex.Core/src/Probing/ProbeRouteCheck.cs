using System.Diagnostics.CodeAnalysis;

namespace TelvoMex.Core.Probing
{
    // The one place that asks the operating system which egress address, interface, and next hop it would
    // choose for a given destination.
    internal static class ProbeRouteCheck
    {
        // The default traceroute port, used here as the destination to ask the OS's route-selection call about.
        internal const int CheckPort = 33434;

        // Asks the operating system whether it has a route to the target. Connecting a datagram socket makes the OS
        // choose the egress address, interface and next hop, and fail if there is none, without sending anything.
        internal static RouteCheckAnswer Ask(IRawSocketFactory factory, System.Net.IPAddress target)
        {
            System.ArgumentNullException.ThrowIfNull(factory);
            System.ArgumentNullException.ThrowIfNull(target);
            try
            {
                using var socket = factory.Create(target.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                socket.Connect(new System.Net.IPEndPoint(target, CheckPort));
                return RouteCheckAnswer.RouteExists;
            }
            catch (System.Net.Sockets.SocketException ex) when (ProbeExecutorSelection.IsRoutingFailure(ex.SocketErrorCode))
            {
                return RouteCheckAnswer.NoRoute;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Any other refusal (no such family, no socket) says nothing about the route.
                return RouteCheckAnswer.Unknown;
            }
        }
    }
}
