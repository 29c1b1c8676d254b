using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Util;

namespace TelvoMex.Core.Health;

/// <summary>
/// The 0..100 health score of a trace, from the hop that speaks for the destination: its
/// average RTT, window loss and jitter, weighted 40/40/20 against the 200 ms / 10 % / 50 ms
/// baselines of <see cref="HealthScoreBreakdown"/>. Loss at an intermediate hop that does not
/// carry on to the destination is an ICMP rate limit, not lost traffic, so it is not scored.
/// </summary>
public sealed class HealthScoreCalculator
{
    /// <summary>
    /// Scores one trace. The destination hop is the snapshot at <paramref name="targetTtl"/>;
    /// when it has not answered (or <paramref name="reachedDestination"/> is false) the last
    /// answering hop at or below it stands in, so a path that never reached its target is still
    /// scored up to where it went. No answering hop at all scores 0.
    /// </summary>
    public double ComputeTraceScore(IReadOnlyList<HopMetricsSnapshot> snapshots, int targetTtl, bool reachedDestination)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        HopMetricsSnapshot? scored = null;
        if (reachedDestination)
            scored = snapshots.FirstOrDefault(s => s is not null && s.Ttl == targetTtl && s.AvgRttMs.HasValue);

        scored ??= snapshots
            .Where(s => s is not null && s.AvgRttMs.HasValue && (targetTtl <= 0 || s.Ttl <= targetTtl))
            .OrderByDescending(s => s.Ttl)
            .FirstOrDefault();

        if (scored is null) return 0;

        return HealthScoreBreakdown.Compute(
            scored.AvgRttMs!.Value,
            scored.WindowLossPercent,
            scored.JitterMs ?? 0).Score;
    }
}
