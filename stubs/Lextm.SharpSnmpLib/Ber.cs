// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): BER (X.690) encoding and decoding
// of the SNMP subset of ASN.1 — definite lengths, INTEGER, OCTET STRING, OID, SEQUENCE, SMI types.
namespace Lextm.SharpSnmpLib;

/// <summary>BER writer helpers: every method returns a complete TLV (or its pieces).</summary>
internal static class Ber
{
    public static byte[] Length(int length)
    {
        if (length < 0x80) return [(byte)length];
        var bytes = new List<byte>();
        for (var n = length; n > 0; n >>= 8) bytes.Insert(0, (byte)(n & 0xFF));
        bytes.Insert(0, (byte)(0x80 | bytes.Count));
        return [.. bytes];
    }

    public static byte[] Tlv(byte tag, ReadOnlySpan<byte> content) => [tag, .. Length(content.Length), .. content];

    public static byte[] Sequence(byte tag, params byte[][] parts) => Tlv(tag, Concat(parts));

    public static byte[] Concat(params byte[][] parts)
    {
        var all = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var p in parts) { p.CopyTo(all, offset); offset += p.Length; }
        return all;
    }

    /// <summary>Two's-complement INTEGER content in the fewest bytes.</summary>
    public static byte[] SignedContent(long value)
    {
        var bytes = new List<byte>();
        var v = value;
        do { bytes.Insert(0, (byte)(v & 0xFF)); v >>= 8; }
        while (!((v == 0 && (bytes[0] & 0x80) == 0) || (v == -1 && (bytes[0] & 0x80) != 0)));
        return [.. bytes];
    }

    /// <summary>Unsigned content (Counter32, Gauge32, TimeTicks, Counter64): a leading 0x00 keeps the top bit clear.</summary>
    public static byte[] UnsignedContent(ulong value)
    {
        var bytes = new List<byte>();
        var v = value;
        do { bytes.Insert(0, (byte)(v & 0xFF)); v >>= 8; } while (v != 0);
        if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
        return [.. bytes];
    }

    public static byte[] Integer(long value) => Tlv((byte)SnmpType.Integer32, SignedContent(value));

    public static byte[] OctetString(byte[] value) => Tlv((byte)SnmpType.OctetString, value);

    public static byte[] OidContent(uint[] ids)
    {
        if (ids.Length < 2) throw new ArgumentException("An OID needs at least two sub-identifiers.");
        var bytes = new List<byte>();
        void Base128(ulong v)
        {
            var start = bytes.Count;
            bytes.Add((byte)(v & 0x7F));
            for (v >>= 7; v > 0; v >>= 7) bytes.Insert(start, (byte)(0x80 | (v & 0x7F)));
        }
        Base128(ids[0] * 40UL + ids[1]);
        foreach (var id in ids.Skip(2)) Base128(id);
        return [.. bytes];
    }
}

/// <summary>BER reader over one buffer; a nested reader covers the content of one constructed TLV.</summary>
internal sealed class BerReader
{
    private readonly byte[] _buffer;
    private readonly int _end;

    public BerReader(byte[] buffer, int offset, int length)
    {
        _buffer = buffer;
        Position = offset;
        _end = offset + length;
    }

    public BerReader(byte[] buffer) : this(buffer, 0, buffer.Length) { }

    public int Position { get; private set; }
    public bool HasMore => Position < _end;
    public byte[] Buffer => _buffer;

    public byte PeekTag() => HasMore ? _buffer[Position] : throw new FormatException("Unexpected end of BER data.");

    /// <summary>Reads one TLV header and returns its tag plus the content's offset and length, then skips the content.</summary>
    public (byte Tag, int Offset, int Length) Read()
    {
        var tag = PeekTag();
        var p = Position + 1;
        if (p >= _end) throw new FormatException("Truncated BER length.");
        int length = _buffer[p++];
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count is 0 or > 4 || p + count > _end) throw new FormatException("Unsupported BER length.");
            length = 0;
            for (var i = 0; i < count; i++) length = (length << 8) | _buffer[p++];
        }
        if (length < 0 || p + length > _end) throw new FormatException("BER content runs past its container.");
        Position = p + length;
        return (tag, p, length);
    }

    public BerReader ReadConstructed(byte expectedTag)
    {
        var (tag, offset, length) = Read();
        if (tag != expectedTag) throw new FormatException($"Expected BER tag 0x{expectedTag:X2}, found 0x{tag:X2}.");
        return new BerReader(_buffer, offset, length);
    }

    public long ReadInteger()
    {
        var (tag, offset, length) = Read();
        if (tag != (byte)SnmpType.Integer32) throw new FormatException($"Expected INTEGER, found 0x{tag:X2}.");
        return DecodeSigned(_buffer.AsSpan(offset, length));
    }

    public byte[] ReadOctets(out int contentOffset)
    {
        var (tag, offset, length) = Read();
        if (tag != (byte)SnmpType.OctetString) throw new FormatException($"Expected OCTET STRING, found 0x{tag:X2}.");
        contentOffset = offset;
        return _buffer.AsSpan(offset, length).ToArray();
    }

    public byte[] ReadOctets() => ReadOctets(out _);

    public ISnmpData ReadData()
    {
        var (tag, offset, length) = Read();
        return DataFactory.Create(tag, _buffer.AsSpan(offset, length));
    }

    public static long DecodeSigned(ReadOnlySpan<byte> content)
    {
        if (content.Length is 0 or > 8) throw new FormatException("Bad INTEGER length.");
        long v = (content[0] & 0x80) != 0 ? -1 : 0;
        foreach (var b in content) v = (v << 8) | b;
        return v;
    }

    public static ulong DecodeUnsigned(ReadOnlySpan<byte> content)
    {
        if (content.Length == 0 || content.Length > 9 || (content.Length == 9 && content[0] != 0))
            throw new FormatException("Bad unsigned length.");
        ulong v = 0;
        foreach (var b in content) v = (v << 8) | b;
        return v;
    }

    public static uint[] DecodeOid(ReadOnlySpan<byte> content)
    {
        var ids = new List<uint>();
        ulong current = 0;
        foreach (var b in content)
        {
            current = (current << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) != 0) continue;
            if (ids.Count == 0)
            {
                var first = current < 40 ? 0u : current < 80 ? 1u : 2u;
                ids.Add(first);
                ids.Add((uint)(current - first * 40));
            }
            else ids.Add((uint)current);
            current = 0;
        }
        return [.. ids];
    }
}
