using Microsoft.Extensions.Logging;
using SharpPcap;
using SharpPcap.LibPcap;

namespace TelvoMex.Core.Network.Capture;

/// <summary>
/// What the session delivered when the adapter opened: the device actually bound,
/// why it was chosen, and whether the BPF filter compiled — plus the filter itself.
/// </summary>
public sealed record PcapOpenStatus(
    string DeviceName,
    string DeviceDescription,
    string SelectionExplanation,
    string Filter,
    bool FilterApplied,
    string? FilterError);

/// <summary>
/// <para>
/// Base class for the passive capture sessions — the one place device
/// selection, the BPF filter, packet arrival and start/stop live, so the ARP and
/// mDNS adapters stop each carrying a private copy of the same SharpPcap wiring and
/// can no longer drift onto different devices.
/// </para>
/// </summary>
public abstract class PcapCaptureSession : IDisposable
{
    /// <summary>
    /// Every open capture device in the process, and the session holding it.
    /// A second handle on a device already held by another session is refused,
    /// and a session never closes or disposes a handle it does not hold.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ILiveDevice, PcapCaptureSession> Holders = new();

    private readonly ILogger _logger;
    private readonly string _subsystem;
    private readonly ICaptureDeviceSource? _deviceSource;

    private ILiveDevice? _device;
    private bool _opened;
    private bool _disposed;

    /// <summary>A BPF filter expression, or empty for no filter.</summary>
    protected abstract string BuildFilter();

    /// <summary>One captured frame. Called on the capture thread — must not block it.</summary>
    protected abstract void OnFrame(PacketCapture e);

    /// <param name="logger">Logger for the shared lifecycle messages.</param>
    /// <param name="subsystem">
    /// Short name prefixed to those messages ("ARP", "mDNS"), so the two feeds can
    /// be told apart in a shared log.
    /// </param>
    protected PcapCaptureSession(ILogger logger, string subsystem)
        : this(logger, subsystem, deviceSource: null)
    {
    }

    /// <param name="deviceSource">
    /// Source of capture devices; when null, devices are enumerated through
    /// <see cref="LibPcapLiveDeviceList.New"/>.
    /// </param>
    private protected PcapCaptureSession(ILogger logger, string subsystem, ICaptureDeviceSource? deviceSource)
    {
        _logger = logger;
        _subsystem = subsystem;
        _deviceSource = deviceSource;
    }

    protected ILogger Logger => _logger;

    /// <summary>libpcap read timeout, ms. Default suits packets that may never arrive.</summary>
    protected virtual int ReadTimeoutMs => 500;

    /// <summary>Called once the adapter has opened, with what it actually bound.</summary>
    protected virtual void OnOpened(PcapOpenStatus status) { }

    /// <summary>True once the adapter is open and not yet stopped.</summary>
    public bool IsOpen => _opened && _device != null;

    /// <summary>The interface or adapter name actually capturing, or null before open.</summary>
    public string? DeviceName => _device?.Name;

    /// <summary>The device's human description, or null before open.</summary>
    public string? DeviceDescription => _device?.Description;

    /// <summary>
    /// Claims a network adapter for passive capture: choose the device, compile the
    /// BPF filter, and register the frame handler. Wraps enumeration and open
    /// failures in <see cref="CaptureUnavailableException"/> carrying the
    /// classification SharpPcap never gave us.
    /// </summary>
    /// <param name="deviceHint">
    /// Optional device hint passed to <see cref="NetworkDeviceSelector"/>, which
    /// makes the final choice.
    /// </param>
    public void Open(string? deviceHint)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // OpenOn repeats these checks because internal callers reach it directly, without going
        // through Open.
        if (_device != null)
        {
            throw new InvalidOperationException($"{_subsystem}: already open on {_device.Name}");
        }

        // Enumeration throws on an empty list, so the selector below is never handed one.
        var devices = EnumerateDevices();

        var selection = NetworkDeviceSelector.Select(
            devices.Select(d => new LiveDeviceInfo(d)).ToList(),
            deviceHint);

        // The selector can still pick nothing from a non-empty list; that is reported the same way
        // as having no devices at all.
        if (selection.Device == null)
        {
            throw new CaptureUnavailableException(new CaptureAvailability(
                CaptureBlocker.NoCaptureDevices,
                CaptureCapability.ExplanationFor(CaptureBlocker.NoCaptureDevices, CaptureCapability.CurrentPlatform)));
        }

        if (selection.IsSubstituted)
        {
            _logger.LogWarning("{Subsystem}: {Explanation}", _subsystem, selection.Explanation);
        }

