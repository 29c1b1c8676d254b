namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// The single rule that turns one burst window's loss measurements into what
/// is known about each hop: what goes in is what the window measured and
/// what it heard, and nothing else decides.
///
/// <para>
/// Each probed hop's figure is capped at the nearest deeper measured figure;
/// the excess over the cap is assigned to the node itself and the rise of the
/// cap from the previous hop to the link before it. A probed hop that
/// answered nothing counts as <see cref="SilentHopTransitLossPercent"/>.
/// Hops that were not probed, and hops beyond the first unprobed one, stay
/// <see cref="HopLossAttribution.Unknown"/>.
/// </para>
/// <para>
/// When replies arrived but no ICMP error did
/// (<see cref="SilenceMeaning.Unobservable"/>), a probed hop that answered
/// nothing is treated as not probed, since its silence is not a measurement.
/// </para>
/// </summary>
public static class LossDifferentiator
{
    /// <summary>
    /// Loss assumed for a probed hop that answered nothing.
    /// </summary>
    public const double SilentHopTransitLossPercent = 100.0;

    /// <summary>
    /// Returns one attribution per input hop, in the same order. An empty input gives an empty
    /// result.
    /// </summary>
    public static IReadOnlyList<HopLossAttribution> AttributeChain(
        IReadOnlyList<HopTransitObservation> transitByHop,
        SilenceMeaning silence)
    {
        ArgumentNullException.ThrowIfNull(transitByHop);
        var n = transitByHop.Count;
        if (n == 0) return [];

        /* A trace with no ICMP errors at all cannot know about intermediate
         * hops, so a probed hop that answered nothing is not evidence of loss
         * there: it is treated as not probed. Hops with a figure keep it. */
        if (silence == SilenceMeaning.Unobservable)
        {
            // Copied so the caller's list is left untouched. Only NoAnswer entries change;
            // measured and unprobed hops pass through as they are.
            var sanitized = new HopTransitObservation[n];
            for (var i = 0; i < n; i++)
                sanitized[i] = transitByHop[i].WasProbed && !transitByHop[i].LossPercent.HasValue
                    ? HopTransitObservation.NotProbed
                    : transitByHop[i];
            transitByHop = sanitized;
        }

        var attributed = new HopLossAttribution[n];
        Array.Fill(attributed, HopLossAttribution.Unknown);

        // The deepest probed hop with a loss figure is the only anchor.
        var deepestMeasured = -1;
        // NoAnswer hops deeper than the last measured one cannot anchor, so they stay Unknown.
        // Example: [12, NoAnswer] leaves the second hop unknown.
        for (var i = n - 1; i >= 0; i--)
            if (transitByHop[i].LossPercent.HasValue) { deepestMeasured = i; break; }
        if (deepestMeasured < 0) return attributed; // nothing was measured: stay unknown

        /* Attribution covers the hops up to the first one that was not probed;
         * a hop at or after it says nothing, and nothing is charged to it. */
        var lastProbedHop = deepestMeasured;
        // If the very first hop was not probed, lastProbedHop becomes -1 and every hop stays
        // Unknown.
        for (var i = 0; i <= deepestMeasured; i++)
        {
            if (transitByHop[i].WasProbed) continue;
            lastProbedHop = i - 1;
            break;
        }
        if (lastProbedHop < 0) return attributed;

        // Example: figures [10, 30, 20] give caps [10, 20, 20]. A NoAnswer first hop in [NoAnswer,
        // 20] counts as 100 and is capped to 20.
        var cap = new double[deepestMeasured + 1];
        cap[deepestMeasured] = transitByHop[deepestMeasured].LossPercent!.Value;

        /* A hop its window never addressed carries nothing in either
         * direction, so the cap relays past it. `cap` becomes the hop's
         * (capped) figure for the next hop up; the node component is
         * recovered with Math.Max(0, figure - cap) below. */
        for (var i = deepestMeasured - 1; i >= 0; i--)
            cap[i] = transitByHop[i].WasProbed
                ? Math.Min(TransitAt(transitByHop, i), cap[i + 1])
                : cap[i + 1];

        // The first hop has no earlier cap, so its previous floor is 0. Example from [10, 30, 20]:
        // node/link come out as 0/10, 10/10 and 0/0. For [NoAnswer, 20] the first hop is 80/20.
        for (var i = 0; i <= lastProbedHop; i++)
            attributed[i] = Split(TransitAt(transitByHop, i),
                cap[i], i > 0 ? cap[i - 1] : 0.0);

        return attributed;
    }

    /* Loss at a hop: its measured figure, or SilentHopTransitLossPercent when
     * it was probed and answered nothing. */
    private static double TransitAt(IReadOnlyList<HopTransitObservation> transit, int index) =>
        transit[index].LossPercent ?? SilentHopTransitLossPercent;

    private static HopLossAttribution Split(double transit, double floorHere, double floorPrevious) => new(
        Math.Max(0.0, transit - floorHere),
        Math.Max(0.0, floorHere - floorPrevious));
}
