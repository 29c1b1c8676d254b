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

    /// <param name="refusal">The refused test length: iperf3's error number and the sentence saying why.</param>
    /// <param name="peerTold">Whether the SERVER_ERROR carrying the refusal reached the client.</param>
    internal IPerfTestRefusedException(IPerfTestLengthRefusal refusal, bool peerTold)
        : base($"{Token}: {refusal.Reason} (iperf3 i_errno {refusal.IperfErrno}; " +
               (peerTold ? "the client was told through SERVER_ERROR)" : "the client could not be told)")) {
        IperfErrno = refusal.IperfErrno;
    }

    /// <summary>
    /// iperf3's own refused-error number.
    /// </summary>
    public int IperfErrno { get; }
}
