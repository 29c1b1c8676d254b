using SharpPcap;

namespace TelvoMex.Core.Network.Capture;

/// <summary>
/// Where a capture session's devices come from. The default is libpcap's live device list
/// (<c>LibPcapLiveDeviceList.New()</c>); a session given a source enumerates through it instead,
/// so the device choice and open path can run over a chosen set of devices.
/// </summary>
public interface ICaptureDeviceSource
{
    /// <summary>
    /// The devices capture may choose from, in the order the selector should consider them.
    /// Throws when enumeration itself fails; the session classifies the exception.
    /// </summary>
    IReadOnlyList<ILiveDevice> Enumerate();
}
