using System.Net;
using System.Text;
using PacketDotNet;

namespace TelvoMex.Core.Multicast;

// ── IGMP ──
/// <summary>
/// IGMP decoder — two layouts, because the RFC did (RFC 9776 §4, obsoletes 3376).
/// IGMPv1 (RFC 1112) and IGMPv2 (RFC 2236) messages are a fixed 8 bytes; IGMPv3
/// queries are 12 bytes plus a source list and reports are a variable group-record
/// list. The checksum is the same one's-complement sum over the whole message and
/// is RECOMPUTED here, over the bytes received — never read out of the datagram and
/// echoed back as if it were verified. v3 group-records are fully unpacked: record
/// type, source count, group address and every source address, not a byte range.
/// </summary>
public sealed class IgmpDecoder : IProtocolDecoder
{
    internal const byte TypeMembershipQuery = 0x11;
    internal const byte TypeV1MembershipReport = 0x12;
    internal const byte TypeDvmrp = 0x13;
    internal const byte TypePimVersion1 = 0x14;
    internal const byte TypeCiscoTrace = 0x15;
    internal const byte TypeV2MembershipReport = 0x16;
    internal const byte TypeLeaveGroup = 0x17;
    internal const byte TypeMtraceResponse = 0x1E;
    internal const byte TypeMtraceRequest = 0x1F;
    internal const byte TypeV3MembershipReport = 0x22;
    internal const byte TypeMulticastRouterAdvertisement = 0x30;
    internal const byte TypeMulticastRouterSolicitation = 0x31;
    internal const byte TypeMulticastRouterTermination = 0x32;

    // RFC 3376 §4.1.1 — a group record's type, stored verbatim (RFC 9776 kept them).
    internal const byte RecordModeIsInclude = 1;
    internal const byte RecordModeIsExclude = 2;
    internal const byte RecordChangeToIncludeMode = 3;
    internal const byte RecordChangeToExcludeMode = 4;
    internal const byte RecordAllowNewSources = 5;
    internal const byte RecordBlockOldSources = 6;

    // RFC 3376 §4.1 fixed format: a 4-byte preamble then the group address. 8 bytes
    // is the floor for anything this decoder will call a message.
    internal const int MinimumMessageLength = 8;
    // RFC 3376 §4.1.6-4.1.8 — an IGMPv3 query adds S-Flag/QRV (byte 8), QQIC (byte 9)
    // and a 16-bit source count (bytes 10-11) before the source list.
    internal const int V3QueryMinimumLength = 12;
    // RFC 3376 §4.2.1 — every group record opens with type, aux-data-len, number of
    // sources and the multicast address: 4 bytes then a 4-byte group address.
    internal const int GroupRecordHeaderLength = 8;
    // RFC 3376 §4.1.1 — max resp time is an unsigned byte below this value, else a
    // floating-point code (0x80-0xFF). QQIC uses the same RFC 3376 §4.1.7 encoding.
    internal const byte FloatingPointThreshold = 0x80;
    // A group-record count comes off the wire as a 16-bit field. These caps are display
    // limits, not protocol limits — a declared count can be far larger than the buffer
    // actually holds, and a multicast feed must not cost memory proportional to a lie.
    internal const int MaxRenderedGroupRecords = 64;
    internal const int MaxRenderedSources = 32;

    public ProtocolType Transport => ProtocolType.Igmp;

    public bool CanDecode(PacketEvidence e) => e.IpProtocol == ProtocolType.Igmp;

    /// <summary>
    /// RFC 3376 §4.1.1 / RFC 2236 §2 — a code below 128 is the time itself, one
    /// tenth of a second per count; 128-255 is a floating-point value: mantissa in
    /// the low nibble, exponent in bits 6-4, value = (0x10 | mant) &lt;&lt; (exp + 3).
    /// </summary>
    internal static int DecodeFloatingPointCode(byte code)
    {
        // Codes below 0x80 pass through unchanged. For example, 100 is 100 tenths, which is 10s.
        if (code < FloatingPointThreshold) return code;
        int mant = code & 0x0F;
        int exp = (code >> 4) & 0x07;
        // For example, code 0x8A gives mantissa 10 and exponent 0, so (0x10|10) << 3 = 26*8 = 208
        // tenths, which is 20.8s. The largest code, 0xFF, gives 31 << 10 = 31744 tenths.
        return (0x10 | mant) << (exp + 3);
    }

