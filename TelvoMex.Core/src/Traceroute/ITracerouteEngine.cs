/*
 * Runs a traceroute from a session config through a caller-supplied executor, with a separate
 * parallel entry point; both return a traceroute result.
 */
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Probing;

namespace TelvoMex.Core.Traceroute
{
    public interface ITracerouteEngine
    {
        Task<TracerouteResult> RunAsync(ProbeSessionConfig config, IProbeExecutor executor, CancellationToken ct = default);

        Task<TracerouteResult> RunParallelAsync(ProbeSessionConfig config, IProbeExecutor executor, CancellationToken ct = default);
    }
}
