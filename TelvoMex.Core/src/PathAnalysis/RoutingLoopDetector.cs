/*
 * Decides whether a traceroute's hop list ends in a routing loop, and smooths that verdict across
 * successive traces. Detect canonicalizes hop addresses and blanks out silent hops and the
 * destination. It then asks FindRepeatingCycle for a short repeating run that reaches the end of
 * the trace. A found cycle becomes an order-independent signature, and the caller's
 * DetectionContext counts how many traces in a row gave the same one, latching a firing flag at
 * three. Traces with no cycle go through ApplyCleanCycle, which breaks the streak and, after two
 * of them while firing, signals that the loop cleared.
 */
using System.Net;

using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.PathAnalysis;

public static class RoutingLoopDetector
{
    /// <summary>
    /// Cycles of 2 to 8 hops are searched, so one address repeating at every hop (period 1) is
    /// never tested as a loop.
    /// </summary>
    public const int MinCycleLength = 2;

    public const int MaxCycleLength = 8;

    /// <summary>
    /// Together with MinCycleLength this sets the shortest trace that can hold a loop: 2 × 3 = 6
    /// hops, which Detect checks before searching.
    /// </summary>
    public const int MinRepetitions = 3;

    /// <summary>
    /// A run must contain at least this many matching (hop, hop + period) pairs in which both hops
    /// answered.
    /// </summary>
    public const int MinConfirmedPairs = 4;

    /// <summary>
    /// A cycle must involve at least two different addresses, so one router repeated at every
    /// offset is rejected.
    /// </summary>
    public const int MinDistinctRouters = 2;

    /// <summary>
    /// Three matching traces in a row confirm a loop, and two clean traces in a row clear it once
    /// it has fired.
    /// </summary>
    public const int MinConsecutiveCycles = 3;

    public const int ClearAfterCleanCycles = 2;

    /// <summary>
    /// The run must end within this many TTLs of the last hop, so a repetition followed by further
    /// progress is not a loop.
    /// </summary>
    public const int RunToEndSlackTtls = 5;

    /// <summary>
    /// State that Detect and ApplyCleanCycle change on each call. Passing the same instance for
    /// consecutive traces is what lets the streak counters work.
    /// </summary>
    public sealed class DetectionContext
    {
        /// <summary>
        /// Period plus the sorted member addresses of the cycle seen in the previous trace, or null
        /// after a clean trace.
        /// </summary>
        public string? ActiveSignature { get; set; }

        public int ConsecutiveMatches { get; set; }

        public int ConsecutiveClean { get; set; }

        /// <summary>
        /// Latch set when a loop is first confirmed and cleared only by ApplyCleanCycle, so the
        /// fire and clear signals are each raised once per episode.
        /// </summary>
        public bool IsFiring { get; set; }

        public void Reset()
        {
            ActiveSignature = null;
            ConsecutiveMatches = 0;
            ConsecutiveClean = 0;
            IsFiring = false;
        }
    }

    /// <summary>
    /// Result for one trace. IsCandidate is true whenever a cycle was found, and IsLoop only once
    /// the streak confirms it. TTLs are 1-based hop numbers.
    /// </summary>
    public readonly record struct LoopDetection(
        bool IsLoop,
        bool IsCandidate,
        IReadOnlyList<string> CycleIps,
        int CycleLength,
        int Repetitions,
        int FirstTtl,
        int LastTtl,
        IReadOnlyList<int> LoopingTtls,
        bool ShouldFireEventLog,
        bool ShouldClearEventLog,
        string Summary)
    {
        /// <summary>
        /// Result for a trace with no cycle; ApplyCleanCycle copies it with ShouldClearEventLog set
        /// when a loop clears.
        /// </summary>
        public static LoopDetection None { get; } = new(
            false, false,
            Array.Empty<string>(), 0, 0, 0, 0,
            Array.Empty<int>(), false, false, string.Empty);
    }