    /// <summary>Renders a tenths-of-a-second value the way the RFC states them:
    /// milliseconds from the protocol's own 1/10-second granularity, seconds for
    /// the reader.</summary>
    internal static string FormatTenths(int tenths)
        => $"{tenths * 100}ms ({tenths / 10.0:0.0##}s)";

    /// <summary>
    /// RFC 3376 §4.1.9 — the message checksum is the 16-bit one's complement of the
    /// ones-complement sum over the entire IGMP message (from the type field to the
    /// end). Sum every 16-bit word and fold the carries back in; a correct message
    /// folds to 0xFFFF, so the recomputed checksum (its one's complement) is zero.
    /// A trailing odd byte is the high octet of a final padded word.
    /// </summary>
    internal static bool ChecksumIsValid(byte[] data)
    {
        // Anything shorter than the minimum is never reported as valid, whatever its bytes.
        if (data.Length < MinimumMessageLength) return false;
        int sum = 0;
        // The sum accumulates in an int and is folded afterwards. For example, 0x1FFFE folds to
        // 0xFFFF, the value a correct message reaches.
        for (int i = 0; i + 1 < data.Length; i += 2) sum += (data[i] << 8) | data[i + 1];
        // For an odd length, the last byte is treated as the high octet with a zero low octet.
        if ((data.Length & 1) == 1) sum += data[data.Length - 1] << 8;
        while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (~sum & 0xFFFF) == 0;
    }

    internal static string TypeName(byte type) => type switch
    {
        TypeMembershipQuery => "Membership Query",
        TypeV1MembershipReport => "v1 Membership Report",
        TypeDvmrp => "DVMRP",
        TypePimVersion1 => "PIM version 1",
        TypeCiscoTrace => "Cisco Trace",
        TypeV2MembershipReport => "v2 Membership Report",
        TypeLeaveGroup => "Leave Group",
        TypeMtraceResponse => "Multicast Traceroute Response",
        TypeMtraceRequest => "Multicast Traceroute Request",
        TypeV3MembershipReport => "v3 Membership Report",
        TypeMulticastRouterAdvertisement => "Multicast Router Advertisement",
        TypeMulticastRouterSolicitation => "Multicast Router Solicitation",
        TypeMulticastRouterTermination => "Multicast Router Termination",
        _ => $"Type 0x{type:X2}",
    };

    /// <summary>
    /// RFC 3376 §4 / RFC 2236 — only the query and the two group reports carry a
    /// group address at bytes 4-7. DVMRP, the router solicitation/advertisement/
    /// termination and the IGMPv3 report do not, and reading that span there would
    /// be inventing a group.
    /// </summary>
    internal static bool CarriesGroupAddress(byte type)
        => type is TypeMembershipQuery or TypeV1MembershipReport or TypeV2MembershipReport or TypeLeaveGroup;

    internal static string RecordTypeName(byte recordType) => recordType switch
    {
        RecordModeIsInclude => "MODE_IS_INCLUDE",
        RecordModeIsExclude => "MODE_IS_EXCLUDE",
        RecordChangeToIncludeMode => "CHANGE_TO_INCLUDE_MODE",
        RecordChangeToExcludeMode => "CHANGE_TO_EXCLUDE_MODE",
        RecordAllowNewSources => "ALLOW_NEW_SOURCES",
        RecordBlockOldSources => "BLOCK_OLD_SOURCES",
        _ => $"record type {recordType}",
    };

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "IGMP";
        var data = p.RawData;
        if (data.Length < MinimumMessageLength)
        {
            // RFC 3376 §4.1: 8 bytes is the shortest message; report what arrived.
            p.Summary = $"IGMP (truncated — {data.Length} of at least {MinimumMessageLength} bytes, " +
                        $"from {p.SourceAddress})";
            p.DecodedDetail =
                $"IGMP message truncated: {data.Length} bytes received, {MinimumMessageLength} is the shortest legal message\n";
            return;
        }

        byte type = data[0];
        string typeName = TypeName(type);
        bool checksumValid = ChecksumIsValid(data);

        var sb = new StringBuilder();
        sb.AppendLine($"Type: {typeName} (0x{type:X2})");

