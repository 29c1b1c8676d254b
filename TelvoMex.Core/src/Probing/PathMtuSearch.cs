namespace TelvoMex.Core.Probing;

/// <summary>
/// One DF-set probe sent during the search, recorded so the drill-down can show the work and
/// so the engine panel can report how many probes the discovery took.
/// </summary>
/// <param name="PacketSize">The on-wire size the probe was sent at, headers included.</param>
/// <param name="PayloadSize">The ICMP payload, so a "too big" can be checked as exactly one step above a success.</param>
/// <param name="Outcome">What came back, or that nothing came back.</param>
/// <param name="Detail">A plain statement of what happened, written for the 5-a.m. reader.</param>
public sealed record PathMtuProbeRecord(
    int PacketSize,
    int PayloadSize,
    PathMtuProbeOutcome Outcome,
    string Detail)
{
    /// <summary>Whether this probe came back, showing the path can carry at least this size.</summary>
    public bool Passed => Outcome == PathMtuProbeOutcome.Passed;
}

/// <summary>
/// The result of one discovery, carrying everything a plain-English sentence could be built from
/// later. The two unanswered sizes stay separate because the report writer must be able to say
/// "nothing answers a probe of 1,492 bytes" without also claiming anything about 1,500.
/// </summary>
public sealed record PathMtuResult(
    PathMtuVerdict Verdict,
    int Ceiling,
    int ProvenMtu,
    int? SmallestTooBig,
    int? UnansweredSize,
    string? FragmentingHop,
    IReadOnlyList<PathMtuProbeRecord> Probes,
    long ReachabilityRttMs,
    int ReachabilityTtl,
    string Detail)
{
    /// <summary>
    /// The discovered MTU, but only when the search genuinely established one — the largest size
    /// that answered. Null otherwise: a silent path yields no MTU at all, and a disputed one yields
    /// no firmer statement than the one it carries, so neither is dressed up as a finding.
    /// </summary>
    public int? DiscoveredMtu => Verdict is PathMtuVerdict.Measured or PathMtuVerdict.ReachedCeiling ? ProvenMtu : null;

    /// <summary>
    /// The largest probe the search put on the wire, for the summary's "probes sent" figure and
    /// for the engine's own log. Zero for a result that sent nothing.
    /// </summary>
    public int LargestSizeAttempted => Probes.Count == 0 ? 0 : Probes.Max(p => p.PacketSize);
}