    public static LoopDetection Detect(
        IReadOnlyList<string?> hopIps,
        string destinationIp,
        bool reachedDestination,
        DetectionContext context,
        string? targetLabel = null,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(hopIps);
        ArgumentNullException.ThrowIfNull(context);

        if (reachedDestination)
        {
            // A trace that made it home is clean by construction.
            return ApplyCleanCycle(context, logger);
        }

        // Six hops is the shortest possible loop (period 2, three repeats). Shorter traces count
        // as clean and so also break a running streak.
        if (hopIps.Count < MinCycleLength * MinRepetitions)
        {
            return ApplyCleanCycle(context, logger);
        }

        var destination = Canonicalize(destinationIp);

        // Silent hops and hops equal to the destination become null, so both are skipped in
        // comparisons and can never be cycle members. Comparing canonical forms stops different
        // notations of one address from hiding a match.
        var normalized = new string?[hopIps.Count];
        for (var i = 0; i < hopIps.Count; i++)
        {
            var ip = Canonicalize(hopIps[i]);

            normalized[i] = ip is not null &&
                            string.Equals(ip, destination, StringComparison.OrdinalIgnoreCase)
                ? null
                : ip;
        }

        var cycle = FindRepeatingCycle(normalized);
        if (cycle is null)
        {
            return ApplyCleanCycle(context, logger);
        }

        var (period, startIndex, endIndex, repetitions, confirmedPairs) = cycle.Value;

        var cycleIps = ExtractCycleIps(normalized, period, startIndex, endIndex);

        // TTLs of the answering hops inside the run. For example, indices 4..9 with index 6 silent
        // give TTLs 5, 6, 8, 9, 10.
        var loopingTtls = new List<int>();
        for (var i = startIndex; i <= endIndex && i < normalized.Length; i++)
        {
            if (normalized[i] is not null)
            {
                loopingTtls.Add(i + 1);
            }
        }

        var signature = $"{period}:" +
                        string.Join("|", cycleIps.OrderBy(
                            static x => x,
                            StringComparer.OrdinalIgnoreCase));

        if (string.Equals(signature, context.ActiveSignature, StringComparison.Ordinal))
        {
            context.ConsecutiveMatches++;
        }
        else
        {
            context.ActiveSignature = signature;
            // A different cycle restarts the streak at 1 rather than 0, because this trace is its
            // first sighting.
            context.ConsecutiveMatches = 1;
        }

        context.ConsecutiveClean = 0;

        var isConfirmed = context.ConsecutiveMatches >= MinConsecutiveCycles;

        var shouldFireEventLog = false;
        // Fire only on the move into firing; later confirmed traces return IsLoop true with
        // ShouldFireEventLog false. If a different cycle appears while firing, the latch stays set
        // and no clear is signalled.
        if (isConfirmed && !context.IsFiring)
        {
            context.IsFiring = true;
            shouldFireEventLog = true;
        }

        var firstTtl = startIndex + 1;
        var lastTtl = endIndex + 1;

        var summary = BuildSummary(cycleIps, firstTtl, repetitions, targetLabel);

        if (shouldFireEventLog)
        {
            logger?.LogWarning(
                "RoutingLoopDetector: loop confirmed after {Cycles} consecutive cycles — {Summary} " +
                "(period {Period}, TTL {FirstTtl}-{LastTtl}, {Repetitions} repeats)",
                context.ConsecutiveMatches, summary, period, firstTtl, lastTtl, repetitions);
        }
        else if (!isConfirmed)
        {
            logger?.LogDebug(
                "RoutingLoopDetector: candidate cycle [{Cycle}] period {Period} at TTL {FirstTtl} " +
                "({Matches}/{Required} consecutive cycles) — not reported yet",
                string.Join(",", cycleIps), period, firstTtl,
                context.ConsecutiveMatches, MinConsecutiveCycles);
        }

        // ShouldClearEventLog is false here; clearing happens only through ApplyCleanCycle.
        return new LoopDetection(
            isConfirmed, true,
            cycleIps, period, repetitions, firstTtl, lastTtl,
            loopingTtls, shouldFireEventLog, false, summary);
    }

