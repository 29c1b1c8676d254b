/*
 * Races a task against a delay so the caller gets a TimeoutException after a fixed interval. The
 * two overloads share the same logic, and one of them returns a value. The raced operation is
 * never cancelled here, so after a timeout it keeps running unobserved.
 */
namespace TelvoMex.Core.Threading;

/// <summary>
/// Provides extension methods for task timeout operations.
/// </summary>
public static class TaskTimeoutExtensions
{
    /// <summary>
    /// Executes a task with timeout. Throws <see cref="TimeoutException"/> if timeout exceeded.
    /// </summary>
    public static async Task<T> WithTimeoutAsync<T>(
        this Task<T> operation,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if(operation == null)
            throw new ArgumentNullException(nameof(operation));

        // Zero, negative and infinite (-1 ms) timeouts are all rejected here.
        if(timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "timeout must be > 0");

        using CancellationTokenSource delayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The delay is linked to the caller's token, so cancelling that token also ends the delay
        // and lets it win the race.
        Task delayTask = Task.Delay(timeout, delayCts.Token);
        // WhenAny does not throw when a task faults; it only returns whichever task finished
        // first.
        Task completedTask = await Task.WhenAny(operation, delayTask).ConfigureAwait(false);

        if ( completedTask == operation )
        {
            // Cancelling the delay frees its timer now instead of when the timeout would have
            // expired.
            delayCts.Cancel();
            // Awaiting the operation again rethrows its exception or cancellation, if it had one.
            return await operation.ConfigureAwait(false);
        }

        // If the delay won because the caller cancelled, this throws OperationCanceledException
        // instead of a timeout.
        cancellationToken.ThrowIfCancellationRequested();
        // A timeout of 1.5 s is reported as "1500ms".
        throw new TimeoutException($"Operation did not complete within {timeout.TotalMilliseconds:F0}ms.");
    }

    /// <summary>
    /// Executes a void task with timeout. Throws <see cref="TimeoutException"/> if timeout exceeded.
    /// </summary>
    public static async Task WithTimeoutAsync(
        this Task operation,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if(operation == null)
            throw new ArgumentNullException(nameof(operation));

        if(timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "timeout must be > 0");

        using CancellationTokenSource delayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        Task delayTask = Task.Delay(timeout, delayCts.Token);
        Task completedTask = await Task.WhenAny(operation, delayTask).ConfigureAwait(false);

        // This mirrors the generic overload; reference equality tells which task won the race.
        if ( completedTask == operation )
        {
            delayCts.Cancel();
            // The await surfaces any fault from the operation.
            await operation.ConfigureAwait(false);
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        throw new TimeoutException($"Operation did not complete within {timeout.TotalMilliseconds:F0}ms.");
    }
}
