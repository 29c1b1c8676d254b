using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Privacy;
using TelvoMex.Core.Settings;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The System page: this machine as the platform services report it — host name, OS, elevation,
/// interfaces, default gateways (both families), DNS servers, Wi-Fi link, VPN adapters and whether
/// the host is multi-homed (<see cref="MultihomingAssessor"/>). Read once on construction and again
/// on <see cref="RefreshCommand"/> or when the OS reports a network change; disposing stops the
/// watch.
/// </summary>
/// <remarks>
/// Reading state sends nothing on the network. Only <see cref="ProbeCommand"/> does: it pings each
/// gateway and, unless the airgap policy blocks in-app DNS, sends one query to each DNS server.
/// The Wi-Fi network's name is read only with the location consent where the OS counts it as
/// location (Windows).
/// </remarks>
public sealed partial class SystemContextViewModel : ObservableObject, IDisposable
{
    private const int ProbeTimeoutMs = 2000;

    private readonly IPlatformNetwork _network;
    private readonly IPlatformSystem _system;
    private readonly IPlatformElevation _elevation;
    private readonly IDnsServerProber _dnsProber;
    private readonly IHostPinger _pinger;
    private readonly ILocationConsent _locationConsent;
    private readonly ILogger<SystemContextViewModel> _logger;
    private readonly IAirgapPolicy? _airgap;
    private readonly UiContext _ui = new();
    private readonly CancellationTokenSource _lifetime = new();
    private int _refreshing;

    public SystemContextViewModel(
        IPlatformNetwork network,
        IPlatformSystem system,
        IPlatformElevation elevation,
        IDnsServerProber dnsProber,
        IHostPinger pinger,
        ILocationConsent locationConsent,
        ILogger<SystemContextViewModel> logger,
        IAirgapPolicy? airgap = null)
    {
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _system = system ?? throw new ArgumentNullException(nameof(system));
        _elevation = elevation ?? throw new ArgumentNullException(nameof(elevation));
        _dnsProber = dnsProber ?? throw new ArgumentNullException(nameof(dnsProber));
        _pinger = pinger ?? throw new ArgumentNullException(nameof(pinger));
        _locationConsent = locationConsent ?? throw new ArgumentNullException(nameof(locationConsent));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _airgap = airgap;

        // The identity is cheap and local; the rest is read in the background.
        ReadIdentity();
        _ = RefreshAsync();
        _ = WatchAsync(_lifetime.Token);
    }

    [ObservableProperty] private string _hostname = string.Empty;
    [ObservableProperty] private string _osDescription = string.Empty;
    [ObservableProperty] private bool _isElevated;
    [ObservableProperty] private string _elevationText = string.Empty;
    [ObservableProperty] private string _wifiText = string.Empty;
    [ObservableProperty] private string _vpnText = string.Empty;
    [ObservableProperty] private string _multihomingHeadline = string.Empty;
    [ObservableProperty] private string _multihomingDetail = string.Empty;
    [ObservableProperty] private MultihomingAssessment? _multihoming;
    [ObservableProperty] private string _statusText = "Reading this machine's network state…";
    [ObservableProperty] private bool _isBusy;

    public ObservableCollection<NetworkInterfaceInfo> Interfaces { get; } = [];
    public ObservableCollection<DefaultGatewayInfo> Gateways { get; } = [];
    public ObservableCollection<string> DnsServers { get; } = [];
    public ObservableCollection<VpnAdapterInfo> VpnAdapters { get; } = [];

    /// <summary>One line per gateway ping and DNS server probe of the last <see cref="ProbeCommand"/>.</summary>
    public ObservableCollection<string> ProbeResults { get; } = [];

    private void ReadIdentity()
    {
        try { Hostname = _system.GetHostName(); }
        catch (Exception ex) { Hostname = "(unknown: " + ex.Message + ")"; }
        try { OsDescription = _system.GetOsDescription(); }
        catch (Exception ex) { OsDescription = "(unknown: " + ex.Message + ")"; }
        try
        {
            IsElevated = _elevation.IsElevated;
            ElevationText = IsElevated ? "Elevated (administrator/root)" : "Standard user";
        }
        catch (Exception ex)
        {
            ElevationText = "Elevation could not be checked: " + ex.Message;
        }
    }

