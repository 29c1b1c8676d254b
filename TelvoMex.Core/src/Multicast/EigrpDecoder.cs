/*
 * Claims packets whose IP protocol is EIGRP and turns the fixed header into a summary and a
 * detail. The version comes from byte 0, the opcode from byte 1, and a big-endian AS number from
 * bytes 18–19.
 */
using PacketDotNet;

namespace TelvoMex.Core.Multicast;

public sealed class EigrpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Eigrp;

    public bool CanDecode(PacketEvidence e) =>
        e.IpProtocol == ProtocolType.Eigrp;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "EIGRP";
        // A 20-byte minimum guarantees that the AS number bytes at offsets 18 and 19 exist.
        if (p.RawData.Length < 20)
        {
            p.Summary = "EIGRP (truncated)";
            return;
        }
        byte version = p.RawData[0];
        byte opcode = p.RawData[1];
        // Big-endian: bytes 0x00 0x64 give AS 100.
        int asNum = (p.RawData[18] << 8) | p.RawData[19];
        // Opcodes not listed, such as 2, get a generic "Opcode n" label instead of failing.
        string opName = opcode switch
        {
            1 => "Update",
            3 => "Query",
            4 => "Reply",
            5 => "Hello",
            6 => "IPX SAP",
            10 => "SIA Query",
            11 => "SIA Reply",
            _ => $"Opcode {opcode}"
        };
        p.Summary = $"EIGRPv{version} {opName} AS {asNum}";
        p.DecodedDetail = $"EIGRP Version: {version}\nOpcode: {opName} ({opcode})\nAS Number: {asNum}";
    }
}
