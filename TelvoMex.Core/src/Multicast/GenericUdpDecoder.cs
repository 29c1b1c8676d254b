/*
 * Builds a readable label, one-line summary and multi-line detail for UDP multicast packets,
 * guessing the application protocol from well-known ports. Decode fills Protocol, Summary and
 * DecodedDetail, and does nothing if a detail is already present.
 */
using System.Text;
using PacketDotNet;

namespace TelvoMex.Core.Multicast;

public sealed class GenericUdpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;
    public bool CanDecode(PacketEvidence e) => e.IpProtocol == ProtocolType.Udp;

    public void Decode(MulticastPacket p)
    {
        // An existing detail leaves Protocol and Summary untouched as well.
        if (!string.IsNullOrEmpty(p.DecodedDetail)) return;

        p.Protocol = p.DestPort > 0 ? $"UDP/{p.DestPort}" : "UDP";

        // First matching arm wins; only DNS is matched on either port, so source 53 with
        // destination 5004 gives "DNS". Empty means no guess and keeps the "UDP/port" label.
        var protocol = (p.SourcePort, p.DestPort) switch
        {
            (53, _) or (_, 53) => "DNS",
            (_, 68) or (_, 67) => "DHCP",
            (_, 69) => "TFTP",
            (_, 161) or (_, 162) => "SNMP",
            (_, 500) or (_, 4500) => "IKE/IPsec",
            (_, 514) => "Syslog",
            (_, 1194) => "OpenVPN",
            (_, 2055) or (_, 4739) or (_, 9996) => "NetFlow/IPFIX",
            (_, 3222) => "GLBP",
            (_, 3702) => "WS-Discovery",
            (_, 5004) or (_, 5005) => "RTP/RTCP",
            (_, 5246) or (_, 5247) => "CAPWAP",
            (_, 6343) => "sFlow",
            _ => string.Empty
        };

        if (!string.IsNullOrEmpty(protocol))
            p.Protocol = protocol;

        var payloadLength = p.RawData.Length;
        // Payloads are only dumped as text when 1 to 512 bytes long and mostly printable.
        var isText = payloadLength > 0 && payloadLength <= 512 && IsMostlyPrintable(p.RawData);

        var detail = new StringBuilder();
        detail.AppendLine("UDP Datagram");
        detail.AppendLine($"  Source Port: {p.SourcePort}");
        detail.AppendLine($"  Destination Port: {p.DestPort}");
        detail.AppendLine($"  Payload: {payloadLength} bytes");
        if (!string.IsNullOrEmpty(protocol))
            detail.AppendLine($"  Likely Protocol: {protocol}");

        if (isText)
        {
            var text = Encoding.ASCII.GetString(p.RawData);
            detail.AppendLine("  ASCII Payload:");
            // Lines split on LF with any trailing CR removed, so CRLF text prints cleanly; at most
            // 20 lines.
            foreach (var line in text.Split('\n').Take(20))
                detail.AppendLine($"    {line.TrimEnd('\r')}");
        }

        p.Summary = !string.IsNullOrEmpty(protocol)
            ? $"{protocol} ({payloadLength} bytes) {p.SourceAddress}:{p.SourcePort} → {p.GroupAddress}:{p.DestPort}"
            : $"UDP {p.SourceAddress}:{p.SourcePort} → {p.GroupAddress}:{p.DestPort} ({payloadLength} bytes)";
        p.DecodedDetail = detail.ToString();
    }

    private static bool IsMostlyPrintable(byte[] data)
    {
        var printable = 0;
        foreach (var b in data)
            if (b is >= 32 and < 127 or 9 or 10 or 13) printable++;
        // Strictly above 70%: a 10-byte payload needs 8 printable bytes. Tab, LF and CR count as
        // printable.
        return printable > data.Length * 0.7;
    }
}
