using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Shared ICMP packet parsing, construction, and classification for both ICMPv4 and
/// ICMPv6.
///
/// <para><b>ICMPv4 and ICMPv6 are different protocols, not two spellings of one.</b>
/// They use different type codes: Echo Request is 8 vs 128, Echo Reply is 0 vs 129,
/// Time Exceeded is 11 vs 3, and Destination Unreachable is 3 vs 1. A v6 reply is
/// therefore translated to v4 codes before the rest of the program sees it.</para>
/// </summary>
internal static class IcmpPacketHelper
{
    /// <summary>Echo Request type codes.</summary>
    internal const byte EchoRequestV4 = 8;
    internal const byte EchoRequestV6 = 128;

    /// <summary>
    /// Locates the ICMP message inside a received datagram, across both address
    /// families.
    ///
    /// <para>A datagram that starts with a valid IPv4 header has its ICMP message
    /// after that header. A datagram without one is treated as a headerless ICMPv6
    /// message, which starts at offset 0.</para>
    ///
    /// <para>Returns the byte offset of the ICMP message, or <c>-1</c> when the datagram
    /// carries nothing usable.</para>
    /// </summary>
    internal static int GetIcmpOffset(ReadOnlySpan<byte> buffer, int receivedBytes)
    {
        // 8 = a bare ICMP header (type, code, checksum, id, seq).
        if (receivedBytes < 8) return -1;

        // Nonzero only for a well-formed IPv4 header of 20 to 60 bytes. An IPv6 or headerless
        // datagram gives 0 and falls through to the headerless path.
        var ipHeaderLength = GetIpHeaderLength(buffer, receivedBytes);
        // The IP header must be followed by a full 8-byte ICMP header. With a 20-byte header, 27
        // bytes received gives -1 and 28 gives offset 20.
        if (ipHeaderLength > 0)
        {
            // IPv4: the data leads with a length-authoritative header, and the ICMP
            // message follows it.
            return ipHeaderLength + 8 > receivedBytes ? -1 : ipHeaderLength;
        }

        // No IP header at the front: a headerless ICMPv6 datagram, whose message leads.
        return IsPlausibleIcmpType(buffer[0]) ? 0 : -1;
    }

    /// <summary>
    /// The headerless path cannot tell v4 from v6, so both families' type codes are accepted. Any
    /// other leading byte makes the datagram unusable.
    /// </summary>
    private static bool IsPlausibleIcmpType(byte type) => type
        is IcmpPacket.TypeEchoReply or IcmpPacket.TypeDestinationUnreachable
           or IcmpPacket.TypeEchoRequest or IcmpPacket.TypeTimeExceeded
        // ICMPv6: Destination Unreachable, Echo Request/Reply (Time Exceeded is 3, covered above).
           or Icmpv6Packet.TypeDestinationUnreachable or Icmpv6Packet.TypeEchoRequest
           or Icmpv6Packet.TypeEchoReply;

    /// <summary>
    /// Computes the length of an IPv4 header on a received datagram, or <c>0</c> when
    /// there is none.
    ///
    /// <para><b>IPv4 only, by design.</b> An IPv6 datagram's byte 0 is <c>0x60</c>,
    /// which reads as version 6 and is rejected, so <see cref="GetIcmpOffset"/> can use
    /// this to tell the two families apart.</para>
    ///
    /// <para>Bounds-checked: <c>ihl</c> is at most 60, and a datagram shorter than the
    /// header it advertises is malformed, not a tiny ICMP message.</para>
    /// </summary>
    internal static int GetIpHeaderLength(ReadOnlySpan<byte> buffer, int receivedBytes)
    {
        // Both lengths are checked because the span and the received count can differ. Under 20
        // bytes no IPv4 header fits.
        if (receivedBytes < 20 || buffer.Length < 20) return 0;

        var version = (buffer[0] >> 4) & 0x0F;
        if (version != 4) return 0;   // v6 is byte 0 == 0x60 — reads as version 6, lands here

        // IHL counts 32-bit words: 0x45 gives 5 × 4 = 20 bytes, and the 4-bit field caps it at 15
        // × 4 = 60. An IHL below 5 fails the range test below.
        var ihl = (buffer[0] & 0x0F) * 4; // convert 32-bit words to bytes
        return ihl is >= 20 and <= 60 && ihl <= receivedBytes && ihl <= buffer.Length
            ? ihl
            : 0;
    }