        // The query is tested before CarriesGroupAddress because that set also includes the query.
        // Swapping the order would skip query decoding.
        if (type == TypeMembershipQuery)
        {
            DecodeQuery(p, data, sb);
        }
        else if (type == TypeV3MembershipReport)
        {
            DecodeV3Report(p, data, sb);
        }
        else if (CarriesGroupAddress(type))
        {
            // The ONLY place the 4-byte address at offset 4 is read as a group.
            var group = new IPAddress(data.AsSpan(4, 4));
            p.Summary = $"IGMP {typeName} for {group}";
            sb.AppendLine($"Group Address: {group}");
        }
        else
        {
            // DVMRP / router advertisement / solicitation / termination put their
            // own fields where the query and reports keep the group — printing
            // bytes 4-7 as "Group Address" there would be a fabricated reading.
            p.Summary = $"IGMP {typeName} (type 0x{type:X2}, {data.Length} bytes)";
            sb.AppendLine(
                "Group Address: not carried by this message type — bytes 4-7 belong to the message's own layout and are not decoded here");
        }

        // The displayed value is the one on the wire. Validity comes from the recomputed sum, not
        // from comparing against this field.
        sb.AppendLine($"Checksum: 0x{((data[2] << 8) | data[3]):X4} ({(checksumValid ? "valid" : "INVALID")})");
        // This is appended after the branch that sets Summary, because every branch overwrites it.
        if (!checksumValid) p.Summary += " [checksum invalid]";

