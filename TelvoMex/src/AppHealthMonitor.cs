/*
 * Samples process vitals on a timer and logs them, so resource growth or a stalled app can be
 * traced afterwards. The constructor records a baseline CPU time and timestamp, starts a 15-second
 * timer and logs a one-off startup banner. Each LogSnapshot tick refreshes the process, works out
 * CPU share since the previous tick, gathers memory, thread and GC counts, and posts a request to
 * the Avalonia UI thread to cache screen details for the next tick. IncrementProbes may be called
 * from any thread and feeds a running counter into each snapshot, and Dispose stops the timer.
 */
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

/// <summary>
/// Lightweight periodic health monitor that logs system vitals.
/// Runs every 15 seconds. No internal state to lose or recover — if it stops,
/// everything else is unaffected.
/// 
/// Logs: uptime, thread count, working set, private bytes, GC heap size, CPU usage.
/// Useful for diagnosing silent exits (OutOfMemory, thread pool starvation, etc).
/// </summary>
public class AppHealthMonitor : System.IDisposable
{
    private readonly ILogger<AppHealthMonitor> _logger;
    private readonly System.Threading.Timer _timer;
    private readonly System.DateTimeOffset _appStartTime;
    private readonly System.Diagnostics.Process _process;
    /// <summary>
    /// CPU baseline for the next snapshot, updated only by LogSnapshot, so each CPU figure covers
    /// just the interval since the previous tick.
    /// </summary>
    private System.TimeSpan _lastCpuTime;
    private System.DateTimeOffset _lastCheckTime;
    /// <summary>
    /// Changed with Interlocked.Add and read with Interlocked.Read, so counts added from other
    /// threads are neither lost nor torn.
    /// </summary>
    private long _totalProbesSent;
    /// <summary>
    /// Written on the UI thread by the posted callback and read on the timer thread. Until that
    /// callback first runs it stays null and the log shows "n/a".
    /// </summary>
    private volatile string? _lastScreenInfo;

    public AppHealthMonitor(ILogger<AppHealthMonitor> logger)
    {
        _logger = logger;
        _appStartTime = System.DateTimeOffset.Now;
        _process = System.Diagnostics.Process.GetCurrentProcess();
        // Baseline taken here so the first snapshot measures CPU used during its first 15 seconds,
        // not all CPU used since the process started.
        _lastCpuTime = _process.TotalProcessorTime;
        _lastCheckTime = System.DateTimeOffset.UtcNow;

        // The 15-second due time means no snapshot is logged right at startup.
        _timer = new System.Threading.Timer(LogSnapshot, null, System.TimeSpan.FromSeconds(15), System.TimeSpan.FromSeconds(15));

        // Log app startup banner
        _logger.LogInformation(
            "APP STARTUP: pid={Pid}, build={Build}\n" +
            "  OS:          {OsDesc}\n" +
            "  OS Version:  {OsVer}\n" +
            "  Machine:     {Machine}\n" +
            "  Architecture:{Arch}\n" +
            "  Processors:  {Procs}\n" +
            "  .NET Runtime:{Runtime}\n" +
            "  Framework:   {Framework}\n" +
            "  Start Time:  {StartTime}",
            _process.Id, BuildInfo.BuildId,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Environment.OSVersion,
            System.Environment.MachineName,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
            System.Environment.ProcessorCount,
            System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier,
            _appStartTime.ToString("yyyy-MM-dd HH:mm:ss zzz"));
    }

    /// <summary>
    /// Increment the total probe count (for resource leak tracking).
    /// </summary>
    public void IncrementProbes(int count = 1) => System.Threading.Interlocked.Add(ref _totalProbesSent, count);

    internal void LogSnapshot(object? state)
    {
        try
        {
            // Without Refresh the Process object can return values cached from an earlier read, so
            // each tick could repeat stale memory and thread figures.
            _process.Refresh();

            var now = System.DateTimeOffset.UtcNow;
            var elapsed = now - _lastCheckTime;
            var cpuTime = _process.TotalProcessorTime;
            var cpuDelta = cpuTime - _lastCpuTime;
            // Dividing by ProcessorCount gives a share of the whole machine. For example, 6000 ms
            // of CPU over a 15000 ms interval on 4 processors gives 0.4 / 4 * 100 = 10%. A zero
            // interval yields 0 instead of dividing by zero.
            var cpuPercent = elapsed.TotalMilliseconds > 0
                ? (cpuDelta.TotalMilliseconds / elapsed.TotalMilliseconds) / System.Environment.ProcessorCount * 100
                : 0;

            _lastCpuTime = cpuTime;
            _lastCheckTime = now;

            var uptime = now - _appStartTime;
            var workingSetMB = _process.WorkingSet64 / 1024.0 / 1024.0;
            var privateBytesMB = _process.PrivateMemorySize64 / 1024.0 / 1024.0;
            var threadCount = _process.Threads.Count;
            var gen0 = System.GC.CollectionCount(0);
            var gen1 = System.GC.CollectionCount(1);
            var gen2 = System.GC.CollectionCount(2);
            // Passing false keeps the reading cheap, so the monitor never forces a collection
            // itself.
            var memoryBytes = System.GC.GetTotalMemory(forceFullCollection: false);
            var gcHeapMB = memoryBytes / 1024.0 / 1024.0;

            var probesSent = System.Threading.Interlocked.Read(ref _totalProbesSent);
            var screenInfo = _lastScreenInfo ?? "n/a";

            // Request screen info on UI thread (fire and forget — next tick will pick it up)
            try
            {
                // Window properties are read on the UI thread. The resulting string lands in
                // _lastScreenInfo and appears in the next tick's log, not this one.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        var window = (Avalonia.Application.Current?.ApplicationLifetime
                            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                        if (window != null)
                        {
                            var scale = window.RenderScaling;
                            var screenBounds = window.Screens?.Primary?.Bounds;
                            var primaryRes = screenBounds is { } b ? $"{b.Width}x{b.Height}" : "unknown";
                            // 96 DPI corresponds to a scale of 1.0, so a scale of 1.5 reports 144
                            // DPI.
                            var dpi = (int)(scale * 96);
                            _lastScreenInfo = $"{primaryRes} @ {scale:F2}x ({dpi} DPI), window={window.ClientSize.Width:F0}x{window.ClientSize.Height:F0}";
                        }
                    }
                    catch { /* ignore UI errors */ }
                });
            }
            catch { /* Dispatcher may not be available */ }

            // Uptime uses total hours, so a run longer than a day shows e.g. 27:05:09 instead of
            // wrapping back to 3:05:09.
            _logger.LogDebug(
                "APP HEALTH: uptime={Uptime}, threads={Threads}, workingSet={WorkingSetMB:F1}MB, private={PrivateMB:F1}MB, gcHeap={GcHeapMB:F1}MB, cpu={CpuPercent:F1}%, gc=[gen0:{Gen0},gen1:{Gen1},gen2:{Gen2}], probes={Probes}, screen={Screen}",
                $"{(int)uptime.TotalHours}:{uptime.Minutes:D2}:{uptime.Seconds:D2}",
                threadCount,
                workingSetMB,
                privateBytesMB,
                gcHeapMB,
                cpuPercent,
                gen0,
                gen1,
                gen2,
                probesSent,
                screenInfo);
        }
        catch (System.Exception ex)
        {
            // The exception is logged at Trace and swallowed, so it never escapes the timer
            // callback and later ticks still run.
            _logger.LogTrace(ex, "Health snapshot failed");
        }
    }

    public void Dispose()
    {
        // Stopping the timer ends future snapshots; a tick already running can still finish.
        _timer.Dispose();
    }
}
