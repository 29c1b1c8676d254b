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
}
