/*
 * Decodes HSRP headers into a one-line summary and a multi-line detail. State and opcode names
 * come from fixed byte values, and the virtual IP is read from bytes 16–19. Packets under 20 bytes
 * get only a truncated summary.
 */
using PacketDotNet;
using System;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// Cisco HSRP (Hot Standby Router Protocol) — UDP port 1985.
/// </summary>
public sealed class HsrpDecoder : IProtocolDecoder
{
    internal const int HsrpPort = 1985;

    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) => e.DestPort == HsrpPort;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "HSRP";
        // Twenty bytes covers every field read below, including the four-byte virtual IP at
        // offsets 16–19.
        if (p.RawData.Length < 20) { p.Summary = "HSRP (truncated)"; return; }

        byte ver = p.RawData[0];
        byte opcode = p.RawData[1];
        byte state = p.RawData[2];
        byte group = p.RawData[6];
        byte priority = p.RawData[5];

        // The known states are 0 and the single-bit values 1, 2, 4, 8 and 16. Any other byte, such
        // as 3, is shown as "State 3".
        string stateName = state switch
        {
            0 => "Initial",
            1 => "Learn",
            2 => "Listen",
            4 => "Speak",
            8 => "Standby",
            16 => "Active",
            _ => $"State {state}"
        };
        string opName = opcode switch
        {
            0 => "Hello",
            1 => "Coup",
            2 => "Resign",
            _ => $"Op {opcode}"
        };

        p.Summary = $"HSRPv{ver} {opName} Group={group} {stateName} Priority={priority}";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"HSRP Version: {ver}");
        sb.AppendLine($"Opcode: {opName}");
        sb.AppendLine($"State: {stateName}");
        sb.AppendLine($"Group: {group}");
        sb.AppendLine($"Priority: {priority}");
        if (p.RawData.Length >= 20)
        {
            var vip = new System.Net.IPAddress(new ReadOnlySpan<byte>(p.RawData, 16, 4));
            sb.AppendLine($"Virtual IP: {vip}");
        }
        p.DecodedDetail = sb.ToString();
    }
}
