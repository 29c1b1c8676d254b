namespace TelvoMex.Core.Routing;

using System.Net;
using System.Net.Sockets;

/// <summary>
/// One address family's routes, looked up by longest match rather than by walking them. The table
/// is bucketed per prefix length, each bucket keyed by the masked network value, so a lookup costs
/// one dictionary probe per length that is actually populated instead of a pass over every route.
/// </summary>
/// <remarks>
/// <para>
/// Bucketing on the prefix *length* rather than on a fixed byte is deliberate. A structure that
/// assumes a nibble or octet is populated collapses to a flat scan when the lengths in use do not
/// fit that assumption; this one is sized by what the input actually contains.
/// </para>
/// </remarks>
public sealed class PrefixIndex
{
    /// <summary>
    /// Sorted once here so every lookup walks the lengths without re-sorting. Only lengths that
    /// hold a route appear, so an unused length costs nothing.
    /// </summary>
    private readonly int[] _lengthsLongestFirst;

    /// <summary>The family every prefix in the index belongs to. A lookup of the other family is null by definition.</summary>
    public AddressFamily Family { get; }

    /// <summary>The number of prefixes bucketed.</summary>
    public int Count { get; }

    /// <summary>
    /// Bucketed by length so a lookup can step down a length at a time, and inside each length by
    /// the masked network so the step down is a probe rather than a scan.
    /// </summary>
    private readonly Dictionary<int, Dictionary<UInt128, List<Route>>> _byLength = [];

    /// <summary>
    /// Buckets every route in <paramref name="routes"/> by its prefix.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// A route whose prefix is not of <paramref name="family"/>. Catching it here keeps a mixed
    /// table from becoming a pair of silent zeroed indexes further down.
    /// </exception>
    public PrefixIndex(AddressFamily family, IEnumerable<Route> routes)
    {
        ArgumentNullException.ThrowIfNull(routes);
        Prefix.MaxLength(family);
        Family = family;

        foreach (var route in routes)
        {
            if (route.Prefix.Family != family)
            {
                throw new ArgumentException(
                    $"{route.Prefix} is not {family}; the index holds one family.",
                    nameof(routes));
            }

            if (!_byLength.TryGetValue(route.Prefix.Length, out var byNetwork))
            {
                // A length's network dictionary is created by the first route of that length.
                _byLength[route.Prefix.Length] = byNetwork = [];
            }

            if (!byNetwork.TryGetValue(route.Prefix.Network, out var bucket))
            {
                // Routes with the same prefix share one list in input order, so bucket[0] is the
                // first of them that was given.
                byNetwork[route.Prefix.Network] = bucket = new List<Route>(capacity: 1);
            }
            bucket.Add(route);
            // Counts routes, not distinct prefixes: two routes for the same prefix add two.
            Count++;
        }

        // For example, lengths {24, 8, 32} give [32, 24, 8].
        _lengthsLongestFirst = [.. _byLength.Keys.OrderByDescending(l => l)];
    }

    /// <summary>
    /// The prefix lengths actually populated, longest first.
    /// </summary>
    public IReadOnlyList<int> PopulatedLengths => _lengthsLongestFirst;

    /// <summary>
    /// Longest prefix match for <paramref name="address"/>, or null when no prefix covers it.
    /// </summary>
    /// <remarks>
    /// An address of the other family is a miss rather than an exception, because a mixed input is
    /// legitimate.
    /// </remarks>
    public PrefixMatch? Lookup(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Checked before any bits are built, so ToBits and Mask only ever see this index's family.
        if (address.AddressFamily != Family)
        {
            return null;
        }

        var bits = Prefix.ToBits(address);
        Route? best = null;
        List<Route>? superseded = null;
        var equalCost = new List<Route>();

        // Longest length first, and the first bucket that answers is the winner: length alone
        // decides before the bucket's own order does.
        foreach (var length in _lengthsLongestFirst)
        {
            // Clears the host bits for this length, so the probe uses the same key shape the
            // constructor stored.
            var masked = bits & Prefix.Mask(length, Family);
            if (!_byLength[length].TryGetValue(masked, out var bucket))
            {
                continue;
            }

            if (best is null)
            {
                // The first hit is the longest match. Within it, the earliest-added route wins and
                // the rest of that bucket is recorded as superseded.
                best = bucket[0];
                if (bucket.Count > 1)
                {
                    superseded = [.. bucket.Skip(1)];
                }
                continue;
            }

            equalCost.AddRange(bucket);
        }

        // An absent superseded list is passed as empty, never null.
        return best is null ? null : new PrefixMatch(best, equalCost, superseded ?? []);
    }
}
