namespace TelvoMex.Core.Util;

using System;

/// <summary>
/// Pure formatter for the health score +/- breakdown text.
///
/// Computes the per-component penalty values + the overall score using the
/// 40/40/20 weights and the 200ms / 10% / 50ms baselines, then renders a
/// multi-line string.
/// </summary>
public static class HealthScoreBreakdown
{
    private const double RttBaselineMs = 200.0;
    private const double LossBaselinePct = 10.0;
    private const double JitterBaselineMs = 50.0;
    private const double RttWeight = 40.0;
    private const double LossWeight = 40.0;
    private const double JitterWeight = 20.0;

    /// <summary>One hop's weighted penalties for RTT, loss and jitter, plus the resulting score.</summary>
    public readonly record struct Result(
        double RttPenalty,
        double LossPenalty,
        double JitterPenalty,
        double Score);

    /// <summary>
    /// Computes the per-component weighted penalties for the given RTT (ms), loss (%),
    /// jitter (ms), and the overall score. Score is clamped into [0, 100]; each penalty is
    /// clamped into [0, its component weight].
    /// </summary>
    public static Result Compute(double rttMs, double lossPercent, double jitterMs)
    {
        // Each penalty grows linearly up to its weight at the baseline and then stays capped:
        // 100ms RTT gives 40 * 100/200 = 20, and 300ms gives 40.
        var rttPenalty = Math.Min(RttWeight, RttWeight * (rttMs / RttBaselineMs));
        var lossPenalty = Math.Min(LossWeight, LossWeight * (lossPercent / LossBaselinePct));
        var jitterPenalty = Math.Min(JitterWeight, JitterWeight * (jitterMs / JitterBaselineMs));

        // Negative inputs would give negative penalties that raise the score; they are floored at
        // zero so a penalty always stays within [0, weight].
        if (rttPenalty < 0)
        {
            rttPenalty = 0;
        }

        if (lossPenalty < 0)
        {
            lossPenalty = 0;
        }

        if (jitterPenalty < 0)
        {
            jitterPenalty = 0;
        }

        // Since the three weights sum to 100, the clamp only matters for NaN-free edge cases; an
        // example, 100ms, 5% and 25ms gives 100 - 20 - 20 - 10 = 50.
        var score = Math.Clamp(100.0 - rttPenalty - lossPenalty - jitterPenalty, 0.0, 100.0);

        return new Result(rttPenalty, lossPenalty, jitterPenalty, score);
    }

    /// <summary>
    /// Renders the breakdown block: a header with the target, the overall score and status,
    /// one row per component with its weight and penalty, and the final score equation.
    /// </summary>
    public static string Render(string target, string status, Result r)
    {
        // The weight column is fixed text and must be edited by hand if the weight constants
        // change; the penalties print to one decimal while the score is rounded to a whole number,
        // so the shown equation can differ by rounding.
        return $"Health Score Breakdown — {target}\n\n" +
             $"Overall Score: {r.Score:F0}/100 ({status})\n\n" +
             $"Component      Weight   Penalty\n" +
             $"────────────   ──────   ───────\n" +
             $"Avg RTT        40%      -{r.RttPenalty:F1}\n" +
             $"  (baseline: {RttBaselineMs}ms = max penalty)\n" +
             $"Packet Loss    40%      -{r.LossPenalty:F1}\n" +
             $"  (baseline: {LossBaselinePct}% = max penalty)\n" +
             $"Jitter         20%      -{r.JitterPenalty:F1}\n" +
             $"  (baseline: {JitterBaselineMs}ms = max penalty)\n\n" +
             $"Score = 100 - {r.RttPenalty:F1} - {r.LossPenalty:F1} - {r.JitterPenalty:F1} = {r.Score:F0}";
    }
}
