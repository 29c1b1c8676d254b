using System.Runtime.InteropServices;
using TelvoMex.Core.Scheduling;

namespace TelvoMex.Platform.Timing;

/// <summary>
/// Chooses the <see cref="ITimerResolutionService"/> for the platform a build is running on.
/// One place decides, so Core never learns which operating system it is on.
/// </summary>
public static class PlatformTimerResolution
{
    /// <summary>The resolution service for this build's operating system.</summary>
    public static ITimerResolutionService ForCurrentPlatform { get; } =
        OperatingSystem.IsWindows()
            ? new WindowsTimerResolutionService()
            : UnsupportedTimerResolutionService.Instance;
}

/// <summary>
/// Windows implementation of <see cref="ITimerResolutionService"/> over
/// <c>timeBeginPeriod</c>/<c>timeEndPeriod</c>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsTimerResolutionService : ITimerResolutionService
{
    [DllImport("winmm.dll", SetLastError = false)]
    private static extern uint timeBeginPeriod(uint uMilliseconds);

    [DllImport("winmm.dll", SetLastError = false)]
    private static extern uint timeEndPeriod(uint uMilliseconds);

    /// <inheritdoc />
    public async Task RunWithHighResolutionAsync(
        TimeSpan period,
        Func<TimerResolutionOutcome, Task> body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // A period is rounded up to whole milliseconds, so a request is never finer than asked,
        // e.g. 0.5 ms becomes 1 and 1.2 ms becomes 2.
        var milliseconds = ToWholeMilliseconds(period);

        // Only an exception from the call marks the raise as failed.
        var outcome = TimerResolutionOutcome.NotAvailable;
        try
        {
            // The return code is ignored; only a thrown exception, such as a missing winmm.dll,
            // changes the outcome.
            timeBeginPeriod(milliseconds);
            outcome = TimerResolutionOutcome.Granted;
        }
        catch (Exception ex)
        {
            outcome = TimerResolutionOutcome.Failed(ex.Message);
        }

        // Whatever the body does, the end pairs with a successful begin and with nothing
        // else. A failure while ending is not a resolution failure.
        try
        {
            // The body always runs, even when the resolution could not be raised, and receives the
            // outcome so it can adapt.
            await body(outcome).ConfigureAwait(false);
        }
        finally
        {
            // timeEndPeriod is called only after a successful begin and with the same value,
            // keeping the two calls paired.
            if (outcome.Raised)
            {
                try
                {
                    timeEndPeriod(milliseconds);
                }
                catch
                {
                    // Deliberately swallowed: no logger in scope, and a disposal error
                    // must never turn a successful run into a reported failure.
                }
            }
        }
    }

    /// <summary>
    /// Converts a period to the whole milliseconds <c>timeBeginPeriod</c> takes, rounded up
    /// and clamped to at least 1.
    /// </summary>
    internal static uint ToWholeMilliseconds(TimeSpan period) => (uint)Math.Clamp(
        (long)Math.Ceiling(period.TotalMilliseconds), 1, uint.MaxValue);
}
