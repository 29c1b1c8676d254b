namespace TelvoMex.Core.IPerf;

/// <summary>
/// The outcome of applying a DSCP codepoint to an iPerf data socket
/// (<see cref="IPerfSocketOptions.TryApplyDscp(System.Net.Sockets.Socket, int, Microsoft.Extensions.Logging.ILogger?)"/>).
/// </summary>
public enum DscpApplyResult
{
    /// <summary>No DSCP was asked for (a value &lt;= 0); no socket option was touched.</summary>
    NotRequested = 0,

    /// <summary>The TOS / traffic-class option was set.</summary>
    Applied,

    /// <summary>
    /// The option was set, but this platform may not put it on the wire without a QoS
    /// policy (Windows).
    /// </summary>
    AppliedButPlatformMayIgnore,

    /// <summary>The platform refused the option; the test runs unmarked.</summary>
    Failed,
}