        // Inner unwraps the selector's view back to the live device enumerated above.
        OpenOn(selection.Device.Inner, selection.Explanation);
    }

    /// <summary>
    /// Opens an adapter the caller already chose. Ownership is transferred:
    /// <see cref="Dispose"/> closes the adapter.
    /// </summary>
    internal void OpenOn(ILiveDevice device, string? selectionExplanation = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_device != null)
        {
            throw new InvalidOperationException($"{_subsystem}: already open on {_device.Name}");
        }

        // One handle per device per PROCESS. If another session already holds this
        // device, this one must not open a second handle beside it, and must not
        // adopt or close the other holder's handle either. It refuses instead, on the
        // same route as a device that will not open.
        if (!TryClaim(device, out var heldBy))
        {
            var holder = heldBy?._subsystem ?? "another capture";
            var explanation = $"{device.Name} is held by {holder}";
            var refused = new CaptureAvailability(
                CaptureBlocker.HeldByAnotherCapture,
                CaptureCapability.ExplanationFor(CaptureBlocker.HeldByAnotherCapture, CaptureCapability.CurrentPlatform, explanation),
                explanation);
            _logger.LogWarning(
                "{Subsystem}: {Device} is held by {Holder} in this process — refusing to open rather than adopt or close a handle this session did not create",
                _subsystem, device.Name, heldBy?._subsystem);
            // Thrown before a handler is attached or the device is touched, so the holder's handle
            // and subscription stay exactly as they were.
            throw new CaptureUnavailableException(refused);
        }

        // A pcap handle that is already open was opened outside this seam; it is
        // reused as-is, so say so in the log.
        var pcap = device as PcapDevice;
        // TryClaim just succeeded, so no session holds this device; an open handle here came from
        // somewhere else.
        if (pcap != null && pcap.Opened)
        {
            _logger.LogWarning(
                "{Subsystem}: {Device} reports an open pcap handle that no capture session holds — it was opened outside the capture seam and will be reused as-is, not re-activated",
                _subsystem, device.Name);
        }

        _logger.LogInformation(
            "{Subsystem}: opening {Device} ({Desc}) — {Why}",
            _subsystem, device.Name, device.Description, selectionExplanation ?? "device supplied by caller");

        // Every path that gives the device up removes this same handler: the failed open below,
        // the end of RunAsync, and Dispose.
        device.OnPacketArrival += HandlePacketArrival;
        try
        {
            device.Open(new DeviceConfiguration { Mode = DeviceModes.Promiscuous, ReadTimeout = ReadTimeoutMs });
        }
        catch (Exception ex)
        {
            device.OnPacketArrival -= HandlePacketArrival;
            try { device.Close(); }
            catch (Exception closeEx) { _logger.LogDebug(closeEx, "{Subsystem}: closing the refused device failed", _subsystem); }
            // Dropping the claim after a failed open lets a retry or another session claim this
            // device later.
            Release(device);
            var availability = CaptureCapability.Classify(ex, CaptureCapability.CurrentPlatform);
            _logger.LogWarning("{Subsystem}: {Device} refused to open — {Blocker}: {Detail}",
                _subsystem, device.Name, availability.Blocker, availability.Detail ?? ex.Message);
            throw new CaptureUnavailableException(availability, ex);
        }

        _device = device;
        // Set only after Open succeeds. A failed filter below does not undo them.
        _opened = true;

        var filter = BuildFilter();
        string? filterError = null;
        bool filterApplied;
        try
        {
            device.Filter = filter;
            filterApplied = true;
            _logger.LogDebug("{Subsystem}: BPF filter set: {Filter}", _subsystem, filter);
        }
        catch (Exception ex)
        {
            // A refused filter is not fatal. The adapter stays open and captures every frame, and
            // OnOpened receives the error text.
            filterApplied = false;
            filterError = ex.Message;
            _logger.LogWarning("{Subsystem}: BPF filter '{Filter}' refused, capturing unfiltered: {Error}",
                _subsystem, filter, ex.Message);
        }

        // Description falls back to Name, so the status never carries a null description.
        OnOpened(new PcapOpenStatus(device.Name, device.Description ?? device.Name,
            selectionExplanation ?? string.Empty, filter, filterApplied, filterError));
    }

    /// <summary>
    /// Starts capture on an opened session and awaits until
    /// <paramref name="ct"/> is cancelled. Stops capture and releases the device
    /// when the task ends, however it ends.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var device = _device ?? throw new InvalidOperationException($"{_subsystem}: Open must succeed before RunAsync");
        // After a finished run, _device is still set but _opened is false, so a second RunAsync is
        // refused here.
        if (!_opened)
        {
            throw new InvalidOperationException($"{_subsystem}: Open must succeed before RunAsync");
        }

        device.StartCapture();
        _logger.LogInformation("{Subsystem}: capture active on {Device}", _subsystem, device.Description ?? device.Name);

        try
        {
            // Returns only on cancellation, so a token that never cancels keeps capture running
            // indefinitely. An already-cancelled token ends it at once, and the finally block
            // still stops capture.
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // requested shutdown
        }
        finally
        {
            // Closes but does not dispose the device. _device stays set, so Open on this session
            // keeps throwing afterwards, while IsOpen turns false.
            TearDown(device, disposeDevice: false);
            device.OnPacketArrival -= HandlePacketArrival;
            _opened = false;
            _logger.LogInformation("{Subsystem}: capture stopped", _subsystem);
        }
    }

    /// <summary>
    /// Opens the adapter and runs the session's whole lifecycle on it.
    /// </summary>
    public async Task CaptureAsync(string? deviceHint, CancellationToken ct)
    {
        Open(deviceHint);
        await RunAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens an already-chosen adapter and runs the session's whole lifecycle on it.
    /// </summary>
    internal async Task CaptureOnDeviceAsync(ILiveDevice device, CancellationToken ct, string? selectionExplanation = null)
    {
        OpenOn(device, selectionExplanation);
        await RunAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A named method rather than a lambda, so the exact delegate added in OpenOn can be removed
    /// again.
    /// </summary>
    private void HandlePacketArrival(object? sender, PacketCapture e)
    {
        OnFrame(e);
    }

    private IReadOnlyList<ILiveDevice> EnumerateDevices()
    {
        IReadOnlyList<ILiveDevice> devices;
        try
        {
            // Materialised inside the try, so enumeration failures surface here to be classified,
            // and Count is available below.
            devices = _deviceSource == null
                ? LibPcapLiveDeviceList.New().Cast<ILiveDevice>().ToList()
                : _deviceSource.Enumerate();
        }
        catch (Exception ex)
        {
            throw new CaptureUnavailableException(CaptureCapability.Classify(ex, CaptureCapability.CurrentPlatform), ex);
        }

        if (devices.Count == 0)
        {
            throw new CaptureUnavailableException(new CaptureAvailability(
                CaptureBlocker.NoCaptureDevices,
                CaptureCapability.ExplanationFor(CaptureBlocker.NoCaptureDevices, CaptureCapability.CurrentPlatform)));
        }

        return devices;
    }

    /// <summary>
    /// Stops capture and releases the device.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var device = _device;
        if (device != null)
        {
            // This does nothing if this session no longer holds the claim, for example after
            // RunAsync has already released it.
            TearDown(device, disposeDevice: true);
            device.OnPacketArrival -= HandlePacketArrival;
        }
        _opened = false;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Stops capture, closes the device and releases the claim. Guarded by the
    /// claim, so a session never tears down — or disposes — a device some other
    /// session holds.
    /// </summary>
    private void TearDown(ILiveDevice device, bool disposeDevice)
    {
        // Without the claim this session touches nothing: no stop, no close and no dispose.
        if (!Holds(device))
        {
            return;
        }

        // Failures are swallowed so that Release below always runs. Otherwise the device would
        // stay claimed for as long as it lives.
        try { device.StopCapture(); } catch { /* device may already be stopped */ }
        try { device.Close(); } catch { /* best effort on shutdown */ }
        if (disposeDevice)
        {
            device.Dispose();
        }
        Release(device);
    }

    /// <summary>
    /// Records this session as <paramref name="device"/>'s holder, unless one is
    /// already — in which case the existing holder is reported and nothing changes.
    /// </summary>
    private bool TryClaim(ILiveDevice device, out PcapCaptureSession? holder)
    {
        // The lock makes the lookup and the add one step, so two sessions racing for the same
        // device cannot both win. ConditionalWeakTable compares keys by reference and does not
        // keep the device alive.
        lock (Holders)
        {
            if (Holders.TryGetValue(device, out holder))
            {
                return false;
            }
            Holders.Add(device, this);
            return true;
        }
    }

    private bool Holds(ILiveDevice device)
    {
        lock (Holders)
        {
            // Held means held by this exact instance, not merely by some session.
            return Holders.TryGetValue(device, out var who) && ReferenceEquals(who, this);
        }
    }

    private void Release(ILiveDevice device)
    {
        lock (Holders)
        {
            // Holds takes the same lock again; Monitor locks are reentrant on one thread. Only
            // this session's own entry is ever removed.
            if (Holds(device)) Holders.Remove(device);
        }
    }

    /// <summary>Whether any capture session in this process currently holds <paramref name="device"/>.</summary>
    internal static bool IsHeld(ILiveDevice device)
    {
        lock (Holders) return Holders.TryGetValue(device, out _);
    }

    private sealed class LiveDeviceInfo : NetworkDeviceSelector.IDeviceInfo
    {
        public LiveDeviceInfo(ILiveDevice inner) => Inner = inner;
        public ILiveDevice Inner { get; }
        public string Name => Inner.Name;
        public string? Description => Inner.Description;
    }
}
