namespace TelvoMex.Core.Snmp;

/// <summary>
/// Terminal outcome of an SNMP walk, preserving usable rows separately from the
/// way the walk ended: complete, timed out, refused, partial by a safety bound, or
/// failed without usable rows. Refused stays apart from TimedOut: the device answered but declined.
/// </summary>
public enum SnmpWalkStatus
{
    Succeeded,
    TimedOut,
    Refused,
    BoundExceeded,
    Failed,
}

/// <summary>
/// Structured outcome of an SNMP walk: rows received before a timeout, refusal, or failure
/// remain data and are never upgraded to a completed walk.
/// </summary>
public sealed record SnmpWalkOutcome
{
    /// <summary>
    /// This shared empty list stands in for omitted rows, so Results is never null for any outcome.
    /// </summary>
    private static readonly IReadOnlyList<SnmpWalkResult> NoRows = Array.Empty<SnmpWalkResult>();

    /// <param name="status">How the walk ended.</param>
    /// <param name="results">Usable rows in agent returned order (may be non-empty even for non-success outcomes).</param>
    /// <param name="timedOutAfter">Timeout that elapsed for <see cref="SnmpWalkStatus.TimedOut"/> when known.</param>
    /// <param name="reason">Sanitized refusal or failure explanation when applicable.</param>
    /// <param name="exception">Exception for <see cref="SnmpWalkStatus.Failed"/> when present.</param>
    private SnmpWalkOutcome(
        SnmpWalkStatus status,
        IReadOnlyList<SnmpWalkResult> results,
        TimeSpan? timedOutAfter,
        string? reason,
        Exception? exception)
    {
        Status = status;
        Results = results;
        TimedOutAfter = timedOutAfter;
        Reason = reason;
        Exception = exception;
    }

    /// <summary>How the walk ended.</summary>
    public SnmpWalkStatus Status { get; }

    /// <summary>Usable rows in agent returned order.</summary>
    public IReadOnlyList<SnmpWalkResult> Results { get; }

    /// <summary>Timeout that elapsed, when known.</summary>
    public TimeSpan? TimedOutAfter { get; }

    /// <summary>Sanitized refusal or failure explanation.</summary>
    public string? Reason { get; }

    /// <summary>Exception for a failed walk.</summary>
    public Exception? Exception { get; }

    /// <summary>True only when the walk reached the agent's end of MIB view (complete, known coverage).</summary>
    public bool IsComplete => Status == SnmpWalkStatus.Succeeded;

    public static SnmpWalkOutcome Succeeded(IReadOnlyList<SnmpWalkResult> results)
    {
        // Unlike the other factories, a null list is rejected here and not replaced by NoRows. An
        // empty list is still accepted as a completed walk.
        ArgumentNullException.ThrowIfNull(results);
        return new SnmpWalkOutcome(SnmpWalkStatus.Succeeded, results, null, null, null);
    }

    /// <summary>
    /// Rows received before the timeout are kept, but IsComplete stays false. Reason is left null
    /// for timeouts.
    /// </summary>
    public static SnmpWalkOutcome TimedOut(TimeSpan after, IReadOnlyList<SnmpWalkResult>? receivedBeforeTimeout = null) =>
        new(SnmpWalkStatus.TimedOut, receivedBeforeTimeout ?? NoRows, after, null, null);

    public static SnmpWalkOutcome Refused(string reason, IReadOnlyList<SnmpWalkResult>? receivedBeforeRefusal = null)
    {
        // A refusal must explain itself. A null, empty or whitespace-only reason throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new SnmpWalkOutcome(SnmpWalkStatus.Refused, receivedBeforeRefusal ?? NoRows, null, reason, null);
    }

    public static SnmpWalkOutcome Failed(Exception exception, IReadOnlyList<SnmpWalkResult>? receivedBeforeFailure = null)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Reason copies the exception's message, so failed outcomes expose text the same way
        // refused ones do.
        return new SnmpWalkOutcome(SnmpWalkStatus.Failed, receivedBeforeFailure ?? NoRows, null, exception.Message, exception);
    }
}