        p.DecodedDetail = sb.ToString();
    }

    private static void DecodeQuery(MulticastPacket p, byte[] data, StringBuilder sb)
    {
        byte maxRespCode = data[1];
        var group = new IPAddress(data.AsSpan(4, 4));
        bool isGeneral = group.Equals(IPAddress.Any);

        // Length alone selects v3. The Max Resp Code is only consulted for exactly 8 bytes.
        if (data.Length >= V3QueryMinimumLength)
        {
            DecodeV3Query(p, data, sb, maxRespCode, group, isGeneral);
            return;
        }

        // Exactly 8 bytes is the v1/v2 fixed format. The Max Resp Code distinguishes
        // them (RFC 3376 §7.1): v1 puts 0x00 there, where v2 and v3 state an actual
        // time. Anything longer but short of 12 is a query that claims to be neither.
        if (data.Length != MinimumMessageLength)
        {
            sb.AppendLine(
                $"Version: undetermined — RFC 3376 §7.1 reads the version off the length, " +
                $"and a query is either {MinimumMessageLength} bytes (v1/v2) or at least " +
                $"{V3QueryMinimumLength} (v3); this one is {data.Length}");
            sb.AppendLine($"Group Address: {group}");
            p.Summary = $"IGMP Membership Query (malformed — {data.Length} bytes)";
            return;
        }

        // At exactly 8 bytes, a zero code is read as v1 and a non-zero code as v2.
        if (maxRespCode == 0)
        {
            sb.AppendLine($"Version: IGMPv1 (RFC 1112) — {MinimumMessageLength} bytes with Max " +
                          $"Response Code 0 (RFC 3376 §7.1)");
            // RFC 1112 gave an IGMPv1 query no Max Resp Code at all; code 0 is the
            // whole of the wire evidence, and implied 10s is 1112's, not 3376's.
            sb.AppendLine("Max Response Time: not carried — an IGMPv1 query has no such field");
            sb.AppendLine($"Group Address: {group}" + (isGeneral ? " (general query — every group)" : ""));
            p.Summary = isGeneral ? "IGMPv1 General Query" : $"IGMPv1 Query for {group}";
        }
        else
        {
            int maxRespTenths = DecodeFloatingPointCode(maxRespCode);
            sb.AppendLine($"Version: IGMPv2 (RFC 2236) — {MinimumMessageLength} bytes with a non-zero " +
                          $"Max Response Code (RFC 3376 §7.1)");
            sb.AppendLine($"Max Response Time: {FormatTenths(maxRespTenths)} [code 0x{maxRespCode:X2}]");
            sb.AppendLine($"Group Address: {group}" + (isGeneral ? " (general query — every group)" : ""));
            p.Summary = isGeneral
                ? $"IGMPv2 General Query (max resp {FormatTenths(maxRespTenths)})"
                : $"IGMPv2 Group-Specific Query for {group} (max resp {FormatTenths(maxRespTenths)})";
        }
    }

    private static void DecodeV3Query(MulticastPacket p, byte[] data, StringBuilder sb,
        byte maxRespCode, IPAddress group, bool isGeneral)
    {
        // >= 12 bytes is what makes it an IGMPv3 membership query (RFC 3376 §7.1
        // reads the version off the length alone).
        int maxRespTenths = DecodeFloatingPointCode(maxRespCode);
        byte flagsQrv = data[8];
        // Byte 8 holds S in bit 3 and QRV in bits 2-0; the high nibble is not read.
        bool suppress = ((flagsQrv >> 3) & 0x1) == 1;            // RFC 3376 §4.1.6
        int qrv = flagsQrv & 0x07;
        int qqi = DecodeFloatingPointCode(data[9]);              // RFC 3376 §4.1.7
        int declaredSources = (data[10] << 8) | data[11];        // RFC 3376 §4.1.8
        // Whole 4-byte addresses after the 12-byte header, capped at the declared count. For
        // example, a 21-byte query holds (21-12)/4 = 2 sources.
        int present = Math.Max(0, (data.Length - V3QueryMinimumLength) / 4);
        if (present > declaredSources) present = declaredSources;
        // Rendering is capped at 32, so a declared 65535 never drives the loop beyond what is
        // shown.
        int rendered = Math.Min(present, MaxRenderedSources);

        string version = $"Version: IGMPv3 (RFC 3376) — {V3QueryMinimumLength} bytes or more (RFC 3376 §7.1)";
        string maxResp = $"Max Response Time: {FormatTenths(maxRespTenths)} [code 0x{maxRespCode:X2}]";
        string groupLine = $"Group Address: {group}" + (isGeneral ? " (general query — every group)" : "");

        sb.AppendLine(version);
        sb.AppendLine(maxResp);
        sb.AppendLine(groupLine);
        // RFC 3376 §4.1.6 — S Flag, suppress router-side processing.
        sb.AppendLine($"S Flag (suppress router-side processing): {(suppress ? 1 : 0)}");
        sb.AppendLine(qrv == 0
            ? "QRV (Querier's Robustness Variable): unknown — 0 means the querier is not stating it (RFC 3376 §4.1.6)"
            : $"QRV (Querier's Robustness Variable): {qrv}");
        sb.AppendLine($"QQIC (Querier's Query Interval): {FormatTenths(qqi)} " +
                      $"[code 0x{data[9]:X2}]");
        sb.AppendLine($"Number of Sources: {declaredSources} declared");

        if (present < declaredSources)
            sb.AppendLine($"  {present} present in the message — truncated, the remaining " +
                          $"{declaredSources - present} are not in the buffer");
        if (rendered < present)
            sb.AppendLine($"  showing the first {rendered} of {present} " +
                          $"(display limit {MaxRenderedSources})");
        for (int i = 0; i < rendered; i++)
        {
            var src = new IPAddress(data.AsSpan(V3QueryMinimumLength + i * 4, 4));
            sb.AppendLine($"  Source {i + 1}: {src}");
        }

        string summary = $"(max resp {FormatTenths(maxRespTenths)})";
        // The kind of query follows the declared count, not the number present. A truncated source
        // list is still called group-and-source-specific.
        p.Summary = declaredSources > 0
            ? $"IGMPv3 Group-and-Source-Specific Query for {group}, {declaredSources} source(s) {summary}"
            : isGeneral ? $"IGMPv3 General Query {summary}" : $"IGMPv3 Group-Specific Query for {group} {summary}";
    }

    private static void DecodeV3Report(MulticastPacket p, byte[] data, StringBuilder sb)
    {
        // RFC 3376 §4.2.3 — reserved at bytes 4-5, Number of Group Records at 6-7,
        // the records themselves from byte 8.
        int recordCount = (data[6] << 8) | data[7];
        // The report header is 8 bytes, so records start at byte 8; the value is taken from
        // MinimumMessageLength rather than from a separate constant.
        int offset = MinimumMessageLength;   // byte 8

        var records = new StringBuilder();
        int rendered = 0;
        bool truncated = false;
        bool displayLimited = false;

        for (; rendered < recordCount; rendered++)
        {
            // The display cap is tested before the buffer check, so a long report stops at 64
            // records even when more would fit.
            if (rendered >= MaxRenderedGroupRecords)
            {
                // The declared count is the sender's claim; it is not a reason to
                // loop, allocate or describe that many records.
                displayLimited = true;
                break;
            }
            // The next record has no complete 8-byte header left. Nothing of it is printed, and it
            // is not counted.
            if (offset + GroupRecordHeaderLength > data.Length) { truncated = true; break; }

            byte recordType = data[offset];                                     // §4.2.4
            byte auxDataLength = data[offset + 1];                              // §4.2.5
            int numberOfSources = (data[offset + 2] << 8) | data[offset + 3];   // §4.2.6
            var multicast = new IPAddress(data.AsSpan(offset + 4, 4));          // §4.2.7

            // Sources and auxiliary data are both counted in 4-byte words. For example, 2 sources
            // and 1 aux word give 8 + 2*4 + 1*4 = 20 bytes.
            int recordLength = GroupRecordHeaderLength + numberOfSources * 4 + auxDataLength * 4;
            // This is checked before any source is read, so the source loop below never indexes
            // past the buffer once a record is accepted.
            bool recordFits = offset + recordLength <= data.Length;

            string leaveNote =
                numberOfSources == 0 && recordType is RecordModeIsInclude or RecordChangeToIncludeMode
                    ? " — the receiver is NOT a member of this group (an INCLUDE record with no sources is the " +
                      "IGMPv3 leave)"
                    : "";

            records.AppendLine(
                $"  Record {rendered + 1}: {RecordTypeName(recordType)} group={multicast} sources={numberOfSources}" + leaveNote);

            if (!recordFits)
            {
                // RFC 3376 §4.2.5 — the record declares more data than it has.
                // Walking on from here would read the records that followed as
                // if they started where the missing bytes were.
                records.AppendLine(
                    $"    declared length {recordLength} bytes exceeds the {data.Length - offset} that remain — truncated, and the " +
                    "records after it cannot be located");
                // The header of this record was already printed, so it is counted as rendered
                // before stopping. The summary then reads "k of N" including the partial record.
                rendered++;
                truncated = true;
                break;
            }

            int sourceRendered = Math.Min(numberOfSources, MaxRenderedSources);
            if (sourceRendered < numberOfSources)
                records.AppendLine($"    showing the first {sourceRendered} of {numberOfSources} sources " +
                                   $"(display limit {MaxRenderedSources})");
            for (int s = 0; s < sourceRendered; s++)
            {
                var source = new IPAddress(data.AsSpan(offset + GroupRecordHeaderLength + s * 4, 4));   // §4.2.8
                records.AppendLine($"    Source {s + 1}: {source}");
            }
            if (auxDataLength > 0)
                records.AppendLine($"    Auxiliary data: {auxDataLength * 4} bytes (not interpreted)");   // §4.2.5

            // Advancing by the declared length is what locates the next record. That only holds
            // because recordFits was true.
            offset += recordLength;
        }

        // A report whose loop ran out of buffer did not decode — it ended early.
        // Announcing "Number of Group Records: N" for a record list that was cut
        // short states an inventory never established.
        bool fullyDecoded = rendered == recordCount && !truncated;
        // When neither flag is set but the count is still short, the label says "truncated". That
        // case arises from the header check breaking the loop.
        string decoded = displayLimited
            ? $"display limited to the first {MaxRenderedGroupRecords}"
            : "truncated — the message ends before the records do";
        sb.AppendLine(fullyDecoded
            ? $"Number of Group Records: {recordCount}"
            : $"Group Records: {rendered} of {recordCount} declared ({decoded})");
        sb.Append(records);
        p.Summary = fullyDecoded
            ? $"IGMPv3 Report ({recordCount} group record{(recordCount == 1 ? "" : "s")})"
            : $"IGMPv3 Report ({rendered} of {recordCount} group records — {(displayLimited ? "display limited" : "truncated")})";
    }
}

