namespace TelvoMex.Core.Probing;

/// <summary>
/// Shared rules for the path-MTU test so the settings page, the engine, the report writer and
/// any later window all clamp and read the same numbers. One source matters here: a ceiling that
/// one caller thought was 9,216 and another thought was 1,500 would make the search stop where
/// the report does not say it stopped.
/// </summary>
public static class PathMtuSearchPolicy
{
    #region Constants

    /// <summary>
    /// Smallest MTU an IP layer is ever allowed to be configured to, RFC 791's minimum,
    /// and therefore the floor of every honest search.
    /// </summary>
    public const int MinMtu = 68;

    /// <summary>The smallest ceiling the operator may set; below this a search has nothing to do.</summary>
    public const int MinConfigurableCeiling = 100;

    /// <summary>
    /// The largest ceiling the operator may set, which is the ordinary limit for a NIC jumbo
    /// frame.
    /// </summary>
    public const int MaxConfigurableCeiling = 9216;

    /// <summary>
    /// Default ceiling: the ordinary Ethernet MTU.
    /// </summary>
    public const int DefaultCeiling = 1500;

    /// <summary>IPv4 20 plus ICMP 8.</summary>
    public const int IpIcmpOverhead = 28;

    /// <summary>
    /// How long to wait for a reply to one size before calling it silence.
    /// </summary>
    public const int ProbeTimeoutMs = 3000;

    /// <summary>
    /// Extra sends at a single size that every hop refused to answer.
    /// </summary>
    public const int SilentProbeRetries = 1;

    #endregion

    /// <summary>
    /// Clamps a requested ceiling into the range the setting allows.
    /// </summary>
    public static int ClampCeiling(int requested)
        => Math.Clamp(requested, MinConfigurableCeiling, MaxConfigurableCeiling);

    /// <summary>
    /// Uses the same bounds as ClampCeiling, so a ceiling is valid exactly when clamping leaves it
    /// unchanged. Both 100 and 9216 are valid.
    /// </summary>
    public static bool IsValidCeiling(int ceiling) => ceiling >= MinConfigurableCeiling && ceiling <= MaxConfigurableCeiling;

    /// <summary>
    /// The most probes a binary search between the IP minimum and the clamped ceiling can need.
    /// </summary>
    public static int ProbeCountUpperBound(int ceiling)
    {
        // Clamping first makes the bound describe the ceiling the search actually uses. At the
        // 1,500 default the span is 1500 - 68 = 1432.
        int span = ClampCeiling(ceiling) - MinMtu;
        // Covers span + 1 candidate sizes. 1432 gives ceil(log2 1433) = 11, and the 9,216 maximum
        // gives 14. SilentProbeRetries are not counted.
        return span > 0 ? (int)Math.Ceiling(Math.Log2(span + 1)) : 0;
    }
}
