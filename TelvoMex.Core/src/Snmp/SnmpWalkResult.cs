using Lextm.SharpSnmpLib;

namespace TelvoMex.Core.Snmp;

/// <summary>
/// One row returned by an SNMP walk.
/// </summary>
public sealed class SnmpWalkResult
{
    /// <summary>Numeric OID of the row.</summary>
    public required string Oid { get; init; }

    /// <summary>Display name of the OID.</summary>
    public required string Name { get; init; }

    /// <summary>SNMP data type name of the value.</summary>
    public required string TypeName { get; init; }

    /// <summary>Value rendered as text.</summary>
    public required string Value { get; init; }

    /// <summary>Raw SNMP data as received.</summary>
    public ISnmpData? RawData { get; init; }
}
