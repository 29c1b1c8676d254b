using System.Diagnostics;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// The -O/--omit window, in data-phase stopwatch milliseconds: while the
/// elapsed time is below the window, counters hold still; from the window's end
/// on, counting is fresh. One type owns the comparison so every counter reads
/// the same boundary.
/// </summary>
internal sealed class IPerfOmitWindow
{
    /// <summary>The session's data-phase stopwatch; null means no reader, so no window.</summary>
    private readonly Stopwatch? _dataPhaseClock;
    /// <summary>
    /// Computed once in the constructor so every check compares against the same value.
    /// </summary>
    private readonly long _omitMilliseconds;

    /// <summary>
    /// No clock and zero seconds: IsOmitting and HasEnded are both always false.
    /// </summary>
    internal static readonly IPerfOmitWindow None = new(null, 0);

    internal IPerfOmitWindow(Stopwatch? dataPhaseClock, int seconds)
    {
        // A negative omit is refused here; the parameter check answers a peer's negative omit
        // earlier with the omit refusal.
        ArgumentOutOfRangeException.ThrowIfNegative(seconds);
        _dataPhaseClock = dataPhaseClock;
        // Without a clock nothing can be measured, so the window is forced to zero seconds
        // whatever was asked.
        Seconds = dataPhaseClock != null ? seconds : 0;
        // Long arithmetic: for example 5 s gives 5000 ms with no int overflow even at large
        // values.
        _omitMilliseconds = Seconds * 1000L;
    }

    internal int Seconds { get; }
    internal TimeSpan Span => TimeSpan.FromSeconds(Seconds);
    internal long EndsAtMilliseconds => _omitMilliseconds;

    /// <summary>True while the omit window is running — summary counters hold still.</summary>
    internal bool IsOmitting =>
        _dataPhaseClock is { } clock && _omitMilliseconds > 0 && clock.ElapsedMilliseconds < _omitMilliseconds;

    /// <summary>True once a non-empty omit window has passed.</summary>
    internal bool HasEnded => Seconds > 0 && !IsOmitting;
}
