using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Snmp;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The SNMP page. <see cref="StartCommand"/> probes <see cref="TargetHost"/> (one host, or an IPv4
/// CIDR block swept host by host) for its system group with <see cref="SnmpEngine"/> and lists the
/// answers in <see cref="DiscoveryResults"/>; a single host that answers is then walked for its
/// system group, each row named by <see cref="MibDictionary"/>. <see cref="WalkCommand"/> walks the
/// chosen <see cref="WalkPreset"/> (the interfaces table, ifXTable ...) into
/// <see cref="WalkResults"/>. <see cref="StopCommand"/> ends either.
/// </summary>
/// <remarks>
/// v1/v2c use <see cref="Community"/>; v3 uses the user, auth and privacy fields. A host that does
/// not answer in time (no agent, or a community or password the agent ignores) comes back with
/// its reason in <see cref="StatusText"/>.
/// </remarks>
public sealed partial class SnmpViewModel : ObservableObject
{
    /// <summary>Root of the system group, walked after a single host answers.</summary>
    private const string SystemGroupOid = "1.3.6.1.2.1.1";

    private readonly ILogger<SnmpViewModel> _logger;
    private readonly SnmpEngine _engine;
    private readonly UiContext _ui = new();
    private CancellationTokenSource? _runCts;

    public SnmpViewModel(ILogger<SnmpViewModel> logger, SnmpEngine engine)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _selectedWalkPreset = WalkPresets[1];
        _walkOid = _selectedWalkPreset.Oid;
    }

    /// <summary>The version choices, as <see cref="SelectedVersion"/> names them.</summary>
    public IReadOnlyList<string> VersionOptions { get; } = ["v1", "v2c", "v3"];

    /// <summary>The v3 digests offered.</summary>
    public IReadOnlyList<SnmpAuthProtocol> AuthProtocolOptions { get; } =
        [SnmpAuthProtocol.None, SnmpAuthProtocol.MD5, SnmpAuthProtocol.SHA1, SnmpAuthProtocol.SHA256, SnmpAuthProtocol.SHA384, SnmpAuthProtocol.SHA512];

    /// <summary>The v3 ciphers offered.</summary>
    public IReadOnlyList<SnmpPrivProtocol> PrivProtocolOptions { get; } =
        [SnmpPrivProtocol.None, SnmpPrivProtocol.DES, SnmpPrivProtocol.AES128, SnmpPrivProtocol.AES192, SnmpPrivProtocol.AES256];

    /// <summary>The subtrees the walker offers.</summary>
    public IReadOnlyList<WalkPreset> WalkPresets { get; } =
    [
        new("System", SystemGroupOid, "sysDescr, sysObjectID, sysUpTime, sysContact, sysName, sysLocation"),
        new("Interfaces", "1.3.6.1.2.1.2.2", "ifTable: index, description, type, MTU, speed, MAC, status, counters"),
        new("Interface names (ifXTable)", "1.3.6.1.2.1.31.1.1", "ifName, 64-bit counters, high speed, alias"),
        new("IP addresses", "1.3.6.1.2.1.4.20", "ipAddrTable: address, interface index, netmask"),
        new("ARP table", "1.3.6.1.2.1.4.22", "ipNetToMediaTable: IP to MAC"),
        new("LLDP neighbours", "1.0.8802.1.1.2.1.4.1", "lldpRemTable"),
        new("CDP neighbours", "1.3.6.1.4.1.9.9.23.1.2.1", "cdpCacheTable (Cisco)"),
        new("Storage", "1.3.6.1.2.1.25.2.3", "hrStorageTable"),
    ];

    /// <summary>One host, or an IPv4 CIDR block to sweep.</summary>
    [ObservableProperty] private string _targetHost = "";

    /// <summary>The agent's UDP port as typed.</summary>
    [ObservableProperty] private string _port = "161";

    /// <summary>"v1", "v2c" or "v3".</summary>
    [ObservableProperty] private string _selectedVersion = "v2c";

    /// <summary>The v1/v2c community.</summary>
    [ObservableProperty] private string _community = "public";

    [ObservableProperty] private string _v3UserName = "";
    [ObservableProperty] private SnmpAuthProtocol _v3AuthProtocol = SnmpAuthProtocol.SHA1;
    [ObservableProperty] private string _v3AuthPassword = "";
    [ObservableProperty] private SnmpPrivProtocol _v3PrivProtocol = SnmpPrivProtocol.AES128;
    [ObservableProperty] private string _v3PrivPassword = "";

    /// <summary>How long each request waits for an answer, in milliseconds.</summary>
    [ObservableProperty] private int _timeoutMs = 2000;

    /// <summary>The walker's preset; choosing one fills <see cref="WalkOid"/>.</summary>
    [ObservableProperty] private WalkPreset _selectedWalkPreset;

    /// <summary>The subtree <see cref="WalkCommand"/> walks.</summary>
    [ObservableProperty] private string _walkOid;

    /// <summary>True while a discovery or walk runs.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private bool _isRunning;

    /// <summary>What the page is doing, or how the last run ended.</summary>
    [ObservableProperty] private string _statusText = "Ready";

    /// <summary>Hosts probed so far in a sweep, out of <see cref="ProgressTotal"/>.</summary>
    [ObservableProperty] private int _progressCompleted;

    [ObservableProperty] private int _progressTotal;

    /// <summary>The hosts that answered (and, for a single host, the one probed).</summary>
    public ObservableCollection<SnmpDiscoveryResult> DiscoveryResults { get; } = new();

    /// <summary>The rows of the last walk, named by <see cref="MibDictionary"/>.</summary>
    public ObservableCollection<SnmpWalkResult> WalkResults { get; } = new();

    partial void OnSelectedWalkPresetChanged(WalkPreset value)
    {
        if (value is not null) WalkOid = value.Oid;
    }

    /// <summary>The credentials the page's fields describe.</summary>
    internal SnmpCredentials BuildCredentials()
    {
        var version = SelectedVersion?.Trim().ToLowerInvariant() switch
        {
            "v1" or "1" => SnmpVersion.V1,
            "v3" or "3" => SnmpVersion.V3,
            _ => SnmpVersion.V2c,
        };
        if (version != SnmpVersion.V3)
            return new SnmpCredentials { Version = version, Community = Community ?? "" };
        var auth = string.IsNullOrEmpty(V3AuthPassword) ? SnmpAuthProtocol.None : V3AuthProtocol;
        var priv = auth == SnmpAuthProtocol.None || string.IsNullOrEmpty(V3PrivPassword) ? SnmpPrivProtocol.None : V3PrivProtocol;
        return new SnmpCredentials
        {
            Version = SnmpVersion.V3,
            UserName = V3UserName,
            AuthProtocol = auth,
            AuthPassword = auth == SnmpAuthProtocol.None ? null : V3AuthPassword,
            PrivProtocol = priv,
            PrivPassword = priv == SnmpPrivProtocol.None ? null : V3PrivPassword,
        };
    }

    /// <summary>
    /// Probes the target (a sweep for a CIDR block); a single host that answers is walked for its
    /// system group. A start while running, or without a target, only says so.
    /// </summary>
    [RelayCommand]
    private async Task StartAsync()
    {
        if (IsRunning)
        {
            StatusText = "A discovery is already running — stop it first";
            return;
        }
        if (!TryReadInputs(out var target, out var port)) return;

        var credentials = BuildCredentials();
        using var cts = BeginRun();
        var ct = cts.Token;
        _ui.Post(() => { DiscoveryResults.Clear(); WalkResults.Clear(); });
        ProgressCompleted = 0;
        ProgressTotal = 0;
        try
        {
            if (target.Contains('/'))
            {
                StatusText = $"Sweeping {target} ({credentials})…";
                var progress = new SnmpDiscoveryProgressSink(p => _ui.Post(() =>
                {
                    ProgressCompleted = p.Completed;
                    ProgressTotal = p.Total;
                    StatusText = $"Sweeping {target}: {p.Completed}/{p.Total}";
                }));
                var results = await Task.Run(() => _engine.DiscoverAsync(target, credentials, port, TimeoutMs, progress, ct), ct);
                var answered = results.Where(r => r.IsResponsive).ToList();
                _ui.Post(() => { foreach (var r in answered) DiscoveryResults.Add(r); });
                StatusText = $"{answered.Count} of {results.Count} host(s) in {target} answered";
            }
            else
            {
                StatusText = $"Probing {target}:{port} ({credentials})…";
                var address = await _engine.ResolveAsync(target, ct);
                var result = await _engine.ProbeHostAsync(address, credentials, port, TimeoutMs, ct);
                _ui.Post(() => DiscoveryResults.Add(result));
                if (!result.IsResponsive)
                {
                    StatusText = result.Error ?? $"{target} did not answer";
                    return;
                }
                StatusText = $"{target} answered ({result.SysName ?? result.SysDescr ?? "no name"}); walking the system group…";
                var outcome = await WalkCoreAsync(target, SystemGroupOid, credentials, port, ct);
                StatusText = DescribeWalk(target, "system group", outcome)
                    + (result.Error is { } partial ? " — " + partial : "");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            StatusText = $"Stopped ({DiscoveryResults.Count} result(s) so far)";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SNMP discovery of {Target} failed", target);
            StatusText = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            EndRun(cts);
        }
    }

    /// <summary>Walks <see cref="WalkOid"/> on the target into <see cref="WalkResults"/>.</summary>
    [RelayCommand]
    private async Task WalkAsync()
    {
        if (IsRunning)
        {
            StatusText = "A discovery or walk is already running — stop it first";
            return;
        }
        if (!TryReadInputs(out var target, out var port)) return;
        if (target.Contains('/'))
        {
            StatusText = "A walk needs one host, not a CIDR block";
            return;
        }
        var oid = (WalkOid ?? "").Trim();
        if (oid.Length == 0)
        {
            StatusText = "Enter an OID to walk";
            return;
        }

        var credentials = BuildCredentials();
        using var cts = BeginRun();
        _ui.Post(WalkResults.Clear);
        try
        {
            StatusText = $"Walking {oid} on {target}:{port}…";
            var outcome = await WalkCoreAsync(target, oid, credentials, port, cts.Token);
            StatusText = DescribeWalk(target, oid, outcome);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            StatusText = $"Walk stopped ({WalkResults.Count} row(s) so far)";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SNMP walk of {Oid} on {Target} failed", oid, target);
            StatusText = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            EndRun(cts);
        }
    }

    private bool CanStop() => IsRunning;

    /// <summary>Ends the running discovery or walk; IsRunning drops once it has wound down.</summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        _runCts?.Cancel();
        StatusText = "Stopping…";
    }

    private Task<SnmpWalkOutcome> WalkCoreAsync(string host, string oid, SnmpCredentials credentials, int port, CancellationToken ct)
    {
        var sink = new WalkRowSink(row => _ui.Post(() => WalkResults.Add(row)));
        return _engine.WalkAsync(host, oid, credentials, port, TimeoutMs, rowProgress: sink, ct: ct);
    }

    private static string DescribeWalk(string host, string what, SnmpWalkOutcome outcome) => outcome.Status switch
    {
        SnmpWalkStatus.Succeeded => $"{host}: {what} walked, {outcome.Results.Count} row(s)",
        SnmpWalkStatus.TimedOut => $"{host}: the walk of {what} timed out after {outcome.TimedOutAfter?.TotalMilliseconds ?? 0:0} ms " +
                                   $"({outcome.Results.Count} row(s) before) — no agent, or a community or credential it ignores",
        _ => $"{host}: the walk of {what} ended with {outcome.Status}: {outcome.Reason ?? outcome.Exception?.Message} " +
             $"({outcome.Results.Count} row(s) before)",
    };

    private bool TryReadInputs(out string target, out int port)
    {
        target = (TargetHost ?? "").Trim();
        port = 0;
        if (target.Length == 0)
        {
            StatusText = "Enter a host or an IPv4 CIDR block";
            return false;
        }
        if (!int.TryParse((Port ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
        {
            StatusText = $"'{Port}' is not a port: enter a whole number from 1 to 65535";
            return false;
        }
        return true;
    }

    private CancellationTokenSource BeginRun()
    {
        var cts = new CancellationTokenSource();
        _runCts = cts;
        IsRunning = true;
        return cts;
    }

    private void EndRun(CancellationTokenSource cts)
    {
        if (ReferenceEquals(_runCts, cts)) _runCts = null;
        IsRunning = false;
    }

    /// <summary>Hands each walk row to the page as it arrives, on the walking thread.</summary>
    private sealed class WalkRowSink(Action<SnmpWalkResult> onRow) : IProgress<SnmpWalkResult>
    {
        public void Report(SnmpWalkResult value) => onRow(value);
    }
}
