namespace TelvoMex.Core.Settings;

/// <summary>
/// A saved, persistable form of the iPerf3 scheduled session, so its configuration survives
/// closing and reopening TelvoMex. Everything is a plain, round-trippable value.
/// </summary>
public sealed record IPerfScheduleSettings
{
    public bool Enabled { get; init; } = false;

    /// <summary>Number of interval-units between sessions.</summary>
    public int IntervalValue { get; init; } = 1;

    /// <summary>The interval unit, e.g. "Hours".</summary>
    public string IntervalUnit { get; init; } = "Hours";

    /// <summary>
    /// Protocol, Direction and IntervalUnit are stored as plain strings such as "TCP", so they
    /// round-trip as written. An empty host or limit is the starting value.
    /// </summary>
    public string TargetHost { get; init; } = "";
    /// <summary>
    /// 5201 is iPerf3's usual server port.
    /// </summary>
    public int Port { get; init; } = 5201;
    public string Protocol { get; init; } = "TCP";
    public string Direction { get; init; } = "Upload";
    public int DurationSeconds { get; init; } = 10;
    public int Streams { get; init; } = 1;
    public string BandwidthLimit { get; init; } = "";

    public bool SavedWithTcpPacing { get; init; } = false;
}