    /// <summary>Reads everything again; a refresh already running makes this one a no-op.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        IsBusy = true;
        var ct = _lifetime.Token;
        var problems = new List<string>();
        try
        {
            ReadIdentity();
            if (_network.UnsupportedReason is { } unsupported)
            {
                StatusText = unsupported;
                return;
            }

            var interfaces = await Try(() => _network.GetNetworkInterfacesAsync(ct), "interfaces", problems) ?? [];
            var v4 = await Try(() => _network.GetDefaultGatewaysAsync(false, ct), "IPv4 gateways", problems) ?? [];
            var v6 = await Try(() => _network.GetDefaultGatewaysAsync(true, ct), "IPv6 gateways", problems) ?? [];
            var dns = await Try(() => _network.GetDnsServersAsync(ct), "DNS servers", problems) ?? [];
            var vpn = await Try(() => _network.GetVpnAdaptersAsync(ct), "VPN adapters", problems) ?? [];
            var wifi = await ReadWifiAsync(ct, problems);
            var assessment = MultihomingAssessor.Assess(v4, v6);

            _ui.Post(() =>
            {
                Replace(Interfaces, interfaces);
                Replace(Gateways, v4.Concat(v6));
                Replace(DnsServers, dns);
                Replace(VpnAdapters, vpn);
                VpnText = vpn.Count == 0
                    ? "No VPN adapter."
                    : string.Join("; ", vpn.Select(v => $"{v.Name} ({v.Type}) {(v.IsConnected ? "connected" : "not connected")}" +
                                                       (string.IsNullOrEmpty(v.RemoteAddress) ? "" : " to " + v.RemoteAddress)));
                WifiText = wifi;
                Multihoming = assessment;
                MultihomingHeadline = assessment.Headline;
                MultihomingDetail = assessment.Detail;
                StatusText = problems.Count == 0
                    ? $"Read at {DateTime.Now:HH:mm:ss}: {interfaces.Count} interface(s), {v4.Count + v6.Count} default gateway(s), {dns.Count} DNS server(s)."
                    : "Partly read — " + string.Join("; ", problems);
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Disposed while reading.
        }
        finally
        {
            IsBusy = false;
            Volatile.Write(ref _refreshing, 0);
        }
    }

    /// <summary>Pings every gateway and, unless airgapped for DNS, probes every DNS server once.</summary>
    [RelayCommand]
    private async Task ProbeAsync()
    {
        var ct = _lifetime.Token;
        ProbeResults.Clear();
        foreach (var gateway in Gateways.ToList())
        {
            if (!IPAddress.TryParse(gateway.Address, out var address)) continue;
            bool alive;
            try { alive = await _pinger.IsAliveAsync(address, ProbeTimeoutMs, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ProbeResults.Add($"gateway {gateway.Address} ({gateway.InterfaceName}): ping failed — {ex.Message}");
                continue;
            }
            ProbeResults.Add($"gateway {gateway.Address} ({gateway.InterfaceName}): {(alive ? "answers ping" : $"no reply within {ProbeTimeoutMs} ms")}");
        }

        if (_airgap is { AllowInAppDns: false })
        {
            ProbeResults.Add("DNS servers not probed: airgap mode blocks in-app DNS.");
            return;
        }

        foreach (var server in DnsServers.ToList())
        {
            if (!IPAddress.TryParse(server, out var address)) continue;
            try
            {
                var result = await _dnsProber.ProbeAsync(address, ProbeTimeoutMs, ct);
                ProbeResults.Add($"DNS {server}: {result.Verdict}" +
                                 (result.Verdict == DnsServerProbeVerdict.Answered ? $" in {result.RoundTripMs:0.#} ms" : "") +
                                 (string.IsNullOrEmpty(result.Reason) ? "" : " — " + result.Reason));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ProbeResults.Add($"DNS {server}: probe failed — {ex.Message}");
            }
        }
    }

    private async Task<string> ReadWifiAsync(CancellationToken ct, List<string> problems)
    {
        // Windows counts the network's name as location: no read without the consent.
        if (_system.IsWindows && _locationConsent.State != LocationConsentState.Allowed)
            return $"Wi-Fi not read: location consent is {_locationConsent.State} (Settings ▸ Privacy).";

        var wifi = await Try(() => _network.GetWifiStateAsync(ct), "Wi-Fi", problems);
        if (wifi is null) return "Wi-Fi state could not be read.";
        return wifi.State switch
        {
            WifiState.Connected when wifi.NameNotReadBecause is { } why => $"Connected (name not read: {why}). {wifi.Detail}".Trim(),
            WifiState.Connected => $"Connected to '{wifi.Ssid}', signal {wifi.SignalPercent}%, channel {wifi.Channel}",
            WifiState.NotConnected => "Not connected. " + wifi.Detail,
            _ => "Unavailable: " + wifi.Detail,
        };
    }

    /// <summary>Re-reads after each OS network-change report, until disposed.</summary>
    private async Task WatchAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var change in _network.WatchForChangesAsync(ct))
            {
                _logger.LogDebug("Network change: {Change}", change);
                await RefreshAsync();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A platform without change reports still has Refresh.
            _logger.LogDebug(ex, "Network change watch ended");
        }
    }

    private async Task<T?> Try<T>(Func<Task<T>> read, string what, List<string> problems) where T : class
    {
        try
        {
            return await read();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "System context: reading {What} failed", what);
            problems.Add($"{what}: {ex.Message}");
            return null;
        }
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    public void Dispose()
    {
        // Cancelled, not disposed: reads still in flight hold its token.
        _lifetime.Cancel();
    }
}
