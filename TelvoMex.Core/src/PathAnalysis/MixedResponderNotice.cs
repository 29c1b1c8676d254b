using System.Text;

namespace TelvoMex.Core.PathAnalysis;

/// <summary>
/// Keeps the statistics, the sparkline and the history drill-down of a hop position from passing
/// for measurements of the router that answered that position a second ago, when they are in
/// truth measurements of several different routers. A router change is not a fault — it happens
/// on every ECMP flip and every reroute — but a hop stops being one mean when the path stops
/// being one thing. Pure policy, no UI dependency: behind it, a hop row has one warning a caller
/// can show or ignore.
/// </summary>
public static class MixedResponderNotice
{
    /// <summary>
    /// The smallest number of routers that make a position's figures one that distinct routers
    /// are combined into.
    /// </summary>
    public const int MinimumRespondersToFlag = 2;

    /// <summary>
    /// Most routers one sentence names before giving a count of the rest. Two is the common
    /// case; four or five is a brief ECMP bundle; past that the sentence stops being useful and
    /// the count still says how far the position has moved.
    /// </summary>
    public const int MaxNamedResponders = 6;

    /// <summary>
    /// <see langword="true"/> when the position answered with more than one router, so that a
    /// mean, a minimum, a maximum, jitter and a line of samples are each taken over that address
    /// list rather than over one router's answers.
    /// </summary>
    public static bool IsMixed(IReadOnlyList<string>? responders)
        => responders is { Count: >= MinimumRespondersToFlag };

    /// <summary>
    /// The flyout's paragraph, naming the routers the selection combined.
    /// </summary>
    /// <param name="ttl">The position the selection is at.</param>
    /// <param name="responders">Every address the position has been recorded answering under.</param>
    /// <param name="currentIp">The address the position answers under now, or <see langword="null"/>.</param>
    public static string Describe(int ttl, IReadOnlyList<string> responders, string? currentIp)
    {
        // Null is not accepted here, but fewer than two responders give an empty string, so a
        // caller can show the result unconditionally.
        if (!IsMixed(responders))
        {
            return string.Empty;
        }

        var named = responders;
        var text = new StringBuilder();
        text.AppendLine($"Hop {ttl}'s figures combine {named.Count} different routers: {NameList(named)}.");
        text.AppendLine();
        text.AppendLine($"Routers that have answered hop {ttl} since this trace started:");
        for (var index = 0; index < named.Count && index < MaxNamedResponders; index++)
        {
            // Compared case-insensitively so a differently cased IPv6 text still marks the current
            // router.
            var mark = currentIp is not null
                       && string.Equals(named[index], currentIp, StringComparison.OrdinalIgnoreCase)
                ? "   (answering now)"
                : "";
            text.AppendLine($"  • {named[index]}{mark}");
        }
        // With nine responders, six bullets are written and then "… and 3 more".
        if (named.Count > MaxNamedResponders)
        {
            text.AppendLine($"  • … and {named.Count - MaxNamedResponders} more");
        }

        text.AppendLine();
        text.AppendLine("The average, min/max, jitter, loss and sparkline on this row are all of");
        text.AppendLine("their samples together. They describe the hop position, not any one");
        text.AppendLine("router — so a slow new router can be hidden by a fast old one, and a");
        text.AppendLine("healthy router can look worse than it is.");
        text.AppendLine();
        text.AppendLine("A responder change at one hop normally means the path moved: an ECMP");
        text.AppendLine("flip between equal-cost links, a reroute, or a failover. Nothing is");
        text.AppendLine("wrong with your PC or your connection.");
        text.AppendLine();
        text.Append("To measure the router answering now on its own, restart the trace once");
        text.Append(" the path has settled.");
        return text.ToString();
    }

    /// <summary>
    /// A short form for a status strip, naming the routers the position's figures combine.
    /// </summary>
    public static string Summarize(IReadOnlyList<string>? responders)
    {
        if (!IsMixed(responders))
        {
            return string.Empty;
        }

        // IsMixed has already ruled out null, so the forgiving operator is safe here.
        var named = responders!;
        return $"mixed responders — figures combine {named.Count} routers: {NameList(named)}";
    }

    private static string NameList(IReadOnlyList<string> responders)
    {
        var count = Math.Min(responders.Count, MaxNamedResponders);
        var names = string.Join(", ", responders.Take(count));
        // With three responders all three are named; with seven, six are named followed by "and 1
        // more".
        return responders.Count <= count ? names : $"{names} and {responders.Count - count} more";
    }
}
