/*
 * Turns per-hop trace data into tunnel indications. Each hop that has an address and reported an
 * MPLS label stack yields one entry with its TTL and a readable reason, in input order. No
 * inference is drawn from neighbouring hops, and a hop flagged with labels but lacking an address
 * is dropped. Results are logged at debug level when any exist, otherwise at trace level.
 */
using System.Net;

using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.PathAnalysis;

public static class TunnelDetector
{
    public const string EvidenceDescription = "MPLS label stack in the hop's ICMP reply (RFC 4950)";

    public readonly record struct HopData(IPAddress? Ip, int Ttl, bool ReportedMplsLabels);

    public readonly record struct TunnelIndication(int Ttl, string Reason);

    public static IReadOnlyList<TunnelIndication> Detect(
        IReadOnlyList<HopData> hops,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(hops);

        var indications = new List<TunnelIndication>();

        foreach (var hop in hops)
        {
            if (hop.Ip is null || !hop.ReportedMplsLabels)
            {
                continue;
            }

            indications.Add(new TunnelIndication(
                hop.Ttl,
                $"MPLS label-switched hop — {hop.Ip} reported a label stack (RFC 4950), " +
                "so your packet was carried inside an MPLS tunnel here"));
        }

        if (indications.Count > 0)
        {
            logger?.LogDebug(
                "TunnelDetector: {Count} label-switched hop(s) of {Total} — TTL {Ttls}",
                indications.Count, hops.Count, string.Join(", ", indications.Select(static r => r.Ttl)));
        }
        else
        {
            logger?.LogTrace(
                "TunnelDetector: no hop of {Total} reported an MPLS label stack — silent",
                hops.Count);
        }

        return indications;
    }
}
