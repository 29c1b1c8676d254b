namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Platform packet capture surface.
///
/// <para>
/// Thin by design: raw bytes plus timestamp in, PCAP out. No domain logic — trace correlation and
/// hop interpretation stay in application services.
/// </para>
/// </summary>
public interface IPlatformPcap
{
    /// <summary>True when packet capture is available on this platform.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Record a packet that left this host.
    /// </summary>
    void RecordSentPacket(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp);

    /// <summary>Record an observed packet. Same timestamp rules as sent packets.</summary>
    void RecordReceivedPacket(ReadOnlySpan<byte> packetData, DateTimeOffset timestamp);

    /// <summary>
    /// Write recorded packets in the time window to a capture file. Null bounds mean "whole buffer".
    /// </summary>
    /// <returns>Packet count written.</returns>
    Task<int> ExportAsync(
        string filePath,
        DateTimeOffset? startTime = null,
        DateTimeOffset? endTime = null,
        CancellationToken ct = default);

    /// <summary>Packets still in the buffer.</summary>
    int RecordedPacketCount { get; }

    /// <summary>True while capture is active.</summary>
    bool IsCapturing { get; }

    /// <summary>Arm recording.</summary>
    void StartCapture();

    /// <summary>Disarm recording.</summary>
    void StopCapture();

    /// <summary>Buffer retention in minutes.</summary>
    int BufferDepthMinutes { get; set; }
}
