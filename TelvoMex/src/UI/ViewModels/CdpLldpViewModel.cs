using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Discovery;
using TelvoMex.Core.Network.Capture;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The L2 Inspector page: passively captures the link's control-plane frames (CDP, LLDP, STP,
/// ARP, LACP, PAUSE/PFC, CFM, Cisco SNAP) with an <see cref="L2InspectorCapture"/> on the
/// interface <see cref="SelectedDevice"/> names (empty lets <c>NetworkDeviceSelector</c> choose),
/// lists them in <see cref="Frames"/>, the neighbours they announce in <see cref="Neighbors"/>, and
/// the ones the family filter passes in <see cref="VisibleFrames"/>.
/// </summary>
/// <remarks>
/// Each start opens a fresh capture session, so a stopped capture can always be started again.
/// A capture that cannot open leaves <see cref="IsCapturing"/> false and says why in
/// <see cref="CaptureAvailability"/>. Exports go through <see cref="L2FrameExports"/>: the copy
/// transcript (<see cref="BuildClipboardText"/>), CSV and pcapng files in
/// <see cref="ExportDirectory"/>.
/// </remarks>
public sealed partial class CdpLldpViewModel : ObservableObject, IDisposable
{
    /// <summary>Frames kept in history; the oldest are evicted first.</summary>
    private const int MaxRetainedFrames = 10_000;

    /// <summary>Most rows the filtered list shows; older matches stay in history.</summary>
    private const int DisplayCap = 2_000;

    private readonly ILogger<CdpLldpViewModel> _logger;
    private readonly UiContext _ui = new();

    private L2InspectorCapture? _capture;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private int _evictedCount;

    public CdpLldpViewModel(ILogger<CdpLldpViewModel> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _captureAvailability = CaptureCapability.Preflight();
    }

    /// <summary>The family filter's choices, exactly as <see cref="L2FrameFamilies"/> declares them.</summary>
    public IReadOnlyList<string> FilterOptions { get; } = L2FrameFamilies.FilterOptions;

    /// <summary>Capture interfaces found on this machine (names libpcap knows them by).</summary>
    public ObservableCollection<string> Devices { get; } = new();

    /// <summary>The interface to capture on; empty lets the selector choose.</summary>
    [ObservableProperty] private string _selectedDevice = "";

    /// <summary>The frame family shown.</summary>
    [ObservableProperty] private string _selectedFilter = L2FrameFamilies.All;

