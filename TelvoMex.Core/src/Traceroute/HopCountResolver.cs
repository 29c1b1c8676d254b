/*
 * Returns the first TTL at which an echo to the target succeeds, e.g. 3 when TTLs 1 and 2 come
 * back TtlExpired. TtlExpired and TimedOut move on to the next TTL, while any other status, any
 * non-cancellation exception, or running past maxHops gives null.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace TelvoMex.Core.Traceroute;

/// <summary>
/// Finds how many hops away a host is by pinging it with a rising TTL.
/// </summary>
public static class HopCountResolver
{
    public static async Task<int?> ResolveHopCountAsync(
        IPAddress target,
        int maxHops = 30,
        int timeoutMs = 2000,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        using var ping = new Ping();
        byte[] payload = new byte[32];

        for (int ttl = 1; ttl <= maxHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var options = new PingOptions(ttl, true);
                PingReply reply = await ping.SendPingAsync(
                    target, TimeSpan.FromMilliseconds(timeoutMs), payload, options, ct);

                if (reply.Status == IPStatus.Success)
                    return ttl;

                if (reply.Status != IPStatus.TtlExpired && reply.Status != IPStatus.TimedOut)
                    return null;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not turned into null by the catch-all below.
                throw;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }
}
