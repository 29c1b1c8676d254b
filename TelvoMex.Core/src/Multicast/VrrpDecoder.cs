/*
 * Claims VRRP packets by IP protocol and decodes the version, virtual router ID, priority and
 * address count from the 8-byte header. It then lists that many IPv4 addresses starting at byte 8.
 */
using PacketDotNet;
using System;

namespace TelvoMex.Core.Multicast;

public sealed class VrrpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Vrrp;

    public bool CanDecode(PacketEvidence e) =>
        e.IpProtocol == ProtocolType.Vrrp;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "VRRP";
        if (p.RawData.Length < 8)
        {
            p.Summary = "VRRP (truncated)";
            return;
        }

        byte verType = p.RawData[0];
        int version = (verType >> 4) & 0x0F;
        byte vrid = p.RawData[1];
        byte priority = p.RawData[2];
        byte addrCount = p.RawData[3];

        p.Summary = $"VRRPv{version} VRID={vrid} Priority={priority} IPs={addrCount}";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"VRRP Version: {version}");
        sb.AppendLine($"Virtual Router ID: {vrid}");
        sb.AppendLine($"Priority: {priority}{(priority == 255 ? " (Owner)" : "")}");
        sb.AppendLine($"IP Address Count: {addrCount}");

        int addrOffset = 8;
        // The loop stops at the stated count or the end of the data, whichever comes first. For
        // example, a count of 3 with only 4 address bytes lists one IP.
        for (int i = 0; i < addrCount && addrOffset + 4 <= p.RawData.Length; i++, addrOffset += 4)
        {
            var ip = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, addrOffset, 4));
            sb.AppendLine($"  Virtual IP {i + 1}: {ip}");
        }
        p.DecodedDetail = sb.ToString();
    }
}
