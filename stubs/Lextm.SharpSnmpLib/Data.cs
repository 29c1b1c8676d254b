// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): SNMP data types (RFC 2578 SMI,
// RFC 3416 exceptions), variable bindings, version and error codes.
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

/// <summary>BER tags of the SMI types and PDUs.</summary>
public enum SnmpType : byte
{
    Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30,
    IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46,
    NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
    GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, SetRequestPdu = 0xA3,
    GetBulkRequestPdu = 0xA5, ReportPdu = 0xA8,
}

/// <summary>SNMP message versions as carried on the wire.</summary>
public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

/// <summary>PDU error-status values (RFC 3416).</summary>
public enum ErrorCode
{
    NoError = 0, TooBig, NoSuchName, BadValue, ReadOnly, GenError, NoAccess, WrongType, WrongLength,
    WrongEncoding, WrongValue, NoCreation, InconsistentValue, ResourceUnavailable, CommitFailed,
    UndoFailed, AuthorizationError, NotWritable, InconsistentName,
}

/// <summary>One SNMP value.</summary>
public interface ISnmpData
{
    SnmpType TypeCode { get; }

    /// <summary>The complete BER encoding (tag, length, content).</summary>
    byte[] ToBytes();
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;
    public OctetString(string text) : this(Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text)))) { }
    public OctetString(byte[] raw) => _raw = raw ?? throw new ArgumentNullException(nameof(raw));
    public static OctetString Empty { get; } = new(Array.Empty<byte>());
    public SnmpType TypeCode => SnmpType.OctetString;
    public byte[] GetRaw() => (byte[])_raw.Clone();
    public byte[] ToBytes() => Ber.OctetString(_raw);
    /// <summary>Colon-separated hex, as MAC addresses and engine IDs are shown.</summary>
    public string ToHexString() => Convert.ToHexString(_raw).Chunk(2).Aggregate(new StringBuilder(),
        (sb, c) => sb.Append(sb.Length > 0 ? ":" : "").Append(c)).ToString();
    public override string ToString() => Encoding.UTF8.GetString(_raw);
}

public sealed class Integer32(int value) : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Integer32;
    public int ToInt32() => value;
    public byte[] ToBytes() => Ber.Integer(value);
    public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Shared shape of the unsigned application types.</summary>
public abstract class UnsignedData(SnmpType type, ulong value) : ISnmpData
{
    public SnmpType TypeCode => type;
    protected ulong Value => value;
    public byte[] ToBytes() => Ber.Tlv((byte)type, Ber.UnsignedContent(value));
    public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class Counter32(uint value) : UnsignedData(SnmpType.Counter32, value) { public uint ToUInt32() => (uint)Value; }
public sealed class Gauge32(uint value) : UnsignedData(SnmpType.Gauge32, value) { public uint ToUInt32() => (uint)Value; }
public sealed class Counter64(ulong value) : UnsignedData(SnmpType.Counter64, value) { public ulong ToUInt64() => Value; }

/// <summary>Hundredths of a second since an epoch (sysUpTime).</summary>
public sealed class TimeTicks(uint value) : UnsignedData(SnmpType.TimeTicks, value)
{
    public uint ToUInt32() => (uint)Value;
    public TimeSpan ToTimeSpan() => TimeSpan.FromMilliseconds(Value * 10.0);
}

public sealed class IP : ISnmpData
{
    private readonly byte[] _raw;
    public IP(byte[] raw) => _raw = raw.Length == 4 ? raw : throw new FormatException("IpAddress must be 4 octets.");
    public SnmpType TypeCode => SnmpType.IPAddress;
    public IPAddress ToIPAddress() => new(_raw);
    public byte[] ToBytes() => Ber.Tlv((byte)SnmpType.IPAddress, _raw);
    public override string ToString() => ToIPAddress().ToString();
}

public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>, IEquatable<ObjectIdentifier>
{
    private readonly uint[] _ids;
    public ObjectIdentifier(uint[] ids) => _ids = ids.Length >= 2 ? ids : throw new ArgumentException("An OID needs at least two sub-identifiers.", nameof(ids));
    public ObjectIdentifier(string dotted) : this(dotted.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray()) { }
    public SnmpType TypeCode => SnmpType.ObjectIdentifier;
    public uint[] ToNumerical() => (uint[])_ids.Clone();
    public byte[] ToBytes() => Ber.Tlv((byte)SnmpType.ObjectIdentifier, Ber.OidContent(_ids));
    public override string ToString() => string.Join('.', _ids);

    /// <summary>True when this OID lies strictly below <paramref name="root"/>.</summary>
    public bool IsBelow(ObjectIdentifier root) => _ids.Length > root._ids.Length && _ids.AsSpan(0, root._ids.Length).SequenceEqual(root._ids);

    /// <summary>Lexicographic order, as agents walk the MIB.</summary>
    public int CompareTo(ObjectIdentifier? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < Math.Min(_ids.Length, other._ids.Length); i++)
            if (_ids[i] != other._ids[i]) return _ids[i].CompareTo(other._ids[i]);
        return _ids.Length.CompareTo(other._ids.Length);
    }

