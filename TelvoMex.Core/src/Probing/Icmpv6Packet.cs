namespace TelvoMex.Core.Probing;

/// <summary>
/// ICMPv6 type numbers (RFC 4443). They differ from ICMPv4's; replies are translated to the
/// <see cref="IcmpPacket"/> numbers before the rest of TelvoMex sees them.
/// </summary>
internal static class Icmpv6Packet
{
    internal const byte TypeDestinationUnreachable = 1;
    internal const byte TypeTimeExceeded = 3;
    internal const byte TypeEchoRequest = 128;
    internal const byte TypeEchoReply = 129;
}
