namespace TelvoMex.Core.Snmp;

/// <summary>
/// One discovered host's parsed SNMP identity fields: probe success, identity fields,
/// uptime, the community that answered, the last error and the USM refusal, if any.
/// </summary>
public sealed class SnmpDiscoveryResult
{
    /// <summary>Target IP for this discovery result.</summary>
    public required string IpAddress { get; init; }

    /// <summary>True if SNMP GET succeeded (device is responsive).</summary>
    public bool IsResponsive { get; set; }

    /// <summary>Raw sysDescr (.1.3.6.1.2.1.1.1.0).</summary>
    public string? SysDescr { get; set; }

    /// <summary>Raw sysObjectId (.1.3.6.1.2.1.1.2.0).</summary>
    public string? SysObjectId { get; set; }

    /// <summary>sysName (.1.3.6.1.2.1.1.5.0).</summary>
    public string? SysName { get; set; }

    /// <summary>sysContact (.1.3.6.1.2.1.1.4.0).</summary>
    public string? SysContact { get; set; }

    /// <summary>sysLocation (.1.3.6.1.2.1.1.6.0).</summary>
    public string? SysLocation { get; set; }

    /// <summary>sysUpTime (.1.3.6.1.2.1.1.3.0).</summary>
    public TimeSpan? Uptime { get; set; }

    /// <summary>Uptime as "Nd Nh Nm" (or "Nh Nm" under one day), or "—" when unavailable.</summary>
    public string UptimeDisplay =>
        !Uptime.HasValue
            ? "—"
            : Uptime.Value.Days > 0
                ? $"{Uptime.Value.Days}d {Uptime.Value.Hours}h {Uptime.Value.Minutes}m"
                : $"{Uptime.Value.Hours}h {Uptime.Value.Minutes}m";

    /// <summary>
    /// Resolved SNMP community that succeeded (null if v3 or unresolved).
    /// </summary>
    public string? Community { get; set; }

    /// <summary>Error message when <see cref="IsResponsive"/> is false.</summary>
    public string? Error { get; set; }

    /// <summary>
    /// Which SNMPv3 User-based Security Model credential, if any, the agent refused
    /// for a failed query; <c>null</c> when nothing is known about a credential.
    /// </summary>
    public SnmpUsmRefusal? UsmRefusal { get; set; }

    /// <summary>Friendly status (Up/Down).</summary>
    public string StatusDisplay => IsResponsive ? "Up" : "Down";

    /// <summary>
    /// Detected vendor name, e.g. "Cisco", "Juniper", "F5"; "Unknown" by default.
    /// </summary>
    public string Vendor { get; set; } = "Unknown";
}
