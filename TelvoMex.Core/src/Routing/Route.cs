namespace TelvoMex.Core.Routing;

/// <summary>
/// One route as the device installed it: a destination, how the device learned it, and where it
/// sends traffic.
/// </summary>
/// <remarks>
/// <para>
/// This is the datum the route-table effect is compared on, and it is deliberately not a recipe
/// for rebuilding the device's lookup structure: it carries the displayed best path.
/// </para>
/// <para>
/// The class semantics are an assertion, not a description of looseness. Requiring a
/// <see cref="Prefix"/> at compile time and at least one <see cref="NextHop"/> on assignment makes
/// a half-built route unrepresentable, which is what keeps the consumers downstream free to assume
/// completeness instead of re-checking it.
/// </para>
/// </remarks>
/// <example>
/// <code>
/// var route = new Route
/// {
///     Prefix = Prefix.Parse("10.77.10.0/30", AddressFamily.InterNetwork),
///     Origin = new RouteOrigin(RouteProtocol.Connected, RouteSubType.None, "C"),
///     NextHops = [new NextHop(Address: null, Interface: "Vlan510", InterfaceKind.Vlan, null, null, null, NextHopKind.Connected)],
///     SourceLine = 10,
/// };
/// route.IsCandidateDefault   // false
/// </code>
/// </example>
public sealed record Route
{
    /// <summary>
    /// Empty only until the required initializer runs, and that initializer rejects empty.
    /// AdminDistance and Metric therefore read index 0 of a list holding at least one hop.
    /// </summary>
    private readonly IReadOnlyList<NextHop> _nextHops = [];

    /// <summary>
    /// The destination the route applies to.
    /// </summary>
    public required Prefix Prefix { get; init; }

    /// <summary>
    /// Where the route was learned.
    /// </summary>
    public required RouteOrigin Origin { get; init; }

    /// <summary>
    /// The next hops in the order the device printed them. More than one member means several
    /// paths; no selection between them is performed at this level, because the printed table does
    /// not record which member the device used.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown for an empty collection on assignment.</exception>
    public required IReadOnlyList<NextHop> NextHops
    {
        // Sharing compares each hop's metric with the first hop's. For example, metrics 20 and 20
        // give EqualCost, 20 and 30 give UnequalCost, and 20 with a missing metric gives Unknown.
        // A single hop is always Single.
        get => _nextHops;
        init
        {
            // Null fails with ArgumentNullException before the count is read. Only an empty,
            // non-null collection reaches the ArgumentException below.
            ArgumentNullException.ThrowIfNull(value);
            if (value.Count == 0)
            {
                throw new ArgumentException(
                    "A route has at least one next hop; a route line with none is an unparsed line, not a route.",
                    nameof(value));
            }
            // The reference is kept as passed, so the route reflects any later change to the
            // collection behind it.
            _nextHops = value;
        }
    }

    /// <summary>
    /// The entry-point flags for this row. Default-empty, both because most rows are neither and
    /// because the flag list is open-ended.
    /// </summary>
    public RouteFlags Flags { get; init; } = RouteFlags.None;

    /// <summary>
    /// The VRF the table belongs to, exactly as the device named it; null for the global table.
    /// </summary>
    public string? Vrf { get; init; }

    /// <summary>
    /// The 1-based line in the source the route was parsed from, so a disagreement with a real
    /// capture names the exact row. <c>0</c> means no single source line existed, which is the
    /// case for a row assembled across a wrap rather than a default constructor value to lean on.
    /// </summary>
    public required int SourceLine { get; init; }

    /// <summary>
    /// The administrative distance the route was installed with.
    /// </summary>
    public int? AdminDistance => _nextHops[0].AdminDistance;

    /// <summary>
    /// The route's metric. Metric-only on OSPF; not comparable to any other protocol's.
    /// </summary>
    public long? Metric => _nextHops[0].Metric;

    /// <summary>
    /// True when the profile flagged this row as a candidate default network. This is the printed
    /// tag, not an inferred default — no check here decides that <c>0.0.0.0/0</c> is one.
    /// </summary>
    public bool IsCandidateDefault =>
        (Flags & RouteFlags.CandidateDefault) != 0;

    /// <summary>
    /// Whether this row is one member of a printed equal-cost set, judged by what the table
    /// actually shows rather than by a statement about the source. See <see cref="PathSharing"/>.
    /// </summary>
    public PathSharing Sharing =>
        _nextHops.Count == 1
            ? PathSharing.Single
            : _nextHops.Any(h => h.Metric is null)
                ? PathSharing.Unknown
                : _nextHops.All(h => h.Metric == _nextHops[0].Metric)
                    ? PathSharing.EqualCost
                    : PathSharing.UnequalCost;
}
