using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// One row of a trace tab's hop table: the responder at a TTL and its metrics over the tab's
/// window. RTT fields read 0 until the hop has answered; the *Text properties show "*" then.
/// </summary>
public sealed partial class HopRowViewModel : ObservableObject
{
    [ObservableProperty] private int _ttl;

    /// <summary>The responder's address; null while no probe at this TTL has been answered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddressText))]
    private string? _ipAddress;

    [ObservableProperty] private string? _hostName;

    /// <summary>The responder's AS, as <see cref="TelvoMex.Core.Asn.AsnLabel"/> formats it.</summary>
    [ObservableProperty] private string? _asnDisplay;

    /// <summary>"City, Country" of the responder, when located.</summary>
    [ObservableProperty] private string? _location;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastRttText))]
    private double _lastRttMs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvgRttText))]
    private double _avgRttMs;

    [ObservableProperty] private double _minRttMs;
    [ObservableProperty] private double _maxRttMs;
    [ObservableProperty] private double _jitterMs;

    /// <summary>Average RTT minus the previous hop's.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeltaText))]
    private double _deltaLatencyMs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LossText))]
    private double _windowLossPercent;

    /// <summary>Loss attributed to this node itself (ICMP rate limiting), when the chain shows it.</summary>
    [ObservableProperty] private double? _nodeLossPercent;

    /// <summary>Loss attributed to the link into this hop, which carries on to later hops.</summary>
    [ObservableProperty] private double? _linkLossPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastRttText), nameof(AvgRttText), nameof(DeltaText))]
    private long _totalSent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastRttText), nameof(AvgRttText), nameof(DeltaText))]
    private long _totalReceived;

    /// <summary>Recent RTTs, oldest first; null entries are lost probes.</summary>
    [ObservableProperty] private IReadOnlyList<double?> _sparklineValues = Array.Empty<double?>();

    /// <summary>Distinct routers that answered at this TTL; more than one means load balancing.</summary>
    [ObservableProperty] private IReadOnlyList<string> _contributingResponders = Array.Empty<string>();

    private bool HasReply => TotalReceived > 0 || (TotalSent == 0 && AvgRttMs > 0);

    public string AddressText => IpAddress ?? "*";
    public string LastRttText => HasReply ? LastRttMs.ToString("0.0", CultureInfo.InvariantCulture) : "*";
    public string AvgRttText => HasReply ? AvgRttMs.ToString("0.0", CultureInfo.InvariantCulture) : "*";
    public string DeltaText => HasReply ? DeltaLatencyMs.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) : "";
    public string LossText => WindowLossPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%";
}
