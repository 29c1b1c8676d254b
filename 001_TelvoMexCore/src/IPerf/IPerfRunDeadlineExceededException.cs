namespace TelvoMex.Core.IPerf;

/// <summary>
/// Thrown when a run's maximum duration elapses before the run finishes.
/// Distinct from caller cancellation (those propagate as
/// <c>OperationCanceledException</c>) so a run manager can record the lost
/// run truthfully instead of treating it as user-cancelled.
/// </summary>
public sealed class IPerfRunDeadlineExceededException : Exception {
    /// <summary>
    /// The maximum run duration that elapsed, for reporting the lost run.
    /// </summary>
    public TimeSpan Deadline { get; }
}
