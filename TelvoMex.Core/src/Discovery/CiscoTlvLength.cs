namespace TelvoMex.Core.Discovery;

/// <summary>
/// What the 16-bit length of a Cisco type/length/value counts. DTP, UDLD, PAgP (and CDP) count
/// the 4-byte type/length header in it; the PVST+ TLV after the BPDU counts the value only.
/// </summary>
internal enum CiscoTlvLength
{
    /// <summary>Length = 4-byte header + value; a length under 4 is malformed.</summary>
    IncludesHeader,

    /// <summary>Length = value bytes only.</summary>
    ValueOnly,
}
