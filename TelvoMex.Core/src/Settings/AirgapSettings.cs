namespace TelvoMex.Core.Settings;

/// <summary>
/// Air-gap controls.
/// </summary>
public sealed record AirgapSettings
{
    /// <summary>
    /// Both air-gap flags start off and are set independently.
    /// </summary>
    public bool Enabled { get; init; } = false;

    /// <summary>Absolute — no reverse-DNS or ASN lookups.</summary>
    public bool BlockInAppDns { get; init; } = false;
}
