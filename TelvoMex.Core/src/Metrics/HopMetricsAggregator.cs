using TelvoMex.Core.LossDifferentiation;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace TelvoMex.Core.Metrics;

/// <summary>
/// Aggregates probe results for a single hop into metrics with time-based windows
/// Uses shared RingBuffer as single source of truth - automatically handles data retention
/// </summary>
public class HopMetricsAggregator
{
    /// <summary>
    /// Holds only the last bufferCapacity samples, so window and at-time statistics can see no
    /// older data. The all-time _totalSent and _totalReceived counters do not age out.
    /// </summary>
    private readonly RingBuffer<CompactProbeRecord> _buffer;
    private readonly object _lock = new();
    private long _totalSent;
    private long _totalReceived;
    private readonly ILogger? _logger;

    // Distinct responders observed at THIS TTL slot, in first-seen order.
    // Tracked independently of IpAddress (which keeps the first responder) so
    // snapshots/dashboard can tell a stable hop apart from a TTL slot where
    // load balancing alternated between two routers.
    private readonly List<string> _responderOrder = new();
    /// <summary>
    /// Case-insensitive, so the same address in different letter case counts as one responder.
    /// _responderOrder gets one entry per set insertion, so the two collections stay in step.
    /// </summary>
    private readonly HashSet<string> _responderSet = new(StringComparer.OrdinalIgnoreCase);

    // Which slot-level evidence (ICMP error delivery vs. an explicit
    // non-error reply) has this hop shown? Monotonic per-slot latches — see
    // TraceObservability and LossDifferentiator.
    private bool _observedIcmpErrorDelivery;
    private bool _observedNonErrorReply;

    public int Ttl { get; set; }
    public string? IpAddress { get; set; }

    /// <summary>
    /// Distinct responder IPs seen at this TTL slot, in first-seen order,
    /// so node-level stats can disclose when their aggregate blends more than one router.
    /// </summary>
    public IReadOnlyList<string> ContributingResponders
    {
        get { lock (_lock) return _responderOrder.ToArray(); }
    }

    /// <summary>True when more than one distinct router has answered this probe TTL.</summary>
    public bool HasMixedResponders
    {
        get { lock (_lock) return _responderOrder.Count >= MixedResponderNotice.MinimumRespondersToFlag; }
    }

    /// <summary>Slot-level observability evidence latches for trace-level silence-meaning analysis.</summary>
    internal (bool IcmpError, bool NonError) ObservedIcmpEvidence
    {
        get { lock (_lock) return (_observedIcmpErrorDelivery, _observedNonErrorReply); }
    }

    /// <param name="ttl">Hop TTL this aggregator represents.</param>
    /// <param name="bufferCapacity">Maximum samples to retain (ring buffer capacity).</param>
    /// <param name="logger">Per-hop logger.</param>
    public HopMetricsAggregator(int ttl, int bufferCapacity, ILogger? logger = null)
    {
        Ttl = ttl;
        _buffer = new RingBuffer<CompactProbeRecord>(bufferCapacity);
        _logger = logger;
    }

