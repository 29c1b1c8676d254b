namespace TelvoMex.Core.PathAnalysis;

/// <summary>
/// Represents a unique network path identified by its hop sequence.
/// </summary>
public record PathIdentity
{
    /// <summary>
    /// Records compare by value, so the analyzer's == and != pick out one path only while PathIds
    /// stay unique.
    /// </summary>
    public required int PathId { get; init; }
    /// <summary>
    /// Settable so the analyzer can swap in a merged, longer sequence.
    /// </summary>
    public required IReadOnlyList<string?> HopSequence { get; set; }
    public required DateTimeOffset FirstSeen { get; init; }
    public DateTimeOffset LastSeen { get; set; }
    public long ProbeCount { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// Number of consecutive probe cycles that did NOT match this path.
    /// Used to dampen ECMP alternation: a path is only "faded" when unseen for N+ consecutive cycles,
    /// not just when another path happens to match once.
    /// </summary>
    internal int _consecutiveUnseen;

    /// <summary>
    /// Check if another hop sequence matches this path.
    /// Accounts for timeouts (null hops) by comparing only where both have data.
    /// </summary>
    public bool MatchesSequence(IReadOnlyList<string?> otherSequence)
    {
        // Compare hop by hop, accounting for timeouts
        // A null hop (timeout) can match any value
        var aTrimmed = TrimDestination(HopSequence);
        // Both sides are trimmed the same way, so differing last responders never block a match.
        // [A,B,X] against [A,*,Y] compares [A,B] with [A,*] and matches.
        var bTrimmed = TrimDestination(otherSequence);
        // Extra hops on the longer side are ignored. A sequence with zero or one responding hop
        // trims to nothing or to all wildcards, and so matches any path.
        var minLength = Math.Min(aTrimmed.Count, bTrimmed.Count);

        // Compare position by position, but allow sequences of different lengths
        // (paths may have different hop counts due to ECMP, but they're still the same path
        // if the overlapping part matches)
        for (var i = 0; i < minLength; i++)
        {
            var a = aTrimmed[i]; var b = bTrimmed[i];
            if (a != null && b != null && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Drops trailing nulls and the last responding hop (the destination), leaving only the intermediate hops.
    /// </summary>
    private static IReadOnlyList<string?> TrimDestination(IReadOnlyList<string?> sequence)
    {
        // Find the last real hop (the actual destination)
        int lastReal = -1;
        for (int i = sequence.Count - 1; i >= 0; i--)
        {
            if (sequence[i] != null) { lastReal = i; break; }
        }
        // With no responders there is no destination to drop.
        if (lastReal < 0) return sequence; // all nulls — return as-is
        // Return only the intermediate hops (everything before the destination)
        // The destination hop IS the destination — no reason to include it for matching
        var result = new List<string?>();
        for (int i = 0; i < lastReal; i++) result.Add(sequence[i]);
        return result;
    }
}
