// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// one-shot and scheduled checks over an UpdateCheckClient.
namespace NordeRix.Argus;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Runs checks for the running version: <see cref="CheckNowAsync"/> on demand (no cadence gate),
/// and <see cref="RunAsync"/> in the background, which checks whenever the last completed check
/// is older than the schedule. Checks never overlap.
/// </summary>
public class UpdateCheckService
{
    private sealed class SharedState
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public EventHandler<UpdateCheckResult>? Completed;
    }

    private readonly UpdateCheckClient _client;
    private readonly string _version;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly TimeSpan _schedule;
    private readonly SharedState _state;

    public UpdateCheckService(
        UpdateCheckClient client,
        string version,
        TimeProvider? timeProvider,
        ILogger<UpdateCheckService>? logger,
        TimeSpan schedule)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _version = version ?? throw new ArgumentNullException(nameof(version));
        if (schedule <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(schedule));
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _schedule = schedule;
        _state = new SharedState();
    }

    /// <summary>Another handle on <paramref name="shared"/>: same client, schedule and check gate.</summary>
    protected UpdateCheckService(UpdateCheckService shared)
    {
        ArgumentNullException.ThrowIfNull(shared);
        _client = shared._client;
        _version = shared._version;
        _time = shared._time;
        _logger = shared._logger;
        _schedule = shared._schedule;
        _state = shared._state;
    }

    /// <summary>
    /// Raised with the result of every check, scheduled or on demand, on the thread that ran it;
    /// every handle on the same service raises it.
    /// </summary>
    public event EventHandler<UpdateCheckResult>? CheckCompleted
    {
        add => _state.Completed += value;
        remove => _state.Completed -= value;
    }

    /// <summary>Checks now, whatever the schedule says. The policy still decides.</summary>
    public async Task<UpdateCheckResult> CheckNowAsync(CancellationToken cancellationToken = default)
    {
        await _state.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        UpdateCheckResult result;
        try
        {
            result = await _client.CheckAsync(_version, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _state.Gate.Release();
        }
        _logger.LogInformation("Update check: {Status} (running {Current}, latest {Latest}){Error}",
            result.Status, result.CurrentVersion, result.LatestVersion ?? "-", result.Error is null ? "" : " " + result.Error);
        _state.Completed?.Invoke(this, result);
        return result;
    }

    /// <summary>Time until the next check is due (zero when one is due now).</summary>
    private TimeSpan TimeUntilDue()
    {
        var last = _client.LastCheckUtc;
        if (last is null) return TimeSpan.Zero;
        var due = last.Value + _schedule - _time.GetUtcNow();
        return due > TimeSpan.Zero ? due : TimeSpan.Zero;
    }

    /// <summary>
    /// Checks whenever one is due until cancelled. A refused or failed check is retried after one
    /// schedule interval, since neither records a completed check.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var wait = TimeUntilDue();
            if (wait == TimeSpan.Zero)
            {
                var result = await CheckNowAsync(cancellationToken).ConfigureAwait(false);
                wait = result.IsRoundTrip ? TimeUntilDue() : _schedule;
                if (wait == TimeSpan.Zero) wait = _schedule;
            }
            await Task.Delay(wait, _time, cancellationToken).ConfigureAwait(false);
        }
    }
}
