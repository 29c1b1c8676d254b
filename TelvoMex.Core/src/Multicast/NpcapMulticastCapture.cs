using TelvoMex.Core.Network.Capture;
using Microsoft.Extensions.Logging;
using PacketDotNet;
using SharpPcap;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// Raw-frame multicast/broadcast capture via SharpPcap (Npcap). Captures at the
/// NIC level so it sees everything — including broadcast and local subnet
/// traffic that the .NET socket receiver cannot surface.
///
/// Lifecycle (open → per-frame handler → dispose/stop) lives in
/// <see cref="PcapCaptureSession"/>; only the BPF filter, the open status line,
/// and the per-frame IPv4/UDP/TCP parse differ here.
/// </summary>
public sealed class NpcapMulticastCapture : PcapCaptureSession
{
    /// <summary>
    /// Raised for each captured IPv4 frame whose destination qualifies for the
    /// capture filter — multicast always, broadcast too once
    /// <see cref="Open(string, bool)"/>'s <c>includeBroadcast</c> is set.
    /// </summary>
    public event EventHandler<MulticastPacket>? PacketCaptured;

    private bool _includeBroadcast;

    public NpcapMulticastCapture(ILogger logger)
        : base(logger, "Multicast capture")
    {
    }

    /// <summary>
    /// Constructor taking an explicit device source, for tests.
    /// </summary>
    internal NpcapMulticastCapture(ILogger logger, ICaptureDeviceSource deviceSource)
        : base(logger, "Multicast capture", deviceSource)
    {
    }

    /// <summary>
    /// Opens a capture on the named device, optionally including broadcast
    /// traffic in the filter.
    /// </summary>
    public void Open(string deviceName, bool includeBroadcast)
    {
        // BuildFilter and OnFrame both read this field, so it is set before the capture opens.
        _includeBroadcast = includeBroadcast;
        Open(deviceName);
    }

    public async Task CaptureAsync(string deviceName, bool includeBroadcast, CancellationToken ct)
    {
        Open(deviceName, includeBroadcast);
        await RunAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures on a device the caller has already located.
    /// </summary>
    internal Task CaptureOnDeviceAsync(ILiveDevice device, bool includeBroadcast, CancellationToken ct)
    {
        _includeBroadcast = includeBroadcast;
        return CaptureOnDeviceAsync(device, ct);
    }

    protected override string BuildFilter()
        => _includeBroadcast ? "(ip multicast) or (ether broadcast)" : "ip multicast";

    protected override void OnOpened(PcapOpenStatus status) =>
        Logger.LogInformation(
            "Multicast capture open on {Device} (broadcast={Broadcast}, filter={Filter}, applied={Applied})",
            status.DeviceDescription, _includeBroadcast, status.Filter, status.FilterApplied);

    /// <summary>
    /// One call per frame the BPF filter kept. Frames that are not IPv4 (ARP
    /// broadcast, for example) are skipped.
    /// </summary>
    protected override void OnFrame(PacketCapture e)
    {
        try
        {
            var rawCapture = e.GetPacket();
            var packet = Packet.ParsePacket(rawCapture.LinkLayerType, rawCapture.Data);

            if (packet.Extract<IPv4Packet>() is not { } ip)
            {
                return;
            }

            var destIp = ip.DestinationAddress;
            // The same 224 to 239 range as MulticastReceiver.IsMulticastGroup.
            var isMulticast = destIp.GetAddressBytes()[0] is >= 224 and <= 239;
            var isBroadcast = destIp.Equals(System.Net.IPAddress.Broadcast) ||
                              destIp.GetAddressBytes()[3] == 255;

            // The destination is rechecked here, since the open status reports whether the filter
            // was applied at all.
            if (!isMulticast && !(_includeBroadcast && isBroadcast))
            {
                return;
            }

            int srcPort = 0, dstPort = 0;

            // IP payload, or the bytes after the IP header when the parser
            // left no payload (e.g. IGMP, OSPF)
            var headerLen = ip.HeaderLength * 4;
            var ipPayload = ip.PayloadData;
            var payload = ipPayload is { Length: > 0 }
                ? ipPayload
                : ip.Bytes.Length > headerLen ? ip.Bytes[headerLen..] : [];
            var frame = rawCapture.Data;

            // Grab UDP/TCP ports for richer display
            var udp = ip.Extract<UdpPacket>();
            var tcp = ip.Extract<TcpPacket>();
            if (udp is not null)
            {
                srcPort = udp.SourcePort;
                dstPort = udp.DestinationPort;
                // The UDP payload replaces the IP payload; ?? keeps the earlier bytes if the
                // parser returned none.
                payload = udp.PayloadData ?? payload;
            }
            else if (tcp is not null)
            {
                srcPort = tcp.SourcePort;
                dstPort = tcp.DestinationPort;
                payload = tcp.PayloadData ?? payload;
            }

            var multicastPacket = new MulticastPacket
            {
                Timestamp = DateTimeOffset.UtcNow,
                SourceAddress = ip.SourceAddress.ToString(),
                SourcePort = srcPort,
                GroupAddress = destIp.ToString(),
                DestPort = dstPort,
                RawData = payload.Length > 0 ? payload : frame,
                FullFrameData = frame,
                Length = rawCapture.Data.Length,
                IpProtocol = ip.Protocol
            };

            // Handler exceptions are caught below and logged only at trace level.
            PacketCaptured?.Invoke(this, multicastPacket);
        }
        catch (Exception ex)
        {
            // Malformed packets are expected on a live link; never let one
            // tear down capture.
            Logger.LogTrace("Multicast capture parse error: {Error}", ex.Message);
        }
    }
}