    /// <summary>Per-hop two-axis loss attribution across one analysis cycle's hops.</summary>
    public static IReadOnlyList<HopMetricsSnapshot> ComputeCycleSnapshots(
        IReadOnlyList<HopMetricsAggregator> hopsInTtlOrder, TimeSpan windowSize, DateTimeOffset? atTime = null)
    {
        ArgumentNullException.ThrowIfNull(hopsInTtlOrder);

        var n = hopsInTtlOrder.Count;
        var snapshots = new HopMetricsSnapshot?[n];
        // Filled for every index. A null aggregator leaves a default observation, so the chain
        // passed to AttributeChain keeps TTL positions aligned.
        var observations = new HopTransitObservation[n];
        double? previousHopAvgRtt = null;

        for (var i = 0; i < n; i++)
        {
            var aggregator = hopsInTtlOrder[i];
            if (aggregator == null) continue;

            var snapshot = atTime.HasValue
                ? aggregator.ComputeSnapshotAtTime(atTime.Value, windowSize, previousHopAvgRtt)
                : aggregator.ComputeSnapshot(windowSize, previousHopAvgRtt);
            // A hop with no answered samples sets this to null. The next hop then reports its own
            // average as its delta.
            previousHopAvgRtt = snapshot.AvgRttMs;
            snapshots[i] = snapshot;

            // Use the same totals the dashboard reports (WindowSent/WindowReceived)
            // so the loss attribution stays consistent with snapshot.WindowLossPercent.
            observations[i] = HopTransitObservation.FromWindow(
                snapshot.WindowSent, snapshot.WindowReceived, snapshot.WindowLossPercent);
        }

        // Aggregate per-hop ICMP evidence into a trace-level verdict, since a
        // single hop's evidence can't prove an ICMP-generation filter — other hops may
        // have shown ICMP error delivery.
        var anyIcmpErrorDelivery = false;
        var anyNonErrorReply = false;
        // Every hop must feed its latches into this before AttributeChain runs, because the
        // verdict is trace-wide, not per hop.
        foreach (var aggregator in hopsInTtlOrder)
        {
            if (aggregator == null) continue;
            var (icmpError, nonError) = aggregator.ObservedIcmpEvidence;
            anyIcmpErrorDelivery |= icmpError;
            anyNonErrorReply |= nonError;
        }
        var observability = TraceObservability.Assess(anyIcmpErrorDelivery, anyNonErrorReply);

        var attributions = LossDifferentiator.AttributeChain(observations, observability);

        for (var i = 0; i < n; i++)
        {
            var snapshot = snapshots[i];
            if (snapshot == null) continue;
            snapshots[i] = snapshot with
            {
                NodeLossPercent = attributions[i].NodeLossPercent,
                LinkLossPercent = attributions[i].LinkLossPercent,
            };
        }

        // Entries stay null where the input aggregator was null, despite the non-nullable return
        // type.
        return snapshots!;
    }

    /// <summary>
    /// Record a probe result
    /// </summary>
    /// <param name="result">Probe result</param>
    /// <param name="timestamp">Timestamp of the probe</param>
    public void Record(ProbeResult result, DateTimeOffset timestamp)
    {
        lock (_lock)
        {
            // Direct probe mode sends a recon/setup packet with no TTL
            // metadata — its RTT must never feed hop statistics, otherwise every
            // hop's avg/jitter/delta RTT balloons by the full RTT to the
            // destination while ICMP-derived metrics stay unchanged.
            if (result.IsDirectProbe)
            {
                // Timeout and loss counting below still include this probe; only its RTT and ICMP
                // fields are dropped.
                result = result with { RttMs = null, IcmpType = null, IcmpCode = null };
            }

            _totalSent++;

            if (!result.IsTimeout)
            {
                _totalReceived++;
            }

            // Note which kind of ICMP/probe-response evidence showed up for
            // this hop's TTL slot, and which kind for explicit non-error replies.
            // Once shown, a latch never resets for the life of the aggregator.
            if (TraceObservability.IsIcmpErrorDelivery(result))
            {
                // The else-if means one result can set at most one latch, with error delivery
                // taking precedence.
                _observedIcmpErrorDelivery = true;
            }
            else if (TraceObservability.IsNonErrorReply(result))
            {
                _observedNonErrorReply = true;
            }

            // Store compact version with timestamp atomically
            _buffer.Add(CompactProbeRecord.FromProbeResult(result), timestamp);

            // Track first known IP
            if (result.ResponderIp != null && IpAddress == null)
            {
                IpAddress = result.ResponderIp;
            }

            // Track the full set of distinct responders for this TTL slot,
            // not just the first one — load balancing across parallel
            // equal-cost paths can alternate routers mid-trace without any
            // link actually failing.
            if (result.ResponderIp != null && _responderSet.Add(result.ResponderIp))
            {
                _responderOrder.Add(result.ResponderIp);
                // Logs once, on the transition to two responders; a third or later responder does
                // not log again.
                if (_responderOrder.Count == 2)
                {
                    _logger?.LogInformation(
                        "Hop metrics for TTL {Ttl} now blend more than one responder: " +
                        "{Responders} — RTT/loss/sparkline for this hop describe the TTL slot, not a single router (#313)",
                        Ttl, string.Join(", ", _responderOrder));
                }
            }
        }
    }

