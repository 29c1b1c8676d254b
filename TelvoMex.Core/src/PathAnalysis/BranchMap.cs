using TelvoMex.Core.Models;

namespace TelvoMex.Core.PathAnalysis;

/// <summary>
/// Several trace cycles combined into one sticky map: every responder seen at a TTL in any cycle
/// stays on the map, so branches that only some flows take are kept once seen.
/// Built by <see cref="PathAnalyzer.Combine"/>.
/// </summary>
public sealed record BranchMap
{
    /// <summary>
    /// Distinct responders per TTL (index 0 is TTL 1), in first-seen order; an empty list where
    /// no cycle heard anything at that TTL.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<string>> RespondersPerHop { get; init; }

    /// <summary>Number of distinct responders at each TTL (index 0 is TTL 1).</summary>
    public IReadOnlyList<int> PathsPerHop => RespondersPerHop.Select(r => r.Count).ToList();

    /// <summary>TTLs at which a fork begins, ascending.</summary>
    public IReadOnlyList<int> ForkPointTtls => ForkPointBranchInfo.Select(f => f.ForkTtl).ToList();

    /// <summary>
    /// One entry per fork point, ascending by TTL; a fork whose branches meet again is a
    /// <see cref="ConvergedForkInfo"/>.
    /// </summary>
    public required IReadOnlyList<ForkPointInfo> ForkPointBranchInfo { get; init; }

    /// <summary>
    /// Start vertices of every fork, without repeats; null when there is no fork point to start from.
    /// </summary>
    public IReadOnlyList<StartVertex>? StartVertices { get; init; }

    /// <summary>
    /// The distinct end-to-end paths the cycles took, grouped by the same timeouts-as-wildcards
    /// rule as <see cref="PathIdentity.MatchesSequence"/>.
    /// </summary>
    public required IReadOnlyList<PathIdentity> Paths { get; init; }

    /// <summary>Number of distinct paths (branches) found across the combined cycles.</summary>
    public int BranchPathCount => Paths.Count;
}