// ── mDNS ──
/// <summary>
/// mDNS decoder — parses question/answer/authority/additional sections.
/// </summary>
public sealed class MdnsDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) =>
        e.DestPort == 5353 || e.GroupAddress == "224.0.0.251";

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "mDNS";
        // A DNS-format header is 12 bytes: ID, flags and four 16-bit counts.
        if (p.RawData.Length < 12) { p.Summary = "mDNS (truncated)"; return; }

        int flags = (p.RawData[2] << 8) | p.RawData[3];
        bool isResponse = (flags & 0x8000) != 0;
        int qdCount = (p.RawData[4] << 8) | p.RawData[5];
        int anCount = (p.RawData[6] << 8) | p.RawData[7];
        int nsCount = (p.RawData[8] << 8) | p.RawData[9];
        int arCount = (p.RawData[10] << 8) | p.RawData[11];

        string direction = isResponse ? "Response" : "Query";
        p.Summary = $"mDNS {direction} QD={qdCount} AN={anCount} NS={nsCount} AR={arCount}";

        var sb = new StringBuilder();
        sb.AppendLine($"mDNS {direction}");
        // 0x0400 is the AA bit of the DNS flags word.
        sb.AppendLine($"  Flags: 0x{flags:X4} ({direction}{(((flags & 0x0400) != 0) ? ", Authoritative" : "")})");
        sb.AppendLine($"  Questions: {qdCount}");
        sb.AppendLine($"  Answers: {anCount}");
        sb.AppendLine($"  Authority: {nsCount}");
        sb.AppendLine($"  Additional: {arCount}");

        int offset = 12;

        // Parse questions
        if (qdCount > 0) sb.AppendLine("  ── Questions ──");
        // The loop needs room for at least the 4-byte type and class after the name. The check
        // after ReadDnsName repeats this test, because a name can consume the rest of the buffer.
        for (int i = 0; i < qdCount && offset < p.RawData.Length - 4; i++)
        {
            string name = ReadDnsName(p.RawData, ref offset);
            if (offset + 4 > p.RawData.Length) break;
            int qtype = (p.RawData[offset] << 8) | p.RawData[offset + 1];
            int qclass = (p.RawData[offset + 2] << 8) | p.RawData[offset + 3];
            offset += 4;
            sb.AppendLine($"    {name} {DnsTypeName(qtype)} {(qclass == 1 ? "IN" : $"class={qclass}")}");
        }

        // Parse answer/authority/additional records
        void ParseRecords(int count, string section)
        {
            if (count <= 0) return;
            sb.AppendLine($"  ── {section} ({count}) ──");
            // Each record needs 10 fixed bytes after its name: type, class, TTL and RDLENGTH.
            for (int i = 0; i < count && offset + 10 < p.RawData.Length; i++)
            {
                string rname = ReadDnsName(p.RawData, ref offset);
                if (offset + 10 > p.RawData.Length) break;
                int rtype = (p.RawData[offset] << 8) | p.RawData[offset + 1];
                int rclass = (p.RawData[offset + 2] << 8) | p.RawData[offset + 3];
                uint ttl = (uint)((p.RawData[offset + 4] << 24) | (p.RawData[offset + 5] << 16) |
                                  (p.RawData[offset + 6] << 8) | p.RawData[offset + 7]);
                int rdLen = (p.RawData[offset + 8] << 8) | p.RawData[offset + 9];
                offset += 10;

                string rdDesc = "";
                int rdStart = offset;

                // A and AAAA are only shown when RDLENGTH matches the address size. Any other
                // length falls through to the byte-count display.
                if (rtype == 1 && rdLen == 4 && offset + 4 <= p.RawData.Length) // A
                    rdDesc = new IPAddress(p.RawData.AsSpan(offset, 4)).ToString();
                else if (rtype == 28 && rdLen == 16 && offset + 16 <= p.RawData.Length) // AAAA
                    rdDesc = new IPAddress(p.RawData.AsSpan(offset, 16)).ToString();
                else if (rtype == 12 || rtype == 5 || rtype == 2) // PTR, CNAME, NS
                    rdDesc = ReadDnsName(p.RawData, ref offset);
                else if (rtype == 16 && offset + 1 <= p.RawData.Length) // TXT
                {
                    var txt = new List<string>();
                    int txtOff = offset;
                    // TXT is a sequence of length-prefixed strings, bounded by both RDLENGTH and
                    // the buffer.
                    while (txtOff < offset + rdLen && txtOff < p.RawData.Length)
                    {
                        int txtLen = p.RawData[txtOff++];
                        if (txtOff + txtLen > p.RawData.Length) break;
                        txt.Add(Encoding.ASCII.GetString(p.RawData, txtOff, txtLen));
                        txtOff += txtLen;
                    }
                    rdDesc = string.Join("; ", txt);
                }
                else if (rtype == 33 && rdLen >= 6 && offset + 6 <= p.RawData.Length) // SRV
                {
                    int prio = (p.RawData[offset] << 8) | p.RawData[offset + 1];
                    int weight = (p.RawData[offset + 2] << 8) | p.RawData[offset + 3];
                    int port = (p.RawData[offset + 4] << 8) | p.RawData[offset + 5];
                    // A copy of the offset is used so that reading the target name leaves offset
                    // at rdStart.
                    int tgtOff = offset + 6;
                    string target = ReadDnsName(p.RawData, ref tgtOff);
                    rdDesc = $"priority={prio} weight={weight} port={port} target={target}";
                }
                else if (rtype == 47 && rdLen >= 2) // NSEC
                    rdDesc = $"(NSEC {rdLen} bytes)";
                else
                    rdDesc = $"({rdLen} bytes)";

                // The next record is always located from the declared RDLENGTH, whatever the
                // branch above consumed.
                offset = rdStart + rdLen;

                // Integer division truncates. For example, a TTL of 4500 shows as "1h" and 90
                // shows as "1m".
                string ttlStr = ttl >= 3600 ? $"{ttl / 3600}h" : ttl >= 60 ? $"{ttl / 60}m" : $"{ttl}s";
                sb.AppendLine($"    {rname} {DnsTypeName(rtype)} TTL={ttlStr} {rdDesc}");
            }
        }

        ParseRecords(anCount, "Answers");
        ParseRecords(nsCount, "Authority");
        ParseRecords(arCount, "Additional");

        p.DecodedDetail = sb.ToString();
    }

    internal static string ReadDnsName(byte[] data, ref int offset) => ReadDnsName(data, ref offset, 0);

    /// <summary>
    /// Reads a DNS name, following compression pointers (RFC 1035 §4.1.4). The
    /// recursion depth is capped: a pointer chain can name any offset in the message,
    /// including one that eventually points back at itself — left unchecked that is
    /// a stack overflow driven entirely by the capture.
    /// </summary>
    private static string ReadDnsName(byte[] data, ref int offset, int depth)
    {
        // Each pointer hop adds one level. Past 10 levels an empty string is returned for that
        // part of the name.
        if (depth > 10) return "";
        var labels = new List<string>();
        // The guard caps labels per call at 64, so a long run of labels ends even without a
        // terminating zero.
        int guard = 0;
        while (offset < data.Length && guard++ < 64)
        {
            byte len = data[offset];
            if (len == 0) { offset++; break; }

            if ((len & 0xC0) == 0xC0) // compression pointer
            {
                if (offset + 1 >= data.Length) break;
                // The pointer is the low 14 bits across two bytes.
                int ptr = ((len & 0x3F) << 8) | data[offset + 1];
                offset += 2;
                if (ptr >= data.Length) break;          // out of range: stop, do not follow
                // A pointer always ends the name. The caller's offset stays just past the 2
                // pointer bytes, while ptr moves independently.
                labels.Add(ReadDnsName(data, ref ptr, depth + 1));
                break;
            }

            offset++;
            // A label longer than the remaining buffer ends the name without reading it.
            if (offset + len > data.Length) break;
            labels.Add(Encoding.ASCII.GetString(data, offset, len));
            offset += len;
        }
        return string.Join('.', labels);
    }

    internal static string DnsTypeName(int type) => type switch
    {
        1 => "A", 2 => "NS", 5 => "CNAME", 6 => "SOA", 12 => "PTR",
        15 => "MX", 16 => "TXT", 28 => "AAAA", 33 => "SRV", 41 => "OPT",
        47 => "NSEC", 48 => "DNSKEY", 50 => "NSEC3", 65 => "HTTPS", 255 => "ANY",
        _ => $"TYPE{type}",
    };
}

