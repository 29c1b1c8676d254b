namespace TelvoMex.Core.Probing;

/// <summary>
/// ICMPv4 wire constants (RFC 792) and the header sizes the packet helpers use. ICMPv6 has its
/// own numbers in <see cref="Icmpv6Packet"/>.
/// </summary>
internal static class IcmpPacket
{
    /// <summary>Size of an ICMP echo header: type, code, checksum, identifier, sequence.</summary>
    internal const int HeaderSize = 8;

    /// <summary>Size of an IPv4 header without options.</summary>
    internal const int IpHeaderSize = 20;

    internal const byte TypeEchoReply = 0;
    internal const byte TypeDestinationUnreachable = 3;
    internal const byte TypeEchoRequest = 8;
    internal const byte TypeTimeExceeded = 11;

    internal const byte CodeEchoReply = 0;
    internal const byte CodeEchoRequest = 0;

    /// <summary>Time Exceeded code 0: TTL exceeded in transit.</summary>
    internal const byte CodeTtlExceeded = 0;

    internal const byte CodeNetworkUnreachable = 0;
    internal const byte CodeHostUnreachable = 1;
    internal const byte CodePortUnreachable = 3;

    /// <summary>Destination Unreachable code 4: fragmentation needed and DF set.</summary>
    internal const byte CodeUnreachableFragNeeded = 4;
}
