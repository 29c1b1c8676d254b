namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// What one burst window knows about where its loss sits on one hop.
///
/// Loss has two possible locations on a hop: in the node (its own control
/// plane dropping or ignoring ICMP — managed hops do this under sustained
/// probe load) and in the link before it (the packet never reached the node).
///
/// The two components are nullable so that an attribution nobody computed
/// does not present as a measured 0.0% component. A hop whose loss could not
/// be attributed is <see cref="Unknown"/>; why the window could not tell is
/// recorded in <see cref="SilenceMeaning"/>.
/// </summary>
public readonly record struct HopLossAttribution(
    double? NodeLossPercent,
    double? LinkLossPercent)
{
    /// <summary>
    /// Printed in place of a loss component that was never computed, so every
    /// display says this one decision the same way.
    /// </summary>
    public const string UnknownDisplay = "unknown";

    /// <summary>
    /// An attribution that makes no claim: both components absent. Equal to
    /// <c>default(HopLossAttribution)</c>, which leaves both null.
    /// </summary>
    public static HopLossAttribution Unknown { get; } = new(null, null);

    /// <summary>
    /// True when both components were computed, in which case a 0.0% reading on
    /// either of them is genuine — not a value carried by a hop that was never
    /// probed or that this window simply heard nothing about.
    /// </summary>
    public bool IsKnown => NodeLossPercent.HasValue && LinkLossPercent.HasValue;
}