    /// <summary>
    /// Compute a metrics snapshot for a given time window
    /// </summary>
    /// <param name="windowSize">Time window to use for statistics</param>
    /// <param name="previousHopAvgRtt">Average RTT of previous hop for delta calculation</param>
    /// <returns>Metrics snapshot for this hop</returns>
    public HopMetricsSnapshot ComputeSnapshot(TimeSpan windowSize, double? previousHopAvgRtt = null)
    {
        lock (_lock)
        {
            // Uses wall-clock time, so samples recorded with future timestamps fall outside the
            // window.
            var now = DateTimeOffset.UtcNow;
            var startTime = now - windowSize;

            // Get recent samples within the time window from shared buffer (automatic time-based filtering)
            var samples = _buffer.GetRange(startTime, now);

            // Calculate RTT statistics (excluding timeouts)
            var validRtts = samples
                .Where(r => !r.Item2.IsTimeout)
                .Select(r => (double)r.Item2.RttMs)
                .ToList();

            double? lastRtt = null;
            double? avgRtt = null;
            double? minRtt = null;
            double? maxRtt = null;
            double? jitter = null;
            double? stdDev = null;

            if (validRtts.Count > 0)
            {
                // The last answered sample in buffer order, which can differ from the most recent
                // probe if that one timed out.
                lastRtt = validRtts[validRtts.Count - 1];
                avgRtt = validRtts.Average();
                minRtt = validRtts.Min();
                maxRtt = validRtts.Max();
                // Mean absolute deviation from the average, not the difference between consecutive
                // samples. For example, RTTs 10, 20 and 30 give an average of 20 and a jitter of
                // (10+0+10)/3 ≈ 6.67.
                jitter = validRtts.Average(r => Math.Abs(r - avgRtt.Value));
            }

            // Calculate standard deviation
            if (validRtts.Count > 1 && avgRtt.HasValue)
            {
                var avgScalar = avgRtt.Value; // Capture to avoid nullable access in lambda
                // Population variance (divides by n, not n−1). For example, 10, 20 and 30 give a
                // variance of 66.7 and a standard deviation of about 8.16.
                var variance = validRtts.Average(r => Math.Pow(r - avgScalar, 2));
                stdDev = Math.Sqrt(variance);
            }

            // Calculate delta latency
            double? deltaLatency = null;
            if (avgRtt.HasValue)
            {
                deltaLatency = previousHopAvgRtt.HasValue
                    ? avgRtt.Value - previousHopAvgRtt.Value
                    : avgRtt.Value; // First hop has no delta
            }

            // Calculate window-specific loss
            var windowSent = samples.Count;
            var windowTimeouts = samples.Count(r => r.Item2.IsTimeout);
            var windowReceived = windowSent - windowTimeouts;
            var windowLoss = windowSent > 0
                ? ((double)windowTimeouts / windowSent) * 100.0
                : 0.0;

            // Calculate cumulative loss from all-time counters (TotalSent and TotalReceived are all-time cumulative)
            var cumulativeLoss = _totalSent > 0
                ? ((double)(_totalSent - _totalReceived) / _totalSent) * 100.0
                : 0.0;

            // Get most recent answered sample for ICMP info
            var mostRecent = samples.LastOrDefault(r => !r.Item2.IsTimeout);

            var snapshot = new HopMetricsSnapshot
            {
                Ttl = Ttl,
                IpAddress = IpAddress,
                LastRttMs = lastRtt,
                AvgRttMs = avgRtt,
                MinRttMs = minRtt,
                MaxRttMs = maxRtt,
                JitterMs = jitter,
                StdDevMs = stdDev,
                DeltaLatencyMs = deltaLatency,
                // Filled in cycle-wide by ComputeCycleSnapshots; stays null for
                // single-hop/live-view snapshots where only raw window loss is meaningful.
                NodeLossPercent = null,
                LinkLossPercent = null,
                WindowLossPercent = windowLoss,
                CumulativeLossPercent = cumulativeLoss,
                TotalSent = _totalSent,
                TotalReceived = _totalReceived,
                WindowSent = windowSent,
                WindowReceived = windowReceived,
                LastIcmpType = mostRecent.Item2.IcmpType,
                LastIcmpCode = mostRecent.Item2.IcmpCode,
                ContributingResponders = _responderOrder.ToArray()
            };

            _logger?.LogTrace(
                "Metrics snapshot: TTL={Ttl}, ip={Ip}, avg={Avg:F1}ms, min={Min:F1}ms, max={Max:F1}ms, " +
                "jitter={Jitter:F1}ms, delta={Delta:F1}ms, loss={Loss:F1}%, sent={Sent}, recv={Recv}, windowSamples={WSent}",
                Ttl, IpAddress ?? "*", avgRtt ?? 0, minRtt ?? 0, maxRtt ?? 0,
                jitter ?? 0, deltaLatency ?? 0, windowLoss, _totalSent, _totalReceived, windowSent);

            return snapshot;
        }
    }

