/*
 * Creates the socket wrappers that probing code uses, such as the datagram socket the route check
 * connects.
 */
using System.Net.Sockets;

namespace TelvoMex.Core.Probing
{
    public interface IRawSocketFactory
    {
        IRawSocket Create(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType);
    }
}
