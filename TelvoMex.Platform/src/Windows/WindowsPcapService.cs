using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Packet recording for the Monitor on Windows: the packets the probes send and receive, held in a
/// fixed-size <see cref="PcapRingBuffer"/> for <see cref="BufferDepthMinutes"/> and exported as pcapng.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsPcapService : IPlatformPcap
{
    private readonly PcapRingBuffer _buffer = new();
    private volatile bool _capturing;
    private int _bufferDepthMinutes = 30;

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <inheritdoc />
    public bool IsCapturing => _capturing;

    /// <inheritdoc />
    public int RecordedPacketCount => _buffer.Count;

    /// <inheritdoc />
    public int BufferDepthMinutes
    {
        get => _bufferDepthMinutes;
        set => _bufferDepthMinutes = Math.Max(1, value);
    }

    /// <inheritdoc />
    public void StartCapture() => _capturing = true;

    /// <inheritdoc />
    public void StopCapture() => _capturing = false;

    /// <inheritdoc />
    public void RecordSentPacket(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp) => Record(packetData, timestamp, isSent: true);

    /// <inheritdoc />
    public void RecordReceivedPacket(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp) => Record(packetData, timestamp, isSent: false);

    /// <inheritdoc />
    public async Task<int> ExportAsync(string filePath, DateTimeOffset? startTime = null, DateTimeOffset? endTime = null, CancellationToken ct = default)
    {
        var count = startTime.HasValue && endTime.HasValue
            ? _buffer.GetRange(startTime.Value, endTime.Value).Count
            : _buffer.Count;
        await using var output = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await PcapngWriter.WriteAsync(output, _buffer, startTime, endTime, ct).ConfigureAwait(false);
        return count;
    }

    private void Record(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp, bool isSent)
    {
        if (!_capturing || packetData.IsEmpty || packetData.Length > _buffer.CapacityBytes)
        {
            return;
        }

        _buffer.EvictBefore(timestamp - TimeSpan.FromMinutes(_bufferDepthMinutes));
        _buffer.Add(packetData, timestamp, isSent);
    }
}
