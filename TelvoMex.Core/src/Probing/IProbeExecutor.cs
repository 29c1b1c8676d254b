/*
 * Contract for sending one probe to a target IP at a given TTL, and for stating the executor's
 * mode, elevation and DSCP traits.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Core.Probing
{
    public interface IProbeExecutor
    {
        ProbeMode Mode { get; }

        bool RequiresElevation { get; }

        bool HonorsDscp { get; }

        Task<ProbeResult> SendProbeAsync(string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct = default);
    }
}
