using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Dashboard;

/// <summary>
/// Holds the dashboard's rows under three rules checked on add: a total cap, a separate cap on
/// Trace-mode rows, and no two rows with the same target text.
/// </summary>
public class TargetManager
{
    private readonly List<DashboardTarget> _targets = [];
    private readonly ILogger<TargetManager> _logger;
    private readonly IHostPinger _pinger;

    /// <summary>
    /// Headroom over rows that already exist, in percent: room to grow into rather than a dialog to
    /// reopen mid-expansion.
    /// </summary>
    public const int CapacityHeadroomPercent = 10;

    /// <summary>
    /// A floor for a hand-typed value only: a UI may never set the cap to zero or negative.
    /// </summary>
    public const int MinConfigurableTotalTargets = 1;

    /// <summary>
    /// How many times the rule-of-thumb default a configured value may reach.
    /// </summary>
    public const int ConfigurableCapacityMultiple = 2;

    /// <summary>The one recipe for asking a user to remove rows or raise the cap, so their words stay in step.</summary>
    public const string RaiseCapacityHint =
        "Remove targets, or raise Settings > Probe > Monitor-Mode Dashboard > \"Max total targets\".";

    /// <summary>
    /// The rule of thumb: the addresses of a /22 plus headroom.
    /// </summary>
    public static int DefaultMaxTotalTargets =>
        WithHeadroom(SubnetScanPolicy.BlockAddressCount(SubnetScanPolicy.MinPrefixLength));

    /// <summary>The ceiling a hand-typed value may reach.</summary>
    public static int MaxConfigurableTotalTargets =>
        ConfigurableCapacityMultiple * DefaultMaxTotalTargets;

    /// <summary>
    /// The looser cap for a value the user asked for point-blank on the command line, in the same
    /// unit as a /16.
    /// </summary>
    public static int TypoGuardTotalTargets =>
        SubnetScanPolicy.BlockAddressCount(SubnetScanPolicy.TypoGuardPrefixLength);

    /// <summary>
    /// Multiplying before dividing keeps the fraction until the end, where integer division
    /// truncates: 1024 rows give 1024 + 10240 / 100 = 1024 + 102 = 1126.
    /// </summary>
    private static int WithHeadroom(int rows) => rows + rows * CapacityHeadroomPercent / 100;

    public IReadOnlyList<DashboardTarget> Targets => _targets;
    public int Count => _targets.Count;
    /// <summary>
    /// Counted afresh on every call by scanning the whole list.
    /// </summary>
    public int TraceCount => _targets.Count(t => t.Mode == TargetMode.Trace);

    /// <summary>
    /// Starts at <see cref="DefaultMaxTotalTargets"/>; Settings remains the way to grant a large
    /// subnet sweep a larger dashboard.
    /// </summary>
    public int MaxTotalTargets { get; set; } = DefaultMaxTotalTargets;
    public int MaxTraceTargets { get; set; } = 25;

    public TargetManager(ILogger<TargetManager> logger, IHostPinger? pinger = null)
    {
        _logger = logger;
        _pinger = pinger ?? new SystemHostPinger();
    }

    public void AddTarget(DashboardTarget target)
    {
        // The checks run in this order: total cap, then Trace cap, then duplicate. A duplicate
        // offered to a full dashboard therefore reports the cap. Lowering MaxTotalTargets below
        // Count removes nothing; it only refuses further adds.
        if (_targets.Count >= MaxTotalTargets)
            throw new InvalidOperationException($"Maximum of {MaxTotalTargets} targets reached.");

        if (target.Mode == TargetMode.Trace && TraceCount >= MaxTraceTargets)
            throw new InvalidOperationException($"Maximum of {MaxTraceTargets} simultaneous Trace-mode targets reached.");

        // String == is ordinal and case-sensitive, so two spellings of one host become two rows.
        if (_targets.Any(t => t.Target == target.Target))
            throw new InvalidOperationException($"Target '{target.Target}' already exists in the dashboard.");

        _targets.Add(target);
    }

    public bool RemoveTarget(string target)
    {
        // AddTarget keeps target text unique, so this removes at most one row.
        var removed = _targets.RemoveAll(t => t.Target == target);
        return removed > 0;
    }

