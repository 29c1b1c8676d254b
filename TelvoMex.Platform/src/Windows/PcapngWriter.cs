using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Minimal pcapng serializer.
/// 
/// Only the three block types needed for a single-interface, uncompressed, memory-resident snapshot
/// are written: Section Header Block, Interface Description Block, Enhanced Packet Block.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PcapngWriter
{
    /// <summary>
    /// This value reads the same in either byte order, so a reader can find a section before
    /// knowing its endianness; ByteOrderMagic then tells it which order applies.
    /// </summary>
    private const uint SectionHeaderBlockType = 0x0A0D0D0A;
    private const uint InterfaceDescriptionBlockType = 0x00000001;
    private const uint EnhancedPacketBlockType = 0x00000006;
    private const uint ByteOrderMagic = 0x1A2B3C4D;
    private const ushort MajorVersion = 1;
    private const ushort MinorVersion = 0;
    private const ushort LinkTypeRawIPv4 = 101;
    /// <summary>
    /// -1 tells readers the section length is not given, so they walk the blocks instead of
    /// skipping ahead.
    /// </summary>
    private const long SectionLengthUnspecified = -1;
    private static readonly DateTimeOffset UnixEpoch = new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Write <paramref name="buffer"/> contents to <paramref name="output"/> as a complete pcapng byte stream.
    /// If <paramref name="startTime"/> and <paramref name="endTime"/> are both supplied, only packets inside the
    /// range are written; otherwise the whole buffer is written.
    /// </summary>
    /// <remarks>
    /// <para>Packet data is written as LINKTYPE_RAW (no link-layer header).</para>
    /// </remarks>
    public static async Task WriteAsync(
        Stream output,
        PcapRingBuffer buffer,
        DateTimeOffset? startTime = null,
        DateTimeOffset? endTime = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(buffer);

        // A window is applied only when both bounds are given; a single bound is ignored and the
        // whole buffer is exported.
        var entries = startTime.HasValue && endTime.HasValue
            ? buffer.GetRange(startTime.Value, endTime.Value)
            : buffer.GetAll();

        // The section header must come first and the interface block before any packet block,
        // since every packet refers to interface 0.
        await output.WriteAsync(BuildSectionHeaderBlock(), ct).ConfigureAwait(false);
        await output.WriteAsync(BuildInterfaceDescriptionBlock(), ct).ConfigureAwait(false);

        foreach (var entry in entries)
        {
            // Checked per packet so a long export stops between whole blocks instead of mid-block.
            ct.ThrowIfCancellationRequested();
            var data = buffer.GetPacketData(entry);
            await output.WriteAsync(BuildEnhancedPacketBlock(entry, data), ct).ConfigureAwait(false);
        }

        // Flushing is left to the end; the stream is not closed, so the caller keeps ownership of
        // it.
        await output.FlushAsync(ct).ConfigureAwait(false);
    }

    #region Block builders

    private static byte[] BuildSectionHeaderBlock()
    {
        var appBytes = "TelvoMex"u8;
        var paddedAppLength = PadTo4(appBytes.Length);
        // options: shb_userappl (4-byte header + padded text) + opt_endofopt (4-byte header)
        var shbOptionsLength = 4 + paddedAppLength + 4;
        // body: byte-order magic(4) + major(2) + minor(2) + section length(8) = 16
        var blockBodyLength = 16 + shbOptionsLength;
        // 8 for type and leading length, 4 for the trailing length; with the 9-byte name padded to
        // 12 this gives 8 + 16 + 20 + 4 = 48.
        var totalLength = 8 + blockBodyLength + 4;

        var block = new byte[totalLength];
        var span = block.AsSpan();
        int offset = 0;

        // Block header: type + total length (leading)
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], SectionHeaderBlockType);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)totalLength);
        offset += 4;

        // Block body
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], ByteOrderMagic);
        offset += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], MajorVersion);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], MinorVersion);
        offset += 2;
        BinaryPrimitives.WriteInt64LittleEndian(span[offset..], SectionLengthUnspecified);
        offset += 8;

        // Options: each is code + length + padded value, terminated by opt_endofopt
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 4 /* shb_userappl */);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)appBytes.Length);
        offset += 2;
        appBytes.CopyTo(span[offset..]);
        // Padding bytes after the text stay zero from array allocation; the option length above
        // holds the unpadded length, as readers expect.
        offset += paddedAppLength;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0 /* opt_endofopt */);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0);
        offset += 2;

        // Block footer: total length (trailing)
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)totalLength);

        return block;
    }

    private static byte[] BuildInterfaceDescriptionBlock()
    {
        // Fixed size because the block has no options beyond the terminator; any option added here
        // must change this length.
        const int totalLength = 24; // 8 header + 8 fixed body + 4 opt_endofopt + 4 footer
        var block = new byte[totalLength];
        var span = block.AsSpan();
        int offset = 0;

        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], InterfaceDescriptionBlockType);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)totalLength);
        offset += 4;

        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], LinkTypeRawIPv4);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0 /* reserved */);
        offset += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], 0 /* snaplen: 0 = no limit */);
        offset += 4;

        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0 /* opt_endofopt */);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0);
        offset += 2;
        // Footer: total length (trailing)
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)totalLength);

        return block;
    }

    private static byte[] BuildEnhancedPacketBlock(PacketEntry entry, byte[] packetData)
    {
        var paddedDataLength = PadTo4(packetData.Length);
        // epb_flags takes 2-byte code + 2-byte length + 4-byte value = 8; the terminator adds 4.
        const int optionsLength = 12; // epb_flags (8) + opt_endofopt (4)
        // body fixed part = interface id(4) + timestamp(8) + captured length(4) + original length(4) = 20
        var totalLength = 8 + 20 + paddedDataLength + optionsLength + 4 /* footer */;

        var block = new byte[totalLength];
        var span = block.AsSpan();
        int offset = 0;

        long ticks = (entry.Timestamp - UnixEpoch).Ticks;
        // Ticks are 100 ns, so dividing by 10 gives microseconds since the Unix epoch, the default
        // resolution assumed when the interface block carries no if_tsresol option. A timestamp
        // before the epoch gives negative ticks and wraps to a huge unsigned value.
        ulong timestamp = (ulong)(ticks / 10); // 100-ns ticks -> 1 µs resolution
        // The 64-bit timestamp is stored high word first, each word little-endian, so it cannot be
        // written as one Int64.
        uint tsHigh = (uint)(timestamp >> 32);
        uint tsLow = (uint)(timestamp & 0xFFFFFFFF);
        uint capturedLength = (uint)packetData.Length;

        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], EnhancedPacketBlockType);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)totalLength);
        offset += 4;

        // Block body
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], 0 /* interface id */);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], tsHigh);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], tsLow);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], capturedLength);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], capturedLength /* original length == captured length, never truncated */);
        offset += 4;

        packetData.CopyTo(span[offset..]);
        // Advancing by the padded length leaves the 0 to 3 pad bytes as the zeros the new array
        // already holds.
        offset += paddedDataLength;

        // epb_flags option: direction = 2 (outbound) / 1 (inbound) per pcapng opt_flags
        uint flags = entry.IsSent ? 2u : 1u;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 2 /* epb_flags */);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 4 /* option length */);
        offset += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], flags);
        offset += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0 /* opt_endofopt */);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], 0);
        offset += 2;

        // Footer
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)totalLength);

        return block;
    }
    #endregion

    /// <summary>
    /// Rounds up to the next multiple of 4, as every pcapng block and option value is 32-bit
    /// aligned; e.g. 9 -&gt; 12, 12 -&gt; 12, 0 -&gt; 0.
    /// </summary>
    private static int PadTo4(int length) => (length + 3) & ~3;
}