    /// <summary>Overload for callers with no received length to check against.</summary>
    internal static int GetIpHeaderLength(ReadOnlySpan<byte> buffer)
        => GetIpHeaderLength(buffer, buffer.Length);

    /// <summary>
    /// Extracts a received datagram's (type, code) header bytes — wire-level, no checksum
    /// verification. Returns <c>(0, 0, 0)</c> when there is no ICMP message; the third
    /// element is byte 8 of a datagram that carries an IPv4 header, and 0 otherwise.
    /// </summary>
    internal static (byte Type, byte Code, byte SeqByte) ParseIcmpTypeCode(
        ReadOnlySpan<byte> buffer, int receivedBytes)
    {
        var icmpOffset = GetIcmpOffset(buffer, receivedBytes);
        if (icmpOffset < 0) return (0, 0, 0);

        var icmpType = buffer[icmpOffset];
        var icmpCode = buffer[icmpOffset + 1];

        byte seqByte = 0;
        // Taken only when an IPv4 header leads; a headerless datagram reports 0.
        if (GetIpHeaderLength(buffer, receivedBytes) > 0 && receivedBytes > 8)
            seqByte = buffer[8];

        return (icmpType, icmpCode, seqByte);
    }

    /// <summary>
    /// Recovers the echo Sequence of the probe quoted inside an ICMP error message, or
    /// null when the datagram is too short to carry the quoted IP and ICMP headers.
    /// </summary>
    internal static ushort? ExtractEmbeddedSequence(
        ReadOnlySpan<byte> buffer, int receivedBytes)
    {
        var icmpOffset = GetIcmpOffset(buffer, receivedBytes);
        if (icmpOffset < 0) return null;

        // With a 20-byte outer IPv4 header the quoted IP header starts at 28. In a headerless
        // datagram it starts at 8.
        var innerIpOffset = icmpOffset + 8; // type, code, checksum, unused/mtu
        if (innerIpOffset + IcmpPacket.IpHeaderSize > receivedBytes) return null;

        // A quoted IPv6 header is a fixed 40 bytes; a quoted IPv4 header's IHL is read in
        // 32-bit words. A length outside IcmpPacket.IpHeaderSize..60 bytes returns null.
        var embeddedIpHeaderLength = ((buffer[innerIpOffset] >> 4) & 0x0F) == 6
            ? 40
            : (buffer[innerIpOffset] & 0x0F) * 4;
        if (embeddedIpHeaderLength is < IcmpPacket.IpHeaderSize or > 60) return null;

        // Embedded ICMP header starts after the embedded IP header.
        var embeddedIcmpOffset = innerIpOffset + embeddedIpHeaderLength;
        // Example: with a 20-byte outer header and a 20-byte quoted header, the quoted echo header
        // is at 48. The Sequence is read big-endian from bytes 54 and 55.
        if (embeddedIcmpOffset + IcmpPacket.HeaderSize > receivedBytes) return null;

        // The Sequence occupies bytes 6–7 of the quoted echo header.
        return (ushort)((buffer[embeddedIcmpOffset + 6] << 8) | buffer[embeddedIcmpOffset + 7]);
    }

    /// <summary>
    /// ICMP one's-complement checksum (RFC 792).
    /// </summary>
    internal static ushort ComputeChecksum(ReadOnlySpan<byte> data)
    {
        // A uint holds the running sum for up to 65537 sixteen-bit words, about 128 KiB, before it
        // could wrap.
        uint sum = 0;
        int i = 0;
        // Sums big-endian 16-bit words. The bound stops one short, so an odd final byte is never
        // paired with a byte past the end.
        for (; i < data.Length - 1; i += 2)
            sum += (uint)((data[i] << 8) | data[i + 1]);

        // An odd trailing byte is padded with a zero low byte: a final 0xAB adds 0xAB00.
        if (i < data.Length)
            sum += (uint)(data[i] << 8);

        // Carries fold back into the low 16 bits, repeatedly, since a fold can carry again:
        // 0x1FFFF becomes 0x10000, then 0x0001.
        while ((sum >> 16) != 0)
            sum = (sum & 0xFFFF) + (sum >> 16);

        // The checksum is the complement of the folded sum. Running this over a message with a
        // correct checksum in place yields 0.
        return (ushort)~sum;
    }