    /// <summary>Text the shown frames' summaries must contain; empty for any.</summary>
    [ObservableProperty] private string _summaryFilter = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCaptureCommand), nameof(StopCaptureCommand))]
    private bool _isCapturing;

    /// <summary>Whether capture can run, and if not which blocker stops it.</summary>
    [ObservableProperty] private CaptureAvailability? _captureAvailability;

    /// <summary>The device, filter and selection actually in effect, or empty before a capture.</summary>
    [ObservableProperty] private string _captureStatusText = "";

    [ObservableProperty] private string _statusText = "Ready";

    /// <summary>Seen / identified / unidentified / discarded counts of the current capture.</summary>
    [ObservableProperty] private string _countersText = "";

    /// <summary>Where CSV and pcapng exports are written.</summary>
    [ObservableProperty] private string _exportDirectory = Path.Combine(DocumentsFolder(), "TelvoMex");

    /// <summary>The frame whose decode is shown.</summary>
    [ObservableProperty] private L2Frame? _selectedFrame;

    /// <summary>Every retained frame, oldest first. Only <see cref="ClearCommand"/> empties it.</summary>
    public ObservableCollection<L2Frame> Frames { get; } = new();

    /// <summary>The frames the filter passes, newest <see cref="DisplayCap"/> at most.</summary>
    public ObservableCollection<L2Frame> VisibleFrames { get; } = new();

    /// <summary>CDP/LLDP neighbours, one row per device and port, refreshed as they re-announce.</summary>
    public ObservableCollection<NeighborRecord> Neighbors { get; } = new();

    /// <summary>The user's documents folder, or the home folder where the system names none.</summary>
    private static string DocumentsFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrEmpty(documents) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : documents;
    }

    partial void OnSelectedFilterChanged(string value) => RebuildVisible();

    partial void OnSummaryFilterChanged(string value) => RebuildVisible();

    /// <summary>The filter the page's fields describe.</summary>
    internal L2FrameFilter CurrentFilter =>
        new(string.IsNullOrEmpty(SelectedFilter) ? L2FrameFamilies.All : SelectedFilter, Summary: SummaryFilter);

    /// <summary>What the exports write: the shown rows plus what was withheld from them.</summary>
    internal L2FrameProjection BuildProjection()
    {
        var filter = CurrentFilter;
        var retained = Frames.ToList();
        var matched = retained.Where(filter.Matches).ToList();
        var rows = matched.Count > DisplayCap ? matched.GetRange(matched.Count - DisplayCap, DisplayCap) : matched;
        return new L2FrameProjection(rows, retained, _evictedCount, filter);
    }

    /// <summary>The tab-separated transcript the Copy button puts on the clipboard.</summary>
    public string BuildClipboardText() => L2FrameExports.BuildClipboardText(BuildProjection());

    /// <summary>Lists the capture interfaces libpcap can see.</summary>
    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        var devices = await Task.Run(NpcapCdpLldpCapture.GetDevices);
        Devices.Clear();
        foreach (var d in devices) Devices.Add(d.Name);
        if (devices.Count == 0) StatusText = "No capture interfaces were listed (libpcap missing, or no rights to enumerate)";
    }

    private bool CanStart() => !IsCapturing;

    private bool CanStop() => IsCapturing;

    /// <summary>Opens a new capture session and returns once it is open or refused.</summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartCaptureAsync()
    {
        if (IsCapturing) return;
        var capture = new L2InspectorCapture(_logger);
        capture.FrameCaptured += OnFrame;
        capture.CaptureStatusChanged += OnCaptureStatus;
        var hint = string.IsNullOrWhiteSpace(SelectedDevice) ? null : SelectedDevice.Trim();
        try
        {
            await Task.Run(() => capture.Open(hint));
        }
        catch (Exception ex)
        {
            capture.FrameCaptured -= OnFrame;
            capture.CaptureStatusChanged -= OnCaptureStatus;
            capture.Dispose();
            var verdict = ex is CaptureUnavailableException unavailable
                ? unavailable.Availability
                : CaptureCapability.Classify(ex, CaptureCapability.CurrentPlatform);
            CaptureAvailability = verdict;
            StatusText = $"Capture could not start — {verdict.Blocker}: {verdict.Explanation}";
            _logger.LogWarning("L2 capture refused: {Blocker}: {Detail}", verdict.Blocker, verdict.Detail ?? verdict.Explanation);
            return;
        }

        CaptureAvailability = CaptureAvailability.Available;
        var cts = new CancellationTokenSource();
        _capture = capture;
        _runCts = cts;
        IsCapturing = true;
        StatusText = $"Capturing on {capture.DeviceDescription ?? capture.DeviceName}";
        _runTask = capture.RunAsync(cts.Token)
            .ContinueWith(t => _ui.Post(() => OnRunEnded(cts, t)), TaskScheduler.Default);
    }

    /// <summary>Stops the capture and waits until the device is released.</summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopCaptureAsync()
    {
        var cts = _runCts;
        var task = _runTask;
        if (cts is null) return;
        cts.Cancel();
        if (task is not null)
        {
            try { await task; }
            catch (Exception ex) { _logger.LogDebug(ex, "L2 capture ended with an error"); }
        }
        TearDown(cts);
        StatusText = $"Stopped — {Frames.Count} frame(s), {Neighbors.Count} neighbour(s)";
    }

    /// <summary>Empties history, the shown rows and the neighbour list.</summary>
    [RelayCommand]
    private void Clear()
    {
        Frames.Clear();
        VisibleFrames.Clear();
        Neighbors.Clear();
        _evictedCount = 0;
        SelectedFrame = null;
    }

    /// <summary>Writes the shown rows as CSV into <see cref="ExportDirectory"/>.</summary>
    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        try
        {
            var projection = BuildProjection();
            var directory = ExportDirectory;
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"l2-frames-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            await Task.Run(() => L2FrameExports.WriteCsvFile(path, projection));
            StatusText = "Wrote " + projection.DescribeWrittenTo(path);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    /// <summary>Writes the shown rows' captured bytes as a new pcapng file in <see cref="ExportDirectory"/>.</summary>
    [RelayCommand]
    private async Task ExportPcapAsync()
    {
        try
        {
            var projection = BuildProjection();
            var directory = ExportDirectory;
            Directory.CreateDirectory(directory);
            var (path, bytes) = await Task.Run(() =>
                L2FrameExports.WritePcapngToNewFile(directory, "l2-frames", DateTime.Now, projection));
            StatusText = "Wrote " + projection.DescribeWrittenTo(path) + $" ({bytes:N0} bytes)";
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    private void OnCaptureStatus(object? sender, L2CaptureStatus status) =>
        _ui.Post(() => CaptureStatusText = status.Describe());

    /// <summary>Runs on the capture thread; the frame is handed to the page's thread.</summary>
    private void OnFrame(object? sender, L2Frame frame)
    {
        var counters = (sender as L2InspectorCapture)?.Counters;
        _ui.Post(() =>
        {
            Frames.Add(frame);
            while (Frames.Count > MaxRetainedFrames)
            {
                Frames.RemoveAt(0);
                _evictedCount++;
            }
            if (CurrentFilter.Matches(frame))
            {
                VisibleFrames.Add(frame);
                while (VisibleFrames.Count > DisplayCap) VisibleFrames.RemoveAt(0);
            }
            if (frame.NeighborRecord is { } neighbor) UpsertNeighbor(neighbor);
            if (counters is { } c)
                CountersText = $"seen {c.Seen}, identified {c.Identified}, unidentified {c.Unidentified}, discarded {c.Discarded}";
        });
    }

    private void UpsertNeighbor(NeighborRecord neighbor)
    {
        for (var i = 0; i < Neighbors.Count; i++)
        {
            var known = Neighbors[i];
            if (known.Protocol == neighbor.Protocol && known.DeviceId == neighbor.DeviceId && known.RemotePort == neighbor.RemotePort)
            {
                Neighbors[i] = neighbor;
                return;
            }
        }
        Neighbors.Add(neighbor);
    }

    private void RebuildVisible()
    {
        var filter = CurrentFilter;
        var matched = Frames.Where(filter.Matches).ToList();
        VisibleFrames.Clear();
        foreach (var f in matched.Skip(Math.Max(0, matched.Count - DisplayCap))) VisibleFrames.Add(f);
    }

    private void OnRunEnded(CancellationTokenSource cts, Task run)
    {
        if (run.IsFaulted && run.Exception?.GetBaseException() is { } error)
        {
            _logger.LogWarning(error, "L2 capture ended with an error");
            StatusText = "Capture stopped: " + error.Message;
        }
        TearDown(cts);
    }

    private void TearDown(CancellationTokenSource cts)
    {
        if (!ReferenceEquals(_runCts, cts)) return;
        _runCts = null;
        if (_capture is { } capture)
        {
            capture.FrameCaptured -= OnFrame;
            capture.CaptureStatusChanged -= OnCaptureStatus;
            capture.Dispose();
            _capture = null;
        }
        cts.Dispose();
        CaptureStatusText = "";
        IsCapturing = false;
    }

    public void Dispose()
    {
        if (_runCts is { } cts)
        {
            cts.Cancel();
            TearDown(cts);
        }
    }
}
