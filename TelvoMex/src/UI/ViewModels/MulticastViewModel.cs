using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.Network.Capture;

namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The Multicast page. By default it joins <see cref="GroupAddress"/>:<see cref="Port"/> with a
/// <see cref="MulticastReceiver"/> (a UDP socket, no capture rights needed). With
/// <see cref="PortAny"/> or <see cref="CaptureAllMulticast"/> it captures at the NIC with
/// <see cref="NpcapMulticastCapture"/> instead — every port of the group, or every multicast
/// group — and <see cref="CaptureAvailability"/> says whether that capture could open and, if
/// not, which <see cref="CaptureBlocker"/> stopped it (it stays null on the UDP path).
/// </summary>
/// <remarks>
/// Each packet is decoded by <see cref="PacketDecoderEngine"/>, mDNS answers are kept by
/// <see cref="MdnsCacheService"/> (<see cref="MdnsEntries"/>), and the group is named from
/// <see cref="MulticastGroupDatabase"/> (<see cref="GroupName"/>).
/// </remarks>
public sealed partial class MulticastViewModel : ObservableObject, IDisposable
{
    /// <summary>Most packets kept in the list; older ones are dropped first.</summary>
    private const int MaxPackets = 5000;

    private readonly ILogger<MulticastViewModel> _logger;
    private readonly PacketDecoderEngine _decoder;
    private readonly MdnsCacheService _mdns;
    private readonly UiContext _ui = new();

    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private MulticastReceiver? _receiver;
    private NpcapMulticastCapture? _capture;
    private RunFilter _filter = new(null, null);

    public MulticastViewModel(ILogger<MulticastViewModel> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _decoder = new PacketDecoderEngine(logger);
        _mdns = new MdnsCacheService(logger);
        _mdns.CacheUpdated += (_, _) => _ui.Post(RefreshMdnsEntries);
        _groupName = NameOf(_groupAddress, _port);
    }

    /// <summary>Quick-join groups.</summary>
    public IReadOnlyList<MulticastGroupInfo> Presets { get; } = MulticastGroupDatabase.GetPresets();

    /// <summary>The IPv4 multicast group to join (224.0.0.0/4).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCaptureCommand), nameof(JoinGroupCommand))]
    private string _groupAddress = "224.0.0.251";

    /// <summary>The UDP port to join on, unless <see cref="PortAny"/>.</summary>
    [ObservableProperty] private int _port = 5353;

    /// <summary>Every port of the group: needs NIC capture, since a socket is bound to one port.</summary>
    [ObservableProperty] private bool _portAny;

    /// <summary>The all-multicast preference: capture every multicast group at the NIC, not just the joined one.</summary>
    [ObservableProperty] private bool _captureAllMulticast;

    /// <summary>Also capture broadcast frames (NIC capture only).</summary>
    [ObservableProperty] private bool _includeBroadcast;

    /// <summary>The capture interface for NIC capture; empty lets <c>NetworkDeviceSelector</c> choose.</summary>
    [ObservableProperty] private string _interfaceName = "";

    /// <summary>The quick-join preset last chosen; choosing one fills <see cref="GroupAddress"/>.</summary>
    [ObservableProperty] private MulticastGroupInfo? _selectedPreset;

    /// <summary>The well-known name of the group, or the protocol its port suggests.</summary>
    [ObservableProperty] private string _groupName;

    /// <summary>True while the socket is joined or the capture device is open.</summary>
    [ObservableProperty] private bool _isListening;

    /// <summary>True from a successful start until the stop has wound down.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCaptureCommand), nameof(StopCaptureCommand), nameof(JoinGroupCommand))]
    private bool _isCapturing;

    /// <summary>The NIC capture's verdict; null while the UDP join is used.</summary>
    [ObservableProperty] private CaptureAvailability? _captureAvailability;

    [ObservableProperty] private string _statusText = "Ready";

    /// <summary>Why the typed group cannot be joined; null when it is a multicast group (or blank).</summary>
    [ObservableProperty] private string? _groupError;

