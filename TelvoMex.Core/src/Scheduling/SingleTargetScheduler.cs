using System.Diagnostics;
using System.Net;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Traceroute;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Scheduling;

/// <summary>
/// Timer-based scheduler for a single traceroute target.
/// Executes tracerouteEngine.RunAsync() repeatedly with configured interval.
/// </summary>
public class SingleTargetScheduler : IProbeScheduler, IAsyncDisposable
{
    private readonly ITracerouteEngine _tracerouteEngine;
    private readonly IProbeExecutor _executor;
    // Mutable so the owning ProbeSession can push live config changes to an
    // already-running scheduler without recreating it. Only the three
    // responsive params are read on each cycle (Interval at the tick, Timeout
    // per probe, MaxHops at the next cycle); Target/Method/Port/ProbeSize are
    // baked into the probe pipeline and still need a session restart.
    private volatile ProbeSessionConfig _config;
    private readonly ILogger _logger;
    private readonly DirectProbeTracker _directProbeTracker;
    private readonly ITimerResolutionService _timerResolution;

    private CancellationTokenSource? _cts;
    private Task? _runLoop;
    // Coalesces concurrent StopAsync callers onto one shutdown (v1.18.1):
    // the cancel gesture and ProbeSession.DisposeAsync each wanted to run
    // StopAsync, and the second re-entry could cancel a CTS that a restarted
    // session had since reused.
    private Task? _stopping;

    /// <summary>
    /// The setter is not synchronized. Start, stop, pause and resume rely on being called from one
    /// caller at a time.
    /// </summary>
    public SchedulerState State { get; private set; }

    /// <summary>
    /// Applies updated responsive config to the running scheduler (hop-count /
    /// interval / direct-probe-timeout tuning from the UI). Next-cycle and
    /// next-probe reads pick up the change; no restart, the trace loop keeps
    /// running. Non-responsive fields (Target/Method/Port/ProbeSize) are NOT
    /// applied here — changing those needs a session restart.
    /// </summary>
    public void UpdateConfig(ProbeSessionConfig newConfig)
    {
        // The old config is read first only so the log can show both values.
        var old = _config;
        _config = newConfig;
        _logger.LogInformation(
            "Scheduler config updated: interval={Interval}ms→{NewInterval}ms, timeout={Timeout}ms→{NewTimeout}ms, maxHops={MaxHops}→{NewMaxHops}",
            old.Interval.TotalMilliseconds, newConfig.Interval.TotalMilliseconds,
            old.Timeout.TotalMilliseconds, newConfig.Timeout.TotalMilliseconds,
            old.MaxHops, newConfig.MaxHops);
    }

    /// <summary>Multimedia timer period pinned at loop start (Dec 1).</summary>
    private static readonly TimeSpan ProbeLoopTimerPeriod = TimeSpan.FromMilliseconds(1);

    /// <summary>Per-IP direct-probe timeout (3 s). Ping probes ignore the
    /// session timeout entirely.
    /// Shared with ProbeSession so manual ping honours the same ceiling (v1.20.3).</summary>
    public static readonly TimeSpan DirectProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Concurrency cap on detached parallel cycles (v1.19.9): a cycle slower
    /// than the cadence would otherwise stack concurrent cycles.
    /// Excess cadence ticks are skipped instead.
    /// </summary>
    private const int MaxConcurrentCycles = 3;

    /// <summary>
    /// A count of 1 means open. PauseAsync drops it to 0, and the paused loop blocks on it until
    /// ResumeAsync.
    /// </summary>
    private readonly SemaphoreSlim _pauseGate = new(1, 1);
    /// <summary>
    /// Counts only detached parallel cycles, always changed with Interlocked.
    /// </summary>
    private int _cyclesInFlight;

    // v1.19.11: keeps the detached probe cycles so shutdown can WAIT for them
    // instead of shipping mid-flight results.
    private readonly List<Task> _detachedCycles = new();

