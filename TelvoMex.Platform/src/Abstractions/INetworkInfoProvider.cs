namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Describes a local network interface.
/// </summary>
public record NetworkInterfaceInfo(
    string Name,
    string Description,
    string MacAddress,
    IReadOnlyList<string> IpAddresses,
    string SubnetMask,
    long SpeedBitsPerSecond,
    bool IsUp,
    bool IsWireless,
    string InterfaceType = "",
    string OperationalStatus = "",
    int? Ipv4Mtu = null,
    int? Ipv6Mtu = null)
{
    /// <summary>True for the host's own loopback interface.</summary>
    public bool IsLoopback => InterfaceType == nameof(System.Net.NetworkInformation.NetworkInterfaceType.Loopback);

    /// <summary>The first of <see cref="IpAddresses"/>, or null when the interface has none.</summary>
    public string? IpAddress => IpAddresses.FirstOrDefault();
}

/// <summary>
/// Describes a local default gateway.
/// </summary>
public record DefaultGatewayInfo(
    string InterfaceName,
    string Address);

/// <summary>
/// Describes a single operating-system ARP cache entry.
/// </summary>
public record ArpTableEntry(
    string IpAddress,
    string? MacAddress,
    string Type,
    string InterfaceId,
    string InterfaceName,
    int? InterfaceIndex = null);

/// <summary>
/// Describes one operating-system ARP cache read attempt.
/// Empty <see cref="Entries"/> with <see cref="WasRead"/> true means the read succeeded but returned no entries;
/// <see cref="WasRead"/> false means the cache could not be read, as given by <see cref="UnavailableReason"/>.
/// </summary>
public sealed record ArpTableSnapshot(
    IReadOnlyList<ArpTableEntry> Entries,
    string? UnavailableReason)
{
    /// <summary>
    /// Success is derived from the reason, so the two can never disagree.
    /// </summary>
    public bool WasRead => UnavailableReason is null;

    public static ArpTableSnapshot Read(IReadOnlyList<ArpTableEntry> entries) => new(entries, null);

    public static ArpTableSnapshot Unavailable(string reason)
    {
        // Rejecting a null, empty or whitespace reason keeps this factory from producing a
        // snapshot whose WasRead is true.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // Entries are empty rather than null, so callers can enumerate them without checking
        // WasRead first.
        return new ArpTableSnapshot(Array.Empty<ArpTableEntry>(), reason);
    }
}
