/*
 * Recognises Auto-RP by its two group addresses. The first two payload bytes give the version and
 * type (the high and low nibbles of byte 0) and the RP count (byte 1).
 */
using PacketDotNet;

namespace TelvoMex.Core.Multicast;

public sealed class AutoRpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e)
    {
        var grp = e.GroupAddress;
        return grp == "224.0.1.39" || grp == "224.0.1.40";
    }

    public void Decode(MulticastPacket p)
    {
        bool announce = p.GroupAddress == "224.0.1.39";
        p.Protocol = "Auto-RP";
        if (p.RawData.Length < 8)
        {
            p.Summary = "Auto-RP " + (announce ? "Announce" : "Discovery") + " (truncated)";
            return;
        }
        // Example: byte 0x11 gives version 1 and type 1.
        byte ver = (byte)(p.RawData[0] >> 4);
        byte type = (byte)(p.RawData[0] & 0x0F);
        byte rpCount = p.RawData[1];
        p.Summary = announce
            ? $"Auto-RP Candidate Announcement (v{ver}, {rpCount} RP(s))"
            : $"Auto-RP Mapping Agent Discovery (v{ver})";
        p.DecodedDetail = $"Auto-RP Version: {ver}\nType: {type}\nRP Count: {rpCount}";
    }
}
