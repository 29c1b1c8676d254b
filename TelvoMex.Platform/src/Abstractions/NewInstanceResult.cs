namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Outcome of trying to bring the application up as a second, separate process.
/// </summary>
/// <param name="Success">Whether the new process was started.</param>
/// <param name="FailureReason">
/// Human-readable reason when <paramref name="Success"/> is false.
/// </param>
public readonly record struct NewInstanceResult(bool Success, string? FailureReason)
{
    public static NewInstanceResult Ok() => new(true, null);

    /// <summary>
    /// Failed pairs a false Success with the given reason; the reason itself is not checked.
    /// </summary>
    public static NewInstanceResult Failed(string reason) => new(false, reason);
}
