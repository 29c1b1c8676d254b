namespace TelvoMex.Core.Routing;

/// <summary>
/// Where a route was learned, as the device reports it. Kept apart from the parsers that produce
/// it because the mapping from a source code to a <see cref="RouteProtocol"/> and a
/// <see cref="RouteSubType"/> is a table, and the rest of the engine compares origins.
/// </summary>
/// <param name="Protocol">The normalised source protocol. <see cref="RouteProtocol.Unknown"/> when the line carried no code at all.</param>
/// <param name="SubType">The OSPF area type or IS-IS level where one was present; <see cref="RouteSubType.None"/> otherwise.</param>
/// <param name="VendorCode">
/// The code as the device printed it, kept verbatim. It is what lets a comparison against a real
/// capture say which row disagreed, and it is the only record of a code TelvoMex did not know.
/// </param>
public sealed record RouteOrigin(
    RouteProtocol Protocol,
    RouteSubType SubType,
    string VendorCode);

/// <summary>
/// One next hop of a route. A route normally has exactly one; more than one is a set of paths.
/// </summary>
/// <remarks>
/// <para>
/// Every field other than <see cref="Kind"/> may be absent, because the printed table only
/// carries a part of a payload when that part is present. A connected row has no address and often
/// no metric, and treating those as zero would assert a cost that was never reported.
/// </para>
/// </remarks>
/// <param name="Address">The next-hop address, or null when the route is direct (connected or static-to-interface).</param>
/// <param name="Interface">The interface the next hop is reached through, or null when the line names none.</param>
/// <param name="InterfaceKind">The stable classification of <paramref name="Interface"/>, when one was named.</param>
/// <param name="AdminDistance">
/// The route's administrative distance, on every hop that carries one. Near enough a property of
/// the route that <see cref="Route.AdminDistance"/> reads it off the first hop rather than making
/// it a second constructor argument that could disagree with this one.
/// </param>
/// <param name="Metric">The route's metric; metric-only on OSPF, and not comparable across protocols.</param>
/// <param name="AgeAsPrinted">
/// The printed age exactly as it appeared ("00:13:15", "3d02h", "2w4d"), kept as text because the
/// three IOS forms are not a single measurement and converting one to seconds would misstate the
/// other two.
/// </param>
/// <param name="Kind">The shape of this hop.</param>
public sealed record NextHop(
    System.Net.IPAddress? Address,
    string? Interface,
    TelvoMex.Core.Tools.InterfaceKind? InterfaceKind,
    int? AdminDistance,
    long? Metric,
    string? AgeAsPrinted,
    NextHopKind Kind);
