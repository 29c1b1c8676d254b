namespace TelvoMex.Core.IPerf;

/// <summary>
/// Thrown when a run's maximum duration elapses before the run finishes.
/// Distinct from caller cancellation (those propagate as
/// <c>OperationCanceledException</c>) so a run manager can record the lost
/// run truthfully instead of treating it as user-cancelled.
/// </summary>
public sealed class IPerfRunDeadlineExceededException : Exception {
    internal IPerfRunDeadlineExceededException(TimeSpan deadline)
        : base($"iperf-run:deadline-exceeded: the run did not finish within its {deadline.TotalSeconds:F0} s maximum duration.") {
        Deadline = deadline;
    }

    /// <summary>
    /// The maximum run duration that elapsed, for reporting the lost run.
    /// </summary>
    public TimeSpan Deadline { get; }
}
