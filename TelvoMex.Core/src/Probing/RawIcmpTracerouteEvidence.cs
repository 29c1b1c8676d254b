namespace TelvoMex.Core.Probing;

/// <summary>
/// What a raw-ICMP traceroute attempt recorded about what the network returned.
/// </summary>
/// <param name="TargetIp">Destination address.</param>
/// <param name="ProbesSent">ICMP echo requests written to the wire.</param>
/// <param name="RawTimeExceeded">ICMP time-exceeded messages received.</param>
/// <param name="RawEchoReply">ICMP echo replies received.</param>
/// <param name="LoopbackControlAnswered">Whether a control echo request to the loopback
/// interface was answered, separating an unusable socket from a silent target.</param>
/// <param name="ReferenceTtlExpiredResponder">The node that answered a TTL expiry on a
/// reference traceroute; null if none answered.</param>
/// <param name="Elapsed">Wall-clock time the attempt took.</param>
public sealed record RawIcmpTracerouteEvidence(
    string TargetIp,
    int ProbesSent,
    int RawTimeExceeded,
    int RawEchoReply,
    bool LoopbackControlAnswered,
    string? ReferenceTtlExpiredResponder,
    TimeSpan Elapsed)
{
    /// <summary>
    /// What was seen, as value=count pairs. Kept on the record so tests and log lines read the
    /// same numbers rather than recomputing them from fields.
    /// </summary>
    public string Counters =>
        $"target={TargetIp}, probes={ProbesSent}, rawTimeExceeded={RawTimeExceeded}, " +
        $"rawEchoReply={RawEchoReply}, loopbackControl={LoopbackControlAnswered}, " +
        $"referenceResponder={ReferenceTtlExpiredResponder ?? "none"}, elapsed={Elapsed.TotalMilliseconds:F0}ms";
}
