namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// What a destination's figures for one window can say, as decided by
/// <see cref="TraceObservability.ClassifyEndpoint"/>.
/// </summary>
public enum EndpointMeasurement
{
    /// <summary>
    /// The destination answered in this window: loss, RTT and jitter all have samples.
    /// </summary>
    Measured = 0,

    /// <summary>
    /// The destination answered none of this window's probes, but its silence is
    /// observable, so loss is the only term with samples.
    /// </summary>
    LossOnly = 1,

    /// <summary>
    /// The destination's silence is unobservable in this trace, so nothing was measured
    /// and no score is shown.
    /// </summary>
    NothingMeasured = 2,
}
