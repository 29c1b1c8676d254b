using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Routing;

/// <summary>
/// One device's routes as read from its route text, with the lines that could not be read.
/// </summary>
/// <remarks>
/// IPv4 and IPv6 routes are indexed apart, each by its own <see cref="PrefixIndex"/>, so a lookup
/// only ever probes the address's own family.
/// </remarks>
public sealed class RouteTable
{
    private readonly PrefixIndex _v4;
    private readonly PrefixIndex _v6;

    /// <summary>
    /// Indexes <paramref name="routes"/> in the order given — the earliest of several routes for
    /// one prefix wins its lookups.
    /// </summary>
    public RouteTable(IEnumerable<Route> routes, IEnumerable<UnparsedLine>? unparsed = null)
    {
        ArgumentNullException.ThrowIfNull(routes);
        List<Route> all = [.. routes];
        _v4 = new PrefixIndex(AddressFamily.InterNetwork, all.Where(r => r.Prefix.Family == AddressFamily.InterNetwork));
        _v6 = new PrefixIndex(AddressFamily.InterNetworkV6, all.Where(r => r.Prefix.Family == AddressFamily.InterNetworkV6));
        Unparsed = [.. unparsed ?? []];
        Routes = all;
    }

    /// <summary>Every route, both families, in the order given.</summary>
    public IReadOnlyList<Route> Routes { get; }

    /// <summary>The number of routes, both families together.</summary>
    public int Count => _v4.Count + _v6.Count;

    /// <summary>The lines of the source that were not understood, in source order.</summary>
    public IReadOnlyList<UnparsedLine> Unparsed { get; }

    /// <summary>
    /// Longest prefix match for <paramref name="address"/>, or null when no route covers it.
    /// </summary>
    public PrefixMatch? Lookup(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        return address.AddressFamily == AddressFamily.InterNetworkV6 ? _v6.Lookup(address) : _v4.Lookup(address);
    }

    /// <summary>
    /// Where a packet to <paramref name="destination"/> leaves this device; see <see cref="RouteResolver"/>.
    /// </summary>
    public PacketEgress Resolve(IPAddress destination) => RouteResolver.Resolve(this, destination);
}
