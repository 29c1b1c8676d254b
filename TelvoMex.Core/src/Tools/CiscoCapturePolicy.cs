namespace TelvoMex.Core.Tools;

/// <summary>
/// Sizing and timing arithmetic for an IOS capture buffer.
/// </summary>
public static class CiscoCapturePolicy
{
    /// <summary>
    /// The default buffer size. IOS capture buffers are circular, so a smaller buffer ages out
    /// the old packets while the newest remain.
    /// </summary>
    public const int DefaultBufferMb = 5;

    public const int MinBufferMb = 1;
    public const int MaxBufferMb = 100;

    /// <summary>
    /// Upper bound for a buffer dumped over the terminal; see <see cref="ClampForTerminalDump"/>.
    /// </summary>
    public const int MaxBufferMbForTerminalDump = 20;

    /// <summary>
    /// Size factor of the hex rendering of the capture buffer.
    /// </summary>
    public const int HexExpansionFactor = 5;

    /// <summary>
    /// Terminal dump throughput to budget with — deliberately pessimistic, a floor, not a measurement.
    /// </summary>
    public const int MinTerminalThroughputBytesPerSec = 100_000;

    /// <summary>
    /// Flash write speed to budget an export with. Deliberately pessimistic, so a budget built on it errs long.
    /// </summary>
    public const int FlashWriteBytesPerSec = 1_000_000;

    public const int LimitDurationGraceSeconds = 60;

    public const int FlashHeadroomMultiple = 2;

    private const long MiB = 1024L * 1024L;

    /// <summary>
    /// Grace added on top of the transfer time in the retrieval and export budgets.
    /// </summary>
    public static readonly TimeSpan RetrievalSlack = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a 'terminal length 0' dump may go silent before it is cancelled.
    /// </summary>
    public static readonly TimeSpan DumpIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Outer budget for gathering 'show running-config', armed once around the whole
    /// gathering loop, not per command.
    /// </summary>
    public static readonly TimeSpan RunningConfigBudget = TimeSpan.FromSeconds(60);

    /// <summary>Export progress is polled, not streamed.</summary>
    public static readonly TimeSpan ExportPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long retrieving the hex-rendered buffer over the terminal may take at the
    /// pessimistic throughput, plus the slack.
    /// </summary>
    public static TimeSpan RetrievalBudget(int bufferMb)
    {
        // Budgets reject sizes below MinBufferMb but place no upper bound on them.
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferMb, MinBufferMb);

        // Example: 5 MB is 5,242,880 bytes, or 26,214,400 as hex. At 100,000 B/s that is about 262
        // s, plus 30 s slack, giving about 292 s.
        double hexBytes = bufferMb * 1024.0 * 1024.0 * HexExpansionFactor;
        return TimeSpan.FromSeconds(hexBytes / MinTerminalThroughputBytesPerSec) + RetrievalSlack;
    }

    /// <summary>
    /// How long writing the buffer to flash may take at the pessimistic write speed, plus the
    /// same slack RetrievalBudget uses.
    /// </summary>
    public static TimeSpan ExportBudget(int bufferMb)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferMb, MinBufferMb);

        // Example: 5 MB written at 1,000,000 B/s is about 5.2 s, plus 30 s slack. The size is
        // binary and the rate decimal.
        double writeSeconds = bufferMb * 1024.0 * 1024.0 / FlashWriteBytesPerSec;
        return TimeSpan.FromSeconds(writeSeconds) + RetrievalSlack;
    }

    /// <summary>
    /// The free flash space a flash export needs: the buffer size with headroom.
    /// Binary megabytes.
    /// </summary>
    public static long FlashBytesRequired(int bufferMb)
    {
        // The size is widened to long before multiplying, so large sizes cannot overflow int.
        // Example: 5 MB needs 10,485,760 bytes. There is no lower-bound check, so 0 yields 0
        // bytes.
        return FlashHeadroomMultiple * (long)bufferMb * MiB;
    }

    /// <summary>
    /// Clamps a caller-supplied size for a 'terminal length 0' dump to
    /// <see cref="MinBufferMb"/>..<see cref="MaxBufferMbForTerminalDump"/>.
    /// </summary>
    public static int ClampForTerminalDump(int requestedMb) =>
        Math.Clamp(requestedMb, MinBufferMb, MaxBufferMbForTerminalDump);
}