// ── SSDP ──
/// <summary>
/// SSDP decoder — parses HTTP-format text of M-SEARCH and NOTIFY messages.
/// </summary>
public sealed class SsdpDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) => e.DestPort == 1900;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "SSDP";
        if (p.RawData.Length == 0) { p.Summary = "SSDP (empty payload)"; p.DecodedDetail = "(no data)"; return; }

        string text = Encoding.ASCII.GetString(p.RawData);
        // The first line is taken up to the first CR or LF, so CRLF and bare LF messages both
        // work.
        string firstLine = text.Split(['\r', '\n'])[0];

        if (firstLine.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
            p.Summary = "SSDP M-SEARCH (discovery request)";
        else if (firstLine.StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase))
            p.Summary = "SSDP NOTIFY (advertisement)";
        else if (firstLine.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            p.Summary = "SSDP Response";
        else
            p.Summary = $"SSDP: {firstLine[..Math.Min(60, firstLine.Length)]}";

        // Parse headers
        var sb = new StringBuilder();
        sb.AppendLine(firstLine);
        foreach (string line in text.Split('\n'))
        {
            string trimmed = line.Trim();
            // Lines without a colon, including an M-SEARCH or NOTIFY start line, are skipped, so
            // only header lines are listed here.
            if (string.IsNullOrEmpty(trimmed) || !trimmed.Contains(':')) continue;
            sb.AppendLine($"  {trimmed}");
        }
        p.DecodedDetail = sb.ToString();
    }
}

