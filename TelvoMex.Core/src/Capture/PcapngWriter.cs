using System.Buffers.Binary;
using System.Text;
using PacketDotNet;

namespace TelvoMex.Core.Capture;

/// <summary>
/// Packet direction, as pcapng's epb_flags option records it in its two low-order bits.
/// </summary>
public enum PcapngPacketDirection
{
    /// <summary>
    /// The direction is unknown. PcapngWriter omits the flags option for such packets.
    /// </summary>
    Unspecified = 0,

    /// <summary>Alias of <see cref="Unspecified"/>: the direction is unknown.</summary>
    Unknown = Unspecified,

    /// <summary>Received inbound.</summary>
    Inbound = 1,

    /// <summary>Sent outbound.</summary>
    Outbound = 2,
}

/// <summary>
/// pcapng capture writer: a Section Header Block, one Interface Description Block for
/// a single fixed-link-type interface, then Enhanced Packet Blocks, one per WritePacket.
/// Dispose flushes the output stream and disposes it (unless leaveOpen).
/// Single-threaded use: WritePacket and WritePacketAsync are not safe to call concurrently.
/// </summary>
public sealed class PcapngWriter : IDisposable
{
    /// <summary>
    /// Block Type of a Section Header Block. Being a palindrome it reads the same under either
    /// byte order, which is why the Byte-Order Magic below is what tells the order.
    /// </summary>
    private const uint SectionHeaderBlockType = 0x0A0D0D0A;

    /// <summary>
    /// pcapng block type codes: 1 is the Interface Description Block, 6 the Enhanced Packet Block.
    /// </summary>
    private const uint InterfaceDescriptionBlockType = 1;
    private const uint EnhancedPacketBlockType = 6;

    /// <summary>
    /// The Byte-Order Magic, written in the file's byte order; a reader seeing 0x4D3C2B1A knows
    /// the other order was used.
    /// </summary>
    private const uint ByteOrderMagic = 0x1A2B3C4D;

    private const ushort MajorVersion = 1;
    private const ushort MinorVersion = 0;

    /// <summary>Section length -1: "not specified".</summary>
    private const long SectionLengthUnspecified = -1L;

    /// <summary>
    /// Option codes are scoped to the block they appear in. 0 and 1 are common to all blocks, 4
    /// belongs to the Section Header, 3 to the Interface Description and 2 to the Enhanced Packet
    /// Block.
    /// </summary>
    private const ushort OptEndOfOptions = 0;
    private const ushort OptComment = 1;
    private const ushort OptSectionUserApplication = 4;
    private const ushort OptInterfaceDescription = 3;
    private const ushort OptPacketFlags = 2;

    /// <summary>
    /// The option length field is 16 bits, so a single option value maxes at 65 535 bytes.
    /// </summary>
    public const int MaxOptionLength = 65535;

    private const int OptionHeaderLength = 4;     // code (2) + length (2)
    private const int EndOfOptionsLength = 4;     // the 0/0 terminator
    private const int BlockHeaderLength = 8;      // block type (4) + block length (4)
    private const int BlockTrailerLength = 4;     // closing block length

    /// <summary>
    /// Five 32-bit fields, 5 x 4 = 20 bytes.
    /// </summary>
    private const int EnhancedPacketFixedLength = 20; // interface ID, timestamp (2 x 4), captured and original lengths
    /// <summary>
    /// A 4-byte option header plus a 4-byte flags word: 8 bytes.
    /// </summary>
    private const int PacketFlagsOptionLength = OptionHeaderLength + 4;

    // Header, link type (2), reserved (2), snap length (4) and trailer, without options.
    private const int InterfaceDescriptionFixedLength = BlockHeaderLength + 2 + 2 + 4 + BlockTrailerLength; // = 20

    private readonly Stream _output;
    private readonly bool _leaveOpen;
    private bool _disposed;

    public static readonly uint SectionHeaderBlockTypeValue = SectionHeaderBlockType;
    public static readonly uint ByteOrderMagicValue = ByteOrderMagic;
    public static readonly uint EnhancedPacketBlockTypeValue = EnhancedPacketBlockType;

