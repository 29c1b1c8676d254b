namespace TelvoMex.Core.Network.Capture;

/// <summary>
/// Why packet capture cannot run — the verdict carried by <see cref="CaptureAvailability"/>.
/// <see cref="CaptureCapability.Classify"/> and <see cref="CaptureCapability.Preflight()"/> produce
/// the values; <see cref="CaptureCapability.ExplanationFor"/> words them per OS.
/// </summary>
/// <remarks>
/// Some callers name the same verdict differently (<see cref="LibraryMissing"/>,
/// <see cref="NoDevices"/>, <see cref="NotConstructed"/>); those names are aliases of the same
/// value, so a filter written with either name catches the one verdict.
/// </remarks>
public enum CaptureBlocker
{
    /// <summary>Nothing blocks capture.</summary>
    None = 0,

    /// <summary>The capture library (Npcap on Windows, libpcap elsewhere) could not be found or loaded.</summary>
    DriverNotInstalled = 1,

    /// <summary>Alias of <see cref="DriverNotInstalled"/>: the native capture library is missing.</summary>
    LibraryMissing = DriverNotInstalled,

    /// <summary>
    /// Alias of <see cref="DriverNotInstalled"/>: the capture library's device list could not be
    /// constructed because its native library would not load.
    /// </summary>
    NotConstructed = DriverNotInstalled,

    /// <summary>The driver refused the open for lack of rights (CAP_NET_RAW, /dev/bpf*, Npcap admin-only mode).</summary>
    PermissionDenied = 2,

    /// <summary>The driver reports no capture devices, or the named device does not exist.</summary>
    NoCaptureDevices = 3,

    /// <summary>Alias of <see cref="NoCaptureDevices"/>.</summary>
    NoDevices = NoCaptureDevices,

    /// <summary>The device exists but would not open, for a reason other than rights.</summary>
    OpenFailed = 4,

    /// <summary>Another capture session in this process already holds the device.</summary>
    HeldByAnotherCapture = 5,

    /// <summary>Enumerating the capture devices failed after the library loaded.</summary>
    DeviceEnumerationFailed = 6,

    /// <summary>The capture runtime failed to initialise for a reason none of the above names.</summary>
    OtherInitFailure = 7,
}
