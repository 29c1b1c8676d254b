/*
 * Creates probe executors per mode and target, and describes per-mode availability and DSCP
 * support before any executor is built.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelvoMex.Core.Probing
{
    public interface IProbeExecutorFactory
    {
        Task<IProbeExecutor> CreateAsync(ProbeMode mode, string targetIp, CancellationToken ct = default);

        RawIcmpTracerouteVerdict RawTracerouteVerdict { get; }

        ProbeExecutorAvailability DescribeAvailability(ProbeMode mode);

        DscpWireSupport DescribeDscpSupport(ProbeMode mode, int dscpValue);

        /// <summary>
        /// Answers DSCP support as though the raw traceroute verdict allowed raw sockets.
        /// </summary>
        DscpWireSupport DescribeDscpSupportIfRawTracerouteWereUsable(ProbeMode mode, int dscpValue);
    }
}
