using System.Net.Sockets;
using TelvoMex.Core.Probing;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// The one place an iPerf data socket's DSCP is applied. The DSCP is written
/// as the TOS byte on the IP TOS / IPv6 traffic-class socket option, the same
/// byte on the same option the ping engines use. Every engine goes through
/// here, so the same value produces the same option and the same labelling
/// wherever the data socket is created.
/// </summary>
public static class IPerfSocketOptions {
    /// <summary>DSCP (0–63) to the TOS byte (<c>DSCP << 2</c>) for <c>IP_TOS</c>/<c>IPV6_TCLASS</c>.</summary>
    public static int TosFromDscp(int dscpValue) => DscpSocketMarking.TosFromDscp(dscpValue);

    /// <summary>
    /// The DSCP out of a read-back socket TOS byte (<c>DSCP = tos &gt;&gt; 2</c>) —
    /// the inverse of <see cref="TosFromDscp"/>.
    /// </summary>
    public static int DscpFromTosWireValue(int tos) => DscpSocketMarking.DscpFromTosWireValue(tos);

    /// <summary>
    /// Applies the DSCP codepoint as an IP TOS / IPv6 traffic-class socket
    /// option on <paramref name="socket"/>.
    /// </summary>
    /// <param name="socket">The connected (or about-to-connect) TCP data socket.</param>
    /// <param name="dscpValue">The DSCP codepoint (0–63). &lt;= 0 is a no-op.</param>
    /// <param name="logger">Optional; a refused <c>setsockopt</c> (one warning).</param>
    /// <returns>The outcome, for the run result (<see cref="DscpApplyResult"/>).</returns>
    public static DscpApplyResult TryApplyDscp(Socket socket, int dscpValue, ILogger? logger = null)
        => TryApplyDscp(socket, dscpValue, out _, logger);

    /// <summary>
    /// As above; on failure <paramref name="error"/> carries the reason for
    /// the run result. The test then runs unmarked.
    /// </summary>
    public static DscpApplyResult TryApplyDscp(Socket socket, int dscpValue, out string? error,
                                               ILogger? logger = null) {
        // An out parameter must be set on every path; it stays null unless the option was refused.
        error = null;
        // Zero and negative values both mean "not set", matching the IPerfConfig default of 0, so
        // DSCP 0 can never be applied explicitly and no socket option is touched.
        if (dscpValue <= 0) return DscpApplyResult.NotRequested;
        // Computed before the try so the warning can show the byte the option would carry, e.g.
        // DSCP 46 → 46 << 2 = 184 = 0xB8.
        int tos = TosFromDscp(dscpValue);
        try {
            DscpSocketMarking.Apply(socket, dscpValue);
        } catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException) {
            // Only socket and platform refusals become Failed; any other exception from Apply
            // reaches the caller, and the test does not silently run unmarked.
            error = ex.Message;
            logger?.LogWarning("DSCP {Dscp} (TOS 0x{Tos:X2}) could not be applied: {Error}",
                               dscpValue, tos, ex.Message);
            return DscpApplyResult.Failed;
        }
        // A successful set does not prove packets leave marked; where the platform may ignore it,
        // the result says so and DescribeApplication points to a QoS policy.
        return DscpWirePolicy.PlatformMayIgnoreSocketDscp
            ? DscpApplyResult.AppliedButPlatformMayIgnore
            : DscpApplyResult.Applied;
    }

    /// <summary>
    /// The run-result annotation for a non-<see cref="DscpApplyResult.NotRequested"/>
    /// outcome, or <c>null</c> for <see cref="DscpApplyResult.NotRequested"/>.
    /// One wording across both engines.
    /// </summary>
    public static string? DescribeApplication(int dscpValue, DscpApplyResult result,
                                              string? error = null) => result switch {
        DscpApplyResult.NotRequested => null,
        DscpApplyResult.Applied => $"DSCP {dscpValue} applied to the data sockets.",
        DscpApplyResult.AppliedButPlatformMayIgnore => $"DSCP {dscpValue} requested — Windows does not apply " +
                                                       "socket-level DSCP by default; " +
                                                       $"marking requires a QoS policy (Help ▸ DSCP & QoS Testing).",
        DscpApplyResult.Failed => $"DSCP {dscpValue} could not be applied to the data sockets: " +
                                  $"{error ?? "socket option refused"}. The test runs unmarked.",
        _ => null
    };
}
