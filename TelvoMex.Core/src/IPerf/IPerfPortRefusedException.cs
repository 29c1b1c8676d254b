using System.IO;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// Thrown when the OPERATING SYSTEM refuses to let the server bind the control
/// or the stream socket. The one thing that matters to an operator is <em>why</em>:
/// on Windows the overwhelmingly common cause is a port inside a Hyper-V
/// reserved (excluded) port range — <c>netsh interface ipv4 show excludedportrange</c>
/// — which produces a raw <c>SocketException (10013)</c>
/// "An attempt was made to access a socket in a way forbidden by its access
/// permissions" for a port that reads as perfectly free in
/// <c>netstat -ano</c>. This type carries the port, the protocol, and the socket error
/// so the failure can be reported as a run failure with a verdict that names
/// the cause and the fix.
/// </summary>
public sealed class IPerfPortRefusedException : IOException {
    /// <param name="port">The port that could not be bound.</param>
    /// <param name="protocol">TCP (the control/data listener) or UDP (a UDP data stream).</param>
    /// <param name="inner">The underlying socket error.</param>
    internal IPerfPortRefusedException(int port, ProtocolType protocol, SocketException inner)
        : base(Describe(port, protocol, inner), inner) {
        Port = port;
        Protocol = protocol;
        // Copied off the inner exception so callers can classify the refusal without unwrapping
        // InnerException.
        SocketError = inner.SocketErrorCode;
        NativeErrorCode = inner.NativeErrorCode;
    }

    /// <summary>The port that could not be bound.</summary>
    public int Port { get; }

    /// <summary>Which listener could not be bound (TCP control/data stream, or UDP stream).</summary>
    public ProtocolType Protocol { get; }

    /// <summary>The classified socket error (<see cref="SocketError.AccessDenied"/> is the common one).</summary>
    public SocketError SocketError { get; }

    /// <summary>The underlying native error code (10013 on Windows).</summary>
    public int NativeErrorCode { get; }

    /// <summary>
    /// The stable run-failure token (e.g. <c>tcp-bind:refused</c>), used to tell
    /// "the machine refused the port" from other run failures.
    /// </summary>
    public static string Token(ProtocolType protocol)
        => ProtocolWord(protocol).ToLowerInvariant() + "-bind:refused";

    /// <summary>
    /// Classifies a socket error into actionable text.
    /// </summary>
    public static string Describe(int port, ProtocolType protocol, SocketException ex) {
        // Describe also runs from the base constructor call, so a null inner exception fails here
        // with ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(ex);
        string word = ProtocolWord(protocol);
        // AccessDenied and AddressAlreadyInUse get fixed wording. AddressNotAvailable keeps the OS
        // text with its trailing period trimmed so the added sentence reads on. Anything else
        // passes through verbatim.
        string cause = ex.SocketErrorCode switch {
            // 10013 on Windows: usually a reserved port range (Hyper-V exclusions),
            // not ownership; ownership is AddressAlreadyInUse below.
            SocketError.AccessDenied =>
                "the operating system refused the bind — on Windows this is usually a port inside a " +
                $"reserved (excluded) port range, listed by `netsh interface ipv4 show excludedportrange protocol={word.ToLowerInvariant()}`; " +
                "on Linux a privileged port (below 1024) without root. Choose another port.",
            SocketError.AddressAlreadyInUse =>
                "another socket already holds it — choose another port or stop the other program.",
            SocketError.AddressNotAvailable =>
                ex.Message.TrimEnd().TrimEnd('.') + ". The address it was asked to listen on is not one this computer holds — choose another address.",
            _ => ex.Message
        };
        // The token leads so logs can match on the prefix, e.g. "tcp-bind:refused: TCP port 5201
        // could not be bound (AccessDenied/10013): …".
        return $"{Token(protocol)}: {word} port {port} could not be bound " +
               $"({ex.SocketErrorCode}/{ex.NativeErrorCode}): {cause}";
    }

    /// <summary>
    /// Protocols other than TCP and UDP fall back to the upper-cased enum name, so Token still
    /// yields a lower-case string such as "icmp-bind:refused".
    /// </summary>
    private static string ProtocolWord(ProtocolType protocol) =>
        protocol == ProtocolType.Udp ? "UDP"
        : protocol == ProtocolType.Tcp ? "TCP"
        : protocol.ToString().ToUpperInvariant();
}
