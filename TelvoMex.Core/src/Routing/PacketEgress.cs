using System.Net;

namespace TelvoMex.Core.Routing;

/// <summary>
/// Where a packet to one address leaves one device, as read from that device's route text.
/// </summary>
/// <param name="Destination">The address that was looked up.</param>
/// <param name="Match">
/// The route match that covers <paramref name="Destination"/>, or <see langword="null"/> when nothing
/// in the table does.
/// </param>
/// <param name="Paths">One per next hop of the winning route, expanded down to its terminal.</param>
/// <param name="Sharing">How the packet is shared among the winning route's next hops.</param>
public sealed record PacketEgress(
    IPAddress Destination,
    PrefixMatch? Match,
    IReadOnlyList<ResolvedPath> Paths,
    PathSharing Sharing)
{
    /// <summary>
    /// Whether the table had any route for this destination. When <see langword="false"/>
    /// <see cref="Paths"/> is empty.
    /// </summary>
    public bool HasRoute => Match is not null;
};

/// <summary>
/// Asks one device's route table where a packet to a given address leaves that device, and turns
/// every next-hop menu it reads into its own <see cref="ResolvedPath"/> rather than folding them
/// together.
/// </summary>
/// <remarks>
/// <para>The steps are:</para>
/// <list type="number">
/// <item>longest prefix match the address against the table;</item>
/// <item>take every next hop of the winner — the full menu — and expand each one down to its
/// terminal: an interface is a leaf; a <b>recursive</b> hop is looked up again in the same table and
/// each of <i>that</i> route's next hops is expanded in turn;</item>
/// <item>a recursive hop that has no address, finds nothing, finds itself or recurses too deep is
/// <see cref="PathOutcome.Unresolvable"/> with the sentence saying why.</item>
/// </list>
/// </remarks>
public static class RouteResolver
{
    /// <summary>
    /// Compared with steps.Count, which includes the current step. A recursive hop is still looked
    /// up at 8 steps, but becomes Unresolvable once it would be the 9th.
    /// </summary>
    private const int MaxRecursionDepth = 8;

    /// <summary>
    /// Resolves where a packet to <paramref name="destination"/> leaves the device whose table is
    /// <paramref name="table"/> — walking every next-hop menu rather than only the first line.
    /// </summary>
    public static PacketEgress Resolve(RouteTable table, IPAddress destination)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(destination);

        // No covering route gives an empty Paths list reported as Single, whatever the table holds
        // for other addresses.
        PrefixMatch? match = table.Lookup(destination);
        if (match is null)
        {
            return new PacketEgress(destination, null, [], PathSharing.Single);
        }

        List<ResolvedPath> paths = [];
        // A table that loops through itself must not loop here: remember every route a recursive hop
        // has already been resolved through, on this walk only.
        HashSet<Prefix> visited = [match.Winner.Prefix];

        foreach (NextHop hop in match.Winner.NextHops)
        {
            // Paths never grows past 64. The same check runs before every nested expansion, so
            // next hops beyond that produce no ResolvedPath, and Paths can be shorter than the
            // menus it walked.
            if (paths.Count >= 64)
            {
                break;
            }

            // The walk starts with no earlier steps and viaDefault false. Matching the destination
            // itself on a /0 never sets ResolvedViaDefault; only a recursive hop resolved through
            // a /0 does.
            Expand(table, match.Winner, hop, Array.Empty<ResolutionStep>(), visited, false, paths);
        }

        return new PacketEgress(destination, match, paths, match.Winner.Sharing);
    }

    private static void Expand(
        RouteTable table,
        Route route,
        NextHop hop,
        IReadOnlyList<ResolutionStep> stepsSoFar,
        HashSet<Prefix> visited,
        bool viaDefault,
        List<ResolvedPath> paths)
    {
        // A fresh list on every call, so sibling next hops never see each other's steps.
        List<ResolutionStep> steps = [.. stepsSoFar, new ResolutionStep(route, hop)];

        switch (hop.Kind)
        {
            case NextHopKind.Discard:
                paths.Add(new ResolvedPath(steps, PathOutcome.Discards, hop.Interface, null, null, viaDefault));
                return;

            case NextHopKind.Receive:
                paths.Add(new ResolvedPath(steps, PathOutcome.DeliveredLocally, hop.Interface, null, null, viaDefault));
                return;

            case NextHopKind.Connected:
                // No address printed: the adjacent next hop is whatever the previous step pointed at.
                paths.Add(new ResolvedPath(steps, PathOutcome.Forwards, hop.Interface,
                    stepsSoFar.Count > 0 ? stepsSoFar[^1].Hop.Address : null, null, viaDefault));
                return;

            case NextHopKind.Forwarding:
                paths.Add(new ResolvedPath(steps, PathOutcome.Forwards, hop.Interface, hop.Address, null, viaDefault));
                return;

            case NextHopKind.Recursive:
                if (hop.Address is null)
                {
                    paths.Add(new ResolvedPath(steps, PathOutcome.Unresolvable, null, null,
                        "a recursive next hop with no address — the line printed neither an address nor an interface",
                        viaDefault));
                    return;
                }

                // This is checked before the lookup, so a hop that is too deep is reported with
                // its address even if the table could resolve it.
                if (steps.Count > MaxRecursionDepth)
                {
                    paths.Add(new ResolvedPath(steps, PathOutcome.Unresolvable, null, hop.Address,
                        $"recursion deeper than {MaxRecursionDepth} lookups without reaching an interface", viaDefault));
                    return;
                }

                PrefixMatch? next = table.Lookup(hop.Address);
                if (next is null)
                {
                    paths.Add(new ResolvedPath(steps, PathOutcome.Unresolvable, null, hop.Address,
                        $"no route in this text covers next hop {hop.Address}", viaDefault));
                    return;
                }

                // Add fails when the route is already on this trail, including the destination's
                // own winning route, which the visited set starts with.
                if (!visited.Add(next.Winner.Prefix))
                {
                    paths.Add(new ResolvedPath(steps, PathOutcome.Unresolvable, null, hop.Address,
                        $"recursion loop: next hop {hop.Address} resolves back through {next.Winner.Prefix}, which this walk already consulted",
                        viaDefault));
                    return;
                }

                // Once true, this stays true for every leaf below, even when deeper hops resolve
                // through longer prefixes.
                bool resolvedViaDefault = viaDefault || next.Winner.Prefix.Length == 0;

                try
                {
                    foreach (NextHop nested in next.Winner.NextHops)
                    {
                        if (paths.Count >= 64)
                        {
                            // Return, not break: the finally block still removes this route from
                            // visited.
                            return;
                        }

                        Expand(table, next.Winner, nested, steps, visited, resolvedViaDefault, paths);
                    }
                }
                finally
                {
                    // Only this branch's own trail is being walked — a sibling elsewhere in the menu
                    // is allowed to consult the same route again and reach a different interface.
                    visited.Remove(next.Winner.Prefix);
                }
                return;

            default:
                // An unknown kind throws out of Resolve, and the paths gathered so far are lost.
                throw new ArgumentOutOfRangeException(nameof(hop), hop.Kind, "Unknown next-hop kind.");
        }
    }
}
