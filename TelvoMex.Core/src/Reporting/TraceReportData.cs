namespace TelvoMex.Core.Reporting;

/// <summary>
/// What a single-target trace report shows: the target, how long it was watched, its health
/// score and one row per hop.
/// </summary>
public record TraceReportData
{
    public string Target { get; init; } = "";
    public string? ResolvedIp { get; init; }
    /// <summary>Already formatted for the reader, e.g. "5 minutes".</summary>
    public string Duration { get; init; } = "";
    /// <summary>0..100, as <see cref="TelvoMex.Core.Health.HealthScoreCalculator"/> scores it.</summary>
    public double HealthScore { get; init; }
    public IReadOnlyList<HopReportData> Hops { get; init; } = [];
}
