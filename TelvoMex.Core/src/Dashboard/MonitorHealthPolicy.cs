/*
 * Folds a history of round-trip samples, where null marks a missed reply, into a health verdict
 * over the newest windowSamples entries. WindowLossPercent counts the misses in that window, and
 * WindowScore turns mean RTT, loss and spread into a 0..100 score. Evaluate reports Down on a run
 * of trailing misses and otherwise bands the score. Each method recomputes the same window bounds,
 * treating a window size below 1 as 1.
 */
using TelvoMex.Core.Health;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// The monitor-mode health fold over the newest sample window.
/// </summary>
public static class MonitorHealthPolicy
{
    public const int ConsecutiveMissesForDown = 3;

    public static double WindowLossPercent(IReadOnlyList<double?> history, int windowSamples)
    {
        ArgumentNullException.ThrowIfNull(history);
        // With 10 samples and windowSamples 4 the window starts at 6 and holds 4; windowSamples 0
        // still yields a one-sample window.
        var windowStart = Math.Max(0, history.Count - Math.Max(1, windowSamples));
        var windowCount = history.Count - windowStart;
        // Only an empty history reaches this, since the window is never sized below one.
        if (windowCount <= 0)
        {
            return 0;
        }

        var lost = 0;
        for (var i = windowStart; i < history.Count; i++)
        {
            if (history[i] is null)
            {
                lost++;
            }
        }

        // One miss in a four-sample window gives 25.
        return lost / (double)windowCount * 100.0;
    }

    public static double WindowScore(IReadOnlyList<double?> history, int windowSamples)
    {
        ArgumentNullException.ThrowIfNull(history);
        var windowStart = Math.Max(0, history.Count - Math.Max(1, windowSamples));
        var windowCount = history.Count - windowStart;
        if (windowCount <= 0)
        {
            return 0;
        }

        var reachableRtts = new List<double>(windowCount);
        for (var i = windowStart; i < history.Count; i++)
        {
            if (history[i] is { } rtt)
            {
                reachableRtts.Add(rtt);
            }
        }

        var lossPercent = WindowLossPercent(history, windowSamples);
        var wAvgRtt = reachableRtts.Count > 0 ? reachableRtts.Average() : 0.0;
        // Jitter is the mean absolute deviation from the window mean, so it needs at least two
        // replies.
        var wJitter = reachableRtts.Count > 1 ? reachableRtts.Average(r => Math.Abs(r - wAvgRtt)) : 0.0;

        // Steady-state weights.
        const double wLatencyCap = 200.0;
        const double wLossCap = 10.0;
        const double wJitterCap = 50.0;
        // Each penalty is capped, at 40, 40 and 20 points; avg 100 ms, 25% loss and jitter 10 give
        // 100 - 20 - 40 - 4 = 36.
        var score = 100.0
            - (0.4 * Math.Min(wAvgRtt / wLatencyCap * 100.0, 100.0))
            - (0.4 * Math.Min(lossPercent / wLossCap * 100.0, 100.0))
            - (0.2 * Math.Min(wJitter / wJitterCap * 100.0, 100.0));

        return Math.Clamp(score, 0.0, 100.0);
    }

    public static MonitorHealthVerdict Evaluate(IReadOnlyList<double?> history, int windowSamples)
    {
        ArgumentNullException.ThrowIfNull(history);
        var windowStart = Math.Max(0, history.Count - Math.Max(1, windowSamples));
        var windowCount = history.Count - windowStart;
        var score = WindowScore(history, windowSamples);
        // An empty history is Pending with a score of 0.
        if (windowCount <= 0)
        {
            return new MonitorHealthVerdict(HealthStatus.Pending, score);
        }

        // A window smaller than three samples never yields Down, even if the history ends in three
        // misses.
        if (windowCount >= ConsecutiveMissesForDown && TrailingMissesAtLeast(history, ConsecutiveMissesForDown))
        {
            return new MonitorHealthVerdict(HealthStatus.Down, score);
        }

        // 90 and above is OK, 70 up to 90 is Warning, below 70 is Critical.
        var status = score >= 90.0
            ? HealthStatus.OK
            : score >= 70.0
                ? HealthStatus.Warning
                : HealthStatus.Critical;
        return new MonitorHealthVerdict(status, score);
    }

    private static bool TrailingMissesAtLeast(IReadOnlyList<double?> history, int misses)
    {
        if (history.Count < misses)
        {
            return false;
        }

        for (var i = history.Count - misses; i < history.Count; i++)
        {
            if (history[i] is not null)
            {
                return false;
            }
        }

        return true;
    }
}

/// <param name="Status">The health status of the window.</param>
/// <param name="WindowScore">Weighted steady-state window score on 0..100.</param>
public readonly record struct MonitorHealthVerdict(HealthStatus Status, double WindowScore);
