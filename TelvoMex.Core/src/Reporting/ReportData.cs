/*
 * Immutable records carry per-hop network figures and per-endpoint fleet summaries to report
 * rendering, and a fleet record nests its endpoint records in Endpoints.
 */
namespace TelvoMex.Core.Reporting;

/// <summary>
/// Data transfer objects for report rendering.
/// </summary>
public record HopReportData
{
    public int Ttl { get; init; }
    /// <summary>
    /// These strings have no default, so unlike the fleet and endpoint strings they stay null
    /// unless set at initialization.
    /// </summary>
    public string IpAddress { get; init; }
    public string HostName { get; init; }
    public string AsnDisplay { get; init; }
    /// <summary>
    /// Null marks a figure as absent, which keeps it apart from a measured zero.
    /// </summary>
    public double? DeltaLatencyMs { get; init; }
    public double? AvgRttMs { get; init; }
    public double? JitterMs { get; init; }
    public double? NodeLossPercent { get; init; }
    public double? LinkLossPercent { get; init; }
    public double? WindowLossPercent { get; init; }
}

public record FleetReportData
{
    public string PresetName { get; init; } = "";
    public int TotalTargets { get; init; }
    public int HealthyCount { get; init; }
    public int WarningCount { get; init; }
    public int CriticalCount { get; init; }
    public int DownCount { get; init; }
    /// <summary>
    /// The empty default lets renderers iterate without a null check.
    /// </summary>
    public IReadOnlyList<EndpointReportData> Endpoints { get; init; } = [];
}

public record EndpointReportData
{
    public string Target { get; init; } = "";
    public string Label { get; init; } = "";
    public string StatusIcon { get; init; } = "⬜";
    public int Severity { get; init; }
    public double? RttMs { get; init; }
    /// <summary>
    /// Unlike the nullable RttMs, an unset loss reads as 0.
    /// </summary>
    public double LossPercent { get; init; }
    public string Mode { get; init; } = "Ping";
    public string WorstHop { get; init; } = "--";
}
