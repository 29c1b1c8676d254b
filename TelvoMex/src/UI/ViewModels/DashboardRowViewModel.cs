using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TelvoMex.Core.Dashboard;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// One monitored target on the Dashboard: what it is, how it is probed, and what the probing
/// has seen so far.
/// </summary>
public sealed partial class DashboardRowViewModel : ObservableObject
{
    /// <summary>The health text a row shows when <see cref="Core.Health.HealthStatus.OK"/>; counted by <see cref="DashboardViewModel.HealthyCount"/>.</summary>
    public const string HealthyText = "Healthy";

    /// <summary>The host name or address as typed.</summary>
    [ObservableProperty] private string _target = "";

    /// <summary>Operator label; empty when none was given.</summary>
    [ObservableProperty] private string _label = "";

    /// <summary>Operator group; empty when none was given.</summary>
    [ObservableProperty] private string _group = "";

    /// <summary>The monitor probe spelling (<see cref="MonitorProbeMode.Canonical"/>, e.g. <c>ICMP</c>, <c>TCP:443</c>).</summary>
    [ObservableProperty] private string _probeMode = MonitorProbeMode.Icmp.Canonical;

    /// <summary>Whether the row is watched as a plain probe or a trace (as stored in the target list).</summary>
    [ObservableProperty] private TargetMode _targetMode = TargetMode.Ping;

    /// <summary>Idle, Running, Up, Lost, Down, or why the row cannot be probed.</summary>
    [ObservableProperty] private string _state = "Idle";

    /// <summary>Whether this row's probe loop runs.</summary>
    [ObservableProperty] private bool _isRunning;

    /// <summary>The last answered round trip, ms; null when the last probe was lost.</summary>
    [ObservableProperty] private double? _lastRttMs;

    /// <summary>The mean round trip over the answered samples of the window, ms.</summary>
    [ObservableProperty] private double _avgRttMs;

    /// <summary>Lost-sample percentage over the window.</summary>
    [ObservableProperty] private double _windowLossPercent;

    /// <summary>The window score of <see cref="MonitorHealthPolicy.WindowScore"/>, 0..100.</summary>
    [ObservableProperty] private double _healthScore;

    /// <summary>Pending, Healthy, Warning, Critical or Down.</summary>
    [ObservableProperty] private string _healthStatus = "Pending";

    [ObservableProperty] private long _totalSent;

    [ObservableProperty] private long _totalReceived;

    /// <summary>The path MTU found to the target, or why there is none yet.</summary>
    [ObservableProperty] private string _pathMtu = "";

    /// <summary>The newest alert raised for this row.</summary>
    [ObservableProperty] private string _lastAlert = "";

    /// <summary>Extra detail for the last probe (refusal or failure reason).</summary>
    [ObservableProperty] private string _detail = "";

    /// <summary>The probe history, newest last; null marks a lost sample.</summary>
    internal List<double?> History { get; } = [];

    /// <summary>RTT text for the grid.</summary>
    public string RttText => LastRttMs is { } rtt ? $"{rtt:0.0} ms" : (TotalSent > 0 ? "—" : "");

    partial void OnLastRttMsChanged(double? value) => OnPropertyChanged(nameof(RttText));

    partial void OnTotalSentChanged(long value) => OnPropertyChanged(nameof(RttText));

    /// <summary>The row as a saved target-list entry.</summary>
    public TargetListEntry ToEntry()
    {
        // A trace row keeps "trace" as its mode; a TCP probe then rides along as its stored port,
        // which is where MonitorProbeMode.StoredSpelling looks for it.
        var probe = MonitorProbeMode.Parse(ProbeMode).Mode;
        return new TargetListEntry
        {
            Target = Target,
            Label = Label,
            Group = Group,
            Mode = TargetMode == TargetMode.Trace ? "trace" : ProbeMode,
            TcpPorts = TargetMode == TargetMode.Trace && probe?.TcpPort is { } port
                ? port.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "",
        };
    }
}
