/*
 * Lifecycle contract for an asynchronously disposable probe scheduler that moves between stopped,
 * running and paused, and raises events for completed traceroute cycles and ping probes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Traceroute;

namespace TelvoMex.Core.Scheduling
{
    public interface IProbeScheduler : IAsyncDisposable
    {
        SchedulerState State { get; }

        Task StartAsync(CancellationToken ct = default);

        Task StopAsync();

        Task PauseAsync();

        Task ResumeAsync();

        event EventHandler<TracerouteResult>? TracerouteCycleCompleted;

        event EventHandler<ProbeResult>? PingProbeCompleted;

        /// <summary>
        /// Raised with the exception when a probe executor cannot be used.
        /// </summary>
        event EventHandler<ProbeExecutorUnavailableException>? ProbeRefused;
    }
}
