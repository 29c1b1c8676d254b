/*
 * Decodes NetBIOS over UDP. Destination port 138 goes to the datagram-service decoder, and every
 * other port takes the name-service path. The name-service path reads the 12-byte header starting
 * at byte 0 and decodes the question name at byte 12 via DecodeNetBiosName, whose end offset
 * locates the fields after it. For responses, it then steps through to the first answer record to
 * extract a registered IPv4 address.
 */
using PacketDotNet;
using System;
using System.Net;
using System.Text;

namespace TelvoMex.Core.Multicast;

public sealed class NetBiosNameDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) =>
        e.DestPort == 137 || e.DestPort == 138;

    public void Decode(MulticastPacket p)
    {
        if (p.DestPort == 138)
        {
            DecodeDatagramService(p);
            return;
        }

        p.Protocol = "NetBIOS-NS";
        if (p.RawData.Length < 12)
        {
            p.Summary = "NetBIOS Name Service (truncated)";
            return;
        }

        int txnId = (p.RawData[0] << 8) | p.RawData[1];
        int flags = (p.RawData[2] << 8) | p.RawData[3];
        // The opcode is the four bits just below the response bit. For example, flags 0x2800 give
        // opcode 5 (Registration), and bit 0x8000 marks a response.
        int opcode = (flags >> 11) & 0x0F;
        bool isResponse = (flags & 0x8000) != 0;
        int qdCount = (p.RawData[4] << 8) | p.RawData[5];
        int anCount = (p.RawData[6] << 8) | p.RawData[7];

        string opName = opcode switch
        {
            0 => "Query",
            5 => "Registration",
            6 => "Release",
            7 => "WACK",
            8 => "Refresh",
            _ => $"Opcode {opcode}"
        };

        string name = DecodeNetBiosName(p.RawData, 12, out int nameEnd, out byte suffix);
        string suffixName = suffix switch
        {
            0x00 => "Workstation",
            0x03 => "Messenger",
            0x20 => "File Server",
            0x1B => "Domain Master Browser",
            0x1D => "Master Browser",
            0x1E => "Browser Election",
            _ => $"<{suffix:X2}>"
        };

        p.Summary = isResponse
            ? $"NetBIOS-NS {opName} Response TxnID=0x{txnId:X4} \"{name}\" ({suffixName})"
            : $"NetBIOS-NS {opName} \"{name}\" ({suffixName})";

        var sb = new StringBuilder();
        sb.AppendLine($"NetBIOS Name Service {(isResponse ? "Response" : "Request")}");
        sb.AppendLine($"  Transaction ID: 0x{txnId:X4}");
        sb.AppendLine($"  Flags: 0x{flags:X4} (Opcode={opName}, {(isResponse ? "Response" : "Request")})");
        sb.AppendLine($"  Questions: {qdCount}  Answers: {anCount}");
        sb.AppendLine($"  Name: \"{name}\" <{suffix:X2}> ({suffixName})");

        // Answers are parsed only for responses that report at least one answer. The nameEnd + 16
        // bound is a coarse first check before the exact ones below.
        if (isResponse && anCount > 0 && nameEnd + 16 <= p.RawData.Length)
        {
            int rrOff = nameEnd;
            // When a question is present, its 4 bytes of type and class sit between the question
            // name and the answer record.
            if (qdCount > 0) rrOff += 4;
            if (rrOff + 12 <= p.RawData.Length)
            {
                int nameLen = rrOff;
                // The answer name is either a two-byte compression pointer (top two bits set, as
                // in 0xC0 0x0C) or an inline name. An inline name is scanned up to and including
                // its zero terminator.
                if (nameLen < p.RawData.Length && (p.RawData[nameLen] & 0xC0) == 0xC0)
                {
                    nameLen += 2;
                }
                else
                {
                    while (nameLen < p.RawData.Length && p.RawData[nameLen] != 0)
                        nameLen++;
                    if (nameLen < p.RawData.Length) nameLen++;
                }
                if (nameLen + 10 <= p.RawData.Length)
                {
                    // After the answer name come 8 bytes of type, class and TTL, then the two-byte
                    // data length.
                    int rdLen = (p.RawData[nameLen + 8] << 8) | p.RawData[nameLen + 9];
                    int rdOff = nameLen + 10;
                    if (rdLen >= 6 && rdOff + 6 <= p.RawData.Length)
                    {
                        // The IPv4 address starts 2 bytes into the record data, after the name
                        // flags, so at least 6 data bytes are required.
                        var ip = new IPAddress(new ReadOnlySpan<byte>(p.RawData, rdOff + 2, 4));
                        sb.AppendLine($"  Registered IP: {ip}");
                    }
                }
            }
        }

        p.DecodedDetail = sb.ToString();
    }

    /// <summary>
    /// Needs 14 bytes. The message type is byte 0, the datagram ID bytes 2–3, the source IPv4
    /// address bytes 4–7 and the source port bytes 8–9.
    /// </summary>
    private static void DecodeDatagramService(MulticastPacket p)
    {
        p.Protocol = "NetBIOS-DGM";
        if (p.RawData.Length < 14)
        {
            p.Summary = "NetBIOS Datagram Service (truncated)";
            return;
        }

        byte msgType = p.RawData[0];
        string typeName = msgType switch
        {
            0x10 => "Direct Unique Datagram",
            0x11 => "Direct Group Datagram",
            0x12 => "Broadcast Datagram",
            0x13 => "Datagram Error",
            0x14 => "Datagram Query Request",
            0x15 => "Datagram Positive Query Response",
            0x16 => "Datagram Negative Query Response",
            _ => $"Type 0x{msgType:X2}"
        };

        int dgmId = (p.RawData[2] << 8) | p.RawData[3];
        var srcIp = p.RawData.Length >= 8
            ? new IPAddress(new ReadOnlySpan<byte>(p.RawData, 4, 4))
            : IPAddress.Any;
        int srcPort = p.RawData.Length >= 10 ? (p.RawData[8] << 8) | p.RawData[9] : 0;

        p.Summary = $"NetBIOS-DGM {typeName} ID=0x{dgmId:X4} from {srcIp}:{srcPort}";
        p.DecodedDetail = $"NetBIOS Datagram Service\n  Type: {typeName}\n  DGM ID: 0x{dgmId:X4}\n  Source: {srcIp}:{srcPort}";
    }

    /// <summary>
    /// Reverses the 32-letter nibble encoding, in which each letter holds one half of a byte as 'A'
    /// plus the nibble. For example, "EB" gives (4 &lt;&lt; 4) | 1 = 0x41 = 'A'. Returns "?" when
    /// the length byte is not 32 or the 32 bytes are not all present.
    /// </summary>
    private static string DecodeNetBiosName(byte[] data, int offset, out int endOffset, out byte suffix)
    {
        suffix = 0;
        endOffset = offset;

        if (offset >= data.Length) return "?";

        int len = data[offset++];
        if (len != 32 || offset + 32 > data.Length)
        {
            endOffset = offset + len + 1;
            return "?";
        }

        var decoded = new char[16];
        for (int i = 0; i < 16; i++)
        {
            byte hi = (byte)(data[offset + i * 2] - 'A');
            byte lo = (byte)(data[offset + i * 2 + 1] - 'A');
            decoded[i] = (char)((hi << 4) | lo);
        }
        offset += 32;

        while (offset < data.Length && data[offset] != 0) offset++;
        if (offset < data.Length) offset++;

        endOffset = offset;
        // The 16th decoded character is the suffix byte. The first 15 are the space-padded name,
        // trimmed on the right.
        suffix = (byte)decoded[15];
        return new string(decoded, 0, 15).TrimEnd(' ');
    }
}
