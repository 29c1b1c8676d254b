namespace TelvoMex.Core.Probing;

/// <summary>
/// Whether a requested DSCP value reaches the wire on a given probe path.
/// </summary>
public enum DscpWireSupport
{
    /// <summary>No DSCP value was asked for (0 or less).</summary>
    NotRequested = 0,

    /// <summary>The executor never sets the TOS / Traffic Class byte, so the value is not applied.</summary>
    NotMarked = 1,

    /// <summary>The value is set on the probe socket and carried to the wire.</summary>
    Marked = 2,

    /// <summary>The value is set on the socket, but the platform may drop a socket-level marking.</summary>
    MarkedButPlatformMayIgnore = 3,

    /// <summary>The probe mode itself cannot run here, so nothing is sent, marked or not.</summary>
    ProbeModeUnavailable = 4
}
