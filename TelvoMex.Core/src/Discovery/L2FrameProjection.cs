using System.Text;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// A displayable projection of L2 frames — the rows a caller will show plus, honestly, how many
/// were withheld from them and why.
/// </summary>
/// <remarks>
/// Everything a consumer needs to tell the truth about a set: the rows themselves, how many
/// frames the projection saw but withheld, and why. Retained, Evicted and Filter are kept
/// beside the rows rather than folded into a sentence, so every consumer states the same
/// withholding in the same units.
/// 
/// Nothing on this type builds a capture filter or talks to SharpPcap, so the class needs no
/// native library and the whole pipeline is testable without capturing anything.
/// 
/// Lives in the Core's Discovery layer with the types it structures, so a consuming layer
/// describes the model rather than restating counts from it.
/// </remarks>
public sealed record L2FrameProjection(
    IReadOnlyList<L2Frame> Rows,
    IReadOnlyList<L2Frame> Retained,
    int EvictedCount,
    L2FrameFilter Filter)
{
    /// <summary>
    /// The name the family filter is spoken under in <see cref="Head"/>, so a filtered result
    /// that comes up empty is not mistaken for data loss.
    /// </summary>
    public const string FilterMechanism = "filter";

    /// <summary>Frames currently retained, before the filter and the display cap.</summary>
    public int RetainedCount => Retained.Count;

    /// <summary>Retained frames the filter selects before the display ceiling is applied.</summary>
    public int MatchedCount =>
        Retained.Count(Filter.Matches);

    /// <summary>
    /// Filtered-out frames are not counted here, only matches beyond the cap. For example, 300
    /// matching with 200 rows gives 100. The floor at zero covers Rows holding more than
    /// MatchedCount. Each read rescans Retained through the filter.
    /// </summary>
    public int WithheldByDisplayBound =>
        Math.Max(0, MatchedCount - Rows.Count);

    /// <summary>
    /// This concerns shown rows only. Retained may still be non-empty when a filter or cap leaves
    /// nothing to show.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// One complete sentence stating what a bounded projection withheld — the "N of M"
    /// form every consumer means when it names an L2 projection.
    /// </summary>
    /// <remarks>
    /// Composed fresh per call from <see cref="Head"/> and <see cref="WithholdingClauses"/>.
    /// </remarks>
    public string Describe(string noun = "frame") =>
        Head(noun) + WithholdingClauses(noun);

    /// <summary>
    /// <see cref="Describe"/> with the destination the rows were written to placed after the
    /// head and before the withholding clauses.
    /// </summary>
    public string DescribeWrittenTo(string destination, string noun = "frame")
    {
        // Null, empty and whitespace destinations are all rejected, so the sentence can never read
        // "… to " followed by nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        return Head(noun) + " to " + destination + WithholdingClauses(noun);
    }

    /// <summary>
    /// The LEAD half of <see cref="Describe"/> — THIS projection's shown-of-retained count and
    /// filter tag, with no withholding clauses.
    /// </summary>
    public string Head(string noun = "frame")
    {
        // The count is shown-of-retained, not shown-of-matched, so frames the filter excluded fall
        // into the gap, and the filter tag names why. For example, "200 of 1000 retained frame(s)"
        // carries no digit grouping here.
        var sb = new StringBuilder($"{Rows.Count} of {RetainedCount} retained {noun}(s)");
        // The tag appears only when a filter is active, so an unfiltered head makes no mention of
        // it.
        if (!Filter.IsNone)
            sb.Append($" ({FilterMechanism}: {Filter.Label})");

        return sb.ToString();
    }

    /// <summary>
    /// The withholding clauses <see cref="Describe"/> appends after the head — exposed so a
    /// consumer opening with its OWN sentence can append the SAME withholdings rather than
    /// silently dropping them.
    /// </summary>
    public string WithholdingClauses(string noun = "frame")
    {
        var sb = new StringBuilder();
        // Clauses follow the list order: eviction first, then display cap.
        foreach (var w in Withholdings)
        {
            var count = w.Count(this);
            // A zero-count withholding is left out entirely, so when nothing is withheld Describe
            // returns exactly Head. With 40 evicted, 300 matching and 200 shown, two clauses
            // follow, formatted with N0 and therefore in the current culture's grouping.
            if (count > 0)
                sb.Append(w.Clause(noun, count, w.Mechanism));
        }
        return sb.ToString();
    }

    /// <summary>
    /// One way a projection can withhold frames: the mechanism named in its clause, how many
    /// frames it withholds from a projection, and the clause that states it.
    /// </summary>
    public sealed record Withholding(
        string Mechanism,
        Func<L2FrameProjection, int> Count,
        Func<string, int, string, string> Clause);

    /// <summary>
    /// The two withholdings a projection can carry, in the order they are spoken — the loss
    /// in retained history, then what the display deliberately leaves out. A consumer reads
    /// this list rather than matching on its own copy of the clause wording.
    /// </summary>
    public static readonly IReadOnlyList<Withholding> Withholdings =
    [
        new(
            Mechanism: "retention bound",
            Count: p => p.EvictedCount,
            Clause: (noun, count, mechanism) =>
                $"; {count:N0} older {noun}(s) were evicted by the {mechanism} and are not included"),
        new(
            Mechanism: "display cap",
            Count: p => p.WithheldByDisplayBound,
            Clause: (noun, count, mechanism) =>
                $"; {count:N0} older matching {noun}(s) are beyond the {mechanism} and are not included"),
    ];
}
