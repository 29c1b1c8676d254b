using System.Buffers.Binary;
using System.Net;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// Parses the addresses out of a Cisco Discovery Protocol address-list TLV.
/// </summary>
public static class CdpAddressTlv
{
    //the CDP TLV types that carry addresses.
    public const ushort AddressesType = 0x0002;
    public const ushort ManagementAddressesType = 0x0016;

    private const byte ProtocolTypeNlpid = 1;
    private const byte ProtocolType8022 = 2;
    private const byte NlpidIpv4 = 0xCC;

    /// <summary>
    /// Extracts every IPv4 and IPv6 address from a CDP address-list TLV's value. The body starts
    /// with a 4-byte entry count, then per address: 1-byte protocol type, 1-byte protocol
    /// length, the protocol bytes themselves, a 2-byte address length, then the address
    /// bytes. Other protocols are skipped, and a truncated entry stops the parse instead of
    /// throwing.
    /// </summary>
    public static IReadOnlyList<string> Parse(ReadOnlySpan<byte> body)
    {
        var addresses = new List<string>();
        if (body.Length < 4)
        {
            // A body too short to hold the entry count yields an empty list, not an exception.
            return addresses;
        }

        // The count comes off the wire and can be as large as uint allows. The length checks below
        // end the loop once the body runs out, and every entry takes at least 4 bytes.
        var count = BinaryPrimitives.ReadUInt32BigEndian(body);
        var offset = 4;
        for (uint i = 0; i < count; i++)
        {
            if (offset + 2 > body.Length) { break; }
            var protocolType = body[offset];
            var protocolLength = body[offset + 1];
            offset += 2;
            // protocolLength is at most 255 and addressLength at most 65535, so these int sums
            // cannot overflow.
            if (offset + protocolLength + 2 > body.Length) { break; }
            var protocol = body.Slice(offset, protocolLength);
            offset += protocolLength;
            // A 2-byte big-endian length. Example: 0x00 0x10 gives 16.
            var addressLength = (body[offset] << 8) | body[offset + 1];
            offset += 2;
            if (offset + addressLength > body.Length) { break; }
            var address = body.Slice(offset, addressLength);
            offset += addressLength;

            //an address family or length this parser doesn't carry is skipped, never stored
            if (IsIpv4(protocolType, protocol) && addressLength == 4)
            {
                // The length was checked to be exactly 4, or 16 below, so the IPAddress
                // constructor gets a size it accepts.
                addresses.Add(new IPAddress(address).ToString());
            }
            else if (IsIpv6(protocolType, protocol) && addressLength == 16)
            {
                // CDP's IPv6 address field is plain 16 bytes.
                addresses.Add(new IPAddress(address).ToString());
            }
        }

        return addresses;
    }

    /// <summary>CDP protocol type NLPID + a 1-byte NLPID protocol identifier of 0xCC = IPv4.</summary>
    private static bool IsIpv4(byte protocolType, ReadOnlySpan<byte> protocol) =>
        protocolType == ProtocolTypeNlpid
        && protocol.Length == 1
        && protocol[0] == NlpidIpv4;

    /// <summary>CDP protocol type 802.2 + the 8-byte SNAP encoding of IPv6 (0xAAAA0300000086DD).</summary>
    private static bool IsIpv6(byte protocolType, ReadOnlySpan<byte> protocol) =>
        protocolType == ProtocolType8022
        && protocol.SequenceEqual(SnapIpv6);

    private static readonly byte[] SnapIpv6 = { 0xAA, 0xAA, 0x03, 0x00, 0x00, 0x00, 0x86, 0xDD };

    /// <summary>Cisco Trust-Bitmap TLV (type 0x0012): 1-byte value, raw bits.</summary>
    public const ushort TrustBitmapType = 0x0012;

    /// <summary>Cisco Untrusted-Port-CoS TLV (type 0x0013): 1-byte value.</summary>
    public const ushort UntrustedPortCosType = 0x0013;
}
