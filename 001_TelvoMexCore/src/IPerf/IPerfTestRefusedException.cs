using System.IO;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Thrown when iperf3 refuses the test itself; carries iperf3's own error
/// number so the outcome can name the cause.
/// </summary>
public sealed class IPerfTestRefusedException : IOException {
    /// <summary>
    /// The stable failure evidence token the outcome log and failure-kind
    /// classification key on.
    /// </summary>
    public const string Token = "iperf-test:refused";

    /// <summary>
    /// iperf3's own refused-error number.
    /// </summary>
    public int IperfErrno { get; }
}
