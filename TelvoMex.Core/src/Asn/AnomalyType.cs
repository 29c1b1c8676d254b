namespace TelvoMex.Core.Asn;

/// <summary>
/// The kind of disagreement between a trace's observed AS path and the path RIPEstat reports.
/// </summary>
public enum AnomalyType
{
    /// <summary>An AS on the observed path is absent from the expected path.</summary>
    UnexpectedTransitAsn,

    /// <summary>The observed and expected paths differ in length by more than three ASes.</summary>
    AsPathLengthAnomaly,

    /// <summary>The observed path does not end at the expected origin AS.</summary>
    AsPathTruncated,
}
