namespace TelvoMex.Core.Scheduling;

/// <summary>
/// Outcome of attempting to enable a high-resolution multimedia timer for a
/// probe loop (Dec 1).
/// </summary>
/// <param name="Raised">True if timeBeginPeriod(1) succeeded and the period will be released on exit.</param>
/// <param name="Reason">If <paramref name="Raised"/> is false, the failure reason.</param>
public readonly record struct TimerResolutionOutcome(bool Raised, string? Reason)
{
    public static TimerResolutionOutcome Granted { get; } = new(true, null);
    /// <summary>
    /// No reason is given, so ProbeLoopAsync logs nothing for this case. Failed carries a reason
    /// and is logged.
    /// </summary>
    public static TimerResolutionOutcome NotAvailable { get; } = new(false, null);
    /// <summary>
    /// Raised is false, and the reason is meant for the loop's debug log.
    /// </summary>
    public static TimerResolutionOutcome Failed(string reason) => new(false, reason);
}

/// <summary>
/// Enables/disables Windows high-resolution timing (<c>timeBeginPeriod(1)</c>)
/// for the lifetime of a probe loop (Dec 1). 1 ms periodic timer resolution
/// gives <c>Task.Delay</c> reliable 1 ms accuracy instead of the default
/// 15.6 ms granularity.
/// </summary>
/// <remarks>
/// On non-Windows platforms (Linux/macOS hosts) there is no WinMM
/// equivalent — the high-resolution service reports <c>NotAvailable</c>
/// and the loop runs at the platform default.
/// </remarks>
public interface ITimerResolutionService
{
    /// <summary>
    /// Ensures multimedia timer resolution is raised (if available) for the
    /// duration of <paramref name="body"/>, restoring it on exit.
    /// <paramref name="body"/> receives the outcome so it can log whether the
    /// P/Invoke succeeded.
    /// </summary>
    Task RunWithHighResolutionAsync(
        TimeSpan period,
        Func<TimerResolutionOutcome, Task> body);
}

/// <summary>
/// <see cref="ITimerResolutionService"/> for hosts without WinMM (Linux/macOS).
/// Runs the body once at the platform default resolution — there is nothing
/// to raise. Also the correct fallback for tests that never needed timer
/// control.
/// </summary>
public sealed class UnsupportedTimerResolutionService : ITimerResolutionService
{
    /// <summary>
    /// Shared instance. The constructor is private, so this is the only one.
    /// </summary>
    public static UnsupportedTimerResolutionService Instance { get; } = new();

    private UnsupportedTimerResolutionService()
    {
    }

    public Task RunWithHighResolutionAsync(
        TimeSpan period,
        Func<TimerResolutionOutcome, Task> body)
    {
        // Not async, so a null body throws synchronously instead of returning a faulted task.
        ArgumentNullException.ThrowIfNull(body);
        // period is ignored. The body's own task is returned, so its exceptions reach the caller
        // unchanged.
        return body(TimerResolutionOutcome.NotAvailable);
    }
}