    /// <summary>The packet whose decode is shown.</summary>
    [ObservableProperty] private MulticastPacket? _selectedPacket;

    /// <summary>Received packets, oldest first, each decoded.</summary>
    public ObservableCollection<MulticastPacket> Packets { get; } = new();

    /// <summary>The mDNS records answered on the link.</summary>
    public ObservableCollection<MdnsCacheEntry> MdnsEntries { get; } = new();

    partial void OnGroupAddressChanged(string value)
    {
        GroupName = NameOf(value, Port);
        GroupError = CanStartOrRejoin() || string.IsNullOrWhiteSpace(value)
            ? null
            : $"{value.Trim()} is not an IPv4 multicast group — multicast is 224.0.0.0 to 239.255.255.255";
    }

    partial void OnPortChanged(int value) => GroupName = NameOf(GroupAddress, value);

    partial void OnSelectedPresetChanged(MulticastGroupInfo? value)
    {
        if (value is not null) GroupAddress = value.Address;
    }

    private static string NameOf(string group, int port) =>
        MulticastGroupDatabase.Lookup(group?.Trim() ?? "") is { } known
            ? $"{known.Name} — {known.Description}"
            : MulticastGroupDatabase.IdentifyProtocol(group?.Trim() ?? "", port);

    private bool CanStart() => !IsCapturing && MulticastReceiver.IsMulticastGroup((GroupAddress ?? "").Trim());

    private bool CanStop() => IsCapturing;

    /// <summary>Joins <see cref="GroupAddress"/>, leaving a group already joined first.</summary>
    [RelayCommand(CanExecute = nameof(CanStartOrRejoin))]
    private async Task JoinGroupAsync()
    {
        if (IsCapturing) await StopCaptureAsync();
        await StartCaptureAsync();
    }

    private bool CanStartOrRejoin() => MulticastReceiver.IsMulticastGroup((GroupAddress ?? "").Trim());