    /// <summary>
    /// This must stay above SectionHeaderFixedLength. Static fields initialise in textual order,
    /// and if this were read earlier it would still be null: OptionLength would return 0 and every
    /// Section Header would be sized 16 bytes short.
    /// </summary>
    private static readonly byte[] ApplicationNameUtf8 = Encoding.UTF8.GetBytes(ApplicationName);

    // The Section Header Block without a comment: header, Byte-Order Magic, version, section
    // length, the application name option, the terminator and the trailer.
    private static readonly int SectionHeaderFixedLength =
        BlockHeaderLength + 4 + 2 + 2 + 8 + OptionLength(ApplicationNameUtf8) + EndOfOptionsLength + BlockTrailerLength;

    /// <summary>The application name written into the Section Header Block.</summary>
    public const string ApplicationName = "TelvoMex";

    /// <summary>
    /// The capture snap length. The writer refuses a packet longer than this.
    /// </summary>
    public const uint SnapLength = 262144;

    /// <param name="output">Stream to write pcapng bytes to; it must be writable.</param>
    /// <param name="linkType">Single fixed link type for this interface.</param>
    /// <param name="leaveOpen">true to keep the output stream open after Dispose.</param>
    public PcapngWriter(Stream output, LinkLayers linkType, bool leaveOpen = false)
        : this(output, linkType, sectionComment: null, interfaceDescription: null, leaveOpen)
    {
    }

    public PcapngWriter(
        Stream output,
        LinkLayers linkType,
        string? sectionComment,
        string? interfaceDescription,
        bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (!output.CanWrite)
            throw new ArgumentException("The output stream is not writable.", nameof(output));

        _output = output;
        _leaveOpen = leaveOpen;
        LinkType = linkType;
        SectionComment = sectionComment;
        InterfaceDescription = interfaceDescription;

        // Both options are checked before anything is written, so an oversized one throws with the
        // stream untouched.
        var comment = OptionBytes(sectionComment, nameof(sectionComment));
        var description = OptionBytes(interfaceDescription, nameof(interfaceDescription));

        // Without a comment the Section Header is 48 bytes: 24 fixed, 4 + 12 for the 9-byte name
        // padded, 4 for the terminator and 4 for the trailer. A description adds its option plus a
        // terminator to the 20-byte Interface Description.
        int sectionHeaderLength = SectionHeaderFixedLength + OptionLength(comment);
        int interfaceDescriptionLength =
            InterfaceDescriptionFixedLength +
            (description == null ? 0 : OptionLength(description) + EndOfOptionsLength);
        int initialLength = sectionHeaderLength + interfaceDescriptionLength;
        // These sums must agree with the bytes the encoders write. Each trailer is written where
        // its encoder stops, not at the slice's end.
        var initial = new byte[initialLength];
        EncodeSectionHeader(initial.AsSpan(0, sectionHeaderLength), comment);
        EncodeInterfaceDescription(initial.AsSpan(sectionHeaderLength, interfaceDescriptionLength), linkType, description);

        // Both header blocks go out in one write, before any packet can.
        _output.Write(initial);
        BytesWritten = initial.LongLength;
    }

    /// <summary>The link type this file's single Interface Description Block declares.</summary>
    public LinkLayers LinkType { get; }

    /// <summary>The Section Header comment, or null when omitted.</summary>
    public string? SectionComment { get; }

    /// <summary>The interface description option value, or null when omitted.</summary>
    public string? InterfaceDescription { get; }

    /// <summary>Enhanced Packet Blocks written so far (the SHB and IDB do not count).</summary>
    public int PacketsWritten { get; private set; }

    /// <summary>Bytes written to the stream, including the SHB and IDB.</summary>
    public long BytesWritten { get; private set; }

    /// <summary>Writes one packet as an Enhanced Packet Block.</summary>
    public void WritePacket(
        ReadOnlySpan<byte> packet,
        DateTimeOffset timestamp,
        PcapngPacketDirection direction = PcapngPacketDirection.Unspecified)
    {
        // The block is fully validated and encoded before any byte is written, so a rejected
        // packet leaves the stream and counters unchanged.
        var block = EncodeEnhancedPacket(packet, timestamp, direction);
        _output.Write(block);
        // Counted only after the write returns, so a failed or cancelled write is not counted.
        Account(block.Length);
    }