    public SingleTargetScheduler(
        ITracerouteEngine tracerouteEngine,
        IProbeExecutor executor,
        ProbeSessionConfig config,
        ILogger logger,
        ITimerResolutionService timerResolution)
    {
        _tracerouteEngine = tracerouteEngine;
        _executor = executor;
        _config = config;
        _logger = logger;
        _timerResolution = timerResolution;
        _directProbeTracker = new DirectProbeTracker(logger, 10);
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // A Running scheduler is a no-op here; a Paused one resumes its existing loop.
        if (State == SchedulerState.Running) return Task.CompletedTask;
        if (State == SchedulerState.Paused) return ResumeAsync();

        // Linked, so either the caller's token or StopAsync can end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        State = SchedulerState.Running;
        // Not awaited. The loop runs until its first await and then continues after StartAsync has
        // returned.
        _runLoop = RunLoopAsync(_cts.Token);

        _logger.LogInformation("Scheduler started for {Target} at {Interval}ms interval (multimedia timer)",
            _config.Target, _config.Interval.TotalMilliseconds);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the scheduler and returns only once every fire-and-forget parallel
    /// probe cycle has fully completed. StopAsync cancels the token and awaits
    /// the run loop, but parallel cycles are NOT awaited by ProbeLoopAsync —
    /// they live in the scheduler-level <see cref="_detachedCycles"/> list.
    /// Without this gate, a session could snapshot mid-flight cycles.
    /// <br/>
    /// Idempotent + re-entrancy-safe (v1.18.1): repeat/concurrent calls
    /// coalesce onto one shutdown task — the cancel gesture and
    /// ProbeSession.DisposeAsync can both arrive, and the later caller must
    /// neither return early nor cancel a CTS a restarted session had since
    /// reused.
    /// </summary>
    public Task StopAsync()
    {
        // A later or concurrent caller gets the same shutdown task, so it waits for the real stop.
        if (State == SchedulerState.Stopped)
            return _stopping ?? Task.CompletedTask;

        // State flips before any await, so a re-entrant call takes the early return above.
        State = SchedulerState.Stopped;
        return _stopping = StopCoreAsync();
    }

    private async Task StopCoreAsync()
    {
        // Detach the shutdown state into locals so the pause-gate reset
        // below also reaches a loop that was mid-pause when cancelled.
        var cts = _cts;
        var runLoop = _runLoop;
        // Fields are cleared before awaiting, so a restart during shutdown installs its own CTS
        // untouched by this stop.
        _cts = null;
        _runLoop = null;
        if (cts is not null)
        {
            await cts.CancelAsync();

            if (runLoop is not null)
            {
                try { await runLoop; }
                catch (OperationCanceledException) { }
            }

            // Detached cycles hold this CTS's token, so they are awaited before it is disposed.
            await WhenDetachedCyclesCompleteAsync();
            cts.Dispose();
        }

        // Reset pause gate so the scheduler is clean on next Start
        if (_pauseGate.CurrentCount == 0) _pauseGate.Release();

        _logger.LogInformation("Scheduler stopped for {Target}", _config.Target);
    }

    public Task PauseAsync()
    {
        if (State != SchedulerState.Running) return Task.CompletedTask;
        State = SchedulerState.Paused;
        // Takes the gate without blocking. If it is already taken, Wait(0) just returns false.
        _pauseGate.Wait(0);
        _logger.LogInformation("Scheduler paused for {Target}", _config.Target);
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        if (State != SchedulerState.Paused) return Task.CompletedTask;
        State = SchedulerState.Running;
        // SemaphoreSlim(1, 1) throws SemaphoreFullException on a release past 1, so it only
        // releases when held.
        if (_pauseGate.CurrentCount == 0) _pauseGate.Release();

        _logger.LogInformation("Scheduler resumed for {Target}", _config.Target);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the probe loop at multimedia-timer resolution (Dec 1) and fires
    /// the first <see cref="RunOneCycleAsync"/> immediately. The
    /// first cycle runs SEQUENTIALLY via <c>RunAsync</c>. After cycle 1
    /// completes the scheduler switches to <c>RunParallelAsync</c>.
    /// </summary>
    private Task RunLoopAsync(CancellationToken ct)
    {
        // Timer resolution is held for the lifetime of the probe loop.
        return _timerResolution.RunWithHighResolutionAsync(
            ProbeLoopTimerPeriod,
            timerResolution => ProbeLoopAsync(timerResolution, ct));
    }

    private async Task ProbeLoopAsync(TimerResolutionOutcome timerResolution, CancellationToken ct)
    {
        if (timerResolution.Raised)
        {
            _logger.LogDebug(
                "Multimedia timer resolution set to 1ms for scheduler target={Target}",
                _config.Target);
        }
        else if (timerResolution.Reason is not null)
        {
            _logger.LogDebug(
                "Multimedia timer P/Invoke not available: {Error} — falling back to default timer resolution",
                timerResolution.Reason);
        }

        _logger.LogDebug("Running first sequential cycle for {Target} to discover path structure", _config.Target);
        // Awaited inline, so parallel ticks start only after the path has been traced once.
        await RunOneCycleAsync(ct);  // SEQUENTIAL: RunAsync → multi-carrier via IProbeExecutor

        _logger.LogDebug("First cycle complete for {Target} — switching to parallel mode at {Interval}ms cadence",
            _config.Target, _config.Interval.TotalMilliseconds);

        // Now at the configured interval, run cycles in PARALLEL mode (cycle 2+).
        // Wall-clock Stopwatch keeps cadence stable regardless of how long any
        // individual cycle takes.
        var sw = Stopwatch.StartNew();
        // The first parallel tick comes one interval after the sequential cycle finishes.
        var nextTickMs = (long)_config.Interval.TotalMilliseconds;

        while (!ct.IsCancellationRequested)
        {
            var elapsedMs = sw.ElapsedMilliseconds;
            // When behind, delayMs is zero or negative and ticks fire back to back. Example:
            // interval 1000 ms, elapsed 3500, nextTick 1000 gives ticks at 1000, 2000 and 3000 at
            // once. The cap skips the extras.
            var delayMs = (int)(nextTickMs - elapsedMs);
            if (delayMs > 0)
            {
                try { await Task.Delay(delayMs, ct); }
                catch (OperationCanceledException) { break; }
            }
            // Interval is re-read each tick, so UpdateConfig changes the cadence from the next
            // tick.
            nextTickMs += (long)_config.Interval.TotalMilliseconds;

            if (State == SchedulerState.Paused)
            {
                // Blocks until ResumeAsync releases, then hands the slot straight back to keep the
                // gate open. A cancel while paused throws here, and StopCoreAsync absorbs it.
                await _pauseGate.WaitAsync(ct);
                _pauseGate.Release();
                // The cadence restarts after resume, so ticks missed while paused are not
                // replayed.
                sw.Restart();
                nextTickMs = (long)_config.Interval.TotalMilliseconds;
            }
            else
            {
                // Incrementing before the check reserves a slot atomically. Over the cap, the
                // decrement below gives it back.
                var inFlight = Interlocked.Increment(ref _cyclesInFlight);
                if (inFlight <= MaxConcurrentCycles)
                {
                    // Not awaited, so the loop keeps its cadence. The shared ct reaches the cycle,
                    // so cancel stops it as well.
                    var cycleTask = Task.Run(async () =>
                    {
                        try
                        {
                            await RunOneCycleAsync(ct, parallel: true);
                        }
                        finally { Interlocked.Decrement(ref _cyclesInFlight); }
                    });

                    // Track for shutdown settle (v1.19.11): ProbeLoopAsync
                    // returns right after cancel, and StopAsync must be able
                    // to wait for the in-flight cycles before the session
                    // snapshots. Prune completed ones as we go.
                    lock (_detachedCycles)
                    {
                        // Pruning here keeps the list bounded by the concurrency cap plus
                        // finished-but-unpruned tasks.
                        _detachedCycles.RemoveAll(t => t.IsCompleted);
                        _detachedCycles.Add(cycleTask);
                    }
                }
                else
                {
                    Interlocked.Decrement(ref _cyclesInFlight);
                    // inFlight - 1 excludes this rejected tick.
                    _logger.LogTrace(
                        "Skipped cycle for {Target} — {InFlight} cycles in flight (max {Max})",
                        _config.Target, inFlight - 1, MaxConcurrentCycles);
                }
            }
        }
    }

    /// <summary>
    /// Awaits every tracked detached cycle so <see cref="TelvoMex.Web.Services.ProbeSession"/>
    /// can safely snapshot+flush after the scheduler is stopped. Non-throwing:
    /// cancelled cycles are OperationCanceledException (swallowed — that is
    /// StopAsync's success path), and any other exception is logged so a
    /// faulted cycle is not silently invisible.
    /// </summary>
    private async Task WhenDetachedCyclesCompleteAsync()
    {
        Task[] pending;
        lock (_detachedCycles)
        {
            // Snapshot under the lock, because the loop may still be adding while shutdown reads.
            _detachedCycles.RemoveAll(t => t.IsCompleted);
            pending = _detachedCycles.ToArray();
        }
        if (pending.Length == 0) return;

        try { await Task.WhenAll(pending); }
        catch (OperationCanceledException) { /* expected — shutdown cancels them */ }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "A detached probe cycle for {Target} ended in an exception while stopping",
                _config.Target);
        }
    }

