namespace TelvoMex.Core.Traceroute;

/// <summary>
/// Settings for a hop-by-hop trace run through
/// <see cref="TracerouteEngine.RunAsync(string, IProgress{Hop}?, CancellationToken)"/>:
/// how far and how long to probe, and which lookups to make for each hop that answers.
/// </summary>
public sealed record TraceOptions
{
    /// <summary>Highest TTL probed.</summary>
    public int MaxHops { get; init; } = 30;

    /// <summary>How long one probe waits for its answer, in ms.</summary>
    public int HopTimeoutMs { get; init; } = 1000;

    /// <summary>Probes sent per TTL; the hop's RTT is the best of those answered.</summary>
    public int ProbesPerHop { get; init; } = 3;

    /// <summary>Reverse-resolve each responder's name.</summary>
    public bool DnsEnabled { get; init; } = true;

    /// <summary>Look up each responder's location (needs <see cref="TracerouteEngine.GeoLookup"/>).</summary>
    public bool GeoIpEnabled { get; init; } = true;

    /// <summary>Look up each responder's AS (needs <see cref="TracerouteEngine.AsnLookup"/>).</summary>
    public bool BaseWhoisEnabled { get; init; } = true;

    /// <summary>Measure the path MTU to the destination once it is reached.</summary>
    public bool PathMtuEnabled { get; init; }
}
