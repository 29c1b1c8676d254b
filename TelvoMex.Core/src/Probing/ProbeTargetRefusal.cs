namespace TelvoMex.Core.Probing;

/// <summary>
/// Why <see cref="ProbeTargetPolicy.Screen"/> refused a target, or <see cref="None"/> when it did not.
/// </summary>
public enum ProbeTargetRefusal
{
    /// <summary>The target is a unicast address TelvoMex will probe.</summary>
    None = 0,

    /// <summary>The string is not an IP address (a hostname, most often, or nothing at all).</summary>
    NotAnAddress = 1,

    /// <summary>The unspecified address (0.0.0.0 or ::), which names no destination.</summary>
    Unspecified = 2,

    /// <summary>The IPv4 limited broadcast 255.255.255.255, which reaches every host on the link.</summary>
    LimitedBroadcast = 3,

    /// <summary>A multicast group (224.0.0.0/4 or ff00::/8), which reaches every member.</summary>
    Multicast = 4,

    /// <summary>An IPv4 block reserved from use as a destination: 0.0.0.0/8 ("this network") or 240.0.0.0/4.</summary>
    Reserved = 5
}
