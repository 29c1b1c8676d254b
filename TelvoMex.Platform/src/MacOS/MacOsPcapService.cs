using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// Packet capture for the Monitor on macOS.
///
/// The byte-exact libpcap encoding a <c>.pcapng</c> file rests on is pure data and
/// lives once in the cross-platform core, so this shim is deliberately no more than
/// an availability answer: nothing is recorded and an export writes no packets.
/// </summary>
public class MacOsPcapService : IPlatformPcap
{
    /// <summary>
    /// Settable, but nothing here reads it, so changing it has no effect while capture is
    /// unavailable.
    /// </summary>
    public int BufferDepthMinutes { get; set; } = 30;
    public bool IsAvailable => false;

    public bool IsCapturing => false;
    public int RecordedPacketCount => 0;

    public void StartCapture()
    {
    }

    public void StopCapture()
    {
    }

    public void RecordSentPacket(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp)
    {
    }

    public void RecordReceivedPacket(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp)
    {
    }

    /// <summary>
    /// Always resolves to zero packets written; filePath, the time range and the token are ignored.
    /// </summary>
    public Task<int> ExportAsync(string filePath, DateTimeOffset? startTime, DateTimeOffset? endTime, CancellationToken ct)
        => Task.FromResult(0);
}
