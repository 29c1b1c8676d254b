using System;
using System.Collections.Generic;

namespace TelvoMex.Core.PathAnalysis;

/// <summary>
/// A full read-only copy of one hop's metrics: typed, frozen, and self-contained.
/// Immutability beats defensive copying because it is checkable by type.
/// </summary>
public record HopMetricsSnapshot
{
    /// <summary>1-based hop number.</summary>
    public required int Ttl { get; init; }

    /// <summary>
    /// The hop's IP, or null when nothing has responded at this TTL.
    ///
    /// This is deliberately nullable rather than a sentinel string, so a consumer cannot
    /// mistake a missing node for an address.
    /// </summary>
    public string? IpAddress { get; init; }

    /// <summary>
    /// Null rather than zero when no figure is recorded, so a hop without samples is not read as
    /// zero latency.
    /// </summary>
    public double? LastRttMs { get; init; }
    public double? AvgRttMs { get; init; }
    public double? MinRttMs { get; init; }
    public double? MaxRttMs { get; init; }
    public double? JitterMs { get; init; }

    /// <summary>Standard deviation of the round trip time in ms.</summary>
    public double? StdDevMs { get; init; }

    /// <summary>
    /// Latency added by this hop over the previous one, in ms.
    /// Negative is real on noisy links and is preserved, not clamped.
    /// </summary>
    public double? DeltaLatencyMs { get; init; }

    /// <summary>Loss visible at this hop in the current window.</summary>
    public double? NodeLossPercent { get; init; }

    /// <summary>
    /// Loss on the link between this hop and the previous one -- what the topology view draws.
    ///
    /// Null when no accurate figure exists for this hop.
    /// </summary>
    public double? LinkLossPercent { get; init; }

    /// <summary>Loss over the whole current window for this TTL.</summary>
    public double WindowLossPercent { get; init; }

    /// <summary>Total loss since the session started.</summary>
    public double CumulativeLossPercent { get; init; }

    /// <summary>
    /// Session totals are long and window counts int. The loss percentages above are stored on
    /// their own, so nothing here recomputes them from these counters.
    /// </summary>
    public long TotalSent { get; init; }
    public long TotalReceived { get; init; }
    public int WindowSent { get; init; }
    public int WindowReceived { get; init; }

    /// <summary>ICMP type recorded for this hop, or null when none was recorded.</summary>
    public byte? LastIcmpType { get; init; }

    /// <summary>
    /// Read together with LastIcmpType, since a code is only meaningful alongside its type.
    /// </summary>
    public byte? LastIcmpCode { get; init; }

    /// <summary>
    /// Which responders contributed samples at this hop.
    ///
    /// Empty unless filled in when the snapshot is built.
    /// </summary>
    public IReadOnlyList<string> ContributingResponders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True when at least two routers answered at this TTL.
    ///
    /// A hop is supposed to be one router. When it holds two, that is an observation the
    /// front end should be able to make without re-reading every packet.
    /// </summary>
    public bool HasMixedResponders => MixedResponderNotice.IsMixed(ContributingResponders);
}
