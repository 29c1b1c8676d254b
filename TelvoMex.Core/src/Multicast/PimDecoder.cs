/*
 * Claims packets with the PIM IP protocol and names the message type from the low nibble of byte
 * 0. For Hello messages it walks the type-length-value options that follow the four-byte header.
 * Hold time, DR priority and generation ID are kept while walking so the summary can list them,
 * and other options only add detail lines. Packets under 4 bytes get a size-and-source summary and
 * no detail.
 */
using PacketDotNet;
using System;

namespace TelvoMex.Core.Multicast;

public sealed class PimDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Pim;

    public bool CanDecode(PacketEvidence e) =>
        e.IpProtocol == ProtocolType.Pim;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "PIM";
        if (p.RawData.Length < 4)
        {
            p.Summary = $"PIM ({p.Length} bytes from {p.SourceAddress})";
            return;
        }

        byte verType = p.RawData[0];
        // Byte 0 packs the version in the high nibble and the type in the low nibble, so 0x20 is a
        // version 2 Hello.
        int version = (verType >> 4) & 0x0F;
        int type = verType & 0x0F;
        int chksum = (p.RawData[2] << 8) | p.RawData[3];

        string typeName = type switch
        {
            0 => "Hello",
            1 => "Register",
            2 => "Register-Stop",
            3 => "Join/Prune",
            4 => "Bootstrap",
            5 => "Assert",
            8 => "Candidate-RP-Advert",
            _ => $"Type {type}"
        };

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"PIM Version: {version}");
        sb.AppendLine($"Type: {typeName} ({type})");
        sb.AppendLine($"Checksum: 0x{chksum:X4}");

        if (type == 0 && p.RawData.Length > 4)
        {
            sb.AppendLine("  ── Hello Options ──");
            int offset = 4;
            // -1 and 0 mean "option not seen", and the summary skips them. A generation ID of
            // exactly 0 is therefore also left out.
            int holdTime = -1;
            int drPriority = -1;
            uint genId = 0;
            // Each option is a 2-byte type and a 2-byte length followed by that many value bytes.
            // The walk stops at the first option whose value would run past the end of the data.
            while (offset + 4 <= p.RawData.Length)
            {
                int optType = (p.RawData[offset] << 8) | p.RawData[offset + 1];
                int optLen = (p.RawData[offset + 2] << 8) | p.RawData[offset + 3];
                offset += 4;
                if (offset + optLen > p.RawData.Length) break;

                switch (optType)
                {
                    case 1: // Hold Time
                        if (optLen >= 2)
                        {
                            holdTime = (p.RawData[offset] << 8) | p.RawData[offset + 1];
                            sb.AppendLine($"    Hold Time: {holdTime}s{(holdTime == 0xFFFF ? " (infinite)" : "")}");
                        }
                        break;
                    case 2: // LAN Prune Delay
                        if (optLen >= 4)
                        {
                            bool joinSuppress = (p.RawData[offset] & 0x80) != 0;
                            // The high bit of the first value byte is the T flag, and the
                            // remaining 15 bits are the propagation delay. For example, bytes 0x81
                            // 0xF4 give T set and 500 ms.
                            int propagationDelay = ((p.RawData[offset] & 0x7F) << 8) | p.RawData[offset + 1];
                            int overrideInterval = (p.RawData[offset + 2] << 8) | p.RawData[offset + 3];
                            sb.AppendLine($"    LAN Prune Delay: propagation={propagationDelay}ms override={overrideInterval}ms{(joinSuppress ? " [T]" : "")}");
                        }
                        break;
                    case 19: // DR Priority
                        if (optLen >= 4)
                        {
                            drPriority = (p.RawData[offset] << 24) | (p.RawData[offset + 1] << 16) | (p.RawData[offset + 2] << 8) | p.RawData[offset + 3];
                            sb.AppendLine($"    DR Priority: {drPriority}");
                        }
                        break;
                    case 20: // Generation ID
                        if (optLen >= 4)
                        {
                            genId = (uint)((p.RawData[offset] << 24) | (p.RawData[offset + 1] << 16) | (p.RawData[offset + 2] << 8) | p.RawData[offset + 3]);
                            sb.AppendLine($"    Generation ID: 0x{genId:X8}");
                        }
                        break;
                    case 24: // Address List
                        sb.Append($"    Address List ({optLen} bytes):");
                        int addrOff = offset;
                        // Each entry is a family byte and an encoding-type byte, followed by 4
                        // address bytes for family 1 (IPv4) or 16 for family 2 (IPv6). Any other
                        // family, or an entry that would overrun the option, ends the list.
                        while (addrOff + 2 <= offset + optLen)
                        {
                            int famType = p.RawData[addrOff];
                            int encType = p.RawData[addrOff + 1];
                            addrOff += 2;
                            if (famType == 1 && addrOff + 4 <= offset + optLen)
                            {
                                var ip = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, addrOff, 4));
                                sb.Append($" {ip}");
                                addrOff += 4;
                            }
                            else if (famType == 2 && addrOff + 16 <= offset + optLen)
                            {
                                var ip = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, addrOff, 16));
                                sb.Append($" {ip}");
                                addrOff += 16;
                            }
                            else break;
                        }
                        sb.AppendLine();
                        break;
                    default:
                        sb.AppendLine($"    Option {optType}: {optLen} bytes");
                        break;
                }
                // Advancing by optLen even for unknown options keeps the walk aligned with the
                // next option header. A zero-length option advances only past its 4-byte header.
                offset += optLen;
            }
            var parts = new System.Collections.Generic.List<string>();
            if (holdTime >= 0) parts.Add($"hold={holdTime}s");
            if (drPriority >= 0) parts.Add($"DR-pri={drPriority}");
            if (genId != 0) parts.Add($"gen=0x{genId:X8}");
            // Example: hold 105, DR priority 1 and gen 0x1234ABCD give "PIMv2 Hello hold=105s
            // DR-pri=1 gen=0x1234ABCD". With no recognised options the summary is just "PIMv2
            // Hello".
            p.Summary = $"PIMv{version} Hello{(parts.Count > 0 ? " " + string.Join(" ", parts) : "")}";
        }
        else
        {
            // Non-Hello types get only the type name; their bodies are not parsed.
            p.Summary = $"PIMv{version} {typeName}";
        }

        p.DecodedDetail = sb.ToString();
    }
}
