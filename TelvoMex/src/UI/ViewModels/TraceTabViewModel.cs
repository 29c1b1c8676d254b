using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dns;
using TelvoMex.Core.GeoIp;
using TelvoMex.Core.Health;
using TelvoMex.Core.Metrics;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// One trace tab: a target, the probe choices, and the continuous trace the first commit's
/// engine runs for it — <see cref="IProbeExecutorFactory"/> picks the executor,
/// <see cref="SingleTargetScheduler"/> repeats <see cref="ITracerouteEngine"/> cycles, one
/// <see cref="HopMetricsAggregator"/> per TTL turns them into the hop rows,
/// <see cref="PathAnalyzer"/> follows the route, and <see cref="HealthScoreCalculator"/> scores
/// it. Responders are named and located through the lookups, which the airgap policy gates.
/// A probe mode this host refuses is reported in <see cref="ProbeAvailability"/> and
/// <see cref="ValidationError"/>; nothing is sent for it.
/// </summary>
public sealed partial class TraceTabViewModel : ObservableObject
{
    public const string IcmpMode = "ICMP";
    public const string RawIcmpMode = "ICMP (raw socket)";
    public const string UdpMode = "UDP/ECMP";
    public const string TcpSynMode = "TCP SYN";
    private const string DefaultTitle = "New trace";
    private const string AllPaths = "All";

    /// <summary>Samples kept per hop; an hour at one cycle a second.</summary>
    private const int HistoryCapacity = 3600;
    private const int SparklinePoints = 30;
    private static readonly TimeSpan MetricsWindow = TimeSpan.FromMinutes(1);

    private readonly IDnsResolver _dns;
    private readonly IAsnResolver _asn;
    private readonly IGeoIpService _geo;
    private readonly IProbeExecutorFactory _executorFactory;
    private readonly ITracerouteEngine _engine;
    private readonly IPlatformElevation _elevation;
    private readonly HealthScoreCalculator _health;
    private readonly ILogger<TraceTabViewModel> _logger;
    private readonly ITimerResolutionService _timerResolution;
    private readonly ISettingsStore _settings;
    private readonly IPathMtuProbeSender _pathMtuSender;
    private readonly IAirgapPolicy _airgap;
    private readonly SynchronizationContext? _ui;

    /// <summary>Serializes UI updates where there is no UI context to post to.</summary>
    private readonly object _applyLock = new();

