namespace TelvoMex.Core.Capture;

using System.Buffers.Binary;

/// <summary>
/// Counts the packet records in a pcap / pcapng capture file by walking its own framing from
/// the end of one record to the start of the next. Each libpcap record header carries the
/// captured length of its payload. Each pcapng block carries its total length, and the block's
/// trailing length must agree with its leading length. The walk stops at the file's end.
///
/// <para><b>Formats.</b> A <c>pcap</c> global header is 24 bytes (<c>0xA1B2C3D4</c>), or <c>0xA1B23C4D</c>
/// in the nanosecond variant. A pcapng file is a sequence of total-length-framed blocks led by a
/// section header block (<c>0x0A0D0D0A</c> + byte-order magic <c>0x1A2B3C4D</c>). An unrecognised
/// magic is a reported unknown, never a zero.
/// </para>
///
/// <para><b>Pure bytes in, count out.</b> No path, no wall clock, no randomness.
/// </para>
/// </summary>
public static class PcapRecordCounter
{
    // libpcap global-header magics, microsecond and nanosecond variants.
    private const uint PcapMagicMicro = 0xA1B2C3D4;
    private const uint PcapMagicNano = 0xA1B23C4D;

    // 24-byte global header: magic(4) version2(4) timezone(4) sigfigs(4) snaplen(4) linktype(4).
    private const int PcapGlobalHeaderLength = 24;

    // 16-byte record header: ts_sec(4) ts_usec/nsec(4) incl_len(4) orig_len(4).
    private const int PcapRecordHeaderLength = 16;

    // Section header block type and byte-order magic, taken from PcapngWriter.
    private static readonly uint PcapngBlockType = PcapngWriter.SectionHeaderBlockTypeValue;
    private static readonly uint PcapngByteOrder = PcapngWriter.ByteOrderMagicValue;

    // Packet-carrying block types from the pcapng spec.
    private static readonly uint EnhancedPacketBlock = PcapngWriter.EnhancedPacketBlockTypeValue;
    private const uint PacketBlock = 0x00000002;        // deprecated Packet Block (PB)
    private const uint SimplePacketBlock = 0x00000003;  // Simple Packet Block (SPB)

    /// <summary>Counts records in a complete capture already read into memory.</summary>
    public static PcapRecordCount Count(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 4)
            return new PcapRecordCount(null, "unknown",
                $"file is {bytes.Length} bytes — too short to carry a magic number");

        var le = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        var be = BinaryPrimitives.ReadUInt32BigEndian(bytes);

        // Each magic is tried in both byte orders, so the file's writer-side endianness decides
        // how every later header field is read.
        if (le == PcapMagicMicro) return CountPcap(bytes, littleEndian: true, "pcap");
        if (be == PcapMagicMicro) return CountPcap(bytes, littleEndian: false, "pcap");
        if (le == PcapMagicNano) return CountPcap(bytes, littleEndian: true, "pcap-ns");
        if (be == PcapMagicNano) return CountPcap(bytes, littleEndian: false, "pcap-ns");
        // Only the little-endian read is compared, which fits because the pcapng section header
        // type reads the same in either byte order.
        if (le == PcapngBlockType) return CountPcapng(bytes);