    /// <summary>
    /// Opens the socket or the capture device and returns once it is open (or refused); packets
    /// then arrive in the background until <see cref="StopCaptureCommand"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartCaptureAsync()
    {
        if (IsCapturing) return;
        var group = (GroupAddress ?? "").Trim();
        if (!MulticastReceiver.IsMulticastGroup(group))
        {
            StatusText = $"{group} is not an IPv4 multicast group — multicast is 224.0.0.0 to 239.255.255.255";
            return;
        }

        var cts = new CancellationTokenSource();
        var nicCapture = PortAny || CaptureAllMulticast;
        var hint = string.IsNullOrWhiteSpace(InterfaceName) ? null : InterfaceName.Trim();
        try
        {
            Task run;
            if (nicCapture)
            {
                _filter = CaptureAllMulticast ? new RunFilter(null, null) : new RunFilter(group, PortAny ? null : Port);
                var capture = new NpcapMulticastCapture(_logger);
                capture.PacketCaptured += OnPacket;
                var includeBroadcast = IncludeBroadcast;
                try
                {
                    await Task.Run(() => capture.Open(hint!, includeBroadcast));
                }
                catch (Exception ex)
                {
                    capture.PacketCaptured -= OnPacket;
                    capture.Dispose();
                    var verdict = ex is CaptureUnavailableException unavailable
                        ? unavailable.Availability
                        : CaptureCapability.Classify(ex, CaptureCapability.CurrentPlatform);
                    CaptureAvailability = verdict;
                    StatusText = $"Capture could not start — {verdict.Blocker}: {verdict.Explanation}" +
                                 (PortAny && !CaptureAllMulticast ? " (clear 'any port' to join one port without capture rights)" : "");
                    _logger.LogWarning("Multicast capture refused: {Blocker}: {Detail}", verdict.Blocker, verdict.Detail ?? verdict.Explanation);
                    cts.Dispose();
                    return;
                }
                CaptureAvailability = CaptureAvailability.Available;
                _capture = capture;
                run = capture.RunAsync(cts.Token);
                StatusText = CaptureAllMulticast
                    ? $"Capturing all multicast on {capture.DeviceDescription ?? capture.DeviceName}"
                    : $"Capturing {group} (any port) on {capture.DeviceDescription ?? capture.DeviceName}";
            }
            else
            {
                CaptureAvailability = null;
                _filter = new RunFilter(null, null);
                var receiver = new MulticastReceiver(group, Port, _logger);
                receiver.PacketReceived += OnPacket;
                MulticastMembership membership;
                try
                {
                    membership = await receiver.JoinAsync(null, cts.Token, hint);
                }
                catch (Exception ex)
                {
                    receiver.PacketReceived -= OnPacket;
                    receiver.Dispose();
                    StatusText = $"Could not join {group}:{Port} — {ex.Message}";
                    _logger.LogWarning("Multicast join of {Group}:{Port} failed: {Error}", group, Port, ex.Message);
                    cts.Dispose();
                    return;
                }
                _receiver = receiver;
                run = Task.Run(() => receiver.ReceiveAsync(membership, cts.Token));
                StatusText = $"Joined {group}:{Port} on {hint ?? membership.InterfaceAddress.ToString()}";
            }

            _runCts = cts;
            IsListening = true;
            IsCapturing = true;
            _runTask = run.ContinueWith(t => _ui.Post(() => OnRunEnded(cts, t)), TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            cts.Dispose();
            _logger.LogWarning(ex, "Multicast start failed");
            StatusText = $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>Leaves the group or closes the capture, and waits for the receive loop to end.</summary>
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
            catch (Exception ex) { _logger.LogDebug(ex, "Multicast run ended with an error"); }
        }
        // The run's own ending normally tears down; this covers a context that has not run it yet.
        TearDown(cts);
        StatusText = $"Stopped — {Packets.Count} packet(s)";
    }

    /// <summary>Empties the packet list and the mDNS cache.</summary>
    [RelayCommand]
    private void Clear()
    {
        Packets.Clear();
        _mdns.Clear();
        SelectedPacket = null;
    }

    private void OnRunEnded(CancellationTokenSource cts, Task run)
    {
        if (run.IsFaulted && run.Exception?.GetBaseException() is { } error)
        {
            _logger.LogWarning(error, "Multicast receive ended with an error");
            StatusText = $"Receiving stopped: {error.Message}";
        }
        TearDown(cts);
    }

    private void TearDown(CancellationTokenSource cts)
    {
        if (!ReferenceEquals(_runCts, cts)) return;
        _runCts = null;
        if (_receiver is { } receiver)
        {
            receiver.PacketReceived -= OnPacket;
            receiver.Dispose();
            _receiver = null;
        }
        if (_capture is { } capture)
        {
            capture.PacketCaptured -= OnPacket;
            capture.Dispose();
            _capture = null;
        }
        cts.Dispose();
        IsListening = false;
        IsCapturing = false;
    }

    /// <summary>Runs on the receive or capture thread: filter, decode, cache, then hand to the list.</summary>
    private void OnPacket(object? sender, MulticastPacket packet)
    {
        var filter = _filter;
        if (filter.Group is { } group && packet.GroupAddress != group) return;
        if (filter.Port is { } port && packet.DestPort != port) return;
        try
        {
            _decoder.Decode(packet);
            if (packet.Protocol == "mDNS") _mdns.ProcessPacket(packet);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Multicast decode failed: {Error}", ex.Message);
        }
        _ui.Post(() =>
        {
            Packets.Add(packet);
            while (Packets.Count > MaxPackets) Packets.RemoveAt(0);
        });
    }

    private void RefreshMdnsEntries()
    {
        MdnsEntries.Clear();
        foreach (var entry in _mdns.GetAll()) MdnsEntries.Add(entry);
    }

    public void Dispose()
    {
        if (_runCts is { } cts)
        {
            cts.Cancel();
            TearDown(cts);
        }
    }

    /// <summary>What the NIC capture keeps: one group (or all), one port (or all).</summary>
    private sealed record RunFilter(string? Group, int? Port);
}