    /// <summary>
    /// Builds a complete echo-request packet for <paramref name="family"/>. The ICMP
    /// message is fully formed here, and checksummed for ICMPv4.
    /// </summary>
    internal static byte[] BuildEchoRequest(
        AddressFamily family, ushort identifier, ushort sequence, int payloadSize)
    {
        // Total length is the echo header plus payload; a payloadSize of 0 yields a header-only
        // packet.
        var packetSize = IcmpPacket.HeaderSize + payloadSize;
        var packet = new byte[packetSize];

        packet[0] = family switch
        {
            AddressFamily.InterNetwork => EchoRequestV4,
            AddressFamily.InterNetworkV6 => EchoRequestV6,
            _ => throw new ArgumentOutOfRangeException(
                nameof(family), family, "an echo request is ICMPv4 or ICMPv6"),
        };
        packet[1] = IcmpPacket.CodeEchoRequest;
        // packet[2..3] = checksum slot — computed last over the whole message.

        packet[4] = (byte)(identifier >> 8);
        packet[5] = (byte)(identifier & 0xFF);
        // Sequence goes in bytes 6–7, high byte first, which is where ExtractEmbeddedSequence
        // reads it back from a quoted probe.
        packet[6] = (byte)(sequence >> 8);
        packet[7] = (byte)(sequence & 0xFF);

        // Fixed rather than random: the pattern is constant across packets.
        for (int i = IcmpPacket.HeaderSize; i < packetSize; ++i)
            packet[i] = (byte)(i & 0xFF);

        if (family == AddressFamily.InterNetwork)
        {
            // ICMPv4 covers only the ICMP message. The ICMPv6 checksum depends on a
            // pseudo-header with source and destination, which is not known here.
            var checksum = ComputeChecksum(packet);
            // Bytes 2–3 were still zero when the sum was taken, as the checksum requires. The
            // result is stored high byte first.
            packet[2] = (byte)(checksum >> 8);
            packet[3] = (byte)(checksum & 0xFF);
        }

        return packet;
    }

    /// <summary>
    /// Classifies a received datagram across both families. The type codes are family-
    /// specific (v4 Echo Reply is 0, v6 is 129), so <paramref name="family"/> gates which
    /// code set is read — an ICMPv6 datagram must never be checked against v4 rules, nor
    /// vice versa. Returns the reply's own type/code and the byte from
    /// <see cref="ParseIcmpTypeCode"/>.
    /// </summary>
    internal static (byte? IcmpType, byte? IcmpCode, byte SeqByte) ParseReply(
        ReadOnlySpan<byte> buffer, int receivedBytes, AddressFamily family)
    {
        var (type, code, seq) = ParseIcmpTypeCode(buffer, receivedBytes);
        // Any family other than InterNetworkV6 takes the v4 path with no mapping.
        if (family != AddressFamily.InterNetworkV6)
            return (type, code, seq); // v4: the wire type/code ARE the classification

        var mapped = FromIcmpV6(type, code);
        return mapped is { } m
            ? (m.IcmpType, m.IcmpCode, seq)
            : (null, null, seq); // Packet Too Big / unknown: unclassified, as a bare datagram
    }

    /// <summary>
    /// Maps a received ICMPv6 (type, code) to the canonical ICMPv4 (IcmpType, IcmpCode)
    /// pair the rest of TelvoMex understands. Null when the ICMPv6 message has no
    /// counterpart here, such as Packet Too Big or an informational/unknown type.
    /// </summary>
    internal static (byte IcmpType, byte IcmpCode)? FromIcmpV6(byte type, byte code) => (type, code) switch
    {
        // Time Exceeded: hop limit exceeded in transit (0) / fragment reassembly (1).
        (Icmpv6Packet.TypeTimeExceeded, 0) => (IcmpPacket.TypeTimeExceeded, 0),
        (Icmpv6Packet.TypeTimeExceeded, 1) => (IcmpPacket.TypeTimeExceeded, 1),
        // Destination Unreachable.
        (Icmpv6Packet.TypeDestinationUnreachable, 0)
            => (IcmpPacket.TypeDestinationUnreachable, 0),  // no route → network unreachable
        (Icmpv6Packet.TypeDestinationUnreachable, 1)
            => (IcmpPacket.TypeDestinationUnreachable, 13), // administratively prohibited
        (Icmpv6Packet.TypeDestinationUnreachable, 2)
            => (IcmpPacket.TypeDestinationUnreachable, 0),  // beyond scope of source address
        (Icmpv6Packet.TypeDestinationUnreachable, 3)
            => (IcmpPacket.TypeDestinationUnreachable, 1),  // address unreachable → host unreachable
        (Icmpv6Packet.TypeDestinationUnreachable, 4)
            => (IcmpPacket.TypeDestinationUnreachable, 3),  // port unreachable — the target itself, not a hop
        (Icmpv6Packet.TypeDestinationUnreachable, 5)
            => (IcmpPacket.TypeDestinationUnreachable, 13), // source address failed policy
        (Icmpv6Packet.TypeDestinationUnreachable, 6)
            => (IcmpPacket.TypeDestinationUnreachable, 13), // reject route to destination
        (Icmpv6Packet.TypeDestinationUnreachable, 7)
            => (IcmpPacket.TypeDestinationUnreachable, 5),  // source routing header error → source route failed
        (Icmpv6Packet.TypeEchoReply, 0) => (IcmpPacket.TypeEchoReply, IcmpPacket.CodeEchoReply),
        _ => null,
    };