    /// <summary>
    /// Get metrics snapshots for multiple time windows
    /// </summary>
    /// <param name="previousHopAvgRtt">Average RTT of previous hop</param>
    /// <returns>Dictionary of window label to snapshot</returns>
    public IReadOnlyDictionary<string, HopMetricsSnapshot> ComputeMultiWindowSnapshots(double? previousHopAvgRtt = null)
    {
        // The "last" window spans 2 seconds, so depending on the probe interval it can hold zero,
        // one or several samples.
        var windows = new Dictionary<string, TimeSpan>
        {
            ["last"] = TimeSpan.FromSeconds(2), // Single/current sample
            ["1m"] = TimeSpan.FromMinutes(1),
            ["5m"] = TimeSpan.FromMinutes(5),
            ["1h"] = TimeSpan.FromHours(1),
            ["24h"] = TimeSpan.FromHours(24)
        };

        var results = new Dictionary<string, HopMetricsSnapshot>();

        foreach (var (label, window) in windows)
        {
            // Each window takes its own UtcNow inside ComputeSnapshot, so the five snapshots are
            // not from the exact same instant.
            results[label] = ComputeSnapshot(window, previousHopAvgRtt);
        }

        return results;
    }

    /// <summary>
    /// Get recent RTT values from the buffer (for sparklines, etc.)
    /// </summary>
    /// <param name="count">Number of recent samples to retrieve</param>
    /// <returns>List of RTT values (null for timeouts/errors)</returns>
    public IReadOnlyList<double?> GetRecentRttValues(int count)
    {
        lock (_lock)
        {
            var recent = _buffer.GetRecent(count);
            return recent.Select(r => r.Item2.IsTimeout ? (double?)null : (double?)r.Item2.RttMs).ToList();
        }
    }

