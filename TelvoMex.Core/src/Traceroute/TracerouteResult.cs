using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Traceroute;

/// <summary>
/// The hops of one trace towards a target.
/// </summary>
public record TracerouteResult
{
    public required DateTimeOffset Timestamp { get; init; }

    public required string TargetIp { get; init; }

    public required IReadOnlyList<ProbeResult> Hops { get; init; }

    public bool ReachedDestination { get; init; }

    /// <summary>
    /// Counts every kept hop, including timeouts.
    /// </summary>
    public int HopCount => Hops.Count;
}