    public void SwitchMode(string target, TargetMode newMode)
    {
        var existing = _targets.FirstOrDefault(x => x.Target == target) ??
                       throw new InvalidOperationException($"Target '{target}' not found.");

        // A target already in Trace skips the cap test, so choosing Trace again at the cap is a
        // no-op rather than an error.
        if (newMode == TargetMode.Trace && existing.Mode != TargetMode.Trace && TraceCount >= MaxTraceTargets)
            throw new InvalidOperationException($"Maximum of {MaxTraceTargets} Trace-mode targets reached.");

        // Changes the row in place. Count is unchanged, so the total cap needs no check.
        existing.Mode = newMode;
    }

    /// <summary>
    /// Pings every host address in <paramref name="cidr"/> and returns the responders in subnet order.
    /// </summary>
    /// <param name="alreadyKnown">
    /// Addresses the caller already has, in the same canonical text a response is recorded under.
    /// Responders among them do not count toward <paramref name="maxResponders"/>.
    /// </param>
    public async Task<IReadOnlyList<string>> ScanSubnetAsync(
        string cidr,
        IProgress<(int scanned, int found, int total)>? progress = null,
        CancellationToken ct = default,
        int maxResponders = int.MaxValue,
        IReadOnlySet<string>? alreadyKnown = null,
        bool skipDirectedBroadcasts = true)
    {
        var (network, prefixLength) = SubnetScanPolicy.ParseOrThrow(cidr);
        ct.ThrowIfCancellationRequested();

        var hostCount = SubnetScanPolicy.ProbeTargetCount(prefixLength, skipDirectedBroadcasts);
        _logger.LogInformation(
            "Subnet sweep {Cidr}: {Hosts} addresses ({Skipped} directed broadcasts skipped), {Concurrency} concurrent, {Timeout} ms each",
            SubnetScanPolicy.Format(network, prefixLength),
            hostCount,
            skipDirectedBroadcasts ? SubnetScanPolicy.DirectedBroadcastCount(prefixLength) : 0,
            SubnetScanPolicy.MaxConcurrentProbes,
            SubnetScanPolicy.ProbeTimeoutMs);

        // The bag keeps no order, so each responder carries its enumeration index to restore
        // subnet order at the end.
        var respondingHosts = new ConcurrentBag<(int ordinal, string address)>();
        int scanned = 0;

        // How many of the results just gathered are hosts the caller has NOT got - the only thing
        // that should stop a sweep.
        int usableFound = 0;
        var semaphore = new SemaphoreSlim(SubnetScanPolicy.MaxConcurrentProbes);

        // ToList starts one task per address at once. The semaphore, not the enumeration, limits
        // pings to 50 in flight.
        var tasks = SubnetScanPolicy.EnumerateHosts(network, prefixLength, skipDirectedBroadcasts)
            .Select(async (ip, ordinal) =>
            {
                // Waiting for a permit must observe the same cancellation as the probe itself: a WaitAsync() that
                // ignores the token leaves this method blocked on a sweep that no longer wants the result.
                await semaphore.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Once enough dashboard hosts are known, drain the remaining queued probes without starting them
                    // instead of pinging every host in the subnet and discarding the responders.
                    if (Volatile.Read(ref usableFound) >= maxResponders)
                        return;

                    // The stop test runs before each ping, so probes already in flight still
                    // finish, and more than maxResponders new hosts can come back.
                    var alive = await _pinger.IsAliveAsync(ip!, SubnetScanPolicy.ProbeTimeoutMs, ct).ConfigureAwait(false);
                    if (alive)
                    {
                        var presentedValue = ip!.ToString();
                        respondingHosts.Add((ordinal, presentedValue));
                        // A null alreadyKnown yields null here, which is not true, so every
                        // responder counts.
                        if (alreadyKnown?.Contains(presentedValue) != true)
                            Interlocked.Increment(ref usableFound);
                    }

                    // A probe skipped by the stop test neither counts nor reports, so the last
                    // scanned value can end below total.
                    var scannedNow = Interlocked.Increment(ref scanned);
                    // found counts every responder, including ones the caller already knew.
                    progress?.Report((scannedNow, respondingHosts.Count, hostCount));
                }
                finally { semaphore.Release(); }
            })
            .ToList();

        // A cancelled permit wait ends its task cancelled, so WhenAll throws and the responders
        // gathered so far are not returned.
        await Task.WhenAll(tasks).ConfigureAwait(false);

        // Order by position in the subnet rather than by text, which would put "10.0.0.10"
        // ahead of "10.0.0.2".
        return [.. respondingHosts.OrderBy(h => h.ordinal).Select(h => h.address)];
    }

    public void Clear() => _targets.Clear();
}
