namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// What one burst window knows about loss on a single hop's forwarding path.
///
/// A hop that was probed and answered gives a measurement. A hop that was
/// probed and answered nothing is <see cref="NoAnswer"/>, which the decision
/// rule reads as total loss. A hop that was never probed is
/// <see cref="NotProbed"/> and says nothing, in which case
/// <see cref="LossDifferentiator.AttributeChain"/> carries the measurement
/// found further down the chain through it.
/// </summary>
public readonly record struct HopTransitObservation
{
    /// <summary>
    /// Private, so instances come only from the factories. default(HopTransitObservation) has
    /// WasProbed false and no loss, the same as NotProbed.
    /// </summary>
    private HopTransitObservation(bool wasProbed, double? lossPercent)
    {
        WasProbed = wasProbed;
        LossPercent = lossPercent;
    }

    /// <summary>
    /// True when this window sent probes to the hop.
    /// </summary>
    public bool WasProbed { get; }

    /// <summary>
    /// This window's measurement on the hop, in percent. Null for a hop that was
    /// not probed or that answered nothing.
    /// </summary>
    public double? LossPercent { get; }

    /// <summary>A probed hop whose answer is <paramref name="lossPercent"/> percent.</summary>
    public static HopTransitObservation Measured(double lossPercent) =>
        new(wasProbed: true, lossPercent);

    /// <summary>
    /// What a window's counters say about one hop: <see cref="NotProbed"/> when
    /// nothing was sent, <see cref="NoAnswer"/> when nothing came back, and
    /// otherwise a measurement of <paramref name="windowLossPercent"/> percent.
    /// </summary>
    public static HopTransitObservation FromWindow(
        int windowSent, int windowReceived, double windowLossPercent)
    {
        // Nothing sent wins over any received count, and the passed loss figure is ignored.
        if (windowSent <= 0)
            return NotProbed;
        // With no reply, the passed figure (100 from the runner's counters) is dropped, so the
        // decision rule applies SilentHopTransitLossPercent instead. One reply is enough to make a
        // measurement, even at 0%.
        return windowReceived <= 0
            ? NoAnswer
            : Measured(windowLossPercent);
    }

    /// <summary>
    /// A hop that was probed and answered nothing this window.
    /// </summary>
    public static HopTransitObservation NoAnswer { get; } = new(true, null);

    /// <summary>
    /// A hop this window never addressed. Carries no loss in either direction.
    /// </summary>
    public static HopTransitObservation NotProbed { get; } = new(false, null);

    /// <summary>
    /// Treats a bare loss figure as a measurement.
    /// </summary>
    public static implicit operator HopTransitObservation(double lossPercent) =>
        Measured(lossPercent);
}
