using System.Diagnostics.CodeAnalysis;

using TelvoMex.Core.PathAnalysis;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Pure-function detector of "silent-router rate-limit followed by downstream
/// recovery" — the classic ICMP-mode false-positive shape.
///
/// <para>The pattern:</para>
/// <list type="number">
///   <item>Hop <c>H</c> shows window loss <c>&gt;= 20%</c>.</item>
///   <item>Every hop after <c>H</c> shows window loss <c>&lt;= 5%</c> and has a
///         known IP.</item>
/// </list>
///
/// <para>Together these mean H is dropping ICMP <i>replies to our probes</i>
/// (typically due to ICMP response rate limiting, RFC 1812 §4.3.2.8) while
/// continuing to forward packets destined for further-downstream hops.</para>
///
/// <para><b>Why this matters:</b> a diagnosis that reports the first hop with
/// significant loss as the problem produces a false positive when that hop is
/// rate-limited but healthy.</para>
///
/// <para><b>This detector is observational.</b> A hop is reported as
/// rate-limited once the pattern holds for <see cref="MinConsecutiveCycles"/>
/// consecutive cycles, and <see cref="DetectionResult.ShouldFireEventLog"/> tells
/// the caller when to log it.</para>
///
/// <list type="bullet">
///   <item>No static state outside const tunables.</item>
///   <item>Caller owns the per-hop context dictionary as part of its own
///         state.</item>
///   <item>Does not mutate the hop list.</item>
/// </list>
/// </summary>
public static class IcmpRateLimitDetector
{
    /// <summary>
    /// Hop showing this much window loss or more is a candidate for being
    /// rate-limited.
    /// </summary>
    public const double HopLossThresholdPercent = 20.0;

    /// <summary>
    /// Every hop downstream of the candidate must show window loss at or
    /// below this threshold for the pattern to match.
    /// </summary>
    public const double DownstreamLossCeilingPercent = 5.0;

    /// <summary>
    /// Minimum number of consecutive cycles the pattern must hold before
    /// the hop is reported as rate-limited.
    /// </summary>
    public const int MinConsecutiveCycles = 3;

    /// <summary>
    /// Minimum wall-clock gap between consecutive event-log fires for the
    /// same hop.
    /// </summary>
    public static readonly TimeSpan EventLogSuppressionWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Stateful accumulator the caller passes through successive
    /// <see cref="Detect"/> calls. Owned by the caller and mutated by
    /// reference. Not thread-safe.
    ///
    /// <para><b>Field roles:</b></para>
    /// <list type="bullet">
    ///   <item><see cref="ConsecutiveMatches"/> — cycle counter for the
    ///         <see cref="MinConsecutiveCycles"/> threshold. Different hops
    ///         (keyed by IP) accumulate independently.</item>
    ///   <item><see cref="LastFiredAtUtc"/> — timestamp of the most recent
    ///         event-log fire for this hop. Drives the
    ///         <see cref="EventLogSuppressionWindow"/> rate-limit so the
    ///         event log doesn't spam.</item>
    /// </list>
    /// </summary>
    public sealed class DetectionContext
    {
        /// <summary>
        /// Reset to 0 by any cycle in which the pattern does not hold, so only an unbroken run
        /// counts.
        /// </summary>
        public int ConsecutiveMatches { get; set; }
        /// <summary>
        /// Starts at DateTimeOffset.MinValue, so a hop's first qualifying cycle passes the
        /// suppression window. It is not cleared when the pattern breaks.
        /// </summary>
        public DateTimeOffset LastFiredAtUtc { get; set; }
    }

    /// <summary>
    /// Per-hop detection outcome for tests and for wiring sites
    /// (event-log emit + per-hop visual override).
    /// </summary>
    public readonly record struct DetectionResult(
        string? IpAddress,
        bool IsRateLimited,
        bool ShouldFireEventLog,
        double WindowLossPercent);

