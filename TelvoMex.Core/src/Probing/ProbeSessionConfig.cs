namespace TelvoMex.Core.Probing;

/// <summary>
/// Configuration for a probe session.
/// </summary>
public record ProbeSessionConfig
{
    /// <summary>Default destination TCP port used by TCP/TCP_SYN traceroute mode when none is configured.</summary>
    public const int DefaultTcpPort = 80;

    /// <summary>
    /// Target hostname, IPv4, or IPv6 address to probe.
    /// </summary>
    public required string Target { get; init; }

    /// <summary>
    /// Resolved IPv4 or IPv6 address of the target.
    /// </summary>
    public string? ResolvedIp { get; init; }

    /// <summary>
    /// Probe mode (ICMP, UDP Paris, or TCP).
    /// </summary>
    public ProbeMode Mode { get; init; }

    /// <summary>
    /// DSCP value for QoS tracking (0-63).
    /// </summary>
    public int DscpValue { get; init; } = 0;

    /// <summary>
    /// Interval between probes.
    /// </summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Timeout for each probe.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Maximum hops for traceroute (TTL limit).
    /// </summary>
    public int MaxHops { get; init; } = 30;

    /// <summary>
    /// Payload size in bytes.
    /// </summary>
    public int PayloadSize { get; init; } = 64;

    /// <summary>
    /// Destination port list for TCP/TCP_SYN traceroute (optional; MTR-style).
    /// The first port is used as the traceroute destination.
    /// </summary>
    public IReadOnlyList<int>? TcpPorts { get; init; }

    /// <summary>
    /// Effective TCP destination port for <see cref="ProbeMode.Tcp"/> / <see cref="ProbeMode.TcpSyn"/>:
    /// first entry of <see cref="TcpPorts"/> when non-empty, otherwise <see cref="DefaultTcpPort"/> (80).
    /// </summary>
    public int EffectiveTcpPort => TcpPorts is { Count: > 0 } ? TcpPorts[0] : DefaultTcpPort;

    /// <summary>
    /// Source port for UDP (Paris) traceroute flow identification.
    /// </summary>
    public int? SourcePort { get; init; }

    /// <summary>
    /// Port chosen for this session's cycle (ECMP enumeration gives each cycle its own, see
    /// <see cref="PortSelector"/>); null when the mode's default applies.
    /// </summary>
    public int? Port { get; init; }

    /// <summary>
    /// How the local (source) port is chosen for the probes.
    /// </summary>
    public LocalPortBehavior LocalPortBehavior { get; init; } = LocalPortBehavior.Ephemeral;

    /// <summary>
    /// Whether the destination port is taken from <see cref="Port"/> rather than the mode's base port.
    /// </summary>
    public bool UseRandomDestPort { get; init; }

    /// <summary>
    /// Validates that an IP address is safe for probing (not loopback, multicast, or reserved).
    /// </summary>
    /// <param name="ipAddress">IP address to validate (IPv4 dotted decimal or IPv6).</param>
    /// <returns>True if the address is a valid unicast address suitable for probing; false otherwise.</returns>
    public static bool IsProbeTargetSafe(string ipAddress)
    {
        // This method keeps no rule of its own; the answer comes wholly from
        // ProbeTargetPolicy.IsSafeProbeTarget, so callers that go through here and callers that
        // use the policy directly always get the same result. It is static and reads none of this
        // record's fields, so neither Target nor ResolvedIp is checked unless the caller passes
        // one in. What counts as a probeable address is changed in the policy, not here.
        return ProbeTargetPolicy.IsSafeProbeTarget(ipAddress);
    }
}
