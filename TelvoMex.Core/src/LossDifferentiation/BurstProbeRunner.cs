using System.Diagnostics;
using TelvoMex.Core.Probing;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// Runs burst probes across a set of hops and calculates differentiated loss per hop.
/// </summary>
public class BurstProbeRunner
{
    private readonly ILogger<BurstProbeRunner> _logger;

    /// <summary>
    /// How long to wait between rounds, so each round is probed at different moments
    /// and one event of congestion cannot account for every one of its probes.
    /// </summary>
    static readonly TimeSpan BurstProbeInterval = TimeSpan.FromMilliseconds(250);

    public BurstProbeRunner(ILogger<BurstProbeRunner> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Executes a burst probe to the specified hops and calculates differentiated loss.
    /// </summary>
    /// <param name="executor">Probe executor to use.</param>
    /// <param name="config">Probe session configuration.</param>
    /// <param name="hopIpAddresses">List of hop IP addresses to test (in order).</param>
    /// <param name="size">Burst size (Quick, Standard, or Extended).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Burst results with per-hop differentiated loss.</returns>
    public async Task<BurstResult> RunBurstAsync(
        IProbeExecutor executor,
        ProbeSessionConfig config,
        IReadOnlyList<string> hopIpAddresses,
        BurstSize size = BurstSize.Standard,
        CancellationToken ct = default)
    {
        // Taken before the first round, so Timestamp marks when the burst started; Duration comes
        // from the stopwatch instead.
        var timestamp = DateTimeOffset.UtcNow;
        // The enum's numeric value is the number of rounds, and each round sends one probe per
        // hop. The text formatter prints the same cast as the probe count.
        var probeCount = (int)size;
        var hopCount = hopIpAddresses.Count;

        // Counters shared across concurrent probe tasks — updated with Interlocked.
        var hopSent = new int[hopCount];
        var hopReceived = new int[hopCount];
        var hopRttSums = new double[hopCount];
        var hopRttCounts = new int[hopCount];

        /* what this run actually received, kept separately because the per-hop
         * counters above cannot say what was heard *about* a hop — an error
         * delivered for hop 4 increments nothing about hop 3 — and whether
         * anything heard about intermediate hops is what decides whether
         * their silence is a measurement or an absence of one */
        int routerErrorsSeen = 0, repliesSeen = 0;

        _logger.LogInformation(
            "Starting {Size} burst probe ({Count} probes) across {Hops} hops",
            size, probeCount, hopCount);

        var sw = Stopwatch.StartNew();

        // Rounds run one after another; within a round every hop is probed at once.
        for (int probe = 0; probe < probeCount; probe++)
        {
            ct.ThrowIfCancellationRequested();

            // Select is lazy. The probes start only when Task.WhenAll enumerates this sequence,
            // once, and enumerating it a second time would send a second set of probes.
            IEnumerable<Task> round = Enumerable.Range(0, hopCount).Select(async hopIndex =>
            {
                // Every probe goes to the final target and only the TTL picks the hop, so hop
                // index 0 is TTL 1. hopIpAddresses only labels the results.
                int ttl = hopIndex + 1;
                Interlocked.Increment(ref hopSent[hopIndex]);

                ProbeResult reply = await executor.SendProbeAsync(
                    config.ResolvedIp ?? config.Target, ttl, config, ct);
                if (!reply.IsTimeout)
                {
                    Interlocked.Increment(ref hopReceived[hopIndex]);
                    // A reply with no ICMP type still counts as received but sets neither flag.
                    // The flags only go from 0 to 1, so the order of tasks does not matter.
                    if (TraceObservability.IsIcmpErrorDelivery(reply))
                        Interlocked.Exchange(ref routerErrorsSeen, 1);
                    else if (TraceObservability.IsNonErrorReply(reply))
                        Interlocked.Exchange(ref repliesSeen, 1);
                    if (reply.RttMs != null)
                    {
                        // Plain addition: each hop index has one task per round and rounds are
                        // awaited in turn, so no two tasks write the same index at once.
                        hopRttSums[hopIndex] += reply.RttMs.Value;
                        Interlocked.Increment(ref hopRttCounts[hopIndex]);
                    }
                }
            });

            // If any probe faults or is cancelled, this throws and the run returns no partial
            // result.
            await Task.WhenAll(round);

            // Wait between rounds so each is probed at a different moment. Not
            // needed after the last round.
            if (probe < probeCount - 1)
                await Task.Delay(BurstProbeInterval, ct);
        }

        sw.Stop();

        // One aggregate per hop is the whole input of the decision rule.
        HopTransitObservation[] aggregate = new HopTransitObservation[hopCount];
        for (int i = 0; i < hopCount; i++)
        {
            // Example: 20 sent and 15 received gives 25%. A zero-probe size leaves sent at 0,
            // which FromWindow turns into NotProbed whatever this figure is.
            double lossPct = hopSent[i] > 0
                ? (hopSent[i] - hopReceived[i]) / (double)hopSent[i] * 100
                : 0;
            aggregate[i] = HopTransitObservation.FromWindow(
                hopSent[i], hopReceived[i], lossPct);
        }

        /* Differentiate loss across the chain using the rule in
         * LossDifferentiator. Assessed from what this run received, which the
         * per-hop counters cannot say because an error delivered for hop 4
         * increments nothing about hop 3. */
        var meaning = TraceObservability.Assess(
            routerErrorsSeen > 0, repliesSeen > 0);

        if (meaning == SilenceMeaning.Unobservable)
            _logger.LogWarning(
                "Burst probe received replies and no ICMP error on any hop. Intermediate hops " +
                "are discoverable only by an ICMP error, so their loss is reported as unknown " +
                "rather than as a measured figure.");

        IReadOnlyList<HopLossAttribution> differentiated =
            LossDifferentiator.AttributeChain(aggregate, meaning);

        var hopResults = new List<BurstHopResult>();
        for (int i = 0; i < hopCount; i++)
        {
            // Averaged only over replies that carried an RTT. It is null when none did, which the
            // formatter prints as "*".
            var avgRttMs = hopRttCounts[i] > 0 ? hopRttSums[i] / hopRttCounts[i] : (double?)null;

            hopResults.Add(new BurstHopResult(
                Ttl: i + 1,
                IpAddress: hopIpAddresses[i],
                Sent: hopSent[i],
                Received: hopReceived[i],
                NodeLossPercent: differentiated[i].NodeLossPercent,
                LinkLossPercent: differentiated[i].LinkLossPercent,
                AvgRttMs: avgRttMs));
        }

        _logger.LogInformation("Burst probe complete: {Duration}ms, {Probes} probes × {Hops} hops",
            sw.ElapsedMilliseconds, probeCount, hopCount);

        return new BurstResult(
            Timestamp: timestamp,
            Size: size,
            Hops: hopResults,
            Duration: sw.Elapsed);
    }
}
