using System.Net;

namespace TelvoMex.Core.Routing;

/// <summary>
/// Where one packet finally goes — and every route it passed through on the way — read from a table.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Steps"/> is the whole story: each lookup that fed the packet, in order, starting with
/// the address's own winning route and following each <b>recursive</b> hop into the route that
/// resolved it. An indirect path is therefore several <see cref="ResolutionStep"/>s long.
/// </para>
/// <para>
/// <see cref="Reason"/> is set only when <see cref="Outcome"/> is <see cref="PathOutcome.Unresolvable"/>,
/// and says which question the table could not answer.
/// </para>
/// </remarks>
/// <param name="Steps">The lookups that were made, starting with the packet's own winning route.</param>
/// <param name="Outcome">What happens at the end of <paramref name="Steps"/>.</param>
/// <param name="EgressInterface">
/// Where the packet leaves, or <see langword="null"/>. This is a name, not a device: the same
/// string means a different piece of equipment on each router.
/// </param>
/// <param name="AdjacentNextHop">
/// The next-hop address the path reached, or <see langword="null"/> when the table names none.
/// </param>
/// <param name="Reason">
/// A sentence when <paramref name="Outcome"/> is <see cref="PathOutcome.Unresolvable"/>; otherwise
/// <see langword="null"/>.
/// </param>
/// <param name="ResolvedViaDefault">
/// <see langword="true"/> when a recursive next hop on this path was resolved through a route of
/// length zero — a default route.
/// </param>
public sealed record ResolvedPath(
    IReadOnlyList<ResolutionStep> Steps,
    PathOutcome Outcome,
    string? EgressInterface,
    IPAddress? AdjacentNextHop,
    string? Reason,
    bool ResolvedViaDefault);
