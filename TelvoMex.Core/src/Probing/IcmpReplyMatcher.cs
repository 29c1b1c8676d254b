using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Deterministic classifier for ICMP replies against a pending probe, using the RFC 792 / RFC 4443 ICMP
/// error quote rule. Reply-to-probe correlation per RFC 1812 §4.3.2.2 (ICMP error messages MUST include
/// the quote of invoking packet).
///
/// Pure logic, no I/O, no shared state — passed the raw datagram bytes and (optionally) a responder address.
/// Returning <see cref="IcmpReplyVerdict.Unverifiable"/> means the caller can keep its existing fallback
/// path; returning <see cref="IcmpReplyVerdict.BelongsToAnotherProbe"/> means an in-flight receive loop
/// must NOT consume the datagram.
/// </summary>
internal static class IcmpReplyMatcher
{
    // ICMP type codes (RFC 792)
    private const byte EchoReply = 0;
    private const byte DestinationUnreachable = 3;
    private const byte TimeExceeded = 11;

    // ICMPv6 type codes (RFC 4443)
    private const byte EchoReplyV6 = 129;
    private const byte DestinationUnreachableV6 = 1;
    private const byte TimeExceededV6 = 3;

    // IP header and ICMPv6 framing geometry.
    private const int Ipv6HeaderLength = 40;
    private const int Ipv6DestinationOffset = 24;
    private const int IcmpIdentifierOffset = 4;
    private const int IcmpSequenceOffset = 6;
    private const int IcmpErrorHeaderLength = 8;
    private const int Ipv4DestinationOffset = 16;
    private const int Ipv4ProtocolOffset = 9;
    private const int TransportPortsLength = 4;

    /// <summary>
    /// Decide whether the datagram in <paramref name="buffer"/> is a verifiable ICMP reply for the pending
    /// probe identified by <paramref name="probe"/>, per the RFC 792 / RFC 4443 rules.
    /// </summary>
    internal static IcmpReplyVerdict Classify(
        ReadOnlySpan<byte> buffer,
        int receivedBytes,
        IPAddress? responder,
        in ProbeIdentity probe)
    {
        // A receive may or may not start with an IP header depending on the socket and platform,
        // so locate the ICMP message rather than assuming offset zero.
        int off = IcmpPacketHelper.GetIcmpOffset(buffer, receivedBytes);
        // A negative offset means no ICMP message was found; the 8-byte ICMP header must also fit
        // before the type or any quote is read.
        if (off < 0 || off + IcmpErrorHeaderLength > receivedBytes)
            return IcmpReplyVerdict.Unverifiable;

        byte icmpType = buffer[off];

        // The family comes from the probe, not the packet, because ICMPv4 and ICMPv6 reuse type
        // numbers: type 3 is Destination Unreachable in v4 but Time Exceeded in v6.
        bool isV6 = probe.Destination.AddressFamily == AddressFamily.InterNetworkV6;
        bool isEchoReply = isV6 ? icmpType == EchoReplyV6 : icmpType == EchoReply;
        bool isIcmpError = isV6
            ? icmpType == DestinationUnreachableV6 || icmpType == TimeExceededV6
            : icmpType == DestinationUnreachable || icmpType == TimeExceeded;

        if (isEchoReply)
            return ClassifyEchoReply(buffer, receivedBytes, off, responder, probe);
        if (isIcmpError)
            return ClassifyError(buffer, receivedBytes, off, probe, isV6);

        // ICMP but not one we correlate (ICMP Parameter Problem, Source Quench, Redirect, etc.) —
        // can't decide, fall back.
        return IcmpReplyVerdict.Unverifiable;
    }

    /// <summary>
    /// Echo Reply: requires the kernel-reported responder address plus id/seq match.
    /// </summary>
    private static IcmpReplyVerdict ClassifyEchoReply(
        ReadOnlySpan<byte> buffer,
        int receivedBytes,
        int off,
        IPAddress? responder,
        in ProbeIdentity probe)
    {
        // id (off+4) and seq (off+6) are 2 bytes each.
        if (off + IcmpSequenceOffset + 2 > receivedBytes)
            return IcmpReplyVerdict.Unverifiable;

        // No responder from the kernel: an Echo Reply cannot be PROVEN to belong to this probe,
        // so the caller falls back rather than trusting a spoofable id/seq match.
        if (responder == null)
            return IcmpReplyVerdict.Unverifiable;

        // Dual-pending filter: an Echo Reply from a DIFFERENT target that happens to reuse the same 16-bit
        // id/seq must NOT credit this probe (doing so would be cross-target contamination). id/seq alone can
        // collide across simultaneously polled destinations, so require the responder to be this probe's target
        // and let another probe's receive loop consume that datagram.
        if (!responder.Equals(probe.Destination))
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        // A genuine reply quotes our id and seq back (RFC 792).
        ushort id = ReadUInt16(buffer, off + IcmpIdentifierOffset);
        // Fields are read big-endian, in network byte order, so they compare directly with the
        // probe's host-order values.
        ushort seq = ReadUInt16(buffer, off + IcmpSequenceOffset);
        if (id != probe.Identifier || seq != probe.Sequence)
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        return IcmpReplyVerdict.BelongsToThisProbe;
    }

