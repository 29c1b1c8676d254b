using System.Text;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// A single multicast/broadcast packet captured, whether at the socket layer
/// (<see cref="MulticastReceiver.PacketReceived"/>) or the raw-frame layer
/// (<see cref="NpcapMulticastCapture.PacketCaptured"/>).
/// </summary>
public sealed class MulticastPacket
{
    // IANA IP protocol numbers of the routing protocols shown by name
    private const PacketDotNet.ProtocolType OspfProtocol = (PacketDotNet.ProtocolType)89;
    private const PacketDotNet.ProtocolType PimProtocol = (PacketDotNet.ProtocolType)103;
    private const PacketDotNet.ProtocolType VrrpProtocol = (PacketDotNet.ProtocolType)112;
    private const PacketDotNet.ProtocolType EigrpProtocol = (PacketDotNet.ProtocolType)88;

    public required DateTimeOffset Timestamp { get; init; }
    public required string SourceAddress { get; init; }
    public required int SourcePort { get; init; }
    public required string GroupAddress { get; init; }
    public required int DestPort { get; init; }
    public required PacketDotNet.ProtocolType IpProtocol { get; init; }
    public required byte[] RawData { get; init; }
    public required int Length { get; init; }

    // ── Display helpers ──

    public string TimeDisplay => Timestamp.ToLocalTime().ToString("HH:mm:ss.fff");
    public string SourceDisplay => SourcePort > 0 ? $"{SourceAddress}:{SourcePort}" : SourceAddress;
    public string GroupDisplay => DestPort > 0 ? $"{GroupAddress}:{DestPort}" : GroupAddress;

    /// <summary>
    /// Numbers not listed show as "IP/&lt;number&gt;", for example "IP/50".
    /// </summary>
    public string IpProtoDisplay => IpProtocol switch
    {
        PacketDotNet.ProtocolType.Udp => "UDP",
        PacketDotNet.ProtocolType.Tcp => "TCP",
        PacketDotNet.ProtocolType.Igmp => "IGMP",
        PacketDotNet.ProtocolType.Icmp => "ICMP",
        OspfProtocol => "OSPF",
        PimProtocol => "PIM",
        VrrpProtocol => "VRRP",
        EigrpProtocol => "EIGRP",
        _ => $"IP/{(int)IpProtocol}",
    };

    // ── Hex dumps ──

    /// <summary>The payload bytes, or the full frame when there is no payload.</summary>
    private byte[] DumpBytes => RawData.Length == 0 ? FullFrameData : RawData;

    public string HexDump => FormatHexDump(DumpBytes);

    public string HexAsciiDump => FormatHexAscii(DumpBytes);

    private static string FormatHexDump(byte[] data)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < data.Length; i++)
        {
            // 16 bytes per line, with an extra gap after the eighth. Each byte is "XX " with a
            // trailing space.
            if (i > 0 && i % 16 == 0)
                sb.AppendLine();
            else if (i > 0 && i % 8 == 0)
                sb.Append("  ");

            sb.Append($"{data[i]:X2} ");
        }

        return sb.ToString();
    }

    private static string FormatHexAscii(byte[] data)
    {
        var sb = new StringBuilder();
        for (var offset = 0; offset < data.Length; offset += 16)
        {
            // The offset has four hex digits, so a 65536-byte dump ends at FFF0.
            sb.Append($"{offset:X4}  ");
            var count = Math.Min(16, data.Length - offset);

            for (var col = 0; col < 16; col++)
            {
                // A short last row is padded with three spaces per missing byte to keep the ASCII
                // column aligned.
                sb.Append(col < count ? $"{data[offset + col]:X2} " : "   ");
                if (col == 7)
                    sb.Append(' ');
            }

            sb.Append(" |");
            for (var col = 0; col < count; col++)
            {
                var b = data[offset + col];
                // Only printable ASCII (32 to 126) is shown; every other byte becomes '.'.
                sb.Append(b is < 32 or >= 127 ? '.' : (char)b);
            }

            sb.AppendLine("|");
        }

        return sb.ToString();
    }

    // ── Decoded protocol info ──

    /// <summary>Detected protocol name, e.g. "SSDP", "mDNS", "IGMP".</summary>
    public string Protocol { get; set; } = "Unknown";

    /// <summary>One-line human-readable summary of the packet contents.</summary>
    public string Summary { get; set; } = "";

    /// <summary>
    /// Protocol-specific detail produced by the decoders and shown in the
    /// packet detail view.
    /// </summary>
    public string DecodedDetail { get; set; } = "";

    /// <summary>
    /// Full wire frame (Ethernet/IPv4/transport header + payload) captured off
    /// the raw NIC. Empty for packets from the socket receiver path, where
    /// .NET never surfaces the frame. When <see cref="RawData"/> is empty, the
    /// hex dumps use this instead.
    /// </summary>
    public byte[] FullFrameData { get; init; } = [];
}
