/*
 * Identifies SLP by UDP port 427 or group 239.255.255.253. It takes the version from byte 0 and
 * names the function from byte 1. Only these two bytes are read, although five are required before
 * decoding.
 */
using PacketDotNet;

namespace TelvoMex.Core.Multicast;

public sealed class SlpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) =>
        e.DestPort == 427 || e.GroupAddress == "239.255.255.253";

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "SLP";
        if (p.RawData.Length < 5)
        {
            p.Summary = "SLP (truncated)";
            return;
        }
        byte ver = p.RawData[0];
        byte fn = p.RawData[1];
        // Function IDs 1–11 have names; any other value, including 0, shows as "Function n".
        string fnName = fn switch
        {
            1 => "Service Request",
            2 => "Service Reply",
            3 => "Service Registration",
            4 => "Service Deregister",
            5 => "Service Acknowledge",
            6 => "Attribute Request",
            7 => "Attribute Reply",
            8 => "DA Advertisement",
            9 => "Service Type Request",
            10 => "Service Type Reply",
            11 => "SA Advertisement",
            _ => $"Function {fn}"
        };
        p.Summary = $"SLPv{ver} {fnName}";
        p.DecodedDetail = $"SLP Version: {ver}\nFunction: {fnName} ({fn})";
    }
}
