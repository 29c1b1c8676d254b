using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Dashboard
{
    /// <summary>
    /// <see cref="IHostPinger"/> backed by the OS's own ping — so it needs no
    /// special privilege.
    /// </summary>
    public sealed class SystemHostPinger : IHostPinger
    {
        public async Task<bool> IsAliveAsync(
            System.Net.IPAddress address, int timeoutMs, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Addresses that are never a probe target count as not alive.
            if (ProbeTargetPolicy.IsNeverAProbeTarget(address))
                return false;

            using var ping = new System.Net.NetworkInformation.Ping();
            try
            {
                // Cancellation through ct is not caught below, so it propagates to the caller.
                PingReply reply = await ping.SendPingAsync(
                    address, TimeSpan.FromMilliseconds(timeoutMs), buffer: null, options: null, ct)
                    .ConfigureAwait(false);
                // Every status other than Success, such as TimedOut, counts as not alive.
                return reply.Status == IPStatus.Success;
            }
            catch (PingException) { return false; }
            catch (PlatformNotSupportedException) { return false; }
        }
    }
}
