using Microsoft.Extensions.Logging;
using TelvoMex.Core.Models;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.PathAnalysis;

public partial class PathAnalyzer
{
    /// <summary>
    /// Combines several trace cycles (each the hops of one trace, index 0 being TTL 1) into a
    /// sticky <see cref="BranchMap"/>. Reads only its input: the analyzer's own paths are not
    /// touched, so the same cycles combined twice give the same map.
    /// </summary>
    public BranchMap Combine(IEnumerable<IReadOnlyList<ProbeResult>> cycleResults)
    {
        ArgumentNullException.ThrowIfNull(cycleResults);
        var cycles = cycleResults
            .Select(c => (IReadOnlyList<string?>)c.Select(h => h.ResponderIp).ToList())
            .ToList();
        var depth = cycles.Count == 0 ? 0 : cycles.Max(c => c.Count);

        // Sticky union per TTL: a responder seen in any cycle stays on the map.
        var responders = new List<IReadOnlyList<string>>(depth);
        for (var i = 0; i < depth; i++)
        {
            var atTtl = new List<string>();
            foreach (var cycle in cycles)
            {
                var ip = i < cycle.Count ? cycle[i] : null;
                if (ip != null && !atTtl.Contains(ip, StringComparer.OrdinalIgnoreCase))
                    atTtl.Add(ip);
            }
            responders.Add(atTtl);
        }

        // A fork begins at the first TTL of a run with more than one responder; it converges at
        // the first later TTL where exactly one responder answered (silent TTLs are skipped).
        var forks = new List<ForkPointInfo>();
        for (var i = 0; i < depth; i++)
        {
            if (responders[i].Count < 2 || (i > 0 && responders[i - 1].Count > 1))
                continue;

            IReadOnlyList<StartVertex>? starts = null;
            if (i > 0)
            {
                var startIps = new List<string>();
                foreach (var cycle in cycles)
                {
                    // Only cycles that went on into a branch say where the branches start.
                    if (cycle.Count <= i || cycle[i] == null) continue;
                    var prev = cycle[i - 1];
                    if (prev != null && !startIps.Contains(prev, StringComparer.OrdinalIgnoreCase))
                        startIps.Add(prev);
                }
                if (startIps.Count > 0)
                    starts = startIps.Select(ip => new StartVertex(i, ip)).ToList();
            }

            var converge = -1;
            for (var j = i + 1; j < depth; j++)
            {
                if (responders[j].Count == 1) { converge = j; break; }
            }

            forks.Add(converge >= 0
                ? new ConvergedForkInfo(i + 1, responders[i], starts, converge + 1, responders[converge][0])
                : new ForkPointInfo(i + 1, responders[i], starts));
        }

        // Distinct end-to-end paths, grouped the way ProcessResult matches paths.
        var paths = new List<PathIdentity>();
        var now = DateTimeOffset.UtcNow;
        foreach (var cycle in cycles)
        {
            var match = paths.FirstOrDefault(p => p.MatchesSequence(cycle));
            if (match == null)
            {
                paths.Add(new PathIdentity
                {
                    PathId = paths.Count + 1,
                    HopSequence = cycle,
                    FirstSeen = now,
                    LastSeen = now,
                    ProbeCount = 1
                });
                continue;
            }
            match.ProbeCount++;
            // Fill the stored path's timeouts from this cycle, as ProcessResult does; a stored
            // responding hop is never overwritten.
            var merged = new List<string?>(match.HopSequence);
            for (var i = 0; i < Math.Min(merged.Count, cycle.Count); i++)
                merged[i] ??= cycle[i];
            match.HopSequence = merged;
        }

        var allStarts = forks
            .SelectMany(f => f.StartVertices ?? [])
            .DistinctBy(v => (v.Ttl, v.SourceIp.ToLowerInvariant()))
            .ToList();

        _logger?.LogTrace(
            "PathAnalyzer: combined {Cycles} cycles — {Paths} paths, forks at [{Forks}]",
            cycles.Count, paths.Count, string.Join(", ", forks.Select(f => f.ForkTtl)));

        return new BranchMap
        {
            RespondersPerHop = responders,
            ForkPointBranchInfo = forks,
            StartVertices = forks.Count == 0 ? null : allStarts,
            Paths = paths
        };
    }
}
