using TelvoMex.Core.Probing;
using TelvoMex.Platform.Abstractions;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

/// <summary>
/// Composition-root bridge from the platform PCAP service to the Core <see cref="IPacketRecorder"/> source.
/// </summary>
/// <remarks>
/// Recording begins only on the first request so launching the UI alone never starts a capture. Capture then
/// remains active for the rest of the process.
/// </remarks>
public class PcapRecorderBridge(IPlatformPcap pcap, ILogger<PcapRecorderBridge>? logger = null)
    : IPacketRecorder, IPacketRecorderSource
{
    private readonly IPlatformPcap _pcap = pcap;
    /// <summary>
    /// A null logger is swapped for the no-op logger so the logging calls below never need null
    /// checks.
    /// </summary>
    private readonly ILogger<PcapRecorderBridge> _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<PcapRecorderBridge>.Instance;
    private readonly object _startLock = new();

    public IPacketRecorder? BeginRecording()
    {
        // Returning null tells the caller no recording is possible, so it can carry on without a
        // recorder.
        if (!_pcap.IsAvailable)
        {
            _logger.LogDebug("Packet recording not started: PCAP capture is not available to this process");
            return null;
        }

        // The lock keeps two traces starting together from both seeing IsCapturing false and
        // calling StartCapture twice.
        lock (_startLock)
        {
            if (!_pcap.IsCapturing)
            {
                _pcap.StartCapture();
                _logger.LogInformation("Packet recording started: a probe executor that records was selected for a trace");
            }
        }
        // The same instance is returned on every call; capture is never stopped here.
        return this;
    }

    public void RecordSent(ReadOnlySpan<byte> data, DateTimeOffset timestamp)
    {
        // Packets are silently dropped when capture is unavailable, so recording calls are
        // harmless without a capture.
        if (_pcap.IsAvailable)
        {
            _logger.LogDebug("Recording sent packet: {ByteCount} bytes at {Timestamp}", data.Length, timestamp);
            _pcap.RecordSentPacket(data, timestamp);
        }
    }

    public void RecordReceived(ReadOnlySpan<byte> data, DateTimeOffset timestamp)
    {
        if (_pcap.IsAvailable)
        {
            _logger.LogDebug("Recording received packet: {ByteCount} bytes at {Timestamp}", data.Length, timestamp);
            _pcap.RecordReceivedPacket(data, timestamp);
        }
    }
}
