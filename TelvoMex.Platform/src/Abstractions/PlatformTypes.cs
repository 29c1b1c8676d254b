namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Categorized system events surfaced from the platform.
/// </summary>
public enum SystemEventCategory
{
    /// <summary>
    /// NicStateChange is the zero value, so a default-initialised category reads as a NIC state
    /// change.
    /// </summary>
    NicStateChange,
    WifiRoam,
    VpnStateChange,
    DhcpRenewal,
    RoutingTableChange,
    DnsConfigChange,
    NetworkProfileChange,
}

/// <summary>
/// Whether this host holds more than one way off its own subnets — more than one default route,
/// across the two address families combined.
/// </summary>
/// <remarks>
/// "Two default routes" is not proof of a mistake — a laptop legitimately sits on Ethernet and
/// Wi-Fi at once, and a VPN that holds the route is by design.
/// </remarks>
public enum MultihomingVerdict
{
    /// <summary>No default route in either address family — nothing to be dual-homed about.</summary>
    NoDefaultRoute,

    /// <summary>Exactly one interface holds a default route.</summary>
    SinglePath,

    /// <summary>More than one interface holds a default route — at least two ways off this host's own subnets.</summary>
    MultiHomed,

    /// <summary>
    /// At least one default route was reported with no interface name attached, so this host may or may not have a second way out —
    /// neither answer would be evidence.
    /// </summary>
    PossiblyMultiHomed,
}

/// <summary>
/// Severity for platform notifications (OS UI).
/// </summary>
public enum NotificationSeverity
{
    /// <summary>Routine update.</summary>
    Info,

    /// <summary>Attention requested; not a failure of the app.</summary>
    Warning,

    /// <summary>Probable failure — operator should look.</summary>
    Critical,
}

/// <summary>
/// State of this host's Wi-Fi link.
/// </summary>
public enum WifiState
{
    /// <summary>
    /// Connected is the zero value, so a default-initialised WifiState reads as connected.
    /// </summary>
    Connected,
    NotConnected,
    Unavailable,
}

/// <summary>
/// Outcome of resolving a neighbor's hardware address.
/// </summary>
public enum ArpProbeOutcome
{
    /// <summary>
    /// Resolved is the zero value, so a default-initialised outcome reads as resolved.
    /// </summary>
    Resolved,
    NoResponse,
    Unsupported,
}
