/*
 * Traces a path by sending TTL-limited probes through an IProbeExecutor and returns the collected
 * hops. RunAsync sends one TTL at a time and stops at the destination or after a run of timeouts
 * past the last responder. RunParallelAsync sends every TTL at once and waits about one probe
 * timeout. It then applies the same destination cut and a similar timeout trim to what came back.
 */
using TelvoMex.Core.Icmp;
using TelvoMex.Core.Probing;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Traceroute;

/// <summary>
/// Runs a trace towards a target, either one TTL at a time or with every TTL
/// probed at once.
/// </summary>
public class TracerouteEngine : ITracerouteEngine
{
    private readonly ILogger<TracerouteEngine> _logger;

    /// <summary>
    /// Shared by both modes: the sequential stop rule and the parallel trim both allow five
    /// timeouts past the last responder.
    /// </summary>
    private const int MaxConsecutiveTimeoutsBeforeStop = 5;

    public TracerouteEngine(ILogger<TracerouteEngine> logger)
    {
        _logger = logger;
    }

    public async Task<TracerouteResult> RunAsync(
        ProbeSessionConfig config,
        IProbeExecutor executor,
        CancellationToken ct = default)
    {
        // Responders are compared to this string, so when Target is a hostname and ResolvedIp is
        // null, only the ICMP type check can mark the destination.
        string targetIp = config.ResolvedIp ?? config.Target;
        DateTimeOffset timestamp = DateTimeOffset.UtcNow;
        var hops = new List<ProbeResult>();
        bool reachedDestination = false;
        int consecutiveTimeouts = 0;
        int lastRespondingTtl = 0;

        for (int ttl = 1; ttl <= config.MaxHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();

            ProbeResult result = await executor.SendProbeAsync(targetIp, ttl, config, ct);
            hops.Add(result);

            if (result.IsTimeout)
            {
                consecutiveTimeouts++;
                // Timeouts before any hop has answered never stop the trace. Example: TTLs 1-3
                // answer and 4-8 time out, so the loop breaks at TTL 8 with all eight results,
                // timeouts included, in Hops.
                if (lastRespondingTtl > 0 && consecutiveTimeouts >= MaxConsecutiveTimeoutsBeforeStop)
                {
                    _logger.LogDebug(
                        "Stopping trace at TTL {Ttl}: {Count} consecutive timeouts past last responder at TTL {LastTtl}",
                        ttl, consecutiveTimeouts, lastRespondingTtl);
                    break;
                }
                continue;
            }

            consecutiveTimeouts = 0;
            lastRespondingTtl = ttl;

            // A missing ICMP code is passed to the decoder as 0.
            if (result.ResponderIp == targetIp
                || (result.IcmpType.HasValue
                    && IcmpTypeDecoder.IsDestinationReply(result.IcmpType.Value, result.IcmpCode.GetValueOrDefault())))
            {
                reachedDestination = true;
                _logger.LogDebug("Destination {Target} reached at TTL {Ttl}", targetIp, ttl);
                break;
            }
        }

        return new TracerouteResult
        {
            Timestamp = timestamp,
            TargetIp = targetIp,
            Hops = hops,
            ReachedDestination = reachedDestination
        };
    }

    public async Task<TracerouteResult> RunParallelAsync(
        ProbeSessionConfig config,
        IProbeExecutor executor,
        CancellationToken ct = default)
    {
        string targetIp = config.ResolvedIp ?? config.Target;
        DateTimeOffset timestamp = DateTimeOffset.UtcNow;

        _logger.LogDebug("Starting parallel traceroute to {Target} (max {MaxHops} hops)", targetIp, config.MaxHops);

        ProbeSessionConfig parallelConfig = config;
        _logger.LogDebug(
            "Parallel trace: timeout={Timeout}ms, interval={Interval}ms, maxHops={MaxHops}",
            config.Timeout.TotalMilliseconds, config.Interval.TotalMilliseconds, config.MaxHops);

        var tasks = new Task<ProbeResult>[config.MaxHops];
        for (int ttl = 1; ttl <= config.MaxHops; ttl++)
            tasks[ttl - 1] = executor.SendProbeAsync(targetIp, ttl, parallelConfig, ct);

        // Wait for every probe, but no longer than one probe timeout plus a margin.
        Task<ProbeResult[]> allProbes = Task.WhenAll(tasks);
        // The delay takes the token too, so cancellation ends the wait and the check below then
        // throws. Probes still running at the deadline are not awaited further.
        Task deadline = Task.Delay(parallelConfig.Timeout + TimeSpan.FromMilliseconds(100), ct);
        await Task.WhenAny(allProbes, deadline);
        ct.ThrowIfCancellationRequested();

        _logger.LogTrace(
            "Parallel probes: {Completed}/{Total} completed within {Timeout}ms timeout",
            tasks.Count(t => t.IsCompletedSuccessfully), tasks.Length, parallelConfig.Timeout.TotalMilliseconds);

        // A real fault (not a cancellation) is surfaced to the caller.
        Task<ProbeResult>? faulted = tasks.FirstOrDefault(
            t => t.IsFaulted && t.Exception?.InnerException is not OperationCanceledException);
        // Awaiting the faulted task rethrows its exception to the caller.
        if (faulted is not null)
            await faulted;

        var results = new ProbeResult[config.MaxHops];
        for (int i = 0; i < tasks.Length; i++)
        {
            // A probe that did not complete successfully (still running, or faulted with a
            // cancellation) gets a result carrying only the timestamp, TTL and payload size.
            results[i] = tasks[i].IsCompletedSuccessfully
                ? tasks[i].Result
                : new ProbeResult { Timestamp = timestamp, Ttl = i + 1, PayloadSize = config.PayloadSize };
        }

        var hops = new List<ProbeResult>();
        bool reachedDestination = false;
        int lastRespondingTtl = 0;

        // Scans in TTL order; the first destination hop ends the list, and lastRespondingTtl holds
        // the highest answering TTL up to that point.
        for (int i = 0; i < results.Length; i++)
        {
            hops.Add(results[i]);
            if (!results[i].IsTimeout)
                lastRespondingTtl = i + 1;

            byte? icmpType = results[i].IcmpType;
            bool isDestination = results[i].ResponderIp == targetIp
                || (icmpType.HasValue
                    && IcmpTypeDecoder.IsDestinationReply(icmpType.Value, results[i].IcmpCode.GetValueOrDefault()));
            if (!isDestination)
                continue;

            reachedDestination = true;
            hops = hops.Take(i + 1).ToList();
            break;
        }

        if (!reachedDestination && lastRespondingTtl > 0)
        {
            // Keeps up to five hops past the highest responder, e.g. MaxHops 30 with the last
            // responder at TTL 7 keeps 12 hops. Unlike the sequential loop, an earlier run of five
            // timeouts followed by a later responder does not cut the list.
            int keepTo = Math.Min(hops.Count, lastRespondingTtl + MaxConsecutiveTimeoutsBeforeStop);
            hops = hops.Take(keepTo).ToList();
            _logger.LogDebug(
                "Destination not reached; keeping {KeepTo} hops (last responder at TTL {LastResponding})",
                keepTo, lastRespondingTtl);
        }

        _logger.LogDebug(
            "Parallel traceroute complete: {Hops} hops, reached={Reached}",
            hops.Count, reachedDestination);

        return new TracerouteResult
        {
            Timestamp = timestamp,
            TargetIp = targetIp,
            Hops = hops,
            ReachedDestination = reachedDestination
        };
    }
}