    /// <summary>Writes one packet as an Enhanced Packet Block, asynchronously.</summary>
    public async ValueTask WritePacketAsync(
        ReadOnlyMemory<byte> packet,
        DateTimeOffset timestamp,
        PcapngPacketDirection direction = PcapngPacketDirection.Unspecified,
        CancellationToken ct = default)
    {
        var block = EncodeEnhancedPacket(packet.Span, timestamp, direction);
        await _output.WriteAsync(block, ct).ConfigureAwait(false);
        Account(block.Length);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // This is set before Flush, so a second Dispose returns at once even if the first Flush
        // threw.
        _disposed = true;
        _output.Flush();
        if (!_leaveOpen)
            _output.Dispose();
    }

    private void Account(int blockLength)
    {
        PacketsWritten++;
        BytesWritten += blockLength;
    }

    /// <summary>
    /// The Section Header Block: block type, total length, Byte-Order Magic, version 1.0, an
    /// unspecified section length, an optional comment, this application's name, and the
    /// terminator, closed by its total length.
    /// </summary>
    private static void EncodeSectionHeader(Span<byte> block, byte[]? comment)
    {
        int at = 0;
        // Every field is written little-endian. The Byte-Order Magic, written the same way, is
        // what tells a reader so.
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], SectionHeaderBlockType);
        at += 4;
        // The same total length opens and closes every block, which lets readers walk blocks
        // backward as well as forward.
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], (uint)block.Length);
        at += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], ByteOrderMagic);
        at += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(block[at..], MajorVersion);
        at += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(block[at..], MinorVersion);
        at += 2;
        // -1 as a 64-bit value is all ones.
        BinaryPrimitives.WriteInt64LittleEndian(block[at..], SectionLengthUnspecified);
        at += 8;
        if (comment != null)
            at += WriteOption(block[at..], OptComment, comment);
        at += WriteOption(block[at..], OptSectionUserApplication, ApplicationNameUtf8);
        at += WriteEndOfOptions(block[at..]);
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], (uint)block.Length);
    }

    /// <summary>
    /// One Interface Description Block: link type, snap length, and an optional description
    /// option followed by the terminator.
    /// </summary>
    private static void EncodeInterfaceDescription(Span<byte> block, LinkLayers linkType, byte[]? description)
    {
        int at = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], InterfaceDescriptionBlockType);
        at += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], (uint)block.Length);
        at += 4;

        // The link type field is 16 bits, so the enum value is cast down to fit.
        BinaryPrimitives.WriteUInt16LittleEndian(block[at..], (ushort)linkType);
        at += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(block[at..], 0); // Reserved
        at += 2;
        // This is the same SnapLength that EncodeEnhancedPacket enforces, so no written packet
        // exceeds what this block declares.
        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], SnapLength);
        at += 4;

        // Options are optional; without a description no options or terminator are written.
        if (description != null)
        {
            at += WriteOption(block[at..], OptInterfaceDescription, description);
            at += WriteEndOfOptions(block[at..]);
        }

        BinaryPrimitives.WriteUInt32LittleEndian(block[at..], (uint)block.Length);
    }

    /// <summary>A comment or description's UTF-8 bytes, or null for a deliberate omission.</summary>
    private static byte[]? OptionBytes(string? value, string paramName)
    {
        if (value == null)
            return null;

        var bytes = Encoding.UTF8.GetBytes(value);
        // The limit is on UTF-8 bytes, not characters: 40 000 two-byte characters make 80 000
        // bytes and are refused.
        if (bytes.Length > MaxOptionLength)
        {
            throw new ArgumentException(
                $"A pcapng option value is at most {MaxOptionLength} bytes; this one is {bytes.Length}.",
                paramName);
        }

        return bytes;
    }

    /// <summary>Option header and padded value; zero for an omitted option.</summary>
    private static int OptionLength(byte[]? value) =>
        value == null ? 0 : OptionHeaderLength + PadTo4(value.Length);

    private static int WriteOption(Span<byte> at, ushort code, byte[] value)
    {
        // value.Length fits the 16-bit length field because OptionBytes caps values at 65 535
        // bytes and the application name is 9 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(at, code);

        // option_length is the value's real length, not the padded one; the padding follows it.
        BinaryPrimitives.WriteUInt16LittleEndian(at[2..], (ushort)value.Length);
        // Padding bytes after the value are never written. They are zero only because every buffer
        // here is a fresh array.
        value.CopyTo(at[4..]);
        return OptionHeaderLength + PadTo4(value.Length);
    }

    /// <summary>
    /// One Enhanced Packet Block: block type, total length, Interface ID 0, the timestamp as two
    /// 32-bit halves, captured length, original length, the packet data padded to 32 bits,
    /// an optional flags option with its terminator, and closing length matching the leading one.
    /// </summary>
    private byte[] EncodeEnhancedPacket(ReadOnlySpan<byte> packet, DateTimeOffset timestamp, PcapngPacketDirection direction)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A time before 1970 would wrap to a huge unsigned count.
        if (timestamp.UtcTicks < DateTimeOffset.UnixEpoch.UtcTicks)
        {
            throw new ArgumentOutOfRangeException(nameof(timestamp), timestamp,
                "pcapng timestamps are an unsigned count of microseconds since 1970-01-01T00:00:00Z; " +
                "a time before that cannot be written and would read back as a date hundreds of thousands of years out.");
        }

        // Captured and original lengths are always written equal, so a packet above the snap
        // length is refused rather than truncated.
        if ((uint)packet.Length > SnapLength)
        {
            throw new ArgumentException(
                $"Packet is {packet.Length} bytes; the interface declares a snap length of {SnapLength}, " +
                "and libpcap refuses a captured length above it.",
                nameof(packet));
        }

        // Ticks are 100 ns, so sub-microsecond parts truncate: 1.0000005 s after the epoch is 10
        // 000 005 ticks, which gives 1 000 000 µs. With no if_tsresol option, readers take
        // timestamps as microseconds.
        ulong microseconds = (ulong)((timestamp.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) / TimeSpan.TicksPerMicrosecond);

        // Rounds up to a multiple of 4: 61 becomes 64, 64 stays 64, 0 stays 0.
        int paddedLength = PcapngWriter.PadTo4(packet.Length);
        // The flags option is 8 bytes plus a 4-byte terminator: 12 in all.
        int flagsOptionLength = direction == PcapngPacketDirection.Unspecified ? 0 : PacketFlagsOptionLength + EndOfOptionsLength;
        // A 60-byte packet with no direction gives 8 + 20 + 60 + 0 + 4 = 92 bytes. A 61-byte
        // packet pads to 64 and gives 96, and a direction adds 12.
        int totalLength = BlockHeaderLength + EnhancedPacketFixedLength + paddedLength + flagsOptionLength + BlockTrailerLength;
        var block = new byte[totalLength];
        var span = block.AsSpan();
        int at = 0;

        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], EnhancedPacketBlockType);
        at += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)totalLength);
        at += 4;
        // Refers to the only Interface Description Block, written by the constructor.
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], 0); // Interface ID
        at += 4;
        // The high 32 bits come first, then the low 32 bits.
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)(microseconds >> 32));
        at += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)microseconds);
        at += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)packet.Length); // Captured Length
        at += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)packet.Length); // Packet Length
        at += 4;
        packet.CopyTo(span[at..]);
        // Advances past the padding, whose bytes stay zero from the fresh array.
        at += paddedLength;

        // epb_flags (code 2, length 4) followed by the terminator; an unspecified direction
        // omits the option entirely.
        if (direction != PcapngPacketDirection.Unspecified)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[at..], OptPacketFlags);
            at += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[at..], 4);
            at += 2;
            // 1 or 2 lands in the two low-order bits that the format uses for direction; all other
            // flag bits stay zero.
            BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)direction);
            at += 4;
            at += WriteEndOfOptions(span[at..]);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(span[at..], (uint)totalLength);

        return block;
    }

    /// <summary>Writes the option-list terminator: code 0, value_length 0 — four zero bytes.</summary>
    private static int WriteEndOfOptions(Span<byte> at)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(at, OptEndOfOptions);
        BinaryPrimitives.WriteUInt16LittleEndian(at[2..], 0);
        return EndOfOptionsLength;
    }

    /// <summary>Rounds a length up to a 32-bit boundary.</summary>
    private static int PadTo4(int length) => (length + 3) & ~3;
}
