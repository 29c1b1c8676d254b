using System.Net;

namespace TelvoMex.Core.Traceroute;

/// <summary>
/// One TTL of a hop-by-hop trace, as reported by
/// <see cref="TracerouteEngine.RunAsync(string, IProgress{Hop}?, CancellationToken)"/>.
/// </summary>
/// <param name="TTL">1-based hop number.</param>
/// <param name="Address">Responder's address; null when no probe at this TTL was answered.</param>
/// <param name="Hostname">Responder's name, or its address text when not resolved.</param>
/// <param name="Asn">Responder's AS as the AS lookup reports it; null when not looked up.</param>
/// <param name="GeoLocation">Responder's location as the geo lookup reports it; null when not looked up.</param>
/// <param name="PathMtu">Path MTU to this hop in bytes; null when not measured.</param>
/// <param name="RttMs">Best round trip time of this TTL's answered probes; null when none answered.</param>
/// <param name="IsTimeout">True when no probe at this TTL was answered.</param>
/// <param name="IsDestination">True when the destination itself answered at this TTL.</param>
public sealed record Hop(
    int TTL,
    IPAddress? Address,
    string? Hostname,
    string? Asn,
    string? GeoLocation,
    int? PathMtu,
    double? RttMs,
    bool IsTimeout,
    bool IsDestination);
