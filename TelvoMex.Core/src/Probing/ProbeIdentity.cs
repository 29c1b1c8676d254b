using System.Net;

namespace TelvoMex.Core.Probing;

/// <summary>
/// The fields that identify an ICMP echo probe: destination, Identifier and Sequence.
///
/// <para>Together these three values are the key under which a received datagram is
/// matched back to the <see cref="ProbeResult"/> waiting on it. Kept a value type so
/// lookups don't allocate.</para>
/// </summary>
internal readonly record struct ProbeIdentity
{
    /// <summary>
    /// The destination the probe was sent to.
    /// </summary>
    public required IPAddress Destination { get; init; }

    /// <summary>The echo Identifier.</summary>
    public required ushort Identifier { get; init; }

    /// <summary>
    /// The echo Sequence.
    /// </summary>
    public required ushort Sequence { get; init; }
}
