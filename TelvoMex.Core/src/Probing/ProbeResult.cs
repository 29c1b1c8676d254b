namespace TelvoMex.Core.Probing;

/// <summary>
/// What one probe at one TTL came back with. A probe nobody answered carries no responder,
/// no RTT and no ICMP type; only its timestamp, TTL and payload size are set.
/// </summary>
public sealed record ProbeResult
{
    /// <summary>Wall-clock time the probe was sent; labels the row, never used for the RTT.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>The TTL (IPv6 hop limit) the probe was sent with.</summary>
    public int Ttl { get; init; }

    /// <summary>The address that answered, or <c>null</c> when nothing answered.</summary>
    public string? ResponderIp { get; init; }

    /// <summary>Round-trip time in milliseconds; <c>null</c> when no time was measured.</summary>
    public double? RttMs { get; init; }

    /// <summary>
    /// ICMPv4 type of the answer (ICMPv6 answers are translated to their v4 counterpart);
    /// <c>null</c> when the answer carried no classifiable type.
    /// </summary>
    public byte? IcmpType { get; init; }

    /// <summary>ICMPv4 code of the answer, paired with <see cref="IcmpType"/>.</summary>
    public byte? IcmpCode { get; init; }

    /// <summary>
    /// True when <see cref="IcmpType"/> and <see cref="IcmpCode"/> were read from (or reported for)
    /// a real ICMP reply, as opposed to being inferred from a SYN-ACK or RST.
    /// </summary>
    public bool IcmpTypeFromIcmpReply { get; init; }

    /// <summary>The payload size the probe carried, in bytes.</summary>
    public int PayloadSize { get; init; }

    /// <summary>The TTL of the reply packet itself, when the path exposes it (IPv4 only).</summary>
    public int? ResponseTtl { get; init; }

    /// <summary>MPLS label stack quoted by the responder (RFC 4950), or <c>null</c> when none was carried.</summary>
    public IReadOnlyList<MplsLabel>? MplsLabels { get; init; }

    /// <summary>
    /// True when the responder and RTT were patched in from a direct ping of a known hop address
    /// rather than from the TTL-limited probe itself; such an RTT never feeds hop statistics.
    /// </summary>
    public bool IsDirectProbe { get; init; }

    /// <summary>
    /// True when nothing answered the probe. A result with a responder counts as answered even
    /// when it carries no RTT.
    /// </summary>
    public bool IsTimeout => ResponderIp is null;
}
