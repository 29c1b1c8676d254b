namespace TelvoMex.Core.Probing;

/// <summary>
/// Decides whether a DSCP request can reach the wire, and what TelvoMex discloses when it cannot.
///
/// A user who typed a DSCP value is told when the value will not be applied, or when the platform may drop
/// a socket-level marking on the way to the wire, rather than left with an unexplained unmarked trace.
/// On Windows socket-level DSCP is not applied by default without a QoS policy
/// — see <see cref="PlatformMayIgnoreSocketDscp"/>.
/// </summary>
public static class DscpWirePolicy
{
    /// <summary>
    /// Why a trace that asked for a DSCP value cannot apply it, in one sentence.
    /// </summary>
    public const string NoMarkingPathReason =
        "DSCP marking is not available for traces on this computer: no probe path TelvoMex can use here sets the "
        + "TOS byte, so no DSCP value would reach the wire.";

    /// <summary>
    /// Whether the current platform can silently discard a socket-level DSCP marking — true only on Windows.
    /// </summary>
    public static bool PlatformMayIgnoreSocketDscp => OperatingSystem.IsWindows();

    /// <summary>
    /// The policy for the current platform.
    /// </summary>
    public static DscpWireSupport Classify(int dscpValue, bool executorHonorsDscp) =>
        Classify(dscpValue, executorHonorsDscp, PlatformMayIgnoreSocketDscp);

    /// <summary>
    /// Pure form for tests: no DSCP requested, not marked, marked, or marked but the
    /// platform may not carry a socket mark all the way to the wire.
    /// </summary>
    public static DscpWireSupport Classify(int dscpValue, bool executorHonorsDscp, bool platformMayIgnore)
    {
        // The same threshold as DscpSocketMarking.Apply, so a value Apply skips is never reported
        // as marked.
        if (dscpValue <= 0)
        {
            return DscpWireSupport.NotRequested;
        }

        // Checked before the platform, so an executor that never marks is NotMarked even on
        // Windows, never MarkedButPlatformMayIgnore.
        if (!executorHonorsDscp)
        {
            return DscpWireSupport.NotMarked;
        }

        // On a system where the socket value may not carry over to the packet sent, we must be transparent
        return platformMayIgnore ? DscpWireSupport.MarkedButPlatformMayIgnore : DscpWireSupport.Marked;
    }

    /// <summary>
    /// One sentence stating whether the DSCP value will reach the wire, or null when nothing
    /// needs saying.
    ///
    /// The sentence depends on the current probe path's support, on what an elevated restart
    /// would offer, and on a pending measurement of the raw probe path.
    /// </summary>
    public static string? Disclose(
        int dscpValue,
        DscpWireSupport support,
        DscpWireSupport? elevatedSupport,
        DscpWireSupport? pendingMeasurementSupport) =>
        support switch
        {
            DscpWireSupport.MarkedButPlatformMayIgnore =>
                $"DSCP {dscpValue} is set on the probe socket, but Windows does not apply socket-level DSCP "
                + "by default — marking needs a QoS policy. Verify with a packet capture.",
            DscpWireSupport.NotMarked when elevatedSupport == DscpWireSupport.Marked =>
                $"DSCP {dscpValue} will not reach the wire: this probe mode runs unprivileged here and "
                + "never sets the TOS byte. Restart elevated to mark the probes.",
            DscpWireSupport.NotMarked when elevatedSupport == DscpWireSupport.MarkedButPlatformMayIgnore =>
                $"DSCP {dscpValue} will not reach the wire: the probe path TelvoMex is using here never "
                + "sets the TOS byte. Setting it needs the raw ICMP probe path, and whether this computer gives "
                + "TelvoMex a usable one is not settled here — press Start and TelvoMex measures it and says "
                + "what it found. Windows restricts raw sockets for an ordinary process, so restarting elevated "
                + "may be what decides it, and may not. Even on that path Windows does not apply socket-level "
                + "DSCP by default: marking would still need a QoS policy, verified with a packet capture.",
            DscpWireSupport.NotMarked when pendingMeasurementSupport is DscpWireSupport.Marked or DscpWireSupport.MarkedButPlatformMayIgnore =>
                $"DSCP {dscpValue} is not set on the probe path TelvoMex is using here, which never sets the "
                + "TOS byte. Setting it needs the raw ICMP probe path, and whether this computer gives TelvoMex "
                + "a usable one is not settled here — press Start and TelvoMex measures it and says what it found."
                + (pendingMeasurementSupport == DscpWireSupport.MarkedButPlatformMayIgnore
                    ? " Even on that path Windows does not apply socket-level DSCP by default: marking would still "
                      + "need a QoS policy, verified with a packet capture."
                    : ""),
            DscpWireSupport.NotMarked =>
                $"DSCP {dscpValue} will not reach the wire: the probe executor available here never sets "
                + "the TOS byte. The trace still runs — it is simply not marked.",
            _ => null,
        };

    /// <summary>
    /// Whether this probe mode does not mark the requested DSCP value and neither an elevated restart
    /// nor the pending measurement would set the byte.
    /// </summary>
    public static bool HasNoMarkingPath(
        DscpWireSupport support,
        DscpWireSupport? elevatedSupport,
        DscpWireSupport? pendingMeasurementSupport) =>
        support == DscpWireSupport.NotMarked
        && !SetsTheByte(elevatedSupport)
        && !SetsTheByte(pendingMeasurementSupport);

    /// <summary>
    /// Whether no probe mode on this computer can mark the requested DSCP value: true when at least one
    /// mode has no marking path and every other mode is unavailable with nothing that would mark;
    /// false as soon as any mode can or might mark.
    /// </summary>
    public static bool HasNoMarkingPathOnThisComputer(
        IEnumerable<(DscpWireSupport Support, DscpWireSupport? Elevated, DscpWireSupport? Pending)> everyModeAndValue)
    {
        // Stays false when the sequence is empty or every mode is merely unavailable, so a verdict
        // needs at least one mode that runs without marking.
        var anyModeWithoutMarkingPath = false;
        foreach (var (support, elevated, pending) in everyModeAndValue)
        {
            if (HasNoMarkingPath(support, elevated, pending))
            {
                // No early return: a later mode may still be able to mark, which must win.
                anyModeWithoutMarkingPath = true;
            }
            else if (!CannotRunAndNothingWouldMark(support, elevated, pending))
            {
                // some mode CAN mark, or nothing has been decided yet — the bit is still open
                return false;
            }
        }

        return anyModeWithoutMarkingPath;
    }

    /// <summary>
    /// Whether a probe mode is unavailable and neither an elevated restart nor the pending
    /// measurement would set the byte.
    /// </summary>
    private static bool CannotRunAndNothingWouldMark(
        DscpWireSupport support,
        DscpWireSupport? elevatedSupport,
        DscpWireSupport? pendingMeasurementSupport) =>
        support == DscpWireSupport.ProbeModeUnavailable
        && !SetsTheByte(elevatedSupport)
        && !SetsTheByte(pendingMeasurementSupport);

    /// <summary>Whether a support value means the requested value is marked, on any platform. Null = not known.</summary>
    private static bool SetsTheByte(DscpWireSupport? support) =>
        support is DscpWireSupport.Marked or DscpWireSupport.MarkedButPlatformMayIgnore;
}
