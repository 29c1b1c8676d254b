using PacketDotNet;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// IANA IP protocol numbers that PacketDotNet's <see cref="ProtocolType"/> has no member for,
/// given under the names the decoders use (<c>ProtocolType.Eigrp</c>, <c>ProtocolType.Vrrp</c>).
/// </summary>
public static class IpProtocolNumbers
{
    extension(ProtocolType)
    {
        /// <summary>EIGRP, IP protocol 88 (RFC 7868).</summary>
        public static ProtocolType Eigrp => (ProtocolType)88;

        /// <summary>VRRP, IP protocol 112 (RFC 5798).</summary>
        public static ProtocolType Vrrp => (ProtocolType)112;
    }
}
