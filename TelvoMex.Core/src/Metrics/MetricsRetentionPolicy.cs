using System;
using System.Runtime.CompilerServices;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Metrics;

/// <summary>
/// User-facing metrics retention window. This policy translates a
/// requested hours-of-history into a per-hop ring buffer capacity, computed at
/// the actual probe interval, and caps the result so per-hop memory cannot
/// exceed a fixed budget.
/// </summary>
public static class MetricsRetentionPolicy
{
    public const int MinHours = 1;
    public const int MaxHours = 168;
    public const int DefaultHours = 24;

    /// <summary>
    /// Per-hop byte budget (16 MiB). The per-hop sample ceiling is this budget
    /// divided by <see cref="BytesPerSample"/> (a <see cref="CompactProbeRecord"/>
    /// plus the DateTimeOffset timestamp stored alongside it).
    /// </summary>
    public const int PerHopMemoryBudgetBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Retention window, in hours, that the per-hop capacity actually covers at the
    /// given probe interval. It differs from the request when the hours are clamped
    /// to [<see cref="MinHours"/>, <see cref="MaxHours"/>] or the capacity is capped
    /// at <see cref="MaxSamplesPerHop"/>.
    /// </summary>
    public static double EffectiveHours(int hours, double probeIntervalSeconds)
    {
        // Zero or negative intervals fall back to 1 second, matching CapacityFor so both use the
        // same interval.
        var intervalSeconds = probeIntervalSeconds > 0 ? probeIntervalSeconds : 1.0;
        var capacity = CapacityFor(hours, intervalSeconds);
        // For example, 24 hours at a 1-second interval stays under the cap if MaxSamplesPerHop is
        // at least 86,400, and this returns 24. A cap smaller than that shortens the result
        // proportionally.
        return (capacity * intervalSeconds) / 3600.0;
    }

    public static int ClampHours(int hours) => Math.Clamp(hours, MinHours, MaxHours);

    public static int CapacityFor(int hours, double probeIntervalSeconds)
    {
        var window = TimeSpan.FromHours(ClampHours(hours));
        var interval = TimeSpan.FromSeconds(probeIntervalSeconds > 0 ? probeIntervalSeconds : 1.0);
        var requested = RingBuffer<CompactProbeRecord>.CalculateCapacity(window, interval);
        // The lower bound of 1 keeps the ring buffer from getting a zero capacity.
        return Math.Clamp(requested, 1, MaxSamplesPerHop);
    }

    /// <summary>
    /// Measures the unmanaged sizes of the record and the timestamp only. Any per-element overhead
    /// added by the buffer itself is not counted.
    /// </summary>
    public static int BytesPerSample { get; } =
        Unsafe.SizeOf<CompactProbeRecord>() + Unsafe.SizeOf<DateTimeOffset>();

    /// <summary>
    /// Integer division rounds down, so the cap times BytesPerSample never exceeds the budget.
    /// </summary>
    public static int MaxSamplesPerHop { get; } =
        PerHopMemoryBudgetBytes / BytesPerSample;
}