    /// <summary>
    /// Evaluate the rate-limit-followed-by-downstream-recovery pattern
    /// against every hop in <paramref name="hops"/> in one batch.
    ///
    /// <para><b>Walk strategy:</b> for each candidate hop, look at every
    /// downstream hop; a downstream hop with unknown IP or loss above the
    /// ceiling disqualifies. Worst case is O(N²) over hops.</para>
    ///
    /// <para><b>State management:</b> caller passes
    /// <paramref name="contexts"/> keyed by hop IP. New hops get a fresh
    /// context.</para>
    /// </summary>
    public static IReadOnlyList<DetectionResult> Detect(
        IReadOnlyList<HopMetricsSnapshot> hops,
        IDictionary<string, DetectionContext> contexts,
        DateTimeOffset nowUtc)
    {
        // Null arguments throw; an empty hop list returns an empty result.
        if (hops is null) throw new ArgumentNullException(nameof(hops));
        if (contexts is null) throw new ArgumentNullException(nameof(contexts));

        var results = new List<DetectionResult>(hops.Count);

        // One result per hop with a usable IP, in hop order. Anonymous hops get none, so result
        // indices need not match hop indices.
        for (int i = 0; i < hops.Count; i++)
        {
            var hop = hops[i];

            // Skip anonymous hops — no stable identity, can't track across cycles
            if (string.IsNullOrEmpty(hop.IpAddress) || hop.IpAddress == "*")
                continue;

            // Judged against the whole list, anonymous hops included: an anonymous hop downstream
            // disqualifies the candidate.
            bool patternMatches = ThisHopMatchesRateLimitPattern(hops, i);

            // Contexts are added but never removed here. Two hops with the same IP share one
            // context, and each updates it in the same cycle.
            if (!contexts.TryGetValue(hop.IpAddress, out var ctx))
            {
                ctx = new DetectionContext();
                contexts[hop.IpAddress] = ctx;
            }

            // Any miss restarts the count: match, match, miss, match leaves it at 1.
            if (patternMatches)
            {
                ctx.ConsecutiveMatches++;
            }
            else
            {
                ctx.ConsecutiveMatches = 0;
            }

            // With MinConsecutiveCycles at 3, a hop is flagged from its third straight match
            // onward.
            bool isRateLimited = ctx.ConsecutiveMatches >= MinConsecutiveCycles;

            bool canFireEvent = false;
            // With the 60-second window, a hop fires at t=0, stays quiet at t=30 and fires again
            // at t=60 if still flagged. A hop that drops out and re-qualifies within 60 seconds of
            // its last fire stays quiet.
            if (isRateLimited && (nowUtc - ctx.LastFiredAtUtc) >= EventLogSuppressionWindow)
            {
                canFireEvent = true;
                ctx.LastFiredAtUtc = nowUtc;
            }

            results.Add(new DetectionResult(
                IpAddress: hop.IpAddress,
                IsRateLimited: isRateLimited,
                ShouldFireEventLog: canFireEvent,
                WindowLossPercent: hop.WindowLossPercent));
        }

        return results;
    }

    /// <summary>
    /// True when this hop's window loss reaches the threshold, and every
    /// downstream hop (until the end of the list) shows window loss ≤
    /// <see cref="DownstreamLossCeilingPercent"/> with a known IP. This
    /// captures both "candidate hop is dropping" and "downstream is
    /// recovering" in a single predicate.
    /// </summary>
    private static bool ThisHopMatchesRateLimitPattern(
        IReadOnlyList<HopMetricsSnapshot> hops, int index)
    {
        var hop = hops[index];
        // At or above 20% qualifies: 20.0 counts, 19.9 does not.
        if (hop.WindowLossPercent < HopLossThresholdPercent) return false;

        // Must have at least one downstream hop to compare against
        if (index == hops.Count - 1) return false;

        // Every downstream hop must be clean — unknown IP or loss above
        // ceiling immediately invalidates.
        for (int i = index + 1; i < hops.Count; i++)
        {
            var downstream = hops[i];
            if (string.IsNullOrEmpty(downstream.IpAddress) || downstream.IpAddress == "*")
                return false;
            // Only loss above the ceiling disqualifies; exactly 5.0 still passes.
            if (downstream.WindowLossPercent > DownstreamLossCeilingPercent)
                return false;
        }

        return true;
    }
}
