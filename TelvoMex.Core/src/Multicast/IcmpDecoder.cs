/*
 * Claims ICMP packets and renders the type and code as text. Where the payload is long enough, it
 * adds per-type fields: identifier, sequence and payload size for echo messages, and the next-hop
 * MTU for fragmentation-needed errors. Every path past the four-byte check writes the detail text,
 * while shorter packets get only a truncated summary.
 */
using PacketDotNet;
using System;
using System.Text;

namespace TelvoMex.Core.Multicast;

public sealed class IcmpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Icmp;

    public bool CanDecode(PacketEvidence e) =>
        e.IpProtocol == ProtocolType.Icmp;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "ICMP";
        if (p.RawData.Length < 4)
        {
            p.Summary = "ICMP (truncated)";
            return;
        }

        byte icmpType = p.RawData[0];
        byte code = p.RawData[1];
        // The checksum is read big-endian and displayed as-is; it is not verified.
        int chksum = (p.RawData[2] << 8) | p.RawData[3];

        // Types 3 and 11 need the code to name the message. For type 11, any code other than 0 is
        // labelled fragment reassembly.
        string typeName = icmpType switch
        {
            0  => "Echo Reply",
            3  => code switch
            {
                0  => "Destination Network Unreachable",
                1  => "Destination Host Unreachable",
                2  => "Destination Protocol Unreachable",
                3  => "Destination Port Unreachable",
                4  => "Fragmentation Needed (DF set)",
                13 => "Communication Administratively Prohibited",
                _  => $"Destination Unreachable (code {code})"
            },
            5  => "Redirect",
            8  => "Echo Request",
            11 => code == 0 ? "TTL Exceeded in Transit" : "Fragment Reassembly Time Exceeded",
            13 => "Timestamp Request",
            14 => "Timestamp Reply",
            _  => $"Type {icmpType}"
        };

        var sb = new StringBuilder();
        sb.AppendLine($"ICMP {typeName}");
        sb.AppendLine($"  Type: {icmpType}  Code: {code}");
        sb.AppendLine($"  Checksum: 0x{chksum:X4}");

        // Echo Request (8) and Echo Reply (0) carry the identifier and sequence in bytes 4–7, so
        // both need at least 8 bytes. The payload is everything after byte 7.
        if ((icmpType == 0 || icmpType == 8) && p.RawData.Length >= 8)
        {
            int id = (p.RawData[4] << 8) | p.RawData[5];
            int seq = (p.RawData[6] << 8) | p.RawData[7];
            int payloadLen = p.RawData.Length - 8;
            sb.AppendLine($"  Identifier: 0x{id:X4} ({id})");
            sb.AppendLine($"  Sequence: {seq}");
            sb.AppendLine($"  Payload: {payloadLen} bytes");
            // A payload of 1 to 64 bytes is shown as a quoted string only when every byte is
            // printable ASCII (32–126). A single control byte hides the whole string.
            if (payloadLen > 0 && payloadLen <= 64)
            {
                var readable = p.RawData.AsSpan(8);
                bool allPrintable = true;
                foreach (var b in readable)
                {
                    if (b < 32 || b > 126) { allPrintable = false; break; }
                }
                if (allPrintable)
                    sb.AppendLine($"  Data: \"{Encoding.ASCII.GetString(p.RawData, 8, payloadLen)}\"");
            }
            p.Summary = $"ICMP {typeName} id=0x{id:X4} seq={seq} ({payloadLen} bytes)";
        }
        else if (icmpType == 3 && p.RawData.Length >= 8)
        {
            if (code == 4 && p.RawData.Length >= 8)
            {
                // For code 4 the next-hop MTU sits in bytes 6–7; for example, 0x05 0xDC gives MTU
                // 1500.
                int mtu = (p.RawData[6] << 8) | p.RawData[7];
                sb.AppendLine($"  Next-Hop MTU: {mtu}");
                p.Summary = $"ICMP {typeName} (MTU={mtu})";
            }
            else
            {
                p.Summary = $"ICMP {typeName}";
            }
        }
        else
        {
            p.Summary = $"ICMP {typeName}";
        }

        p.DecodedDetail = sb.ToString();
    }
}
