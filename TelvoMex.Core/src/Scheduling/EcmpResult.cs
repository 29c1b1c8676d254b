using TelvoMex.Core.Models;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Scheduling;

/// <summary>Result of a blocking ECMP discovery operation.</summary>
/// <param name="CyclesRun">Number of discovery cycles completed.</param>
/// <param name="UniquePathsFound">Number of unique ECMP paths found.</param>
/// <param name="DiscoveredPaths">Full path identities of the discovered paths.</param>
public record EcmpResult(int CyclesRun, int UniquePathsFound, IReadOnlyList<TelvoMex.Core.PathAnalysis.PathIdentity> DiscoveredPaths)
{
    /// <summary>Source ports that could not be bound during discovery, in the order
    /// the failures were hit. Empty when none failed.</summary>
    public IReadOnlyList<int> SkippedSourcePorts { get; init; } = [];

    /// <summary>
    /// Result of a brute-force enumeration: the paths found are the combined map's distinct
    /// paths.
    /// </summary>
    /// <param name="branchMap">All cycles combined into one sticky branch map.</param>
    /// <param name="cycleResults">Hops of every cycle that completed.</param>
    /// <param name="cyclesRun">Cycles requested, including any that failed or were skipped.</param>
    /// <param name="startVertices">Where the ECMP diamonds start; empty when none was seen.</param>
    public EcmpResult(
        BranchMap branchMap,
        IReadOnlyList<IReadOnlyList<ProbeResult>> cycleResults,
        int cyclesRun,
        IReadOnlyList<StartVertex> startVertices)
        : this(cyclesRun, branchMap.BranchPathCount, branchMap.Paths)
    {
        BranchMap = branchMap;
        CycleResults = cycleResults;
        StartVertices = startVertices;
    }

    /// <summary>The combined branch map; null for a result built from paths alone.</summary>
    public BranchMap? BranchMap { get; init; }

    /// <summary>Hops of every completed cycle; empty for a result built from paths alone.</summary>
    public IReadOnlyList<IReadOnlyList<ProbeResult>> CycleResults { get; init; } = [];

    /// <summary>Start vertices of the ECMP diamonds found; empty when none was seen.</summary>
    public IReadOnlyList<StartVertex> StartVertices { get; init; } = [];
}
