using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// A single UDP stream direction's roll-up for one probe: jitter, lost packets and total packets,
/// with a derived loss percentage.
/// </summary>
public record IPerfUdpDirectionStats
{
    public double? JitterMs { get; init; }

    public long? LostPackets { get; init; }

    public long? TotalPackets { get; init; }

    /// <summary>
    /// Null when TotalPackets is null, zero or negative, and a missing lost count reads as 0. For
    /// example, 5 lost of 200 gives 2.5.
    /// </summary>
    public double? LossPercent => TotalPackets is > 0 ? (LostPackets ?? 0) * 100.0 / TotalPackets.Value : null;

    /// <summary>
    /// Returns null for an empty list. Lost and total counts are summed over all streams, while
    /// jitter is the plain mean of the per-stream values.
    /// </summary>
    internal static IPerfUdpDirectionStats? FromRecvStats(IReadOnlyList<UdpIperfStream.UdpRecvStats> recvStats)
    {
        if (recvStats.Count == 0)
            return null;

        long lost = 0;
        long total = 0;
        double jitter = 0;
        foreach (var r in recvStats)
        {
            // Packets and errors from the omitted span are subtracted. For example,
            // HighestSequence 1000 with OmittedPackets 100 counts 900 toward the total.
            lost += r.LostPackets - r.OmittedErrors;
            total += r.HighestSequence - r.OmittedPackets;
            jitter += r.JitterMs;
        }

        // Jitter is not weighted by packet count, so a short stream moves the mean as much as a
        // long one.
        return new IPerfUdpDirectionStats { JitterMs = jitter / recvStats.Count, LostPackets = lost, TotalPackets = total };
    }
}

/// <summary>
/// Outcome of one iPerf run: transferred bytes per direction, the average rate, TCP retransmits summed over
/// the run's intervals, and on UDP the per-direction loss/jitter figures.
/// MeanJitterMs/TotalLostPackets/TotalPackets/OverallLossPercent prefer the downlink figures, falling
/// back to the uplink ones only when the downlink reading is absent.
/// </summary>
public record IPerfSummary
{
    public required IPerfProtocol Protocol { get; init; }

    public required IPerfDirection Direction { get; init; }

    public required double DurationSeconds { get; init; }

    public required long UploadBytes { get; init; }

    public required long DownloadBytes { get; init; }

    /// <summary>
    /// Both directions are counted, so a bidirectional run's average rate is the combined rate of
    /// the two.
    /// </summary>
    public long TotalBytes => UploadBytes + DownloadBytes;

    /// <summary>A non-positive duration yields 0 rather than a NaN/PositiveInfinity average.</summary>
    public double AverageBitsPerSecond => DurationSeconds > 0 ? TotalBytes * 8.0 / DurationSeconds : 0;

    /// <summary>Sum of the per-interval retransmit deltas across the run; null when no interval carries one.</summary>
    public int? TotalRetransmits => Intervals
        .Where(i => i.Retransmits is not null)
        .Aggregate<IPerfIntervalResult, long?>(null, (_, _) => Intervals.Aggregate(0L, (s, i) => s + (i.Retransmits ?? 0)))
        is { } total ? (int)Math.Min(total, int.MaxValue) : null;

    /// <summary>The uplink UDP direction's own stats. Null on TCP or when no reading was produced.</summary>
    public IPerfUdpDirectionStats? UploadUdp { get; init; }

    /// <summary>The downlink UDP direction's own stats. Null on TCP or when no reading was produced.</summary>
    public IPerfUdpDirectionStats? DownloadUdp { get; init; }

    /// <summary>Receiver-side jitter on a UDP run, preferring the downlink direction.</summary>
    public double? MeanJitterMs => (DownloadUdp ?? UploadUdp)?.JitterMs;

    /// <summary>
    /// This and the next two figures take the same direction as MeanJitterMs, so lost, total and
    /// loss percent always come from one direction's reading.
    /// </summary>
    public int? TotalLostPackets => (int?)(DownloadUdp ?? UploadUdp)?.LostPackets;

    public int? TotalPackets => (int?)(DownloadUdp ?? UploadUdp)?.TotalPackets;

    public double? OverallLossPercent => (DownloadUdp ?? UploadUdp)?.LossPercent;

    /// <summary>The run's per-interval samples. Empty when the transfer produced none.</summary>
    public IReadOnlyList<IPerfIntervalResult> Intervals { get; init; } = Array.Empty<IPerfIntervalResult>();
}