    /// <summary>
    /// Reads the MPLS label stack (RFC 4950) from the extension structure (RFC 4884) of a
    /// Time Exceeded message, either family. Null when the message is not Time Exceeded,
    /// carries no extension structure, or holds no MPLS label stack object.
    /// </summary>
    internal static List<MplsLabel>? ExtractMplsLabels(
        ReadOnlySpan<byte> buffer, int receivedBytes, AddressFamily family)
    {
        var icmpOffset = GetIcmpOffset(buffer, receivedBytes);
        if (icmpOffset < 0) return null;

        var icmpType = buffer[icmpOffset];
        var timeExceededType = family == AddressFamily.InterNetworkV6
            ? Icmpv6Packet.TypeTimeExceeded
            : IcmpPacket.TypeTimeExceeded;

        // The extension structure follows the 128-byte original-datagram field.
        var extensionOffset = icmpOffset + 8 + 128;
        // With a 20-byte IPv4 header the extension header starts at 156 and the first object at
        // 160. A headerless ICMPv6 message puts them at 136 and 140.
        if (icmpType != timeExceededType || receivedBytes <= extensionOffset) return null;

        // Stays null unless a label-stack object is found. Such an object with no complete entry
        // returns an empty list.
        List<MplsLabel>? labels = null;

        // Skip the 4-byte extension header (version, reserved, checksum), then walk the
        // objects, each aligned to a 32-bit boundary.
        for (int objectOffset = extensionOffset + 4;
             objectOffset + 4 < receivedBytes;
             objectOffset = (objectOffset + 3) & ~3)
        {
            // The object length is big-endian and includes the 4-byte object header.
            var objectLength = (buffer[objectOffset] << 8) | buffer[objectOffset + 1];
            var classNum = buffer[objectOffset + 2];
            var classType = buffer[objectOffset + 3];
            // A length under 4 would not move the walk past the object's own header, and a length
            // running past the received bytes is truncated. Either case ends the walk and keeps
            // whatever was already read.
            if (objectLength < 4 || objectOffset + objectLength > receivedBytes) break;

            // Class 1, C-Type 1: incoming MPLS label stack.
            if (classNum == 1 && classType == 1)
            {
                // Each label-stack object starts a new list, so only the last such object's
                // entries are returned.
                labels = new List<MplsLabel>();
                var entryOffset = objectOffset + 4;
                // Only whole 4-byte entries inside the object are read; a trailing partial entry
                // is ignored.
                while (entryOffset + 4 <= objectOffset + objectLength)
                {
                    var entry = ((uint)buffer[entryOffset] << 24)
                        | ((uint)buffer[entryOffset + 1] << 16)
                        | ((uint)buffer[entryOffset + 2] << 8)
                        | buffer[entryOffset + 3];

                    // Entry layout: label in the top 20 bits, traffic class in 3, bottom-of-stack
                    // in 1, TTL in the low 8. Example: 0x000641FE gives label 100, class 0, bottom
                    // set, TTL 254.
                    var label = (int)(entry >> 12);
                    var trafficClass = (int)(entry >> 9) & 7;
                    var bottomOfStack = ((entry >> 8) & 1) == 1;
                    var labelTtl = (int)(entry & 0xFF);
                    labels.Add(new MplsLabel(label, trafficClass, bottomOfStack, labelTtl));

                    entryOffset += 4;
                    // The bottom-of-stack bit ends the stack even if the object has bytes left.
                    if (bottomOfStack) break;
                }
            }

            // Advances past the whole object, header included. The loop step then rounds up to a
            // multiple of 4, so 157 becomes 160.
            objectOffset += objectLength;
        }

        return labels;
    }
}