    /// <summary>
    /// Compute a metrics snapshot for samples up to a specific time (no future leakage)
    /// </summary>
    /// <param name="atTime">The time to compute metrics for (only samples at or before this time)</param>
    /// <param name="windowSize">Time window to use for statistics</param>
    /// <param name="previousHopAvgRtt">Average RTT of previous hop for delta calculation</param>
    /// <returns>Metrics snapshot for this hop at the specified time</returns>
    public HopMetricsSnapshot ComputeSnapshotAtTime(DateTimeOffset atTime, TimeSpan windowSize, double? previousHopAvgRtt = null)
    {
        lock (_lock)
        {
            // Unlike ComputeSnapshot, this leaves LastIcmpType and LastIcmpCode unset.
            var startTime = atTime - windowSize;
            // Get samples within [startTime, atTime] - no future data
            var samples = _buffer.GetRange(startTime, atTime);

            // Calculate RTT statistics (excluding timeouts)
            var validRtts = samples
                .Where(r => !r.Item2.IsTimeout)
                .Select(r => (double)r.Item2.RttMs)
                .ToList();

            double? lastRtt = null;
            double? avgRtt = null;
            double? minRtt = null;
            double? maxRtt = null;
            double? jitter = null;
            double? stdDev = null;

            if (validRtts.Count > 0)
            {
                lastRtt = validRtts[validRtts.Count - 1];
                avgRtt = validRtts.Average();
                minRtt = validRtts.Min();
                maxRtt = validRtts.Max();
                jitter = validRtts.Average(r => Math.Abs(r - avgRtt.Value));
            }

            // Calculate standard deviation
            if (validRtts.Count > 1 && avgRtt.HasValue)
            {
                var avgScalar = avgRtt.Value; // Capture to avoid nullable access in lambda
                var variance = validRtts.Average(r => Math.Pow(r - avgScalar, 2));
                stdDev = Math.Sqrt(variance);
            }

            // Calculate delta latency
            double? deltaLatency = null;
            if (avgRtt.HasValue)
            {
                deltaLatency = previousHopAvgRtt.HasValue
                    ? avgRtt.Value - previousHopAvgRtt.Value
                    : avgRtt.Value; // First hop has no delta
            }

            // Calculate window-specific loss
            var windowSent = samples.Count;
            var windowTimeouts = samples.Count(r => r.Item2.IsTimeout);
            var windowReceived = windowSent - windowTimeouts;
            var windowLoss = windowSent > 0
                ? ((double)windowTimeouts / windowSent) * 100.0
                : 0.0;

            // Calculate cumulative loss up to this point in time
            var allSamples = _buffer.GetRange(DateTimeOffset.MinValue, atTime);
            var totalSentAtTime = allSamples.Count;
            var totalReceivedAtTime = allSamples.Count(r => !r.Item2.IsTimeout);
            var cumulativeLoss = totalSentAtTime > 0
                ? ((double)(totalSentAtTime - totalReceivedAtTime) / totalSentAtTime) * 100.0
                : 0.0;

            return new HopMetricsSnapshot
            {
                Ttl = Ttl,
                IpAddress = IpAddress,
                LastRttMs = lastRtt,
                AvgRttMs = avgRtt,
                MinRttMs = minRtt,
                MaxRttMs = maxRtt,
                JitterMs = jitter,
                StdDevMs = stdDev,
                DeltaLatencyMs = deltaLatency,
                // Filled in cycle-wide by ComputeCycleSnapshots.
                NodeLossPercent = null,
                LinkLossPercent = null,
                WindowLossPercent = windowLoss,
                CumulativeLossPercent = cumulativeLoss,
                TotalSent = totalSentAtTime,
                TotalReceived = totalReceivedAtTime,
                WindowSent = windowSent,
                WindowReceived = windowReceived,
                ContributingResponders = _responderOrder.ToArray()
            };
        }
    }

    /// <summary>
    /// Get RTT values from samples ending at a specific time (for sparklines - no future data)
    /// </summary>
    /// <param name="endTime">The latest time to include samples from</param>
    /// <param name="count">Maximum number of samples to retrieve</param>
    /// <returns>List of RTT values (null for timeouts/errors)</returns>
    public IReadOnlyList<double?> GetRttValuesEndingAt(DateTimeOffset endTime, int count)
    {
        lock (_lock)
        {
            // Get all samples up to endTime
            var allSamples = _buffer.GetRange(DateTimeOffset.MinValue, endTime);
            // Take the most recent 'count' samples
            var recentSamples = allSamples.TakeLast(count);
            return recentSamples.Select(r => r.Item2.IsTimeout ? (double?)null : (double?)r.Item2.RttMs).ToList();
        }
    }
}