    public bool Equals(ObjectIdentifier? other) => other is not null && _ids.AsSpan().SequenceEqual(other._ids);
    public override bool Equals(object? obj) => Equals(obj as ObjectIdentifier);
    public override int GetHashCode() => ToString().GetHashCode(StringComparison.Ordinal);
}

/// <summary>NULL and the three v2 exception values: tag and an empty content.</summary>
public sealed class Null(SnmpType type = SnmpType.Null) : ISnmpData
{
    public SnmpType TypeCode => type;
    public byte[] ToBytes() => [(byte)type, 0];
    public override string ToString() => type switch
    {
        SnmpType.NoSuchObject => "noSuchObject",
        SnmpType.NoSuchInstance => "noSuchInstance",
        SnmpType.EndOfMibView => "endOfMibView",
        _ => "Null",
    };
}

/// <summary>Opaque and any tag this stand-in does not model: kept as raw content.</summary>
public sealed class Opaque(byte tag, byte[] raw) : ISnmpData
{
    public SnmpType TypeCode => (SnmpType)tag;
    public byte[] GetRaw() => (byte[])raw.Clone();
    public byte[] ToBytes() => Ber.Tlv(tag, raw);
    public override string ToString() => Convert.ToHexString(raw);
}

/// <summary>One variable binding: an OID and its value (Null in requests).</summary>
public sealed class Variable(ObjectIdentifier id, ISnmpData data)
{
    public Variable(ObjectIdentifier id) : this(id, new Null()) { }
    public ObjectIdentifier Id { get; } = id;
    public ISnmpData Data { get; } = data;
    internal byte[] ToBytes() => Ber.Sequence((byte)SnmpType.Sequence, Id.ToBytes(), Data.ToBytes());
    public override string ToString() => $"{Id} = {Data}";
}

internal static class DataFactory
{
    public static ISnmpData Create(byte tag, ReadOnlySpan<byte> content) => (SnmpType)tag switch
    {
        SnmpType.Integer32 => new Integer32(checked((int)BerReader.DecodeSigned(content))),
        SnmpType.OctetString => new OctetString(content.ToArray()),
        SnmpType.Null or SnmpType.NoSuchObject or SnmpType.NoSuchInstance or SnmpType.EndOfMibView => new Null((SnmpType)tag),
        SnmpType.ObjectIdentifier => new ObjectIdentifier(BerReader.DecodeOid(content)),
        SnmpType.IPAddress => new IP(content.ToArray()),
        SnmpType.Counter32 => new Counter32(checked((uint)BerReader.DecodeUnsigned(content))),
        SnmpType.Gauge32 => new Gauge32(checked((uint)BerReader.DecodeUnsigned(content))),
        SnmpType.TimeTicks => new TimeTicks(checked((uint)BerReader.DecodeUnsigned(content))),
        SnmpType.Counter64 => new Counter64(BerReader.DecodeUnsigned(content)),
        _ => new Opaque(tag, content.ToArray()),
    };
}
