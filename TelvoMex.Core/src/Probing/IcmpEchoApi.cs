using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace TelvoMex.Core.Probing;

/// <summary>Minimal ICMP echo output: RTT in milliseconds (fractional) plus peer-reported IPv4 TTL when present.</summary>
public readonly record struct IcmpEchoReply(System.Net.NetworkInformation.IPStatus Status, IPAddress? Responder, double RoundTripMs, int? ReplyTtl);

/// <summary>
/// <see cref="System.Net.NetworkInformation.Ping"/>-backed echo; usable where raw packet sockets are unavailable.
/// </summary>
public sealed class PingIcmpEchoApi : IIcmpEchoApi
{
    public async Task<IcmpEchoReply> SendEchoAsync(
        IPAddress destination,
        int ttl,
        bool dontFragment,
        byte[] payload,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // A new Ping is made and disposed on every call, so no state carries over between echoes.
        using var ping = new Ping();
        var options = new PingOptions(ttl, dontFragment);
        // RTT is timed around the awaited call, in fractional milliseconds, rather than taken from
        // reply.RoundtripTime.
        var sw = Stopwatch.StartNew();
        PingReply reply = await ping.SendPingAsync(destination, (int)timeout.TotalMilliseconds, payload, options)
            .ConfigureAwait(false);
        sw.Stop();
        // ReplyTtl is null when the reply carries no options.
        return new IcmpEchoReply(reply.Status, reply.Address, sw.Elapsed.TotalMilliseconds, reply.Options?.Ttl);
    }
}
