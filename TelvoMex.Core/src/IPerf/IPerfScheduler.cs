/*
 * Fires a callback at a fixed repeating interval from a timer made by the supplied TimeProvider.
 * Start replaces any running timer and Stop tears it down; both bump a generation number under the
 * lock, and each timer carries the generation it was created with, so a tick from a replaced or
 * stopped timer is ignored.
 */
namespace TelvoMex.Core.IPerf;

public sealed class IPerfScheduler : IDisposable
{
    private readonly object _gate = new();
    private readonly Action<DateTimeOffset> _onTick;
    private readonly Action<Exception>? _onError;
    private readonly TimeProvider _timeProvider;
    private ITimer? _timer;
    private int _generation;
    private TimeSpan? _interval;
    private DateTimeOffset? _nextDueUtc;

    public IPerfScheduler(Action<DateTimeOffset> onTick, TimeProvider? timeProvider = null, Action<Exception>? onError = null)
    {
        _onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _onError = onError;
    }

    public bool IsActive { get { lock (_gate) return _timer is not null; } }
    public TimeSpan? Interval { get { lock (_gate) return _interval; } }
    public DateTimeOffset? NextRunDueUtc { get { lock (_gate) return _nextDueUtc; } }

    public void Start(TimeSpan interval)
    {
        if (interval < IPerfSchedulePolicy.MinInterval || interval > IPerfSchedulePolicy.MaxInterval)
            throw new ArgumentOutOfRangeException(nameof(interval), interval, $"Interval must be between {IPerfSchedulePolicy.MinInterval} and {IPerfSchedulePolicy.MaxInterval}.");
        lock (_gate)
        {
            _timer?.Dispose();
            _generation++;
            _interval = interval;
            _nextDueUtc = _timeProvider.GetUtcNow() + interval;
            // Due time and period are both the interval, so the first tick arrives one interval
            // after Start.
            _timer = _timeProvider.CreateTimer(OnTimerTick, _generation, interval, interval);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _generation++; // fences out any callback already queued when the timer stopped
            _timer?.Dispose();
            _timer = null;
            _interval = null;
            _nextDueUtc = null;
        }
    }

    public void Dispose() => Stop();

    private void OnTimerTick(object? state)
    {
        DateTimeOffset dueUtc;
        lock (_gate)
        {
            if (_timer is null || !Equals(state, _generation)) return;
            // The callback gets the scheduled due time rather than the actual firing time, while
            // the next due time is reckoned from now.
            dueUtc = _nextDueUtc ?? _timeProvider.GetUtcNow();
            _nextDueUtc = _timeProvider.GetUtcNow() + _interval!.Value;
        }
        // Runs outside the lock so a slow callback doesn't block Start, Stop or the properties;
        // exceptions go to onError, or are dropped when none was given.
        try { _onTick(dueUtc); }
        catch (Exception ex) { _onError?.Invoke(ex); }
    }
}
