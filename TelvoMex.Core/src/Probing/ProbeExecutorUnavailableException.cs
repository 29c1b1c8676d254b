namespace TelvoMex.Core.Probing;

/// <summary>
/// A probe mode cannot put a probe on the wire on this host (or toward this destination). Thrown
/// instead of returning an unanswered result, so a refused method is never tallied as packet loss.
/// </summary>
public sealed class ProbeExecutorUnavailableException : Exception
{
    /// <param name="mode">The probe mode that was refused.</param>
    /// <param name="reason">Why, in one clause, without a trailing period.</param>
    /// <param name="remedy">The remedy to offer, when there is one.</param>
    /// <param name="instructions">A plain-sentence path forward, when there is one.</param>
    /// <param name="innerException">The failure that caused the refusal, usually a <see cref="System.Net.Sockets.SocketException"/>.</param>
    public ProbeExecutorUnavailableException(
        ProbeMode mode,
        string reason,
        string? remedy = null,
        string? instructions = null,
        Exception? innerException = null)
        : base(BuildMessage(mode, reason, remedy), innerException)
    {
        Mode = mode;
        Reason = reason;
        Remedy = remedy;
        Instructions = instructions;
    }

    /// <summary>The probe mode that was refused.</summary>
    public ProbeMode Mode { get; }

    /// <summary>Why the mode was refused, in one clause.</summary>
    public string Reason { get; }

    /// <summary>The remedy to offer, or <c>null</c> when there is none.</summary>
    public string? Remedy { get; }

    /// <summary>Plain-sentence path forward, or <c>null</c>.</summary>
    public string? Instructions { get; }

    /// <summary>The name a probe mode goes by in messages: ICMP, UDP or TCP SYN.</summary>
    public static string ModeLabel(ProbeMode mode) => mode switch
    {
        ProbeMode.Icmp => "ICMP",
        ProbeMode.Udp => "UDP",
        ProbeMode.TcpSyn => "TCP SYN",
        ProbeMode.RawSocket => "raw ICMP",
        _ => mode.ToString(),
    };

    private static string BuildMessage(ProbeMode mode, string reason, string? remedy) =>
        string.IsNullOrWhiteSpace(remedy)
            ? $"{ModeLabel(mode)} probes are unavailable: {reason}."
            : $"{ModeLabel(mode)} probes are unavailable: {reason}. {remedy}";
}
