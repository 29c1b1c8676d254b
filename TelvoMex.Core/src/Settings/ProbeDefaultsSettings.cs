namespace TelvoMex.Core.Settings;

/// <summary>The defaults a new probe starts with. These are starting values, not enforced operating bounds.</summary>
public sealed record ProbeDefaultsSettings
{
    public string Mode { get; init; } = "ICMP";
    public double IntervalSeconds { get; init; } = 1.0;
    public double TimeoutSeconds { get; init; } = 3.0;
    public int MaxHops { get; init; } = 30;
    public int PayloadSize { get; init; } = 64;

    /// <summary>A named Differentiated Services Code Point class, or "Default (0)" for no DSCP marking.</summary>
    public string Dscp { get; init; } = "Default (0)";

    /// <summary>
    /// 1500 bytes is the standard Ethernet MTU, used here as the path MTU search's starting upper
    /// bound.
    /// </summary>
    public int PathMtuSearchCeiling { get; init; } = 1500;
}
