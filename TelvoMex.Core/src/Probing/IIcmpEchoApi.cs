using System.Net;

namespace TelvoMex.Core.Probing;

/// <summary>
/// One ICMP echo through the operating system's own echo facility (no raw socket), so it needs
/// no elevation. <see cref="PingIcmpEchoApi"/> is the portable implementation.
/// </summary>
public interface IIcmpEchoApi
{
    /// <summary>
    /// Sends one Echo Request to <paramref name="destination"/> with the given TTL and DF flag and
    /// <paramref name="data"/> as payload, and reports how it ended.
    /// </summary>
    Task<IcmpEchoReply> SendEchoAsync(
        IPAddress destination,
        int ttl,
        bool dontFragment,
        byte[] data,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