    /// <summary>
    /// ICMP error (Time Exceeded / Destination Unreachable): the offending packet is quoted in the
    /// payload starting at <c>off + 8</c>. For ICMPv4 the quote is the offending IPv4 header plus at
    /// least the first 8 bytes of the original datagram (RFC 792); for ICMPv6 it is the entire
    /// offending IPv6 packet (RFC 4443 §3).
    /// </summary>
    private static IcmpReplyVerdict ClassifyError(
        ReadOnlySpan<byte> buffer,
        int receivedBytes,
        int off,
        in ProbeIdentity probe,
        bool isV6)
    {
        // The quote starts after the 8-byte error header (type, code, checksum and four further
        // bytes).
        int quoteOffset = off + IcmpErrorHeaderLength;

        // Locate the inner ICMP header and the destination address within the quoted packet.
        int innerIcmpOffset;
        int quoteAddrFieldOffset, quoteAddrFieldLen;
        if (isV6)
        {
            // The whole 40-byte IPv6 header must be present before the next-header or destination
            // fields are read.
            if (quoteOffset + Ipv6HeaderLength > receivedBytes)
                return IcmpReplyVerdict.Unverifiable;

            // IP version field at quoteOffset must be 6; the next-header field at byte 6 must be 58 (ICMPv6).
            if (((buffer[quoteOffset] >> 4) & 0xF) != 6)
                return IcmpReplyVerdict.Unverifiable;
            // If an extension header follows the IPv6 header, byte 6 is not 58, so such quotes end
            // as Unverifiable rather than being misread.
            if (buffer[quoteOffset + 6] != 58)
                return IcmpReplyVerdict.Unverifiable;

            // Inner ICMPv6 starts after the 40-byte IPv6 header.
            innerIcmpOffset = Ipv6HeaderLength;
            // The embedded destination address is at quote[24..40], length 16.
            quoteAddrFieldOffset = Ipv6DestinationOffset;
            quoteAddrFieldLen = 16;
        }
        else
        {
            // quoteOffset..+20 must include the embedded IPv4 header's first 20 bytes.
            if (quoteOffset + 20 > receivedBytes)
                return IcmpReplyVerdict.Unverifiable;

            // The version nibble must be 4 before the IHL nibble means anything.
            if (((buffer[quoteOffset] >> 4) & 0xF) != 4)
                return IcmpReplyVerdict.Unverifiable;

            // IP header length from IHL field (low nibble, in 32-bit words).
            int ihl = (buffer[quoteOffset] & 0x0F) * 4;
            // IHL is 5 to 15 words, so 20 to 60 bytes; a smaller value is a malformed header.
            if (ihl < 20 || ihl > 60)
                return IcmpReplyVerdict.Unverifiable;

            // With no options, IHL is 5, so the inner ICMP header starts 20 bytes into the quote.
            innerIcmpOffset = ihl;
            quoteAddrFieldOffset = Ipv4DestinationOffset;
            quoteAddrFieldLen = 4;
        }

        // Offsets here are relative to quoteOffset. For example, an IPv4 quote with no options
        // needs off + 8 + 20 + 8 bytes.
        if (quoteOffset + innerIcmpOffset + IcmpSequenceOffset + 2 > receivedBytes) // need id+seq from inner ICMP
            return IcmpReplyVerdict.Unverifiable;

        // Reject if the embedded destination address isn't this probe's target.
        if (!IsProbeDestination(buffer.Slice(quoteOffset + quoteAddrFieldOffset, quoteAddrFieldLen), probe.Destination))
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        // The quoted echo request carries our identifier at bytes 4-5 and sequence number at bytes 6-7.
        int innerIcmpStart = quoteOffset + innerIcmpOffset;
        // Worked example: with a 20-byte outer IPv4 header, off is 20, the quote is at 28, the
        // inner ICMP header is at 48, and the sequence is read from bytes 54 and 55.
        ushort innerId = ReadUInt16(buffer, innerIcmpStart + IcmpIdentifierOffset);
        ushort innerSeq = ReadUInt16(buffer, innerIcmpStart + IcmpSequenceOffset);
        if (innerId != probe.Identifier || innerSeq != probe.Sequence)
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        return IcmpReplyVerdict.BelongsToThisProbe;
    }

