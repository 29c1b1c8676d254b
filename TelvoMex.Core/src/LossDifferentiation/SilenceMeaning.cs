namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// What a hop's silence means in one trace, decided by what the trace
/// received (see <see cref="TraceObservability.Assess(bool,bool)"/>).
/// </summary>
public enum SilenceMeaning
{
    /// <summary>
    /// Nothing was received of either kind, so there is nothing to say either way.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// At least one ICMP error delivery arrived: the path's ICMP is observable,
    /// so a silent hop is a measurement of that hop.
    /// </summary>
    Measured = 1,

    /// <summary>
    /// Replies arrived but no ICMP error of any kind: a silent intermediate hop
    /// is this trace's deafness, not a measurement of that hop.
    /// </summary>
    Unobservable = 2,
}
