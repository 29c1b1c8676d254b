/*
 * Decodes RIP packets, matched by UDP port 520 or group 224.0.0.9. Command and version come from
 * the first two bytes. Fixed 20-byte route entries follow the 4-byte header, and each is shown as
 * address, mask, next hop and metric.
 */
using PacketDotNet;
using System;

namespace TelvoMex.Core.Multicast;

public sealed class RipDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) =>
        e.DestPort == 520 || e.GroupAddress == "224.0.0.9";

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "RIPv2";
        if (p.RawData.Length < 4)
        {
            p.Summary = "RIP (truncated)";
            return;
        }
        byte cmd = p.RawData[0];
        byte ver = p.RawData[1];
        string cmdName = cmd switch
        {
            1 => "Request",
            2 => "Response",
            _ => $"Cmd {cmd}"
        };
        // Trailing bytes short of a full entry are ignored: a 47-byte packet gives (47 - 4) / 20 =
        // 2 routes.
        int routeCount = (p.RawData.Length - 4) / 20;
        p.Summary = $"RIPv{ver} {cmdName} ({routeCount} route(s))";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"RIP Version: {ver}, Command: {cmdName}");
        sb.AppendLine($"Routes: {routeCount}");
        // At most 25 entries are listed in the detail, while the Routes line above still shows the
        // full count.
        for (int i = 4, n = 0; n < Math.Min(routeCount, 25) && i + 20 <= p.RawData.Length; i += 20, n++)
        {
            var addr = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, i + 4, 4));
            var mask = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, i + 8, 4));
            var next = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, i + 12, 4));
            int metric = (p.RawData[i + 16] << 24) | (p.RawData[i + 17] << 16) | (p.RawData[i + 18] << 8) | p.RawData[i + 19];
            sb.AppendLine($"  {addr}/{mask} via {next} metric {metric}");
        }
        p.DecodedDetail = sb.ToString();
    }
}
