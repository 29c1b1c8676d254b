using System.Net;
using System.Net.Sockets;

namespace TelvoMex.Core.Probing;

/// <summary>
/// What distinguishes one transport probe from every other in flight: where it was sent, with which
/// protocol and which ports, as an ICMP error quotes them back.
/// </summary>
internal readonly record struct TransportProbeIdentity
{
    /// <summary>The probe destination as the caller wrote it — for TCP, what the SYN went to.</summary>
    public required IPAddress Destination { get; init; }

    /// <summary>UDP or TCP — the identity does not correlate ICMP.</summary>
    public required ProtocolType Protocol { get; init; }

    /// <summary>
    /// The source port, quoted back in the ICMP error.
    /// </summary>
    public required ushort SourcePort { get; init; }

    /// <summary>
    /// Where the probe was aimed; the quoted destination port must match it as well.
    /// </summary>
    public required ushort DestinationPort { get; init; }
}