        return new PcapRecordCount(null, "unknown",
            $"magic 0x{le:X8} is not libpcap (A1B2C3D4 / A1B23C4D) or pcapng (0A0D0D0A) — count unavailable");
    }

    /// <summary>Convenience over <see cref="Stream"/> for callers holding a read-back file open.</summary>
    public static PcapRecordCount Count(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // GetBuffer exposes the whole internal array, so the span is cut to Length to leave out
        // unused capacity.
        return Count(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
    }

    // libpcap: records are back-to-back from offset 24 through end-of-file, each framed by its
    // own 16-byte header's incl_len. The walk is finished exactly when the bytes are. A trailing
    // partial header or a record whose payload overruns the file is reported as such, never
    // counted short.
    private static PcapRecordCount CountPcap(ReadOnlySpan<byte> bytes, bool littleEndian, string format)
    {
        if (bytes.Length < PcapGlobalHeaderLength)
            return new PcapRecordCount(null, format,
                $"global header truncated: {bytes.Length} of {PcapGlobalHeaderLength} bytes");

        var offset = PcapGlobalHeaderLength;
        var count = 0;

        // An empty body after the 24-byte header exits at once and reports zero records, which is
        // a real count, not an unknown.
        while (offset < bytes.Length)
        {
            // A file ending in 1 to 15 stray bytes after the last record lands here, so a torn
            // write never passes as a shorter complete count.
            if (offset + PcapRecordHeaderLength > bytes.Length)
                return new PcapRecordCount(null, format,
                    $"record header truncated at offset {offset} after {count} record(s) — count unavailable");

            var captured = littleEndian
                ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 8))
                : BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset + 8));

            // Widening to long keeps a huge incl_len from overflowing int; for example offset 24
            // plus 16 plus 0xFFFFFFFF stays exact and fails the bounds test below.
            var next = offset + PcapRecordHeaderLength + (long)captured;
            if (next > bytes.Length)
                return new PcapRecordCount(null, format,
                    $"record {count + 1} at offset {offset} declares {captured} bytes but the file ends {next - bytes.Length} bytes early — count unavailable");

            // The cast is sound because next was just checked to be no larger than bytes.Length.
            offset = (int)next;
            count++;
        }

        return new PcapRecordCount(count, format,
            $"{count} record(s), every one framed to the end of the file");
    }

    // pcapng: every block is framed by a total length before it and the same length after it,
    // 4-byte aligned. A Section Header Block declares the byte order of the blocks that follow,
    // so the byte-order magic is re-read whenever a block of type 0x0A0D0D0A appears. A block
    // whose two lengths disagree, whose length is malformed, or which overruns the file is
    // reported. Only packet-carrying blocks increment the tally.
    private static PcapRecordCount CountPcapng(ReadOnlySpan<byte> bytes)
    {
        // Twelve bytes reach through the block type, total length and byte-order magic of the
        // first section header.
        if (bytes.Length < 12)
            return new PcapRecordCount(null, "pcapng", "section header truncated — count unavailable");

        // The first section's magic decides the byte order before any block length is read, since
        // a length read in the wrong order would misframe the walk.
        var littleEndian = true;
        var order = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(8));
        if (order == PcapngByteOrder)
            littleEndian = true;
        else if (BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(8)) == PcapngByteOrder)
            littleEndian = false;
        else
            return new PcapRecordCount(null, "pcapng",
                $"byte-order magic 0x{order:X8} is not 1A2B3C4D — count unavailable");

        var offset = 0;
        var packets = 0;
        var blocks = 0;

        while (offset < bytes.Length)
        {
            if (offset + 12 > bytes.Length)
                return new PcapRecordCount(null, "pcapng",
                    $"block header truncated at offset {offset} — count unavailable");

            // The block type is read in the current byte order; the pcapng section header type
            // matches in both orders, so a new section is always detected.
            var type = Read(bytes.Slice(offset), littleEndian);
            if (type == PcapngBlockType)
            {
                // A later section may switch byte order, and its own length just below must
                // already be read in the new order.
                var newOrder = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 8));
                if (newOrder == PcapngByteOrder) littleEndian = true;
                else if (BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset + 8)) == PcapngByteOrder) littleEndian = false;
                else
                    return new PcapRecordCount(null, "pcapng",
                        $"section at offset {offset} carries byte-order magic 0x{newOrder:X8} — count unavailable");
            }

            var total = Read(bytes.Slice(offset + 4), littleEndian);
            // Twelve is the smallest block: type, leading length and trailing length. A length
            // under 12 or off 4-byte alignment would stall or misalign the walk.
            if (total < 12 || total % 4 != 0)
                return new PcapRecordCount(null, "pcapng",
                    $"block at offset {offset} declares length {total} — count unavailable");

            // Widened to long for the same overflow reason as the pcap walk; a total near
            // uint.MaxValue must fail the bounds check, not wrap.
            var next = offset + (long)total;
            if (next > bytes.Length)
                return new PcapRecordCount(null, "pcapng",
                    $"block at offset {offset} declares {total} bytes but the file ends {next - bytes.Length} bytes early — count unavailable");

            // next minus 4 is at least offset plus 8 because total is at least 12, so the trailing
            // length never overlaps the leading fields.
            var trailing = Read(bytes.Slice((int)(next - 4)), littleEndian);
            if (trailing != total)
                return new PcapRecordCount(null, "pcapng",
                    $"block at offset {offset}: leading length {total} but trailing length {trailing} — count unavailable");

            // Section headers, interface descriptions and other metadata blocks are framed and
            // checked but not counted as packets.
            if (type == EnhancedPacketBlock || type == PacketBlock || type == SimplePacketBlock)
                packets++;

            blocks++;
            offset = (int)next;
        }

        return new PcapRecordCount(packets, "pcapng",
            $"{packets} packet block(s) in {blocks} block(s), every one framed to the end of the file");
    }

    private static uint Read(ReadOnlySpan<byte> at, bool littleEndian) =>
        littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(at) : BinaryPrimitives.ReadUInt32BigEndian(at);
}
