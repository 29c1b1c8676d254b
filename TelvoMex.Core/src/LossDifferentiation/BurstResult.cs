namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// Results from a burst test across a set of hops.
/// </summary>
public record BurstResult(
    DateTimeOffset Timestamp,
    BurstSize Size,
    IReadOnlyList<BurstHopResult> Hops,
    TimeSpan Duration);