    /// <summary>
    /// Correlate an ICMP error against a TCP or UDP probe: the quoted IPv4 header's protocol and
    /// destination, and the quoted transport header's source and destination ports, against
    /// <paramref name="probe"/>'s identity. IPv4 only.
    /// </summary>
    internal static IcmpReplyVerdict ClassifyTransport(
        ReadOnlySpan<byte> buffer,
        int receivedBytes,
        in TransportProbeIdentity probe)
    {
        // An IPv6 probe is a caller error, so it throws instead of returning a verdict about the
        // packet.
        if (probe.Destination.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException(
                "the UDP and TCP probe executors are IPv4-only; an IPv6 quote is laid out differently",
                nameof(probe));

        // The protocol check below compares the quoted IPv4 protocol byte with this enum value, so
        // only TCP and UDP are admitted.
        switch (probe.Protocol)
        {
            case ProtocolType.Tcp:
            case ProtocolType.Udp:
                break;
            default:
                throw new ArgumentException(
                    $"a transport probe is UDP or TCP, not {probe.Protocol}", nameof(probe));
        }

        int off = IcmpPacketHelper.GetIcmpOffset(buffer, receivedBytes);
        if (off < 0 || off + IcmpErrorHeaderLength > receivedBytes)
            return IcmpReplyVerdict.Unverifiable;

        // Only Destination Unreachable (type 3) and Time Exceeded (type 11) quote a transport
        // probe; any other ICMP message is not ours.
        switch (buffer[off])
        {
            // Unlike Classify, any other ICMP type here counts as another probe's message, not as
            // Unverifiable.
            case DestinationUnreachable:
            case TimeExceeded:
                break;
            default:
                return IcmpReplyVerdict.BelongsToAnotherProbe;
        }

        int quoteOffset = off + IcmpErrorHeaderLength;

        // IPv4 header length from IHL field (low nibble, in 32-bit words). Same cap as the ICMP
        // quote rule — the ports below sit at its end, a fixed 20 bytes only when the header
        // carries no options.
        if (quoteOffset + 20 > receivedBytes) return IcmpReplyVerdict.Unverifiable;
        if (((buffer[quoteOffset] >> 4) & 0xF) != 4) return IcmpReplyVerdict.Unverifiable;
        // Example: an IHL of 5 puts the ports 20 bytes into the quote; each option word moves them
        // 4 bytes further.
        int transportOffset = (buffer[quoteOffset] & 0x0F) * 4;
        if (transportOffset < 20 || transportOffset > 60)
            return IcmpReplyVerdict.Unverifiable;

        // Only the first 4 transport bytes are needed. The source and destination ports sit in the
        // same place in TCP and UDP headers.
        if (quoteOffset + transportOffset + TransportPortsLength > receivedBytes)
            return IcmpReplyVerdict.Unverifiable;

        // The embedded transport protocol. A raw ICMP socket sees every ICMP error on the host,
        // so a mismatch is another probe's reply.
        if (buffer[quoteOffset + Ipv4ProtocolOffset] != (byte)probe.Protocol)
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        if (!IsProbeDestination(
                buffer.Slice(quoteOffset + Ipv4DestinationOffset, 4),
                probe.Destination))
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        // Example: with off 20 and IHL 5, the quoted ports occupy bytes 48 to 51.
        int portsOffset = quoteOffset + transportOffset;
        ushort quotedSourcePort = ReadUInt16(buffer, portsOffset);
        ushort quotedDestinationPort = ReadUInt16(buffer, portsOffset + 2);
        if (quotedSourcePort != probe.SourcePort || quotedDestinationPort != probe.DestinationPort)
            return IcmpReplyVerdict.BelongsToAnotherProbe;

        return IcmpReplyVerdict.BelongsToThisProbe;
    }

    /// <summary>
    /// Slice throws if the read would run past the span, so every caller checks receivedBytes
    /// first.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> buffer, int offset)
        => BinaryPrimitives.ReadUInt16BigEndian(buffer.Slice(offset, 2));

    /// <summary>
    /// True when the quoted destination-address bytes equal <paramref name="destination"/>'s —
    /// exactly its own length, compared byte-for-byte.
    /// </summary>
    private static bool IsProbeDestination(ReadOnlySpan<byte> quoted, IPAddress destination)
    {
        // 16 bytes holds either family. The written == quoted.Length check rejects a family
        // mismatch, such as an IPv6 destination against a 4-byte IPv4 quote.
        Span<byte> expected = stackalloc byte[16];
        return destination.TryWriteBytes(expected, out int written)
            && written == quoted.Length
            && quoted.SequenceEqual(expected[..written]);
    }
}
