using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// Describes an active multicast group membership.
/// </summary>
public sealed class MulticastMembership
{
    /// <summary>Multicast group address (e.g. "239.1.2.3").</summary>
    public string GroupAddress { get; }

    /// <summary>UDP port.</summary>
    public int Port { get; }

    /// <summary>Local interface address the join is bound to.</summary>
    public IPAddress InterfaceAddress { get; }

    /// <summary>
    /// Only code in this assembly can create a membership. The values are stored as given, without
    /// validation.
    /// </summary>
    internal MulticastMembership(string groupAddress, int port, IPAddress interfaceAddress)
    {
        GroupAddress = groupAddress;
        Port = port;
        InterfaceAddress = interfaceAddress;
    }
}
