namespace TelvoMex.Core.Dashboard;

/// <summary>
/// The kinds of probe behind a <see cref="MonitorProbeMode"/>.
/// </summary>
public enum MonitorProbeKind
{
    Icmp,
    Arp,
    Tcp,

    /// <summary>The DNS query on UDP 53.</summary>
    Dns,

    /// <summary>The NTP query on UDP 123.</summary>
    Ntp,
}
