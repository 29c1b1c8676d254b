using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// The TCP bulk senders' bandwidth pacing — the per-turn schedule that makes the <c>-b</c> figure
/// a real send-rate cap.
/// </summary>
/// <remarks>
/// The schedule is absolute (a turn's start is a fixed distance from the window anchor, computed from the
/// bytes the stream has sent, not from the previous write), so a late wake is compensated by the turns
/// still to come instead of drifting the run short of its configured window.
/// </remarks>
internal static class TcpSendPacer
{
    /// <summary>
    /// Smallest wait worth requesting.
    /// </summary>
    internal static readonly TimeSpan MinimumWait = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// The largest number of consecutive writes a stream performs between turn waits — the ceiling the
    /// caller's <c>burst</c> argument is held to.
    /// </summary>
    internal const int MaxBurst = 1000;

    /// <summary>
    /// The time at which a stream that has sent <paramref name="bytesSent"/> bytes may begin its next turn,
    /// for a stream paced to <paramref name="rateBps"/> bits per second.
    /// </summary>
    internal static TimeSpan TurnFor(long bytesSent, long rateBps)
    {
        // Only paced rates reach here. WaitForTurnAsync checks IsPaced before calling this.
        if (!IPerfBandwidthPolicy.IsPaced(rateBps))
            throw new ArgumentOutOfRangeException(nameof(rateBps), rateBps,
                "An unpaced rate has no turns.");

        // The large operand goes first, and the result rounds up to a whole tick.
        double turnTicks = bytesSent * 8d * TimeSpan.TicksPerSecond / rateBps;
        // For example, 1,000,000 bytes at 8,000,000 bps gives 10,000,000 ticks, which is 1 s.
        // Rounding up keeps a turn from starting before the exact rate allows.
        return TimeSpan.FromTicks((long)Math.Ceiling(turnTicks));
    }

    /// <summary>
    /// Waits until the stream's next turn may begin. Returns false when the turn falls outside the send
    /// window — the stream then has nothing left to schedule.
    /// </summary>
    internal static async ValueTask<bool> WaitForTurnAsync(
        Func<TimeSpan> elapsed, TimeSpan windowEnd, long bytesSent, long rateBps,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        // An unpaced stream never waits and writes back to back until the window ends.
        if (!IPerfBandwidthPolicy.IsPaced(rateBps))
            return true;

        var turn = TurnFor(bytesSent, rateBps);
        // A turn at or past the window end could start no write inside the window, so the stream
        // ends instead of sleeping past it.
        if (turn >= windowEnd)
            return false;

        TimeSpan remaining;
        // The clock is re-read after each delay, so an early wake waits again. Any remainder under
        // MinimumWait is rounded up to it.
        while ((remaining = turn - elapsed()) > TimeSpan.Zero)
            await delay(remaining < MinimumWait ? MinimumWait : remaining, ct).ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Starts one paced sender per stream, each on its own task, and returns a task that completes when
    /// every stream has finished.
    /// </summary>
    internal static Task RunStreamsAsync(
        int streamCount, int blockBytes, Stopwatch clock, TimeSpan windowEnd, long rateBps, int burst,
        Func<int, CancellationToken, ValueTask> writeBlock, Action<long> onBlockWritten,
        Action<Exception> onWriteError,
        CancellationToken ct) =>
        RunStreamsAsync(streamCount, blockBytes, () => clock.Elapsed, windowEnd, rateBps, burst,
            writeBlock, onBlockWritten, onWriteError, Task.Delay, ct);

    internal static Task RunStreamsAsync(
        int streamCount, int blockBytes, Func<TimeSpan> elapsed, TimeSpan windowEnd, long rateBps, int burst,
        Func<int, CancellationToken, ValueTask> writeBlock, Action<long> onBlockWritten,
        Action<Exception> onWriteError, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        // The valid range is 1 to MaxBurst. A burst of 1 consults the schedule before every block.
        ArgumentOutOfRangeException.ThrowIfLessThan(burst, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(burst, MaxBurst);

        var streams = new Task[streamCount];
        for (var i = 0; i < streamCount; i++)
        {
            int stream = i;
            // If ct is already cancelled, Task.Run does not start the stream and the combined task
            // ends cancelled.
            streams[i] = Task.Run(
                () => RunStreamAsync(stream, blockBytes, elapsed, windowEnd, rateBps, burst, writeBlock,
                    onBlockWritten, onWriteError, delay, ct), ct);
        }

        // Write faults are caught inside each stream and passed to onWriteError, so one failing
        // stream does not stop the others.
        return Task.WhenAll(streams);
    }

    private static async Task RunStreamAsync(
        int stream, int blockBytes, Func<TimeSpan> elapsed, TimeSpan windowEnd, long rateBps, int burst,
        Func<int, CancellationToken, ValueTask> writeBlock, Action<long> onBlockWritten,
        Action<Exception> onWriteError, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        // sent is this stream's own byte count, which is the schedule position its next turn is cut from
        // (see TurnFor).
        long sent = 0;
        // Cycles from 0 to burst - 1, where 0 marks the start of a burst.
        var writtenThisBurst = 0;

        try
        {
            // The window is also checked between blocks within a burst. A write already started
            // may still finish after windowEnd.
            while (elapsed() < windowEnd && !ct.IsCancellationRequested)
            {
                bool atBurstStart = writtenThisBurst == 0;

                // The turn schedule is consulted once per burst, not per block.
                if (atBurstStart && !await WaitForTurnAsync(elapsed, windowEnd, sent, rateBps, delay, ct).ConfigureAwait(false))
                    return;

                await writeBlock(stream, ct).ConfigureAwait(false);
                // Counted only after the write completes, so the schedule follows completed
                // writes.
                sent += blockBytes;
                onBlockWritten(blockBytes);
                // For example, with burst 4 the counter runs 0, 1, 2, 3, 0, so the turn is checked
                // before every fourth block.
                writtenThisBurst = (writtenThisBurst + 1) % burst;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the stream quietly rather than being reported as a write fault.
        }
        catch (Exception ex)
        {
            // Any other exception ends this stream only.
            onWriteError(ex);
        }
    }
}
