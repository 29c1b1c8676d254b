using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NordeRix.Argus;
using TelvoMex.App.UpdateCheck;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Lifecycle;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Updates;
using TelvoMex.Platform.Abstractions;
using TelvoMex.UI.Dialogs;
using TelvoMex.UI.Modes;
using TelvoMex.UI.Theme;

namespace TelvoMex.UI.ViewModels;

/// <summary>One entry of the main window's mode switcher.</summary>
public sealed record ModeEntry(AppMode Mode, string Title);

/// <summary>
/// The main window: which page is showing (<see cref="CurrentMode"/>), the trace tabs, the
/// page view models, the status line, and the View toggles, which are persisted to the
/// settings file's Display section as soon as they change.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Upper bound on waiting for remote state (e.g. a device-side capture) to be removed at exit.</summary>
    private static readonly TimeSpan RemoteDrainBudget = TimeSpan.FromSeconds(10);

    private readonly IServiceProvider _services;
    private readonly IPlatformElevation _elevation;
    private readonly IDnsResolver _dns;
    private readonly IRemoteStateLedger _remoteState;
    private readonly IDialogOwner _dialogOwner;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly ISettingsStore _settings;

    // Set while the toggles are read from the settings file, so loading them does not save them back.
    private bool _loadingDisplay;

    // Tabs this view model paused for sleep, so the resume message can name how many wait.
    private readonly List<TraceTabViewModel> _pausedForSleep = [];

    public MainWindowViewModel(
        IServiceProvider services,
        IPlatformElevation elevation,
        DashboardViewModel dashboard,
        IPerfViewModel iperf,
        OuiLookupViewModel ouiLookup,
        RoutingAnalyzerViewModel routingAnalyzer,
        SnmpViewModel snmp,
        MulticastViewModel multicast,
        CdpLldpViewModel cdpLldp,
        SystemContextViewModel systemContext,
        IDnsResolver dns,
        IRemoteStateLedger remoteState,
        IDialogOwner dialogOwner,
        ILogger<MainWindowViewModel> logger)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _elevation = elevation ?? throw new ArgumentNullException(nameof(elevation));
        Dashboard = dashboard ?? throw new ArgumentNullException(nameof(dashboard));
        IPerf = iperf ?? throw new ArgumentNullException(nameof(iperf));
        OuiLookup = ouiLookup ?? throw new ArgumentNullException(nameof(ouiLookup));
        RoutingAnalyzer = routingAnalyzer ?? throw new ArgumentNullException(nameof(routingAnalyzer));
        Snmp = snmp ?? throw new ArgumentNullException(nameof(snmp));
        Multicast = multicast ?? throw new ArgumentNullException(nameof(multicast));
        CdpLldp = cdpLldp ?? throw new ArgumentNullException(nameof(cdpLldp));
        SystemContext = systemContext ?? throw new ArgumentNullException(nameof(systemContext));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
        _remoteState = remoteState ?? throw new ArgumentNullException(nameof(remoteState));
        _dialogOwner = dialogOwner ?? throw new ArgumentNullException(nameof(dialogOwner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _settings = services.GetRequiredService<ISettingsStore>();
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        Subnet = new SubnetVisualizerViewModel(loggerFactory.CreateLogger<SubnetVisualizerViewModel>());
        Settings = new SettingsViewModel(_settings, services.GetService<DisplayPreview>(),
            loggerFactory.CreateLogger<SettingsViewModel>());

        Modes = Enum.GetValues<AppMode>().Distinct().Select(m => new ModeEntry(m, TitleOf(m))).ToArray();
        _selectedModeEntry = Modes[0];

        LoadDisplayToggles(_settings.Current.Display);

        ElevationText = _elevation.IsElevated ? "Administrator" : "Standard user";

        // The window opens on one empty trace tab, ready for a target.
        AddTab(CreateTab());
    }

    // ---- Pages ----------------------------------------------------------------------------

    public DashboardViewModel Dashboard { get; }
    public IPerfViewModel IPerf { get; }
    public OuiLookupViewModel OuiLookup { get; }
    public RoutingAnalyzerViewModel RoutingAnalyzer { get; }
    public SnmpViewModel Snmp { get; }
    public MulticastViewModel Multicast { get; }
    public CdpLldpViewModel CdpLldp { get; }
    public SystemContextViewModel SystemContext { get; }
    public SubnetVisualizerViewModel Subnet { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>The mode switcher's entries, one per page.</summary>
    public IReadOnlyList<ModeEntry> Modes { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTraceMode), nameof(CurrentPage), nameof(CurrentModeTitle))]
    private AppMode _currentMode = AppMode.Trace;

    [ObservableProperty] private ModeEntry _selectedModeEntry;

    /// <summary>True while the Trace page (the tab strip) is showing.</summary>
    public bool IsTraceMode => CurrentMode == AppMode.Trace;

    public string CurrentModeTitle => TitleOf(CurrentMode);

    /// <summary>The view model of the page showing; null for the Trace page, which shows <see cref="TraceTabs"/>.</summary>
    public object? CurrentPage => CurrentMode switch
    {
        AppMode.Monitor => Dashboard,
        AppMode.IPerf => IPerf,
        AppMode.Snmp => Snmp,
        AppMode.OuiLookup => OuiLookup,
        AppMode.Multicast => Multicast,
        AppMode.L2Inspector => CdpLldp,
        AppMode.RoutingAnalyzer => RoutingAnalyzer,
        AppMode.Subnet => Subnet,
        AppMode.SystemContext => SystemContext,
        _ => null,
    };

    /// <summary>Shows the page for <paramref name="mode"/>.</summary>
    public void SetMode(AppMode mode)
    {
        CurrentMode = mode;
        var entry = Modes.FirstOrDefault(e => e.Mode == mode);
        if (entry is not null && !Equals(SelectedModeEntry, entry)) SelectedModeEntry = entry;
        _logger.LogDebug("Mode switched to {Mode}", mode);
    }

    partial void OnSelectedModeEntryChanged(ModeEntry value)
    {
        if (value is not null && value.Mode != CurrentMode) SetMode(value.Mode);
    }

    [RelayCommand]
    private void SwitchMode(AppMode mode) => SetMode(mode);

    private static string TitleOf(AppMode mode) => mode switch
    {
        AppMode.Trace => "Trace",
        AppMode.Monitor => "Monitor",
        AppMode.IPerf => "iPerf3",
        AppMode.Snmp => "SNMP",
        AppMode.OuiLookup => "OUI Lookup",
        AppMode.Multicast => "Multicast",
        AppMode.L2Inspector => "L2 Inspector",
        AppMode.RoutingAnalyzer => "Routing Analyzer",
        AppMode.Subnet => "Subnet",
        AppMode.SystemContext => "System",
        _ => mode.ToString(),
    };

    // ---- Trace tabs -----------------------------------------------------------------------

    public ObservableCollection<TraceTabViewModel> TraceTabs { get; } = [];

    [ObservableProperty] private TraceTabViewModel? _activeTraceTab;

    private TraceTabViewModel CreateTab() => _services.GetRequiredService<TraceTabViewModel>();

    private void AddTab(TraceTabViewModel tab)
    {
        TraceTabs.Add(tab);
        ActiveTraceTab = tab;
    }

    /// <summary>
    /// Opens a new trace tab for <paramref name="target"/>, makes it the active tab on the Trace
    /// page, and starts it when <paramref name="startTrace"/> is set and the tab can start.
    /// </summary>
    public TraceTabViewModel OpenNewTabWithTarget(string target, bool startTrace = true)
    {
        ArgumentNullException.ThrowIfNull(target);
        var tab = CreateTab();
        tab.TargetInput = target;
        if (!string.IsNullOrWhiteSpace(target)) tab.TabTitle = target;
        AddTab(tab);
        SetMode(AppMode.Trace);
        if (startTrace && tab.StartCommand.CanExecute(null))
            _ = tab.StartCommand.ExecuteAsync(null);
        return tab;
    }

    [RelayCommand]
    private void NewTab()
    {
        AddTab(CreateTab());
        SetMode(AppMode.Trace);
    }

    /// <summary>Closes a tab, stopping its trace first. The last tab is replaced by an empty one.</summary>
    [RelayCommand]
    private void CloseTab(TraceTabViewModel? tab)
    {
        tab ??= ActiveTraceTab;
        if (tab is null) return;
        StopTab(tab);
        var index = TraceTabs.IndexOf(tab);
        TraceTabs.Remove(tab);
        if (TraceTabs.Count == 0) AddTab(CreateTab());
        else if (ReferenceEquals(ActiveTraceTab, tab) || ActiveTraceTab is null)
            ActiveTraceTab = TraceTabs[Math.Clamp(index, 0, TraceTabs.Count - 1)];
    }

    private static bool StopTab(TraceTabViewModel tab)
    {
        if (!tab.IsRunning || !tab.StopCommand.CanExecute(null)) return false;
        tab.StopCommand.Execute(null);
        return true;
    }

    // ---- Status line ----------------------------------------------------------------------

    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private string _buildInfoText = "";
    [ObservableProperty] private string _versionText = "TelvoMex";

    /// <summary>"Administrator" or "Standard user" — raw-socket probes need the former.</summary>
    public string ElevationText { get; }

    // ---- Offered update -------------------------------------------------------------------

    // The release the window offers, while it does.
    private UpdateCheckResult? _offeredUpdate;

    [ObservableProperty] private bool _isUpdateOffered;
    [ObservableProperty] private string _updateOfferText = "";
    [ObservableProperty] private string _updateProgressText = "";
    [ObservableProperty] private string _updateStatusText = "";

    /// <summary>
    /// Offers the release a check found, unless it is not newer or is the version the operator
    /// dismissed (<see cref="UpdateCheckSettings.DismissedUpdateVersion"/>).
    /// </summary>
    public void OfferUpdate(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Status != UpdateCheckStatus.UpdateAvailable || result.LatestVersion is null
            || result.LatestVersion == _settings.Current.UpdateCheck.DismissedUpdateVersion)
            return;
        _offeredUpdate = result;
        UpdateOfferText = $"TelvoMex {result.LatestVersion} is available (running {result.CurrentVersion})"
                          + (string.IsNullOrWhiteSpace(result.Notes) ? "" : " — " + result.Notes);
        UpdateProgressText = "";
        UpdateStatusText = "";
        IsUpdateOffered = true;
        StatusText = "Update available: TelvoMex " + result.LatestVersion;
    }

    /// <summary>Downloads and verifies the offered release, showing the progress and the outcome.</summary>
    [RelayCommand]
    private async Task UpdateNowAsync()
    {
        if (_offeredUpdate is null) return;
        var progress = new Progress<UpdateDownloadProgress>(p => UpdateProgressText = p.TotalBytes is > 0 and var total
            ? $"Downloaded {p.BytesReceived:N0} of {total:N0} bytes ({p.BytesReceived * 100 / total} %)"
            : $"Downloaded {p.BytesReceived:N0} bytes");
        UpdateStatusText = "Downloading TelvoMex " + _offeredUpdate.LatestVersion + "…";
        UpdateStatusText = await _services.GetRequiredService<UpdateNowRunner>()
            .RunAsync(_offeredUpdate, progress, CancellationToken.None).ConfigureAwait(true);
        StatusText = UpdateStatusText;
    }

    /// <summary>Records the offered version as dismissed and hides the offer.</summary>
    [RelayCommand]
    private void DismissUpdate()
    {
        if (_offeredUpdate?.LatestVersion is not { } version) return;
        var current = _settings.Current;
        if (!_settings.TrySave(current with { UpdateCheck = current.UpdateCheck with { DismissedUpdateVersion = version } },
                out var error, _logger))
            StatusText = "Dismissal not saved: " + error;
        _offeredUpdate = null;
        IsUpdateOffered = false;
    }

    // ---- View toggles (persisted in Display settings) ----------------------------------------

    [ObservableProperty] private bool _isSidebarVisible;
    [ObservableProperty] private bool _showDetailPanel;
    [ObservableProperty] private bool _showDeltaLatency;
    [ObservableProperty] private bool _showInactivePaths;
    [ObservableProperty] private bool _showSparklines;
    [ObservableProperty] private bool _showSwimLanes;

    private void LoadDisplayToggles(DisplaySettings display)
    {
        _loadingDisplay = true;
        try
        {
            IsSidebarVisible = display.ShowSidebar;
            ShowDetailPanel = display.ShowDetailPanel;
            ShowDeltaLatency = display.ShowDeltaLatency;
            ShowInactivePaths = display.ShowInactivePaths;
            ShowSparklines = display.ShowSparklines;
            ShowSwimLanes = display.ShowSwimLanes;
        }
        finally
        {
            _loadingDisplay = false;
        }
    }

    [RelayCommand] private void ToggleSidebar() => IsSidebarVisible = !IsSidebarVisible;
    [RelayCommand] private void ToggleDetailPanel() => ShowDetailPanel = !ShowDetailPanel;
    [RelayCommand] private void ToggleDeltaLatency() => ShowDeltaLatency = !ShowDeltaLatency;
    [RelayCommand] private void ToggleInactivePaths() => ShowInactivePaths = !ShowInactivePaths;
    [RelayCommand] private void ToggleSparklines() => ShowSparklines = !ShowSparklines;
    [RelayCommand] private void ToggleSwimLanes() => ShowSwimLanes = !ShowSwimLanes;

    partial void OnIsSidebarVisibleChanged(bool value) => PersistDisplay(d => d with { ShowSidebar = value });
    partial void OnShowDetailPanelChanged(bool value) => PersistDisplay(d => d with { ShowDetailPanel = value });
    partial void OnShowDeltaLatencyChanged(bool value) => PersistDisplay(d => d with { ShowDeltaLatency = value });
    partial void OnShowInactivePathsChanged(bool value) => PersistDisplay(d => d with { ShowInactivePaths = value });
    partial void OnShowSparklinesChanged(bool value) => PersistDisplay(d => d with { ShowSparklines = value });
    partial void OnShowSwimLanesChanged(bool value) => PersistDisplay(d => d with { ShowSwimLanes = value });

    /// <summary>Saves one toggle; a failed save is shown in the status line (the window keeps the choice).</summary>
    private void PersistDisplay(Func<DisplaySettings, DisplaySettings> mutate)
    {
        if (_loadingDisplay) return;
        if (!_settings.TryUpdateDisplay(mutate, out var error, _logger))
            StatusText = "View setting not saved: " + error;
    }

    // ---- Session snapshot ----------------------------------------------------------------

    /// <summary>
    /// The current state as a session document: one trace section per tab that has content, and
    /// the dashboard's target list. The auto-saver calls this from its timer thread; the
    /// collections are then read on the UI thread, unless the UI thread is busy for longer than
    /// <see cref="SnapshotMarshalWait"/> (e.g. blocked in the exit flush), when they are copied
    /// on the calling thread.
    /// </summary>
    public SessionDocument BuildSessionSnapshot()
    {
        var dispatcher = Avalonia.Threading.Dispatcher.UIThread;
        if (Avalonia.Application.Current is null || dispatcher.CheckAccess())
            return BuildSessionSnapshotCore();

        var onUiThread = dispatcher.InvokeAsync(BuildSessionSnapshotCore).GetTask();
        return onUiThread.Wait(SnapshotMarshalWait) ? onUiThread.Result : BuildSessionSnapshotCore();
    }

    private static readonly TimeSpan SnapshotMarshalWait = TimeSpan.FromSeconds(1);

    private SessionDocument BuildSessionSnapshotCore()
    {
        var document = new SessionDocument
        {
            SavedAt = DateTimeOffset.UtcNow,
            Mode = CurrentMode == AppMode.Monitor ? SessionMode.Dashboard : SessionMode.Trace,
        };

        foreach (var tab in TraceTabs.ToArray())
        {
            var config = tab.Config; // the trace's own settings; the tab's choices before its first start
            var data = new TraceSessionData
            {
                Target = tab.TargetInput ?? "",
                ProbeMode = (config?.Mode ?? TraceTabViewModel.ToProbeMode(tab.SelectedProbeMode)).ToString(),
                IntervalSeconds = config?.Interval.TotalSeconds ?? TraceTabViewModel.ParseInterval(tab.SelectedInterval),
                TimeoutSeconds = config?.Timeout.TotalSeconds ?? _settings.Current.ProbeDefaults.TimeoutSeconds,
                DscpValue = config?.DscpValue ?? TraceTabViewModel.ParseDscp(tab.SelectedDscp),
                MaxHops = config?.MaxHops ?? _settings.Current.ProbeDefaults.MaxHops,
                StartedAt = tab.StartedAt,
            };
            foreach (var hop in tab.Hops.ToArray())
            {
                data.Hops.Add(new HopSnapshotData
                {
                    Ttl = hop.Ttl,
                    IpAddress = hop.IpAddress ?? "",
                    HostName = hop.HostName ?? "",
                    LastRttMs = hop.LastRttMs,
                    AvgRttMs = hop.AvgRttMs,
                    MinRttMs = hop.MinRttMs,
                    MaxRttMs = hop.MaxRttMs,
                    JitterMs = hop.JitterMs,
                    NodeLossPercent = hop.NodeLossPercent,
                    LinkLossPercent = hop.LinkLossPercent,
                    DeltaLatencyMs = hop.DeltaLatencyMs,
                    WindowLossPercent = hop.WindowLossPercent,
                    TotalSent = hop.TotalSent,
                    TotalReceived = hop.TotalReceived,
                });
            }
            if (data.HasContent) document.TraceSessions.Add(data);
        }

        document.Dashboard = Dashboard.ToSessionData();
        return document;
    }

    // ---- Lifecycle ------------------------------------------------------------------------

    /// <summary>
    /// Stops everything that runs in the background — traces, dashboard probing, iPerf, SNMP,
    /// captures — and removes remote state left on devices (bounded wait). Returns a label for
    /// each thing that was actually stopped; idle pages are not listed.
    /// </summary>
    public IReadOnlyList<string> StopAllBackgroundActivity()
    {
        var stopped = new List<string>();

        void Try(string label, Func<bool> stop)
        {
            try
            {
                if (stop()) stopped.Add(label);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stopping {Activity} threw", label);
            }
        }

        foreach (var tab in TraceTabs.ToArray())
            Try("trace " + (string.IsNullOrWhiteSpace(tab.TargetInput) ? "(no target)" : tab.TargetInput), () => StopTab(tab));

        Try("dashboard probing", () =>
        {
            if (!Dashboard.IsProbing || !Dashboard.StopAllCommand.CanExecute(null)) return false;
            Dashboard.StopAllCommand.Execute(null);
            return true;
        });
        Try("iPerf test", () =>
        {
            if (!IPerf.IsRunning) return false;
            IPerf.StartTestCommand.Cancel();
            return true;
        });
        Try("SNMP discovery", () =>
        {
            if (!Snmp.IsRunning || !Snmp.StopCommand.CanExecute(null)) return false;
            Snmp.StopCommand.Execute(null);
            return true;
        });
        Try("multicast capture", () =>
        {
            if (!Multicast.IsListening || !Multicast.StopCaptureCommand.CanExecute(null)) return false;
            Multicast.StopCaptureCommand.Execute(null);
            return true;
        });
        Try("L2 capture", () =>
        {
            if (!CdpLldp.IsCapturing || !CdpLldp.StopCaptureCommand.CanExecute(null)) return false;
            CdpLldp.StopCaptureCommand.Execute(null);
            return true;
        });
        Try("remote device state", () =>
        {
            if (!_remoteState.HasOpenEntries) return false;
            using var cts = new CancellationTokenSource(RemoteDrainBudget);
            // Run off the UI thread so the drain's own continuations cannot wait on this one.
            var drain = Task.Run(() => _remoteState.DrainAsync(null, cts.Token));
            if (!drain.Wait(RemoteDrainBudget + TimeSpan.FromSeconds(1)))
                _logger.LogWarning("Remote state drain did not finish within {Budget}", RemoteDrainBudget);
            return true;
        });

        if (stopped.Count > 0) StatusText = "Stopped: " + string.Join(", ", stopped);
        return stopped;
    }

    /// <summary>Pauses every running trace and the dashboard before the machine sleeps.</summary>
    public void PauseAllForSleep(DateTime at)
    {
        _pausedForSleep.Clear();
        foreach (var tab in TraceTabs.ToArray())
        {
            if (tab.IsRunning && !tab.IsPaused && tab.PauseCommand.CanExecute(null))
            {
                tab.PauseCommand.Execute(null);
                _pausedForSleep.Add(tab);
            }
        }
        var dashboardStopped = false;
        if (Dashboard.IsProbing && Dashboard.StopAllCommand.CanExecute(null))
        {
            Dashboard.StopAllCommand.Execute(null);
            dashboardStopped = true;
        }
        StatusText = $"Paused for sleep at {at:HH:mm:ss} — {_pausedForSleep.Count} trace(s)" +
                     (dashboardStopped ? ", dashboard stopped" : "");
    }

    /// <summary>Reports the wake-up; paused work stays paused until the operator resumes it.</summary>
    public void ReportResumedFromSleep(DateTime at)
    {
        var waiting = _pausedForSleep.Count(t => t.IsPaused);
        StatusText = waiting > 0
            ? $"Resumed from sleep at {at:HH:mm:ss} — {waiting} trace(s) paused; press Resume to continue"
            : $"Resumed from sleep at {at:HH:mm:ss}";
    }

    // ---- Tools ----------------------------------------------------------------------------

    /// <summary>
    /// Opens the subnet calculator on <paramref name="cidr"/>: the Subnet page is filled and
    /// calculated, then shown as a modal dialog over the main window. Without a window to own
    /// the dialog, the Subnet page itself is shown.
    /// </summary>
    public async Task SubnetCalculatorWithCidrAsync(string cidr)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cidr);
        Subnet.CidrInput = cidr.Trim();
        if (Subnet.CalculateCommand.CanExecute(null)) Subnet.CalculateCommand.Execute(null);

        var dialog = new Avalonia.Controls.Window
        {
            Title = "Subnet Calculator — " + cidr.Trim(),
            Width = 1100,
            Height = 640,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Content = new Avalonia.Controls.ContentControl { Content = Subnet },
        };
        if (!await _dialogOwner.ShowDialogAsync(dialog).ConfigureAwait(true))
            SetMode(AppMode.Subnet);
    }

    /// <summary>Shows the Settings page as a dialog; unsaved edits are reverted when it closes.</summary>
    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        var dialog = new Avalonia.Controls.Window
        {
            Title = "Settings",
            Width = 480,
            Height = 480,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Content = new Avalonia.Controls.ContentControl { Content = Settings },
        };
        await _dialogOwner.ShowDialogAsync(dialog).ConfigureAwait(true);
        Settings.RevertCommand.Execute(null);
    }
}
