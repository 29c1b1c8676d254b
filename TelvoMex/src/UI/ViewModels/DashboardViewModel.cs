using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The Monitor-mode Dashboard: a list of targets, each probed on its own loop in its own
/// <see cref="MonitorProbeMode"/>, folded into a health verdict by <see cref="MonitorHealthPolicy"/>
/// and watched for threshold breaches by the <see cref="AlertEngine"/>. The list is kept under the
/// caps and duplicate rule of <see cref="TargetManager"/>, and can be saved as a preset, exported
/// to CSV and imported back.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>The CSV header the export writes and the import reads.</summary>
    public const string CsvHeader = "target,label,group,probe_mode";

    /// <summary>How many newest samples the health fold and the loss percentage look at.</summary>
    public const int WindowSamples = 20;

    /// <summary>How many samples a row keeps; older ones are dropped.</summary>
    private const int HistoryCapacity = 120;

    /// <summary>The NTP port, RFC 5905.</summary>
    private const int NtpPort = 123;

    private readonly ILogger<DashboardViewModel> _logger;
    private readonly IDnsResolver _dns;
    private readonly IAirgapPolicy _airgap;
    private readonly IHostPinger _pinger;
    private readonly IDnsServerProber _dnsProber;
    private readonly IArpProber? _arpProber;
    private readonly IPathMtuProbeSender _mtuSender;
    private readonly ISettingsStore? _settings;
    private readonly AlertEngine _alerts;
    private readonly TargetManager _targetManager;
    private readonly DashboardPresetStore _presets;
    private readonly Dictionary<DashboardRowViewModel, CancellationTokenSource> _loops = [];
    private bool _syncingManager;

    public DashboardViewModel(
        ILogger<DashboardViewModel> logger,
        IDnsResolver dns,
        IAirgapPolicy airgap,
        IHostPinger? pinger = null,
        IDnsServerProber? dnsProber = null,
        IArpProber? arpProber = null,
        IPathMtuProbeSender? mtuSender = null,
        ISettingsStore? settings = null,
        AlertEngine? alertEngine = null,
        IPlatformSystem? platform = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
        _airgap = airgap ?? throw new ArgumentNullException(nameof(airgap));
        _pinger = pinger ?? new SystemHostPinger();
        _dnsProber = dnsProber ?? new UdpDnsServerProber(airgap);
        _arpProber = arpProber;
        _mtuSender = mtuSender ?? new SystemPathMtuProbeSender();
        _settings = settings;
        _alerts = alertEngine ?? new AlertEngine(DefaultThresholds(settings), logger);
        _alerts.AlertRaised += OnAlertRaised;

        _targetManager = new TargetManager(NullLogger<TargetManager>.Instance, _pinger);
        if (settings is not null)
        {
            _targetManager.MaxTotalTargets = settings.Current.Dashboard.MaxTotalTargets;
            settings.Changed += (_, s) => _targetManager.MaxTotalTargets = s.Dashboard.MaxTotalTargets;
        }

        var settingsDir = platform?.GetSettingsDirectoryPath()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelvoMex");
        _presets = new DashboardPresetStore(Path.Combine(settingsDir, "Presets"), NullLogger<DashboardPresetStore>.Instance);

        ProbeModeChoices = new(MonitorProbeChoices.Build(settings?.Current.Dashboard.CustomTcpPorts));
        Targets.CollectionChanged += OnTargetsChanged;
        RefreshPresetNames();
    }

    // ---- State ----------------------------------------------------------------------------

    /// <summary>The monitored rows, in display order.</summary>
    public ObservableCollection<DashboardRowViewModel> Targets { get; } = [];

    /// <summary>The alerts raised while monitoring, newest first.</summary>
    public ObservableCollection<string> Alerts { get; } = [];

    /// <summary>The probe modes offered for a new target, and any other one it was given (e.g. <c>--port 2222</c>).</summary>
    public ObservableCollection<string> ProbeModeChoices { get; }

    /// <summary>The stored preset names.</summary>
    public ObservableCollection<string> PresetNames { get; } = [];

    /// <summary>The interval choices, seconds.</summary>
    public IReadOnlyList<int> ProbeIntervalChoices { get; } = [1, 2, 3, 5, 10, 15, 30, 60];

    /// <summary>What the operator typed: one host, address or CIDR, or several separated by commas.</summary>
    [ObservableProperty] private string _newTargetInput = "";

    [ObservableProperty] private string _newTargetLabel = "";

    [ObservableProperty] private string _newTargetGroup = "";

    /// <summary>The probe spelling a new target is added with.</summary>
    [ObservableProperty] private string _newTargetProbeMode = MonitorProbeMode.Icmp.Canonical;

    /// <summary>Why the last add or import was refused, or null.</summary>
    [ObservableProperty] private string? _addTargetError;

    /// <summary>Start a row's probing as soon as it is added.</summary>
    [ObservableProperty] private bool _autoStartOnAdd = true;

    /// <summary>Seconds between two probes of one row.</summary>
    [ObservableProperty] private int _probeIntervalSeconds = 2;

    /// <summary>How long one probe waits for its answer, ms.</summary>
    [ObservableProperty] private int _probeTimeoutMs = SubnetScanPolicy.ProbeTimeoutMs;

    /// <summary>Whether any row's probe loop runs.</summary>
    [ObservableProperty] private bool _isProbing;

    /// <summary>Whether a subnet sweep of the add flow runs.</summary>
    [ObservableProperty] private bool _isScanning;

    /// <summary>The name typed for a preset to save, and the one last loaded.</summary>
    [ObservableProperty] private string _presetName = "";

    /// <summary>The preset the list came from, or null; carried into the session snapshot.</summary>
    [ObservableProperty] private string? _activePresetName;

    /// <summary>Whether the rows are in the operator's own order.</summary>
    [ObservableProperty] private bool _manualOrder;

    /// <summary>One line about the last list operation.</summary>
    [ObservableProperty] private string _statusText = "";

    /// <summary>Rows whose health is <see cref="DashboardRowViewModel.HealthyText"/>.</summary>
    public int HealthyCount => Targets.Count(t => t.HealthStatus == DashboardRowViewModel.HealthyText);

    /// <summary>Rows whose health is Down.</summary>
    public int DownCount => Targets.Count(t => t.HealthStatus == nameof(HealthStatus.Down));

    /// <summary>The header summary.</summary>
    public string SummaryText =>
        $"{Targets.Count} target(s), {HealthyCount} healthy, {DownCount} down";

    /// <summary>Supplied by the view: asks the operator for a CSV file to import; null when cancelled.</summary>
    public Func<Task<string?>>? RequestImportFilePath { get; set; }

    /// <summary>Supplied by the view: asks the operator where to write the CSV; null when cancelled.</summary>
    public Func<Task<string?>>? RequestExportFilePath { get; set; }

    /// <summary>The rows as a session section, with the active preset name.</summary>
    public DashboardSessionData ToSessionData() => new()
    {
        PresetName = ActivePresetName,
        ManualOrder = ManualOrder,
        Targets = [.. Targets.ToArray().Select(r => r.ToEntry())],
    };

    // ---- Adding targets -------------------------------------------------------------------

    /// <summary>A probe mode set from elsewhere joins the choices, so the probe box keeps it.</summary>
    partial void OnNewTargetProbeModeChanged(string value)
    {
        if (MonitorProbeMode.Parse(value).IsHonoured && !ProbeModeChoices.Contains(value)) ProbeModeChoices.Add(value);
    }

    /// <summary>
    /// Adds one target handed over from elsewhere (another page, <c>--monitor</c>), in the
    /// new-target probe mode; a refusal lands in <see cref="AddTargetError"/>.
    /// </summary>
    public void AddTargetFromExternal(string target)
    {
        AddTargetError = null;
        var refusal = TryAddRow(target, "", "", NewTargetProbeMode, TargetMode.Ping, out _);
        if (refusal is not null) AddTargetError = refusal;
    }

    /// <summary>Adds what <see cref="NewTargetInput"/> names: hosts, addresses, and CIDR blocks.</summary>
    [RelayCommand]
    private async Task ConfirmAddTargetAsync()
    {
        AddTargetError = null;
        var tokens = (NewTargetInput ?? "").Split([',', ';', ' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            AddTargetError = "Type a host name, an IP address or a subnet (CIDR).";
            return;
        }

        var probe = MonitorProbeMode.Parse(NewTargetProbeMode);
        if (!probe.IsHonoured)
        {
            AddTargetError = probe.Refusal;
            return;
        }

        var errors = new List<string>();
        var added = 0;
        foreach (var token in tokens)
        {
            if (token.Contains('/'))
            {
                var (count, error) = await AddSubnetAsync(token, probe.Mode.Canonical).ConfigureAwait(true);
                added += count;
                if (error is not null) errors.Add(error);
                continue;
            }

            var refusal = TryAddRow(token, tokens.Length == 1 ? NewTargetLabel.Trim() : "", NewTargetGroup.Trim(),
                probe.Mode.Canonical, TargetMode.Ping, out _);
            if (refusal is null) added++;
            else errors.Add(refusal);
        }

        if (errors.Count > 0) AddTargetError = string.Join(" ", errors);
        if (added > 0)
        {
            NewTargetInput = "";
            NewTargetLabel = "";
        }
        StatusText = $"Added {added} target(s).";
    }

    /// <summary>
    /// A CIDR block: /24 and narrower add every host address; wider blocks (down to
    /// <see cref="SubnetScanPolicy.MinPrefixLength"/>) are swept first and add the responders.
    /// </summary>
    private async Task<(int Added, string? Error)> AddSubnetAsync(string cidr, string probeMode)
    {
        if (!SubnetScanPolicy.TryParse(cidr, out var network, out var prefix, out var parseError))
            return (0, parseError ?? $"'{cidr}' is not a subnet.");

        var skip = _settings?.Current.Dashboard.SkipDirectedBroadcastAddresses ?? SubnetScanPolicy.DefaultSkipDirectedBroadcasts;
        IEnumerable<string> hosts;
        if (SubnetScanPolicy.RequiresLiveHostScan(prefix))
        {
            IsScanning = true;
            StatusText = $"Sweeping {SubnetScanPolicy.Format(network, prefix)} — {SubnetScanPolicy.DescribeWorstCaseDuration(SubnetScanPolicy.ProbeTargetCount(prefix, skip))} at most…";
            try
            {
                var known = Targets.Select(t => t.Target).ToHashSet(StringComparer.Ordinal);
                hosts = await _targetManager.ScanSubnetAsync(
                    cidr,
                    maxResponders: Math.Max(0, _targetManager.MaxTotalTargets - _targetManager.Count),
                    alreadyKnown: known,
                    skipDirectedBroadcasts: skip).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
            {
                return (0, ex.Message);
            }
            finally
            {
                IsScanning = false;
            }
        }
        else
        {
            hosts = SubnetScanPolicy.EnumerateHosts(network, prefix, skip).Select(a => a.ToString()).ToList();
        }

        var added = 0;
        string? firstError = null;
        foreach (var host in hosts)
        {
            if (Targets.Any(t => t.Target == host)) continue;
            var refusal = TryAddRow(host, "", NewTargetGroup.Trim(), probeMode, TargetMode.Ping, out _);
            if (refusal is null) added++;
            else
            {
                firstError ??= refusal;
                // A full dashboard refuses every further host the same way.
                if (_targetManager.Count >= _targetManager.MaxTotalTargets) break;
            }
        }

        return (added, firstError);
    }

    /// <summary>
    /// Checks one target and adds its row; returns the refusal, or null when the row was added.
    /// </summary>
    private string? TryAddRow(string target, string label, string group, string probeMode, TargetMode mode,
        out DashboardRowViewModel? row)
    {
        row = null;
        var text = (target ?? "").Trim();
        if (text.Length == 0) return "A target is required.";
        if (!IPAddress.TryParse(text, out _) && Uri.CheckHostName(text) == UriHostNameType.Unknown)
            return $"'{text}' is not a host name or an IP address.";

        var probe = MonitorProbeMode.Parse(probeMode);
        if (!probe.IsHonoured) return $"{text}: {probe.Refusal}";

        try
        {
            _syncingManager = true;
            _targetManager.AddTarget(new DashboardTarget { Target = text, Mode = mode });
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
        finally
        {
            _syncingManager = false;
        }

        row = new DashboardRowViewModel
        {
            Target = text,
            Label = label ?? "",
            Group = group ?? "",
            ProbeMode = probe.Mode.Canonical,
            TargetMode = mode,
        };

        _syncingManager = true;
        try { Targets.Add(row); }
        finally { _syncingManager = false; }

        if (AutoStartOnAdd) StartRow(row);
        return null;
    }

    /// <summary>Keeps <see cref="TargetManager"/> in step with rows added or removed on the collection itself.</summary>
    private void OnTargetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            _targetManager.Clear();
            foreach (var row in _loops.Keys.ToList()) StopRow(row);
        }

        if (e.OldItems is not null)
        {
            foreach (DashboardRowViewModel row in e.OldItems)
            {
                row.PropertyChanged -= OnRowPropertyChanged;
                StopRow(row);
                if (!Targets.Any(t => t.Target == row.Target)) _targetManager.RemoveTarget(row.Target);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (DashboardRowViewModel row in e.NewItems)
            {
                row.PropertyChanged += OnRowPropertyChanged;
                if (_syncingManager) continue;
                try
                {
                    _targetManager.AddTarget(new DashboardTarget { Target = row.Target, Mode = row.TargetMode });
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug("Row {Target} added without the target manager: {Reason}", row.Target, ex.Message);
                }
            }
        }

        RaiseCounts();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DashboardRowViewModel.HealthStatus)) RaiseCounts();
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(HealthyCount));
        OnPropertyChanged(nameof(DownCount));
        OnPropertyChanged(nameof(SummaryText));
    }

    // ---- Start / stop / remove ------------------------------------------------------------

    [RelayCommand]
    private void StartAll()
    {
        foreach (var row in Targets.ToArray()) StartRow(row);
        StatusText = $"Monitoring {Targets.Count} target(s) every {ProbeIntervalSeconds}s.";
    }

    [RelayCommand]
    private void StopAll()
    {
        foreach (var row in _loops.Keys.ToList()) StopRow(row);
        IsProbing = false;
        StatusText = "Monitoring stopped.";
    }

    [RelayCommand]
    private void RemoveAll()
    {
        foreach (var row in _loops.Keys.ToList()) StopRow(row);
        IsProbing = false;
        // Row by row rather than Clear, so each row's handlers are let go of as it leaves.
        for (var i = Targets.Count - 1; i >= 0; i--) Targets.RemoveAt(i);
        ActivePresetName = null;
        StatusText = "All targets removed.";
    }

    /// <summary>Removes one row (the row's own remove button).</summary>
    [RelayCommand]
    private void RemoveTarget(DashboardRowViewModel? row)
    {
        if (row is null) return;
        StopRow(row);
        Targets.Remove(row);
    }

    private void StartRow(DashboardRowViewModel row)
    {
        if (_loops.ContainsKey(row)) return;
        var cts = new CancellationTokenSource();
        _loops[row] = cts;
        row.IsRunning = true;
        row.State = "Running";
        IsProbing = true;
        _ = RunRowAsync(row, cts.Token);
    }

    private void StopRow(DashboardRowViewModel row)
    {
        if (_loops.Remove(row, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
        row.IsRunning = false;
        if (row.State is "Running" or "Up" or "Lost" or "Down") row.State = "Stopped";
        if (_loops.Count == 0) IsProbing = false;
    }

    /// <summary>
    /// One row's probe loop: resolve once, find the path MTU once, then probe every interval until
    /// stopped. Continuations return to the caller's context, so in the app the row is updated on
    /// the UI thread.
    /// </summary>
    private async Task RunRowAsync(DashboardRowViewModel row, CancellationToken ct)
    {
        try
        {
            var probe = MonitorProbeMode.Parse(row.ProbeMode);
            if (!probe.IsHonoured)
            {
                row.State = "Refused";
                row.Detail = probe.Refusal;
                return;
            }

            var address = await ResolveAsync(row, ct);
            if (address is null) return;

            if (ProbeTargetPolicy.IsNeverAProbeTarget(address))
            {
                row.State = "Refused";
                row.Detail = $"{address} is not an address TelvoMex will probe.";
                return;
            }

            // Once per row: a restart keeps the MTU already found.
            if (!int.TryParse(row.PathMtu, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                _ = DiscoverPathMtuAsync(row, address, ct);

            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                var rtt = await ProbeOnceAsync(row, probe.Mode, address, ct);
                if (ct.IsCancellationRequested) break;
                Record(row, rtt);

                var remaining = TimeSpan.FromSeconds(Math.Max(1, ProbeIntervalSeconds)) - Stopwatch.GetElapsedTime(started);
                if (remaining > TimeSpan.Zero) await Task.Delay(remaining, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard probe loop for {Target} failed", row.Target);
            row.State = "Error";
            row.Detail = ex.Message;
        }
    }

    private async Task<IPAddress?> ResolveAsync(DashboardRowViewModel row, CancellationToken ct)
    {
        if (IPAddress.TryParse(row.Target, out var literal)) return literal;

        var entry = await _dns.ResolveAddressesAsync(row.Target, AddressFamily.InterNetwork, ct);
        if (entry.Status == DnsLookupStatus.Resolved && entry.Addresses.Count > 0) return entry.Addresses[0];

        row.State = "Unresolved";
        row.Detail = entry.FailureMessage ?? $"{row.Target} did not resolve ({entry.Status}).";
        return null;
    }

    /// <summary>One probe in the row's mode; the round trip in ms, or null when nothing answered.</summary>
    private async Task<double?> ProbeOnceAsync(DashboardRowViewModel row, MonitorProbeMode mode, IPAddress address, CancellationToken ct)
    {
        var timeout = Math.Max(100, ProbeTimeoutMs);
        var started = Stopwatch.GetTimestamp();
        switch (mode.Kind)
        {
            case MonitorProbeKind.Icmp:
                return await _pinger.IsAliveAsync(address, timeout, ct)
                    ? Stopwatch.GetElapsedTime(started).TotalMilliseconds
                    : null;

            case MonitorProbeKind.Tcp:
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var client = new TcpClient(address.AddressFamily))
                {
                    deadline.CancelAfter(timeout);
                    try
                    {
                        await client.ConnectAsync(address, mode.TcpPort!.Value, deadline.Token);
                        return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        row.Detail = $"no answer on TCP {mode.TcpPort} within {timeout} ms";
                        return null;
                    }
                    catch (SocketException ex)
                    {
                        row.Detail = $"TCP {mode.TcpPort}: {ex.SocketErrorCode}";
                        return null;
                    }
                }

            case MonitorProbeKind.Arp:
                if (_arpProber is null)
                {
                    row.Detail = "ARP probing is not available on this platform.";
                    return null;
                }
                var arp = await _arpProber.ResolveAsync(address.ToString(), ct);
                row.Detail = arp.Outcome == ArpProbeOutcome.Resolved ? arp.MacAddress ?? "" : arp.Reason ?? arp.Outcome.ToString();
                return arp.Outcome == ArpProbeOutcome.Resolved ? Stopwatch.GetElapsedTime(started).TotalMilliseconds : null;

            case MonitorProbeKind.Dns:
                var dns = await _dnsProber.ProbeAsync(address, timeout, ct);
                row.Detail = dns.Describe();
                return dns.Verdict == DnsServerProbeVerdict.Answered ? dns.RoundTripMs : null;

            case MonitorProbeKind.Ntp:
                return await ProbeNtpAsync(row, address, timeout, ct);

            default:
                return null;
        }
    }

    /// <summary>
    /// One SNTP client request (RFC 4330: LI 0, version 4, mode 3) to UDP 123; answered when a
    /// 48-byte server-mode reply comes back within the timeout.
    /// </summary>
    private static async Task<double?> ProbeNtpAsync(DashboardRowViewModel row, IPAddress address, int timeoutMs, CancellationToken ct)
    {
        var request = new byte[48];
        request[0] = 0x23; // LI = 0, VN = 4, Mode = 3 (client)
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeoutMs);
        try
        {
            using var udp = new UdpClient(address.AddressFamily);
            udp.Connect(new IPEndPoint(address, NtpPort));
            var started = Stopwatch.GetTimestamp();
            await udp.SendAsync(request, deadline.Token);
            while (true)
            {
                var reply = await udp.ReceiveAsync(deadline.Token);
                // Mode 4 is a server reply; anything else on the socket is not the answer.
                if (reply.Buffer.Length >= 48 && (reply.Buffer[0] & 0x07) == 4)
                {
                    row.Detail = $"NTP stratum {reply.Buffer[1]}";
                    return Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            row.Detail = $"no NTP answer within {timeoutMs} ms";
            return null;
        }
        catch (SocketException ex)
        {
            row.Detail = $"NTP: {ex.SocketErrorCode}";
            return null;
        }
    }

    private async Task DiscoverPathMtuAsync(DashboardRowViewModel row, IPAddress address, CancellationToken ct)
    {
        try
        {
            row.PathMtu = "…";
            var prober = new PathMtuProber(_logger, _mtuSender);
            var result = await prober.DiscoverAsync(address.ToString(), 1500, null, ct);
            row.PathMtu = result.DiscoveredMtu is { } mtu
                ? mtu.ToString(CultureInfo.InvariantCulture)
                : result.Verdict.ToString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Path MTU discovery toward {Target} failed", row.Target);
            row.PathMtu = "—";
        }
    }

    /// <summary>Adds one sample to the row, folds its health, and hands the window to the alert engine.</summary>
    private void Record(DashboardRowViewModel row, double? rtt)
    {
        row.History.Add(rtt);
        if (row.History.Count > HistoryCapacity) row.History.RemoveRange(0, row.History.Count - HistoryCapacity);

        row.TotalSent++;
        if (rtt is not null) row.TotalReceived++;
        row.LastRttMs = rtt;

        var windowStart = Math.Max(0, row.History.Count - WindowSamples);
        var window = row.History.Skip(windowStart).ToList();
        var answered = window.Where(v => v is not null).Select(v => v!.Value).ToList();
        row.AvgRttMs = answered.Count > 0 ? answered.Average() : 0;
        row.WindowLossPercent = MonitorHealthPolicy.WindowLossPercent(row.History, WindowSamples);

        var verdict = MonitorHealthPolicy.Evaluate(row.History, WindowSamples);
        row.HealthScore = verdict.WindowScore;
        row.HealthStatus = verdict.Status == HealthStatus.OK ? DashboardRowViewModel.HealthyText : verdict.Status.ToString();
        row.State = verdict.Status == HealthStatus.Down ? "Down" : rtt is null ? "Lost" : "Up";

        var jitter = answered.Count > 1 ? answered.Average(r => Math.Abs(r - row.AvgRttMs)) : (double?)null;
        _alerts.Evaluate(AlertSubject.ForTarget(row.Target), new HopMetricsSnapshot
        {
            Ttl = 0,
            IpAddress = row.Target,
            LastRttMs = rtt,
            AvgRttMs = answered.Count > 0 ? row.AvgRttMs : null,
            JitterMs = jitter,
            WindowLossPercent = row.WindowLossPercent,
            WindowSent = window.Count,
            WindowReceived = answered.Count,
            TotalSent = row.TotalSent,
            TotalReceived = row.TotalReceived,
        });
    }

    private void OnAlertRaised(object? sender, AlertEvent alert)
    {
        // The engine may be shared with the trace tabs: only this page's targets, as a whole, land here.
        var row = alert.Subject.Ttl is null ? Targets.FirstOrDefault(t => t.Target == alert.Subject.Target) : null;
        if (row is null) return;
        row.LastAlert = $"{alert.Title} at {alert.Timestamp.ToLocalTime():HH:mm:ss}";
        Alerts.Insert(0, $"{alert.Timestamp.ToLocalTime():HH:mm:ss} {alert.Title}: {alert.Description}");
        while (Alerts.Count > 200) Alerts.RemoveAt(Alerts.Count - 1);
    }

    /// <summary>The engine used when none is injected: the default alert levels of the settings.</summary>
    private static AlertThresholds DefaultThresholds(ISettingsStore? settings) =>
        AlertEngine.FromSettings(settings?.Current.AlertThresholds ?? new AlertThresholdsSettings());

    // ---- Presets --------------------------------------------------------------------------

    [RelayCommand]
    private void SavePreset()
    {
        var name = (PresetName ?? "").Trim();
        if (name.Length == 0)
        {
            StatusText = "Type a name for the preset.";
            return;
        }

        try
        {
            _presets.SavePreset(name, Targets.Select(r => r.ToEntry()).ToList(), ManualOrder);
            ActivePresetName = name;
            RefreshPresetNames();
            StatusText = $"Preset '{name}' saved ({Targets.Count} targets).";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusText = $"Preset '{name}' could not be saved: {ex.Message}";
        }
    }

    /// <summary>Replaces the list with preset <paramref name="name"/> (or <see cref="PresetName"/>).</summary>
    [RelayCommand]
    private void LoadPreset(string? name)
    {
        name = string.IsNullOrWhiteSpace(name) ? PresetName?.Trim() : name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText = "Choose a preset to load.";
            return;
        }

        var preset = _presets.LoadPreset(name);
        if (preset is null)
        {
            AddTargetError = $"No preset named '{name}'.";
            StatusText = AddTargetError;
            return;
        }

        RemoveAll();
        AddTargetError = null;
        var (added, errors) = AddEntries(preset.Targets);
        ManualOrder = preset.ManualOrder;
        PresetName = preset.PresetName ?? name;
        ActivePresetName = PresetName;
        if (errors.Count > 0) AddTargetError = string.Join(" ", errors.Take(3));
        StatusText = $"Preset '{PresetName}' loaded ({added} targets).";
    }

    [RelayCommand]
    private void DeletePreset(string? name)
    {
        name = string.IsNullOrWhiteSpace(name) ? PresetName?.Trim() : name.Trim();
        if (string.IsNullOrEmpty(name)) return;
        var deleted = _presets.DeletePreset(name);
        if (deleted && ActivePresetName == name) ActivePresetName = null;
        RefreshPresetNames();
        StatusText = deleted ? $"Preset '{name}' deleted." : $"No preset named '{name}'.";
    }

    private void RefreshPresetNames()
    {
        PresetNames.Clear();
        try
        {
            foreach (var name in _presets.ListPresets()) PresetNames.Add(name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Preset list could not be read");
        }
    }

    /// <summary>Adds saved entries as rows; the probe spelling comes from <see cref="MonitorProbeMode.FromStoredEntry"/>.</summary>
    private (int Added, List<string> Errors) AddEntries(IEnumerable<TargetListEntry> entries)
    {
        var added = 0;
        var errors = new List<string>();
        foreach (var entry in entries)
        {
            var probe = MonitorProbeMode.FromStoredEntry(entry.Mode, entry.TcpPorts, null);
            if (!probe.IsHonoured)
            {
                errors.Add($"{entry.Target}: {probe.Refusal}");
                continue;
            }

            var mode = string.Equals(entry.Mode?.Trim(), "trace", StringComparison.OrdinalIgnoreCase)
                ? TargetMode.Trace
                : TargetMode.Ping;
            var refusal = TryAddRow(entry.Target, entry.Label ?? "", entry.Group ?? "", probe.Mode.Canonical, mode, out _);
            if (refusal is null) added++;
            else errors.Add(refusal);
        }
        return (added, errors);
    }

    // ---- CSV import / export --------------------------------------------------------------

    [RelayCommand]
    private async Task ExportListAsync()
    {
        if (RequestExportFilePath is null) return;
        var path = await RequestExportFilePath();
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            var rows = Targets.ToArray();
            SecureFileHelper.WriteReplacingOwnerOnly(path, stream =>
            {
                using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
                // RFC 4180 records end in CRLF; quoted fields keep their own line breaks.
                writer.NewLine = "\r\n";
                writer.WriteLine(CsvHeader);
                foreach (var row in rows)
                    writer.WriteLine(CsvField.Row(row.Target, row.Label, row.Group, row.ProbeMode));
            });
            StatusText = $"Exported {rows.Length} target(s) to {path}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AddTargetError = $"Could not write '{path}': {ex.Message}";
            StatusText = AddTargetError;
        }
    }

    [RelayCommand]
    private async Task ImportListAsync()
    {
        if (RequestImportFilePath is null) return;
        var path = await RequestImportFilePath();
        if (string.IsNullOrWhiteSpace(path)) return;
        await ImportTargetsFromFileAsync(path);
    }

    /// <summary>
    /// Adds the targets of a CSV list (<see cref="CsvHeader"/> columns, header optional). Returns
    /// how many were added, or -1 when the file could not be read; refusals land in
    /// <see cref="AddTargetError"/>.
    /// </summary>
    public async Task<int> ImportTargetsFromFileAsync(string path)
    {
        AddTargetError = null;
        List<IReadOnlyList<string>> records;
        try
        {
            var text = await File.ReadAllTextAsync(path);
            using var reader = new StringReader(text);
            records = CsvField.ReadRecords(reader).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or NotSupportedException)
        {
            AddTargetError = $"Could not import '{path}': {ex.Message}";
            StatusText = AddTargetError;
            return -1;
        }

        // Columns by header name when there is a header, else in the export's order.
        int targetCol = 0, labelCol = 1, groupCol = 2, modeCol = 3;
        var start = 0;
        if (records.Count > 0 && records[0].Count > 0
            && string.Equals(records[0][0].Trim(), "target", StringComparison.OrdinalIgnoreCase))
        {
            var header = records[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
            targetCol = header.IndexOf("target");
            labelCol = header.IndexOf("label");
            groupCol = header.IndexOf("group");
            modeCol = header.IndexOf("probe_mode");
            if (modeCol < 0) modeCol = header.IndexOf("mode");
            start = 1;
        }

        static string Field(IReadOnlyList<string> record, int index) =>
            index >= 0 && index < record.Count ? record[index] : "";

        var entries = records.Skip(start)
            .Where(r => r.Any(f => !string.IsNullOrWhiteSpace(f)))
            .Select(r => new TargetListEntry
            {
                Target = Field(r, targetCol).Trim(),
                Label = Field(r, labelCol),
                Group = Field(r, groupCol),
                Mode = Field(r, modeCol).Trim(),
            })
            .ToList();

        var (added, errors) = AddEntries(entries);
        if (errors.Count > 0)
            AddTargetError = $"{errors.Count} row(s) not imported: " + string.Join(" ", errors.Take(3));
        StatusText = $"Imported {added} of {entries.Count} target(s) from {Path.GetFileName(path)}.";
        _logger.LogInformation("Dashboard import {Path}: {Added} of {Total} added", path, added, entries.Count);
        return added;
    }
}
