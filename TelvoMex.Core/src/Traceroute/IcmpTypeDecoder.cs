namespace TelvoMex.Core.Icmp;

/// <summary>
/// Reads what an ICMP (type, code) pair says about who sent it. Types and codes are the
/// canonical ICMPv4 ones: an ICMPv6 reply is translated to them before results are built.
/// </summary>
public static class IcmpTypeDecoder
{
    private const byte TypeEchoReply = 0;
    private const byte TypeDestinationUnreachable = 3;
    private const byte CodeProtocolUnreachable = 2;
    private const byte CodePortUnreachable = 3;

    /// <summary>
    /// True when the reply can only have come from the destination itself: an Echo Reply, or a
    /// Destination Unreachable whose code is one only the end host generates (protocol or port
    /// unreachable, RFC 792). Time Exceeded and the router-generated unreachable codes (network,
    /// host, administratively prohibited...) come from hops on the way and return false.
    /// </summary>
    public static bool IsDestinationReply(byte icmpType, byte icmpCode) => icmpType switch
    {
        TypeEchoReply => true,
        TypeDestinationUnreachable => icmpCode is CodeProtocolUnreachable or CodePortUnreachable,
        _ => false,
    };
}