    /// <summary>
    /// Tries periods 2 to 8 in increasing order, each from every start that leaves room for three
    /// periods, and returns the first run passing all checks, so the shortest period and earliest
    /// start win. Each hop is compared with the one a period later; a pair with a silent side is
    /// skipped without ending the run, and the first mismatch ends it. Example: A,B,A,B,A,B at
    /// period 2 from start 0 gives 4 confirmed pairs ending at index 3, so EndIndex 5, Repetitions
    /// 6/2 = 3, members A and B.
    /// </summary>
    public static (int Period, int StartIndex, int EndIndex, int Repetitions, int ConfirmedPairs)?
        FindRepeatingCycle(IReadOnlyList<string?> normalizedIps)
    {
        ArgumentNullException.ThrowIfNull(normalizedIps);

        var n = normalizedIps.Count;

        for (var period = MinCycleLength; period <= MaxCycleLength; period++)
        {
            for (var start = 0; start + period * MinRepetitions <= n; start++)
            {
                var confirmed = 0;
                var lastConfirmedIndex = -1;

                for (var i = start; i + period < n; i++)
                {
                    var a = normalizedIps[i];
                    var b = normalizedIps[i + period];

                    if (a is null || b is null)
                    {
                        continue;
                    }

                    if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    confirmed++;
                    lastConfirmedIndex = i;
                }

                // No pair matched from this start, for example because every comparison had a
                // silent side.
                if (lastConfirmedIndex < 0)
                {
                    continue;
                }

                // Leading silent hops are trimmed so the run starts at an answering address.
                var firstConfirmedIndex = start;
                while (firstConfirmedIndex <= lastConfirmedIndex && normalizedIps[firstConfirmedIndex] is null)
                {
                    firstConfirmedIndex++;
                }

                // The second hop of the last confirmed pair closes the run.
                var endIndex = lastConfirmedIndex + period;

                // Integer division counts whole periods only: a run of 7 hops at period 2 gives 3.
                var repetitions = (endIndex - firstConfirmedIndex + 1) / period;
                if (repetitions < MinRepetitions)
                {
                    continue;
                }

                if (confirmed < MinConfirmedPairs)
                {
                    continue;
                }

                var members = ExtractCycleIps(normalizedIps, period, firstConfirmedIndex, endIndex);
                if (members.Count < MinDistinctRouters)
                {
                    continue;
                }

                // With 20 hops, endIndex must be at least 14, meaning the run reaches TTL 15 or
                // later.
                if (endIndex + 1 < n - RunToEndSlackTtls)
                {
                    continue;
                }

                return (period, firstConfirmedIndex, endIndex, repetitions, confirmed);
            }
        }

        return null;
    }

    /// <summary>
    /// For each offset within the period, takes the first answering address at that offset between
    /// start and end. An offset needs at least two answering hops to count, and duplicate addresses
    /// are kept once, in offset order. Other hops at the same offset are not compared here, because
    /// callers pass a range whose answering hops FindRepeatingCycle has already matched.
    /// </summary>
    private static List<string> ExtractCycleIps(
        IReadOnlyList<string?> normalizedIps,
        int period,
        int start,
        int end)
    {
        var members = new List<string>(period);

        for (var off = 0; off < period; off++)
        {
            string? ip = null;
            var seen = 0;

            for (var i = start + off; i <= end && i < normalizedIps.Count; i += period)
            {
                if (normalizedIps[i] is null)
                {
                    continue;
                }

                ip ??= normalizedIps[i];
                seen++;
            }

            if (seen < MinRepetitions - 1 || ip is null)
            {
                continue;
            }

            if (!members.Contains(ip, StringComparer.OrdinalIgnoreCase))
            {
                members.Add(ip);
            }
        }

        return members;
    }

    /// <summary>
    /// Every clean trace clears the streak, so after even one clean trace a loop must be seen three
    /// more times in a row to be confirmed again. The clear signal comes once, on the second
    /// consecutive clean trace while firing, and resets the latch.
    /// </summary>
    private static LoopDetection ApplyCleanCycle(DetectionContext context, ILogger? logger)
    {
        context.ActiveSignature = null;
        context.ConsecutiveMatches = 0;
        context.ConsecutiveClean++;

        if (context.IsFiring && context.ConsecutiveClean >= ClearAfterCleanCycles)
        {
            context.IsFiring = false;

            logger?.LogInformation(
                "RoutingLoopDetector: routing loop cleared after {Clean} clean cycles — the path is progressing again",
                context.ConsecutiveClean);

            return LoopDetection.None with { ShouldClearEventLog = true };
        }

        return LoopDetection.None;
    }

    private static string BuildSummary(
        IReadOnlyList<string> cycleIps,
        int firstTtl,
        int repetitions,
        string? targetLabel)
    {
        // Two or fewer members read as "A and B", and longer cycles as "A → B → C"; a blank label
        // falls back to a generic destination phrase.
        var loop = cycleIps.Count <= 2
            ? string.Join(" and ", cycleIps)
            : string.Join(" → ", cycleIps);

        var target = string.IsNullOrWhiteSpace(targetLabel) ? "the destination" : targetLabel;

        return $"Routing loop: packets are bouncing between {loop} from hop {firstTtl} onward " +
               $"({repetitions} repeats) and never reach {target}.";
    }

    /// <summary>
    /// Returns null for blank text or "*", meaning no reply. Parseable addresses are rewritten in
    /// IPAddress's standard text form, e.g. "2001:DB8::0001" becomes "2001:db8::1". Anything else
    /// is kept, trimmed, as given.
    /// </summary>
    private static string? Canonicalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var text = raw.Trim();
        if (text == "*")
        {
            return null;
        }

        return IPAddress.TryParse(text, out var address) ? address.ToString() : text;
    }
}