    /// <summary>Guards the per-session metrics below; cycles complete on pool threads, sometimes at once.</summary>
    private readonly object _metricsLock = new();
    private readonly Dictionary<int, HopMetricsAggregator> _aggregators = new();
    private PathAnalyzer _pathAnalyzer = new();
    private readonly ConcurrentDictionary<string, byte> _enrichmentStarted = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string? Host, string? Asn, string? Location)> _enrichment = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<TracePathRow> _discoveredPaths = new();

    private SingleTargetScheduler? _scheduler;
    private ProbeSessionConfig? _config;
    private CancellationTokenSource? _runCts;
    private bool _pathMtuStarted;

    public TraceTabViewModel(
        IDnsResolver dnsResolver,
        IAsnResolver asnResolver,
        IGeoIpService geoIpService,
        IProbeExecutorFactory executorFactory,
        ITracerouteEngine tracerouteEngine,
        IPlatformElevation elevation,
        HealthScoreCalculator healthScoreCalculator,
        ILogger<TraceTabViewModel> logger,
        ITimerResolutionService timerResolution,
        ISettingsStore settingsStore,
        IPathMtuProbeSender pathMtuProbeSender,
        IAirgapPolicy airgapPolicy)
    {
        _dns = dnsResolver;
        _asn = asnResolver;
        _geo = geoIpService;
        _executorFactory = executorFactory;
        _engine = tracerouteEngine;
        _elevation = elevation;
        _health = healthScoreCalculator;
        _logger = logger;
        _timerResolution = timerResolution;
        _settings = settingsStore;
        _pathMtuSender = pathMtuProbeSender;
        _airgap = airgapPolicy;
        _ui = SynchronizationContext.Current;

        var defaults = settingsStore.Current.ProbeDefaults;
        _selectedProbeMode = ProbeModes.FirstOrDefault(m => string.Equals(m, defaults.Mode, StringComparison.OrdinalIgnoreCase)) ?? IcmpMode;
        _selectedInterval = NearestInterval(defaults.IntervalSeconds);
        _selectedDscp = DscpOptions.Contains(defaults.Dscp) ? defaults.Dscp : DscpOptions[0];
        _probeAvailability = DescribeAvailability(ToProbeMode(_selectedProbeMode));
        _dscpNotice = DescribeDscp();

        string host;
        try { host = Dns.GetHostName(); }
        catch (SocketException) { host = Environment.MachineName; }
        SourceHostname = host;
    }

    // ---- Choices ------------------------------------------------------------------------

    public IReadOnlyList<string> ProbeModes { get; } = [IcmpMode, RawIcmpMode, UdpMode, TcpSynMode];

    public IReadOnlyList<string> Intervals { get; } = ["0.5s", "1s", "2s", "5s", "10s"];

    /// <summary>The DSCP classes by the names the command line's --dscp maps to.</summary>
    public IReadOnlyList<string> DscpOptions { get; } = ["Default (0)", "EF (46)", "AF41 (34)", "AF31 (26)"];

    /// <summary>Path Discovery's counts: up to 4 on a single host, up to all in Multi-Target mode.</summary>
    public IReadOnlyList<string> MaxPathsOptions => MultiTargetMode
        ? ["1", "2", "4", "8", "16", AllPaths]
        : ["1", "2", "4"];

    // ---- State --------------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string _targetInput = "";

    /// <summary>Why the target cannot be traced (malformed, unresolvable, or the mode refused); null when fine.</summary>
    [ObservableProperty] private string? _validationError;

    [ObservableProperty] private string _tabTitle = DefaultTitle;

    [ObservableProperty] private string _selectedProbeMode;

    [ObservableProperty] private string _selectedInterval;

    [ObservableProperty] private string _selectedMaxPaths = "1";

    [ObservableProperty] private string _selectedDscp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxPathsOptions))]
    private bool _multiTargetMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(PauseCommand), nameof(StopCommand))]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    private bool _isPaused;

    /// <summary>Whether the selected mode can send from this host, and if not, why and what to do.</summary>
    [ObservableProperty] private ProbeExecutorAvailability _probeAvailability;

    /// <summary>Whether the chosen DSCP value reaches the wire on the chosen mode; null when nothing needs saying.</summary>
    [ObservableProperty] private string? _dscpNotice;

    [ObservableProperty] private string? _resolvedIp;

    [ObservableProperty] private string _statusText = "Enter a host name or IP address and press Start.";

    /// <summary>0..100 for the latest cycle; null before the first.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HealthText))]
    private double? _healthScore;

    /// <summary>Healthy, Warning or Critical, against the alert settings' health thresholds.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HealthText))]
    private string _healthStatus = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LookupWhoisCommand))]
    private HopRowViewModel? _selectedHop;

    /// <summary>The WHOIS answer for the selected hop's address, once asked for.</summary>
    [ObservableProperty] private string? _whoisText;

    /// <summary>The detail panel's text for <see cref="SelectedHop"/>; null with no selection.</summary>
    [ObservableProperty] private string? _hopDetail;

    /// <summary>Path MTU to the destination in bytes, once measured.</summary>
    [ObservableProperty] private int? _pathMtu;

    /// <summary>The executor the running trace uses.</summary>
    [ObservableProperty] private string _executorName = "";

    /// <summary>The settings the running (or last) trace was started with; null before the first start.</summary>
    public ProbeSessionConfig? Config => _config;

    /// <summary>When the running (or last) trace was started.</summary>
    public DateTimeOffset StartedAt { get; private set; }

    public string SourceHostname { get; }

    public bool IsElevated => _elevation.IsElevated;

    public ObservableCollection<HopRowViewModel> Hops { get; } = [];

    public ObservableCollection<TracePathRow> Paths { get; } = [];

    /// <summary>Route changes of this tab's session.</summary>
    public TimelineEventStore Timeline { get; } = new();

    public bool CanStart => !IsRunning && TryNormalizeTarget(TargetInput, out _, out _);

    public string PauseButtonText => IsPaused ? "Resume" : "Pause";

    public string HealthText => HealthScore is { } score
        ? $"Health {score.ToString("0", CultureInfo.InvariantCulture)}/100 ({HealthStatus})"
        : "Health —";

    // ---- Property reactions --------------------------------------------------------------

    partial void OnTargetInputChanged(string? oldValue, string newValue)
    {
        if (string.IsNullOrWhiteSpace(newValue))
            ValidationError = string.IsNullOrWhiteSpace(oldValue) ? null : "Enter a host name or IP address to trace.";
        else
            ValidationError = TryNormalizeTarget(newValue, out _, out var error) ? null : error;
    }

    partial void OnSelectedProbeModeChanged(string value)
    {
        ProbeAvailability = DescribeAvailability(ToProbeMode(value));
        DscpNotice = DescribeDscp();
    }

    partial void OnSelectedDscpChanged(string value) => DscpNotice = DescribeDscp();

    partial void OnSelectedIntervalChanged(string value)
    {
        // The interval is one of the settings a running scheduler takes without a restart.
        if (_scheduler is { } scheduler && _config is { } config)
        {
            _config = config with { Interval = TimeSpan.FromSeconds(ParseInterval(value)) };
            scheduler.UpdateConfig(_config);
        }
    }

    partial void OnMultiTargetModeChanged(bool value)
    {
        if (!MaxPathsOptions.Contains(SelectedMaxPaths)) SelectedMaxPaths = MaxPathsOptions[^1];
    }

    partial void OnSelectedHopChanged(HopRowViewModel? value)
    {
        HopDetail = value is null ? null : DescribeHop(value);
        WhoisText = null;
    }

    // ---- Commands -----------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        if (IsRunning) return;
        if (!TryNormalizeTarget(TargetInput, out var host, out var error))
        {
            ValidationError = error;
            return;
        }

        ValidationError = null;
        var cts = new CancellationTokenSource();
        _runCts = cts;
        IsRunning = true;
        IsPaused = false;
        StatusText = $"Resolving {host}…";

        try
        {
            var ip = await ResolveAsync(host, cts.Token);
            if (cts.IsCancellationRequested) return;
            if (ip is null)
            {
                EndFailedStart(cts);
                return;
            }
            ResolvedIp = ip;

            var mode = ToProbeMode(SelectedProbeMode);
            IProbeExecutor executor;
            try
            {
                executor = await _executorFactory.CreateAsync(mode, ip, cts.Token);
            }
            catch (ProbeExecutorUnavailableException ex)
            {
                _logger.LogWarning("Trace to {Target} refused: {Reason}", ip, ex.Message);
                ProbeAvailability = ProbeExecutorAvailability.RefusedForTarget(ex, ip);
                ValidationError = ProbeAvailability.Disclosure;
                EndFailedStart(cts);
                return;
            }
            if (cts.IsCancellationRequested) return;

            ResetSession();
            ExecutorName = executor.GetType().Name;
            var config = new ProbeSessionConfig
            {
                Target = host,
                ResolvedIp = ip,
                Mode = mode == ProbeMode.RawSocket ? ProbeMode.Icmp : mode,
                DscpValue = ParseDscp(SelectedDscp),
                Interval = TimeSpan.FromSeconds(ParseInterval(SelectedInterval)),
                Timeout = TimeSpan.FromSeconds(Math.Max(0.2, _settings.Current.ProbeDefaults.TimeoutSeconds)),
                MaxHops = Math.Max(1, _settings.Current.ProbeDefaults.MaxHops),
                PayloadSize = Math.Max(0, _settings.Current.ProbeDefaults.PayloadSize),
            };
            _config = config;
            StartedAt = DateTimeOffset.UtcNow;

            var scheduler = new SingleTargetScheduler(_engine, executor, config, _logger, _timerResolution);
            scheduler.TracerouteCycleCompleted += OnCycleCompleted;
            scheduler.ProbeRefused += OnProbeRefused;
            _scheduler = scheduler;
            await scheduler.StartAsync();

            if (TabTitle == DefaultTitle) TabTitle = host;
            StatusText = $"Tracing {host} ({ip}) from {SourceHostname} with {ExecutorName}";
            _logger.LogInformation("Trace tab started: {Target} ({Ip}) mode={Mode} executor={Executor}", host, ip, SelectedProbeMode, ExecutorName);

            if (MultiTargetMode && ParseMaxPaths(SelectedMaxPaths) is > 1 and var paths)
                _ = DiscoverPathsAsync(executor, config, paths, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Stopped while starting: Stop has already reset the state.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Trace to {Target} could not start", host);
            ValidationError = $"The trace could not start: {ex.Message}";
            EndFailedStart(cts);
        }
    }

    private bool CanPauseOrStop() => IsRunning;

    /// <summary>Pauses a running trace, or resumes a paused one.</summary>
    [RelayCommand(CanExecute = nameof(CanPauseOrStop))]
    private async Task PauseAsync()
    {
        if (_scheduler is not { } scheduler) return;
        if (IsPaused)
        {
            IsPaused = false;
            StatusText = $"Tracing {_config?.Target} ({ResolvedIp})";
            await scheduler.ResumeAsync();
        }
        else
        {
            IsPaused = true;
            StatusText = $"Paused {_config?.Target}";
            await scheduler.PauseAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanPauseOrStop))]
    private async Task StopAsync()
    {
        var cts = _runCts;
        _runCts = null;
        var scheduler = _scheduler;
        _scheduler = null;
        IsRunning = false;
        IsPaused = false;
        StatusText = "Stopped.";
        cts?.Cancel();

        if (scheduler is not null)
        {
            scheduler.TracerouteCycleCompleted -= OnCycleCompleted;
            scheduler.ProbeRefused -= OnProbeRefused;
            try
            {
                await scheduler.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Stopping the trace scheduler threw");
            }
        }
        cts?.Dispose();
    }

    private bool CanLookupWhois() => SelectedHop?.IpAddress is not null;

    /// <summary>WHOIS for the selected hop's address; the client refuses while airgap forbids enrichment.</summary>
    [RelayCommand(CanExecute = nameof(CanLookupWhois))]
    private async Task LookupWhoisAsync(CancellationToken ct)
    {
        if (SelectedHop?.IpAddress is not { } ip) return;
        WhoisText = $"Looking up {ip}…";
        try
        {
            WhoisText = await new WhoisClient(_airgap, _logger).LookupAsync(ip, ct);
        }
        catch (WhoisAirgapBlockedException)
        {
            WhoisText = "WHOIS is off while airgap mode forbids external lookups.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            WhoisText = $"WHOIS for {ip} failed: {ex.Message}";
        }
    }

    // ---- Running ------------------------------------------------------------------------

    private void EndFailedStart(CancellationTokenSource cts)
    {
        if (!ReferenceEquals(_runCts, cts)) return;
        _runCts = null;
        cts.Dispose();
        IsRunning = false;
        StatusText = ValidationError ?? "The trace did not start.";
    }

    /// <summary>The address to trace: the literal itself, or the name's first address (IPv4 preferred).</summary>
    private async Task<string?> ResolveAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal)) return literal.ToString();

        var entry = await _dns.ResolveAddressesAsync(host, AddressFamily.Unspecified, ct);
        if (!entry.HasAddresses)
        {
            ValidationError = entry.DescribeFailure() ?? $"'{host}' did not resolve to an address.";
            return null;
        }
        var address = entry.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? entry.Addresses[0];
        if (ProbeTargetPolicy.Screen(address) is var refusal && refusal != ProbeTargetRefusal.None)
        {
            ValidationError = $"'{host}' resolves to {address}, which TelvoMex does not probe ({refusal}).";
            return null;
        }
        return address.ToString();
    }

    private void ResetSession()
    {
        lock (_metricsLock)
        {
            _aggregators.Clear();
            _pathAnalyzer = new PathAnalyzer(logger: _logger);
            _pathAnalyzer.PathChanged += OnPathChanged;
            _discoveredPaths.Clear();
            _pathMtuStarted = false;
        }
        Hops.Clear();
        Paths.Clear();
        Timeline.Clear();
        SelectedHop = null;
        HealthScore = null;
        HealthStatus = "";
        PathMtu = null;
    }

    private void OnProbeRefused(object? sender, ProbeExecutorUnavailableException ex)
    {
        if (!ReferenceEquals(sender, _scheduler)) return;
        var target = _config?.ResolvedIp ?? "";
        Post(() =>
        {
            ProbeAvailability = ProbeExecutorAvailability.RefusedForTarget(ex, target);
            StatusText = ProbeAvailability.Disclosure;
        });
    }

    private void OnPathChanged(object? sender, (PathIdentity OldPath, PathIdentity NewPath) change)
    {
        Timeline.Add(new TimelineEvent(
            DateTimeOffset.UtcNow,
            TimelineEventType.PathChanged,
            $"Route changed from path {change.OldPath.PathId} to path {change.NewPath.PathId}",
            AlertSeverity.Warning));
    }

    /// <summary>One completed cycle: fold it into the per-TTL metrics, then refresh the rows.</summary>
    private void OnCycleCompleted(object? sender, TracerouteResult result)
    {
        if (!ReferenceEquals(sender, _scheduler)) return;

        var rows = new List<(HopMetricsSnapshot Snapshot, IReadOnlyList<double?> Sparkline)>();
        List<TracePathRow> paths;
        double score;
        lock (_metricsLock)
        {
            for (var i = 0; i < result.Hops.Count; i++)
            {
                var probe = result.Hops[i];
                var ttl = probe.Ttl > 0 ? probe.Ttl : i + 1;
                if (!_aggregators.TryGetValue(ttl, out var aggregator))
                {
                    aggregator = new HopMetricsAggregator(ttl, HistoryCapacity, _logger);
                    _aggregators[ttl] = aggregator;
                }
                aggregator.Record(probe, probe.Timestamp == default ? DateTimeOffset.UtcNow : probe.Timestamp);
            }
            _pathAnalyzer.ProcessResult(result);

            var ordered = Enumerable.Range(1, result.HopCount)
                .Select(ttl => _aggregators.GetValueOrDefault(ttl)!)
                .ToList();
            var snapshots = HopMetricsAggregator.ComputeCycleSnapshots(ordered, MetricsWindow)
                .Where(s => s is not null)
                .ToList();
            foreach (var snapshot in snapshots)
                rows.Add((snapshot, _aggregators[snapshot.Ttl].GetRecentRttValues(SparklinePoints)));

            score = _health.ComputeTraceScore(snapshots, result.HopCount, result.ReachedDestination);
            paths = _pathAnalyzer.Paths
                .Select(p => new TracePathRow(p.PathId, string.Join(" → ", p.HopSequence.Select(h => h ?? "*")), p.IsActive, "trace"))
                .Concat(_discoveredPaths)
                .ToList();

            if (result.ReachedDestination && !_pathMtuStarted && _runCts is { } cts)
            {
                _pathMtuStarted = true;
                _ = MeasurePathMtuAsync(result.TargetIp, cts.Token);
            }
        }

        foreach (var (snapshot, _) in rows)
            if (snapshot.IpAddress is { } ip) StartEnrichment(ip);

        var reached = result.ReachedDestination;
        var hopCount = result.HopCount;
        Post(() => ApplyCycle(sender, rows, paths, score, reached, hopCount));
    }

    private void ApplyCycle(object? sender, List<(HopMetricsSnapshot Snapshot, IReadOnlyList<double?> Sparkline)> rows,
        List<TracePathRow> paths, double score, bool reached, int hopCount)
    {
        if (!ReferenceEquals(sender, _scheduler)) return;

        foreach (var (snapshot, sparkline) in rows)
        {
            var row = Hops.FirstOrDefault(h => h.Ttl == snapshot.Ttl);
            if (row is null)
            {
                row = new HopRowViewModel { Ttl = snapshot.Ttl };
                var index = 0;
                while (index < Hops.Count && Hops[index].Ttl < snapshot.Ttl) index++;
                Hops.Insert(index, row);
            }
            row.IpAddress = snapshot.IpAddress;
            row.LastRttMs = snapshot.LastRttMs ?? 0;
            row.AvgRttMs = snapshot.AvgRttMs ?? 0;
            row.MinRttMs = snapshot.MinRttMs ?? 0;
            row.MaxRttMs = snapshot.MaxRttMs ?? 0;
            row.JitterMs = snapshot.JitterMs ?? 0;
            row.DeltaLatencyMs = snapshot.DeltaLatencyMs ?? 0;
            row.WindowLossPercent = snapshot.WindowLossPercent;
            row.NodeLossPercent = snapshot.NodeLossPercent;
            row.LinkLossPercent = snapshot.LinkLossPercent;
            row.TotalSent = snapshot.TotalSent;
            row.TotalReceived = snapshot.TotalReceived;
            row.SparklineValues = sparkline;
            row.ContributingResponders = snapshot.ContributingResponders;
            ApplyEnrichment(row);
        }

        // A destination reached sooner than before leaves the rows past it stale.
        if (reached)
        {
            for (var i = Hops.Count - 1; i >= 0; i--)
                if (Hops[i].Ttl > hopCount) Hops.RemoveAt(i);
        }

        Paths.Clear();
        foreach (var path in paths) Paths.Add(path);

        HealthScore = score;
        var thresholds = _settings.Current.AlertThresholds;
        HealthStatus = score >= thresholds.HealthWarningThreshold ? "Healthy"
            : score >= thresholds.HealthCriticalThreshold ? "Warning"
            : "Critical";

        if (SelectedHop is { } selected && Hops.Contains(selected)) HopDetail = DescribeHop(selected);
    }

    /// <summary>Names, AS and location of a responder, looked up once per address.</summary>
    private void StartEnrichment(string ip)
    {
        if (!_enrichmentStarted.TryAdd(ip, 0)) return;
        _ = Task.Run(async () =>
        {
            string? host = null, asn = null, location = null;
            try
            {
                if (_airgap.AllowInAppDns)
                    host = await _dns.ResolveReverseAsync(ip);
                if (await _asn.ResolveAsync(ip) is { } asnResult)
                    asn = AsnLabel.Format(asnResult.Asn, asnResult.AsName);
                if (await _geo.LookupAsync(ip) is { } geo)
                    location = string.Join(", ", new[] { geo.City, geo.Country }.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Lookups for hop {Ip} failed", ip);
            }
            _enrichment[ip] = (host, asn, string.IsNullOrEmpty(location) ? null : location);
            Post(() =>
            {
                foreach (var row in Hops.Where(h => string.Equals(h.IpAddress, ip, StringComparison.OrdinalIgnoreCase)))
                    ApplyEnrichment(row);
                if (SelectedHop is { } selected) HopDetail = DescribeHop(selected);
            });
        });
    }

    private void ApplyEnrichment(HopRowViewModel row)
    {
        if (row.IpAddress is null) return;
        if (!_enrichment.TryGetValue(row.IpAddress, out var info))
        {
            row.HostName ??= row.IpAddress;
            return;
        }
        row.HostName = info.Host ?? row.IpAddress;
        row.AsnDisplay = info.Asn;
        row.Location = info.Location;
    }

    private async Task MeasurePathMtuAsync(string targetIp, CancellationToken ct)
    {
        try
        {
            var ceiling = PathMtuSearchPolicy.ClampCeiling(_settings.Current.ProbeDefaults.PathMtuSearchCeiling);
            var mtu = await new PathMtuProber(_logger, _pathMtuSender).DiscoverMtuAsync(targetIp, ceiling, ct);
            Post(() => PathMtu = mtu);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Path MTU to {Target} could not be measured", targetIp);
        }
    }

    /// <summary>Path Discovery: ECMP enumeration over varied source ports, capped at the chosen count.</summary>
    private async Task DiscoverPathsAsync(IProbeExecutor executor, ProbeSessionConfig config, int maxPaths, CancellationToken ct)
    {
        try
        {
            var cycles = maxPaths >= 16 ? 32 : Math.Max(4, maxPaths * 2);
            var result = await new EcmpEnumerator().EnumerateAsync(_engine, executor, config, new PathAnalyzer(), cycles, ct: ct);
            var found = result.DiscoveredPaths.Take(maxPaths)
                .Select(p => new TracePathRow(p.PathId, string.Join(" → ", p.HopSequence.Select(h => h ?? "*")), false, "discovery"))
                .ToList();
            lock (_metricsLock)
            {
                _discoveredPaths.Clear();
                _discoveredPaths.AddRange(found);
            }
            Post(() =>
            {
                foreach (var path in found) Paths.Add(path);
                StatusText = $"Path Discovery found {result.UniquePathsFound} path(s) in {result.CyclesRun} cycles";
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Path Discovery to {Target} failed", config.ResolvedIp);
        }
    }

    private void Post(Action action)
    {
        if (_ui is null)
        {
            lock (_applyLock) action();
        }
        else
        {
            _ui.Post(_ => action(), null);
        }
    }

    // ---- Describing -----------------------------------------------------------------------

    private ProbeExecutorAvailability DescribeAvailability(ProbeMode mode)
    {
        try
        {
            return _executorFactory.DescribeAvailability(mode);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Availability of {Mode} could not be described", mode);
            return ProbeExecutorAvailability.NotMeasured(mode);
        }
    }

    private string? DescribeDscp()
    {
        var dscp = ParseDscp(SelectedDscp);
        var mode = ToProbeMode(SelectedProbeMode);
        var support = _executorFactory.DescribeDscpSupport(mode, dscp);
        var pending = _executorFactory.DescribeDscpSupportIfRawTracerouteWereUsable(mode, dscp);
        return DscpWirePolicy.Disclose(dscp, support, elevatedSupport: null, pendingMeasurementSupport: pending);
    }

    private string DescribeHop(HopRowViewModel row)
    {
        var text = new StringBuilder();
        text.Append("Hop ").Append(row.Ttl).Append(": ").Append(row.AddressText);
        if (row.HostName is { } name && name != row.IpAddress) text.Append(" (").Append(name).Append(')');
        text.AppendLine();
        if (row.AsnDisplay is not null) text.Append("AS: ").AppendLine(row.AsnDisplay);
        if (row.Location is not null) text.Append("Location: ").AppendLine(row.Location);
        text.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"RTT last {row.LastRttText} ms, avg {row.AvgRttText} ms, min {row.MinRttMs:0.0} ms, max {row.MaxRttMs:0.0} ms, jitter {row.JitterMs:0.0} ms"));
        text.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Loss {row.WindowLossPercent:0.#}% over the last minute (sent {row.TotalSent}, received {row.TotalReceived})"));
        if (row.NodeLossPercent is { } node || row.LinkLossPercent is not null)
            text.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"Attributed loss: node {row.NodeLossPercent:0.#}%, link {row.LinkLossPercent:0.#}%"));
        if (row.ContributingResponders.Count > 1)
            text.Append("Load-balanced responders: ").AppendLine(string.Join(", ", row.ContributingResponders));
        return text.ToString().TrimEnd();
    }

    // ---- Parsing --------------------------------------------------------------------------

    /// <summary>
    /// The host to trace from what was typed: an IP literal, a host name, or the host of an
    /// http(s) URL. A literal TelvoMex never probes (broadcast, multicast...) is refused here.
    /// </summary>
    internal static bool TryNormalizeTarget(string? input, out string host, out string? error)
    {
        host = "";
        error = null;
        var text = input?.Trim() ?? "";
        if (text.Length == 0)
        {
            error = "Enter a host name or IP address to trace.";
            return false;
        }

        if (text.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                error = $"'{text}' is not a URL TelvoMex can read a host from.";
                return false;
            }
            text = uri.Host;
        }
        if (text.StartsWith('[') && text.EndsWith(']')) text = text[1..^1];

        if (IPAddress.TryParse(text, out var address))
        {
            var refusal = ProbeTargetPolicy.Screen(address);
            if (refusal != ProbeTargetRefusal.None)
            {
                error = $"{address} is not a destination TelvoMex will probe ({refusal}).";
                return false;
            }
            host = address.ToString();
            return true;
        }

        // Digits and dots only, yet not an address: a mistyped IPv4 literal, not a name.
        if (text.All(c => char.IsDigit(c) || c == '.') || Uri.CheckHostName(text) != UriHostNameType.Dns)
        {
            error = $"'{text}' is not a valid IP address or host name.";
            return false;
        }

        host = text.TrimEnd('.');
        return true;
    }

    internal static ProbeMode ToProbeMode(string? label) => label switch
    {
        RawIcmpMode => ProbeMode.RawSocket,
        UdpMode => ProbeMode.Udp,
        TcpSynMode => ProbeMode.TcpSyn,
        _ => ProbeMode.Icmp,
    };

    /// <summary>The number in a "Name (n)" DSCP label; 0 when there is none.</summary>
    internal static int ParseDscp(string? label)
    {
        if (label is null) return 0;
        var open = label.LastIndexOf('(');
        var close = label.LastIndexOf(')');
        return open >= 0 && close > open
            && int.TryParse(label.AsSpan(open + 1, close - open - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && value is >= 0 and <= 63
                ? value
                : 0;
    }

    /// <summary>Seconds in an interval label such as "0.5s"; 1 when it does not read.</summary>
    internal static double ParseInterval(string? label) =>
        label is not null
        && double.TryParse(label.TrimEnd('s', 'S'), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
        && seconds > 0
            ? seconds
            : 1;

    /// <summary>The path count of a Path Discovery label; "All" is the largest the picker offers.</summary>
    internal static int ParseMaxPaths(string? label) =>
        string.Equals(label, AllPaths, StringComparison.OrdinalIgnoreCase) ? 16
        : int.TryParse(label, NumberStyles.Integer, CultureInfo.InvariantCulture, out var paths) && paths > 0 ? paths
        : 1;

    private string NearestInterval(double seconds) =>
        Intervals.OrderBy(label => Math.Abs(ParseInterval(label) - seconds)).First();
}
