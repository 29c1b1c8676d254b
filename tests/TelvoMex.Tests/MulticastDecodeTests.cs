using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using PacketDotNet;
using TelvoMex.Core.Multicast;

namespace TelvoMex.Tests;

/// <summary>
/// Control-protocol packets as the Multicast page hands them to its decoder chain, built from
/// each protocol's header layout, with the field the page shows.
/// </summary>
public sealed class MulticastDecodeTests
{
    public static TheoryData<string, string, int, ProtocolType, byte[], string> Packets() => new()
    {
        // version 0, Hello, Active, hello 3 s, hold 10 s, priority 110, group 7, reserved, auth, VIP.
        { "HSRP", "224.0.0.2", 1985, ProtocolType.Udp,
          [0, 0, 16, 3, 10, 110, 7, 0, .. "cisco\0\0\0"u8, 10, 0, 0, 1], "HSRPv0 Hello Group=7 Active Priority=110" },
        // version 2, Hello, checksum, flags, sequence 0x00050000, ack, virtual router id, AS 100.
        { "EIGRP", "224.0.0.10", 0, ProtocolType.Eigrp,
          [2, 5, 0, 0, 0, 0, 0, 0, 0, 5, 0, 0, 0, 0, 0, 0, 0, 0, 0, 100], "EIGRPv2 Hello AS 100" },
        // version 1 and type 1 in one byte, one RP, holdtime 180 s, reserved.
        { "Auto-RP", "224.0.1.39", 496, ProtocolType.Udp,
          [0x11, 1, 0, 180, 0, 0, 0, 0], "Auto-RP Candidate Announcement (v1, 1 RP(s))" },
        // Report, reserved, checksum, reserved, one record: CHANGE_TO_EXCLUDE for 239.1.2.3.
        { "IGMP", "224.0.0.22", 0, ProtocolType.Igmp,
          [0x22, 0, 0, 0, 0, 0, 0, 1, 4, 0, 0, 0, 239, 1, 2, 3], "group=239.1.2.3" },
        { "WS-Discovery", "239.255.255.250", 3702, ProtocolType.Udp,
          Encoding.UTF8.GetBytes(
              "<s:Envelope><s:Header><a:Action s:mustUnderstand=\"1\">http://schemas.xmlsoap.org/ws/2005/04/discovery/Hello</a:Action>" +
              "</s:Header><s:Body><d:Hello><a:EndpointReference><a:Address>urn:uuid:0a1b2c3d-0000-4000-8000-00000000cafe</a:Address>" +
              "</a:EndpointReference></d:Hello></s:Body></s:Envelope>"),
          "WS-Discovery Hello — 0a1b2c3d-0000-4000-8000-00000000cafe" },
    };

    [Theory]
    [MemberData(nameof(Packets))]
    public void ControlPacketsShowTheirHeaderFields(string protocol, string group, int port, ProtocolType ipProtocol, byte[] data, string shown)
    {
        var packet = new MulticastPacket
        {
            Timestamp = DateTimeOffset.UtcNow, SourceAddress = "10.83.9.2", SourcePort = port, GroupAddress = group,
            DestPort = port, IpProtocol = ipProtocol, RawData = data, Length = data.Length,
        };

        new PacketDecoderEngine(NullLogger.Instance).Decode(packet);

        Assert.Equal(protocol, packet.Protocol);
        Assert.Contains(shown, packet.Summary + "\n" + packet.DecodedDetail);
    }
}
