using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Discovery;

namespace TelvoMex.Tests;

/// <summary>
/// LLDP and CDP frames, built byte for byte from IEEE 802.1AB and Cisco's CDP layout, decoded
/// through the same path the L2 inspector's capture callback uses: discriminator, admission
/// table row, then the row's decoder.
/// </summary>
public sealed class L2NeighborDecodeTests
{
    private static readonly byte[] SrcMac = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55];

    [Fact]
    public void LldpFrameYieldsChassisPortAndSystemFields()
    {
        var body = new List<byte>();
        body.AddRange(LldpTlv(1, [4, .. SrcMac]));                                   // chassis: MAC
        body.AddRange(LldpTlv(2, [5, .. Encoding.ASCII.GetBytes("Gi1/0/24")]));      // port: ifName
        body.AddRange(LldpTlv(3, [0x00, 0x78]));                                     // TTL 120
        body.AddRange(LldpTlv(5, Encoding.ASCII.GetBytes("core-sw1")));
        body.AddRange(LldpTlv(8, [5, 1, 10, 0, 0, 1, 2, 0, 0, 0, 24, 0]));          // mgmt 10.0.0.1, ifIndex 24
        body.AddRange(LldpTlv(0, []));
        byte[] frame = Ethernet([0x01, 0x80, 0xC2, 0x00, 0x00, 0x0E], [], 0x88CC, [.. body]);

        using var capture = new L2InspectorCapture(NullLogger.Instance);
        L2Frame row = capture.DecodeRawFrame(frame)!;

        Assert.Equal(L2FrameType.LLDP, row.FrameType);
        Assert.NotNull(row.NeighborRecord);
        Assert.Equal("00:11:22:33:44:55", row.NeighborRecord!.DeviceId);
        Assert.Equal("Gi1/0/24", row.NeighborRecord.RemotePort);
        Assert.Equal("core-sw1", row.NeighborRecord.SystemName);
        Assert.Equal("10.0.0.1", row.NeighborRecord.ManagementAddress);
        Assert.Equal(120, row.NeighborRecord.Ttl);
        Assert.Equal("LLDP: core-sw1 on Gi1/0/24", row.Summary);
    }

    [Fact]
    public void VlanTaggedCdpFrameYieldsDevicePortPlatformAndAddress()
    {
        var body = new List<byte> { 2, 180, 0, 0 };                                  // version 2, TTL 180, checksum
        body.AddRange(CdpTlv(0x0001, Encoding.ASCII.GetBytes("edge-sw2")));
        body.AddRange(CdpTlv(0x0002, [0, 0, 0, 1, 1, 1, 0xCC, 0, 4, 192, 0, 2, 7])); // one IPv4 address
        body.AddRange(CdpTlv(0x0003, Encoding.ASCII.GetBytes("GigabitEthernet0/3")));
        body.AddRange(CdpTlv(0x0006, Encoding.ASCII.GetBytes("cisco WS-C2960")));
        body.AddRange(CdpTlv(0x000A, [0x00, 0x0A]));                                 // native VLAN 10
        byte[] llc = [0xAA, 0xAA, 0x03, 0x00, 0x00, 0x0C, 0x20, 0x00, .. body];
        // 802.1Q tag: priority 5, VLAN 10; then the 802.3 length of the LLC/SNAP payload.
        byte[] tag = [0x81, 0x00, 0xA0, 0x0A];
        byte[] frame = Ethernet([0x01, 0x00, 0x0C, 0xCC, 0xCC, 0xCC], tag, (ushort)llc.Length, llc);

        using var capture = new L2InspectorCapture(NullLogger.Instance);
        L2Frame row = capture.DecodeRawFrame(frame)!;

        Assert.Equal(L2FrameType.CDP, row.FrameType);
        Assert.Equal(10, row.VlanId);
        Assert.Equal("[VLAN 10] CDP: edge-sw2 (cisco WS-C2960) on GigabitEthernet0/3 native VLAN 10", row.Summary);
        Assert.Contains("192.0.2.7", row.DecodedDetail);
    }

    [Fact]
    public void CdpTlvRunningPastTheFrameKeepsTheFieldsBeforeIt()
    {
        var body = new List<byte> { 2, 180, 0, 0 };
        body.AddRange(CdpTlv(0x0001, Encoding.ASCII.GetBytes("edge-sw2")));
        body.AddRange([0x00, 0x03, 0x00, 0x40, (byte)'G', (byte)'i']);               // port TLV claims 64 bytes
        byte[] llc = [0xAA, 0xAA, 0x03, 0x00, 0x00, 0x0C, 0x20, 0x00, .. body];
        byte[] frame = Ethernet([0x01, 0x00, 0x0C, 0xCC, 0xCC, 0xCC], [], (ushort)llc.Length, llc);

        using var capture = new L2InspectorCapture(NullLogger.Instance);
        L2Frame row = capture.DecodeRawFrame(frame)!;

        Assert.Equal(L2FrameType.CDP, row.FrameType);
        Assert.Equal("CDP: edge-sw2", row.Summary);
    }

    private static byte[] Ethernet(byte[] dst, byte[] tags, ushort typeOrLength, byte[] payload) =>
        [.. dst, .. SrcMac, .. tags, (byte)(typeOrLength >> 8), (byte)typeOrLength, .. payload];

    // IEEE 802.1AB: 7-bit type over a 9-bit length.
    private static byte[] LldpTlv(int type, byte[] value)
    {
        int header = (type << 9) | value.Length;
        return [(byte)(header >> 8), (byte)header, .. value];
    }

    // CDP: 16-bit type, 16-bit length counting the 4-byte header.
    private static byte[] CdpTlv(ushort type, byte[] value)
    {
        int length = value.Length + 4;
        return [(byte)(type >> 8), (byte)type, (byte)(length >> 8), (byte)length, .. value];
    }
}
