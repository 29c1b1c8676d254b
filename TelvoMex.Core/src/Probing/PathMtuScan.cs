using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// RttMs and Ttl are meaningful only for Passed; every other outcome reports 0 for both.
/// </summary>
public sealed record PathMtuProbeReply(
    PathMtuProbeOutcome Outcome,
    string? Responder,
    string Detail,
    long RttMs,
    int Ttl);

/// <summary>
/// Platform primitive: one sized, Don't-Fragment probe to a device, sent as a Ping-class call
/// (<see cref="System.Net.NetworkInformation.Ping"/>) rather than a raw ICMP probe.
/// </summary>
public interface IPathMtuProbeSender
{
    /// <summary>
    /// packetSize is the whole on-wire IP packet, not the ICMP payload.
    /// </summary>
    Task<PathMtuProbeReply> SendAsync(IPAddress target, int packetSize, int timeoutMs, CancellationToken ct);
}

/// <summary>
/// <see cref="System.Net.NetworkInformation.Ping"/>-backed sender. <paramref name="packetSize"/> is
/// the on-wire IP size; the ICMP payload is <c>packetSize − 28</c> (20-byte IPv4 header + 8-byte
/// ICMP header), or <c>packetSize − 48</c> for IPv6 (40-byte header + 8-byte ICMPv6 header).
/// </summary>
public sealed class SystemPathMtuProbeSender : IPathMtuProbeSender
{
    public async Task<PathMtuProbeReply> SendAsync(IPAddress target, int packetSize, int timeoutMs, CancellationToken ct)
    {
        // Example: 1500 gives a 1472-byte payload. Sizes below the header size clamp to an empty
        // payload. The 28 assumes an IPv4 header with no options; IPv6 uses 48.
        var headerSize = target.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 48 : 28;
        var payload = new byte[Math.Max(0, packetSize - headerSize)];
        var options = new PingOptions { DontFragment = true };
        using var ping = new Ping();
        try
        {
            PingReply reply = await ping.SendPingAsync(
                target, TimeSpan.FromMilliseconds(timeoutMs), payload, options, ct);

            switch (reply.Status)
            {
                case IPStatus.Success:
                    return new PathMtuProbeReply(PathMtuProbeOutcome.Passed,
                        reply.Address?.ToString(), "OK", reply.RoundtripTime, reply.Options?.Ttl ?? 0);
                case IPStatus.PacketTooBig:
                    return new PathMtuProbeReply(PathMtuProbeOutcome.TooBig,
                        reply.Address?.ToString(), "Fragmentation needed", 0, 0);
                default:
                    // Every other status, including TimedOut, becomes NoReply and carries the
                    // status name as detail.
                    return new PathMtuProbeReply(PathMtuProbeOutcome.NoReply, null, reply.Status.ToString(), 0, 0);
            }
        }
        catch (PlatformNotSupportedException pnse)
        {
            return new PathMtuProbeReply(PathMtuProbeOutcome.Unsupported, null, pnse.Message, 0, 0);
        }
        catch (PingException pe)
        {
            // The inner exception's message is preferred because it usually names the socket-level
            // cause.
            return new PathMtuProbeReply(PathMtuProbeOutcome.NoReply, null, pe.InnerException?.Message ?? pe.Message, 0, 0);
        }
    }
}