    private async Task RunOneCycleAsync(CancellationToken ct, bool parallel = false)
    {
        var startTime = DateTimeOffset.UtcNow;
        var mode = parallel ? "parallel" : "sequential";
        _logger.LogTrace("Cycle start: target={Target}, mode={Mode}, maxHops={MaxHops}",
            _config.Target, mode, _config.MaxHops);

        TracerouteResult result;
        try
        {
            result = parallel
                ? await _tracerouteEngine.RunParallelAsync(_config, _executor, ct)
                : await _tracerouteEngine.RunAsync(_config, _executor, ct);

            var elapsed = (DateTimeOffset.UtcNow - startTime).TotalMilliseconds;
            _logger.LogDebug(
                "Cycle end: target={Target}, hops={Hops}, reached={Reached}, elapsed={Elapsed:F0}ms, parallel={Parallel}",
                _config.Target, result.HopCount, result.ReachedDestination, elapsed, parallel);
            // Record per-cycle results into the aggregator for direct-probe
            // decisions, then mutate RTT and IP on directly-probed hops
            for (var i = 0; i < result.Hops.Count; i++)
            {
                // Index 0 is TTL 1. A null RttMs is recorded as a timeout.
                _directProbeTracker.RecordResult(i + 1, result.Hops[i].ResponderIp, result.Hops[i].RttMs == null);
            }

            // Direct probe: try to resolve nulls from prior cycle data
            var hopsList = result.Hops.ToList();
            var directProbeApplied = false;
            for (var ttlIdx = 0; ttlIdx < hopsList.Count; ttlIdx++)
            {
                var ttl = ttlIdx + 1;
                // Only TTLs the tracker flags get a direct ping. That ping can add up to
                // DirectProbeTimeout per TTL to the cycle.
                if (!_directProbeTracker.ShouldDirectProbe(ttl)) continue;

                ct.ThrowIfCancellationRequested();
                var knownIp = _directProbeTracker.GetKnownIp(ttl);
                // Without a known address there is nothing to ping.
                if (knownIp is null) continue;

                try
                {
                    using var ping = new System.Net.NetworkInformation.Ping();
                    // A malformed IP string throws FormatException. The generic handler marks that
                    // TTL as failed.
                    var reply = await ping.SendPingAsync(IPAddress.Parse(knownIp), DirectProbeTimeout, cancellationToken: ct);
                    var success = reply.Status == System.Net.NetworkInformation.IPStatus.Success;
                    double? rtt = success ? reply.RoundtripTime : null;

                    _directProbeTracker.MarkDirectProbed(ttl, success, rtt);

                    if (success)
                    {
                        var hop = hopsList[ttlIdx];
                        // The hop is copied with the patched fields. The original result's hop
                        // list is not modified.
                        hopsList[ttlIdx] = hop with
                        {
                            RttMs = rtt,
                            ResponderIp = knownIp,
                            IsDirectProbe = true
                        };
                        directProbeApplied = true;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // propagate scheduler cancellation through the cycle-error handlers
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("DirectProbe: failed for TTL {Ttl} ({Ip}): {Error}",
                        ttl, knownIp, ex.Message);
                    _directProbeTracker.MarkDirectProbed(ttl, false, null);
                }
            }

            // Apply direct-probe patches to a copy of the result for downstream consumers
            if (directProbeApplied)
            {
                // The result is replaced only when a patch was applied, so downstream sees the
                // engine's result otherwise.
                result = result with { Hops = hopsList };
            }

            // Raised on the cycle's own thread. Parallel cycles can raise it concurrently.
            TracerouteCycleCompleted?.Invoke(this, result);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown — propagate rather than logging a warning and eating the
            // cancellation.
            throw;
        }
        catch (ProbeExecutorUnavailableException ex)
        {
            var elapsed = (DateTimeOffset.UtcNow - startTime).TotalMilliseconds;
            _logger.LogWarning(ex, "Traceroute cycle for {Target} sent nothing after {Elapsed:F0}ms: {Error}",
                _config.Target, elapsed, ex.Message);
            // Logged and raised, but the loop keeps ticking. Later cycles are attempted as normal.
            ProbeRefused?.Invoke(this, ex);
        }
        catch (Exception ex)
        {
            var elapsed = (DateTimeOffset.UtcNow - startTime).TotalMilliseconds;
            _logger.LogWarning(ex, "Traceroute cycle failed for {Target} after {Elapsed:F0}ms: {Error}",
                _config.Target, elapsed, ex.Message);
        }

    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // Disposed only after StopAsync, because StopCoreAsync may release the gate.
        _pauseGate.Dispose();
    }

    public event EventHandler<TracerouteResult>? TracerouteCycleCompleted;
    public event EventHandler<ProbeResult>? PingProbeCompleted;

    /// <summary>
    /// Raised (v1.18.5) when the probe executor refuses a cycle as
    /// unavailable.
    /// </summary>
    public event EventHandler<ProbeExecutorUnavailableException>? ProbeRefused;
}
