using System.Collections.Concurrent;
using TelvoMex.Core.Models;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Traceroute;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Scheduling;

/// <summary>
/// Brute-force ECMP enumeration: runs N traceroute cycles with varying
/// source ports, collecting ALL branches after a single run. Cycle 0 uses the
/// base port; cycles 1..N-1 use primed ports.
/// </summary>
public class EcmpEnumerator
{
    private readonly ILogger<EcmpEnumerator>? _logger;

    public EcmpEnumerator(ILogger<EcmpEnumerator>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs brute-force ECMP enumeration: N traceroute cycles with
    /// primed source ports, combined into a sticky branch map.
    /// Cycle 0 uses the base port; cycles 1..N-1 use primed ports.
    /// </summary>
    /// <returns>ECMP enumeration result with sticky branch map and stats.</returns>
    public async Task<EcmpResult> EnumerateAsync(
        ITracerouteEngine engine,
        IProbeExecutor executor,
        ProbeSessionConfig baseConfig,
        PathAnalyzer analyzer,
        int cycleCount = 8,
        int basePort = 40000,
        IProgress<(int Completed, int Total, int Branches)>? progress = null,
        CancellationToken ct = default)
    {
        _logger?.LogDebug(
            "ECMP enumeration starting: target={Target}, cycles={Cycles}, basePort={BasePort}",
            baseConfig.Target, cycleCount, basePort);

        // Pre-generate source ports for each cycle
        var ports = new List<int>(cycleCount);
        // Cycle 0 keeps the base port so its trace can line up with the primary traceroute. With
        // cycleCount 0 the list still holds basePort but no cycle runs. A negative count throws
        // from the List capacity before this line.
        ports.Add(basePort); // Cycle 0 uses base port (same as primary traceroute)

        // Generate unique ports for remaining cycles using the primed sequence.
        double sequenceStartTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The timestamp is taken once, so every cycle's primed port comes from the same sequence
        // start.
        for (int cycle = 1; cycle < cycleCount; cycle++)
        {
            ports.Add(PortSelector.GetPrimedPort(cycle, sequenceStartTs));
        }

        _logger?.LogDebug(
            "ECMP ports selected: base={Base}, redistributed=[{Ports}]",
            basePort, string.Join(", ", ports.Skip(1)));

        var allProbeResults = new ConcurrentBag<List<ProbeResult>>();
        int completedCount = 0;

        // Dispatch all cycles sequentially through single executor.
        // Each cycle completes fully before the next starts — no race conditions
        // in results.
        for (var cycle = 0; cycle < cycleCount; cycle++)
        {
            ct.ThrowIfCancellationRequested();

            var cycleConfig = baseConfig with
            {
                Port = ports[cycle],
                LocalPortBehavior = LocalPortBehavior.Random,
                UseRandomDestPort = cycle > 0  // cycle 0 keeps base port, rest use primed ports (PortSelector)
            };

            try
            {
                var result = await engine.RunAsync(cycleConfig, executor, ct).ConfigureAwait(false);
                // Copies the hops so each stored cycle keeps its own list.
                var hopsCopy = result.Hops.ToList();
                allProbeResults.Add(hopsCopy);
                _logger?.LogDebug("ECMP cycle {Cycle}: {HopCount} hops, reached={Reached}", cycle, hopsCopy.Count, result.ReachedDestination);
            }
            catch (OperationCanceledException)
            {
                // Cancellation aborts the whole enumeration rather than counting as a failed
                // cycle.
                throw;
            }
            catch (ProbeExecutorUnavailableException ex)
            {
                // One unavailable cycle cannot poison the rest. Skip it and
                // combine what completed.
                _logger?.LogWarning(ex, "ECMP cycle {Cycle} skipped: {Error}", cycle, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and skipped. The cycle still counts toward progress,
                // and its results are missing from the combine.
                _logger?.LogWarning(ex, "ECMP cycle {Cycle} failed", cycle);
            }

            // Incremented for skipped and failed cycles too, so Completed always reaches Total.
            Interlocked.Increment(ref completedCount);
            // Re-combines every collected cycle on each report, so the cost grows with each cycle.
            progress?.Report((
                completedCount,
                cycleCount,
                analyzer.Combine(allProbeResults).BranchPathCount));
        }

        // ConcurrentBag enumeration order is unspecified, so the list order need not match the
        // cycle index.
        var allCycleResults = allProbeResults.ToList();

        // Combine all cycles into sticky branch map
        var combined = analyzer.Combine(allCycleResults);

        _logger?.LogDebug(
            "ECMP enumeration complete: {TotalPaths} branches at fork points [{ForkPoints}], " +
            "per-hop=[{PerHopCounts}]",
            combined.BranchPathCount,
            string.Join(", ", combined.ForkPointTtls),
            string.Join(", ", combined.PathsPerHop));

        // Null tolerance: some fork info entries may have StartVertices not populated.
        // Prefer per-fork StartVertices; fall back to the global flat list only
        // when no fork carries them, so the dashboard always has something to render.
        IReadOnlyList<StartVertex> startVertices;
        var perForkStarts = combined.ForkPointBranchInfo
            .OfType<ConvergedForkInfo>()
            .Where(f => f.StartVertices is { Count: > 0 })
            .ToList();
        if (perForkStarts.Count > 0)
        {
            // Only the first fork that carries start vertices is used. Other forks' vertices are
            // ignored.
            startVertices = perForkStarts[0].StartVertices!;
        }
        else
        {
            startVertices = combined.StartVertices
                ?? combined.ForkPointBranchInfo
                    .OfType<ConvergedForkInfo>()
                    .SelectMany(f => f.StartVertices ?? [])
                    .ToList();
        }
        // A single cycle cannot show divergence, so the "unknown" message is only logged for
        // multi-cycle runs.
        if (startVertices.Count == 0 && cycleCount > 1)
        {
            _logger?.LogInformation(
                "ECMP brute-force: start vertices unknown after {Cycles} cycles. " +
                "Diamond start not observed. Per-hop paths: [{PerHop}]",
                cycleCount, string.Join(", ", combined.PathsPerHop));
        }
        if (startVertices.Count > 0)
        {
            _logger?.LogInformation(
                "ECMP brute-force: discovered {Count} start vertices: [{Starts}]",
                startVertices.Count, string.Join(", ", startVertices.Select(v => v.SourceIp)));
            // Propagate start vertices to the combined BranchMap so they are
            // visible in the debug dump + JSON output.
            combined = combined with { StartVertices = startVertices };
        }

        // cycleCount is the requested count, including cycles that failed or were skipped.
        return new EcmpResult(combined, allCycleResults, cycleCount, startVertices);
    }
}