// ── LLMNR ──
/// <summary>
/// LLMNR decoder — basic query/response parsing.
/// </summary>
public sealed class LlmnrDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) =>
        e.DestPort == 5355 || e.GroupAddress == "224.0.0.252";

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "LLMNR";
        if (p.RawData.Length < 12) { p.Summary = "LLMNR (truncated)"; return; }

        int flags = (p.RawData[2] << 8) | p.RawData[3];
        bool isResponse = (flags & 0x8000) != 0;
        int qdCount = (p.RawData[4] << 8) | p.RawData[5];
        int anCount = (p.RawData[6] << 8) | p.RawData[7];

        int offset = 12;
        // Only the first question's name is read. The offset that advances is not used afterwards.
        string name = qdCount > 0 ? MdnsDecoder.ReadDnsName(p.RawData, ref offset) : "?";
        p.Summary = isResponse
            ? $"LLMNR Response for '{name}' ({anCount} answer(s))"
            : $"LLMNR Query for '{name}'";
        p.DecodedDetail = $"LLMNR {(isResponse ? "Response" : "Query")}\n  Name: {name}\n  Questions: {qdCount}\n  Answers: {anCount}";
    }
}

// ── OSPF ──
/// <summary>
/// OSPF decoder — parses OSPFv2 header for basic routing state visibility.
/// OSPF runs directly over IP protocol 89 using multicast 224.0.0.5/224.0.0.6.
/// </summary>
public sealed class OspfDecoder : IProtocolDecoder
{
    /// <summary>
    /// 89 is not a named member of the enum, so the raw value is cast.
    /// </summary>
    public ProtocolType Transport => (ProtocolType)89;

