using TelvoMex.Core.Probing;

namespace TelvoMex.Core.LossDifferentiation;

/// <summary>
/// What a trace's node/link attribution can know, which is determined by
/// whether anything was delivered about the hops above the destination:
///
/// <list type="bullet">
///   <item>
///     An ICMP error delivery (Time Exceeded, or Destination Unreachable from
///     a router) is proof that the router exists.
///   </item>
///   <item>
///     Any other reply, such as an ICMP Echo Reply, is not proof of anything
///     about a specific hop, so using it as evidence about hops would make
///     every trace that reached its destination look healthy regardless of
///     what actually happened on those hops.
///   </item>
/// </list>
///
/// <see cref="UnobservableSilenceExplanation"/> is the one message shown for
/// a hop whose loss this trace could not observe, so the condition is stated
/// the same way in each place rather than silently displayed as health.
/// </summary>
public static class TraceObservability
{
    /// <summary>
    /// Full text shown for a hop whose loss this trace could not observe — see
    /// <see cref="IsUnobservableSilence"/> for the condition.
    /// </summary>
    public const string UnobservableSilenceExplanation =
        "Not measured. This trace has received replies but no ICMP error of any kind, and an " +
        "intermediate hop can only be found by an ICMP error — so nothing here says whether " +
        "this router answered or not. Every loss figure for this hop reads \"unknown\" for the " +
        "same reason; the Sent and Recv counts are what this trace sent and heard, which is " +
        "not a measurement of that router.";

    /// <summary>
    /// Text for a destination whose silence is unobservable, the case ClassifyEndpoint reports as
    /// NothingMeasured, where no score is shown.
    /// </summary>
    public const string UnmeasuredEndpointHealthExplanation =
        "Not measured. The destination answered none of this window's probes, and this trace " +
        "has received replies but no ICMP error of any kind — so the silence is this trace's " +
        "deafness and not a measurement of the destination. No score is shown: the RTT and " +
        "jitter terms have no samples at all, and scoring an absent RTT and an absent jitter " +
        "as zero would read as perfect latency and perfect jitter.";

    /// <summary>
    /// Text for the LossOnly case. The destination was silent this window, but the trace can hear
    /// its silence, so loss is the only term with samples.
    /// </summary>
    public const string UnansweredEndpointHealthExplanation =
        "No score. The destination answered none of this window's probes, so the RTT and " +
        "jitter terms have no samples at all, and scoring an absent RTT and an absent jitter " +
        "as zero would read as perfect latency and perfect jitter. The loss figure below is a " +
        "measurement — this trace can hear this hop's silence — and it is the one term this " +
        "window has; that the destination stopped answering is reported by it, by the hop row " +
        "and by Path Health, whose reachability term is that fact.";

    /// <summary>
    /// True when nothing was heard from this address in this window nor over
    /// the process's lifetime, in a trace that received replies but no ICMP
    /// error (<see cref="SilenceMeaning.Unobservable"/>) — see
    /// <see cref="UnobservableSilenceExplanation"/>.
    /// </summary>
    public static bool IsUnobservableSilence(int windowReceived, long lifetimeReceived, SilenceMeaning silence) =>
        windowReceived == 0 && lifetimeReceived == 0 && silence == SilenceMeaning.Unobservable;

    /// <summary>
    /// What a destination's measurements can say: nothing when its silence is
    /// unobservable, only loss when this window heard nothing from it, and a
    /// full measurement otherwise.
    /// </summary>
    public static EndpointMeasurement ClassifyEndpoint(
        int windowReceived, long lifetimeReceived, SilenceMeaning silence) =>
        IsUnobservableSilence(windowReceived, lifetimeReceived, silence)
            ? EndpointMeasurement.NothingMeasured
            : (windowReceived == 0 ? EndpointMeasurement.LossOnly : EndpointMeasurement.Measured);

    /// <summary>
    /// True for the two router error types: Destination Unreachable (3) and
    /// Time Exceeded (11).
    /// </summary>
    static bool IsRouterErrorType(byte? icmpType) => icmpType is IcmpPacket.TypeDestinationUnreachable or IcmpPacket.TypeTimeExceeded;

    /// <summary>
    /// Whether <paramref name="reply"/> is an ICMP error delivery: an ICMP reply
    /// whose type is one of the two router error types.
    /// </summary>
    public static bool IsIcmpErrorDelivery(in ProbeResult reply) =>
        reply.IcmpTypeFromIcmpReply && IsRouterErrorType(reply.IcmpType);

    /// <summary>
    /// Whether <paramref name="reply"/> is any delivery with an ICMP type at
    /// all that is not an ICMP error delivery. Paired with
    /// <see cref="IsIcmpErrorDelivery"/> by <see cref="Assess(IEnumerable{ProbeResult})"/>,
    /// which decides whether a non-error reply arrived but no error did
    /// (<see cref="SilenceMeaning.Unobservable"/>) versus nothing of either
    /// kind at all (<see cref="SilenceMeaning.Unknown"/>).
    /// </summary>
    public static bool IsNonErrorReply(in ProbeResult reply) =>
        reply.IcmpType is not null && !IsIcmpErrorDelivery(reply);

    /// <summary>
    /// Any ICMP error delivery means the path's ICMP is observable
    /// (<see cref="SilenceMeaning.Measured"/>); otherwise a non-error reply
    /// means it is not (<see cref="SilenceMeaning.Unobservable"/>); otherwise
    /// there is nothing to say either way (<see cref="SilenceMeaning.Unknown"/>).
    /// </summary>
    public static SilenceMeaning Assess(bool sawIcmpErrorDelivery, bool sawNonErrorReply) =>
        !sawIcmpErrorDelivery
            ? (sawNonErrorReply ? SilenceMeaning.Unobservable : SilenceMeaning.Unknown)
            : SilenceMeaning.Measured;

    /// <summary>
    /// <see cref="Assess(bool,bool)"/>'s rule for callers that hold their
    /// replies as a sequence rather than two booleans.
    /// </summary>
    public static SilenceMeaning Assess(IEnumerable<ProbeResult> replies)
    {
        // An empty sequence yields Unknown.
        ArgumentNullException.ThrowIfNull(replies);
        var sawNonErrorReply = false;
        // Stops at the first error delivery, so the rest of the sequence is never enumerated and a
        // lazy sequence is only partly consumed.
        foreach (ProbeResult reply in replies)
        {
            // Checked before the non-error test, so one error delivery anywhere decides Measured
            // no matter how many other replies came before it.
            if (IsIcmpErrorDelivery(reply))
                return SilenceMeaning.Measured;
            // A type 3 or 11 not taken from an ICMP reply (IcmpTypeFromIcmpReply false) lands here
            // as a non-error reply, not as an error delivery.
            if (IsNonErrorReply(reply))
                sawNonErrorReply = true;
        }
        // Reaching here means no error delivery was seen, so the boolean rule gives Unobservable
        // or Unknown.
        return Assess(false, sawNonErrorReply);
    }
}
