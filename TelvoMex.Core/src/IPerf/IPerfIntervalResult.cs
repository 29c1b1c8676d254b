/*
 * Holds one stream's measurements for a reporting interval, deriving total bytes and throughput
 * from the separate upload and download counts.
 */
namespace TelvoMex.Core.IPerf;

public record IPerfIntervalResult {
    public int StreamId { get; init; } = 0;
    public DateTimeOffset Timestamp { get; init; }
    public double DurationSeconds { get; init; }
    public long BytesTransferred => UploadBytes + DownloadBytes;
    /// <summary>
    /// A zero or negative duration yields 0 rather than dividing; for example, 1,250,000 bytes over
    /// 0.5 s gives 20,000,000 bits per second.
    /// </summary>
    public double BitsPerSecond => DurationSeconds > 0 ? BytesTransferred * 8d / DurationSeconds : 0d;
    public long UploadBytes { get; init; }
    public long DownloadBytes { get; init; }
    public int? Retransmits { get; init; }
    public double? JitterMs { get; init; }
    public int? LostPackets { get; init; }
    public int? TotalPackets { get; init; }
    public double? LossPercent { get; init; }
    public bool Omitted { get; init; } = false;
}