    public bool CanDecode(PacketEvidence e) => e.IpProtocol == (ProtocolType)89;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "OSPF";
        // 24 bytes is the fixed OSPFv2 header. Router and area IDs are read at bytes 4 and 8 from
        // it.
        if (p.RawData.Length < 24) { p.Summary = "OSPF (truncated)"; return; }

        byte version = p.RawData[0];
        byte type = p.RawData[1];
        int packetLength = (p.RawData[2] << 8) | p.RawData[3];
        var routerId = new IPAddress(p.RawData.AsSpan(4, 4));
        var areaId = new IPAddress(p.RawData.AsSpan(8, 4));

        string typeName = type switch {
            1 => "Hello", 2 => "Database Description",
            3 => "Link State Request", 4 => "Link State Update", 5 => "Link State Ack",
            _ => $"Type {type}"
        };

        p.Summary = $"OSPFv{version} {typeName} from Router {routerId} Area {areaId}";

        var sb = new StringBuilder();
        sb.AppendLine($"OSPF Version: {version}");
        sb.AppendLine($"Type: {typeName} ({type})");
        sb.AppendLine($"Packet Length: {packetLength}");
        sb.AppendLine($"Router ID: {routerId}");
        sb.AppendLine($"Area ID: {areaId}");

        // Hello fields are read only when 24 header bytes plus 20 Hello bytes are present. Shorter
        // Hellos get the header lines only.
        if (type == 1 && p.RawData.Length >= 44) // Hello
        {
            var mask = new IPAddress(p.RawData.AsSpan(24, 4));
            // Bytes 30-31 between the hello interval and the dead interval are not decoded.
            int hello = (p.RawData[28] << 8) | p.RawData[29];
            int dead = (p.RawData[32] << 24) | (p.RawData[33] << 16) | (p.RawData[34] << 8) | p.RawData[35];
            var dr = new IPAddress(p.RawData.AsSpan(36, 4));
            var bdr = new IPAddress(p.RawData.AsSpan(40, 4));
            sb.AppendLine($"Network Mask: {mask}");
            sb.AppendLine($"Hello Interval: {hello}s");
            sb.AppendLine($"Dead Interval: {dead}s");
            sb.AppendLine($"Designated Router: {dr}");
            sb.AppendLine($"Backup DR: {bdr}");
        }

        p.DecodedDetail = sb.ToString();
    }
}
