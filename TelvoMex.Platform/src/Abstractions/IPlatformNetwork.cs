namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Platform access to network state — interfaces, gateway, DNS, ARP cache, Wi-Fi, VPN adapters and configuration-change observation.
/// </summary>
public interface IPlatformNetwork
{
    /// <summary>
    /// Enumerate network interfaces with their addresses and operational status.
    /// </summary>
    Task<IReadOnlyList<NetworkInterfaceInfo>> GetNetworkInterfacesAsync(
        CancellationToken ct = default);

    /// <summary>The same list as <see cref="GetNetworkInterfacesAsync"/>, waited for.</summary>
    IReadOnlyList<NetworkInterfaceInfo> GetNetworkInterfaces() =>
        GetNetworkInterfacesAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Why this platform cannot read its network state, or <c>null</c> when it can.
    /// </summary>
    string? UnsupportedReason => null;

    /// <summary>
    /// Default gateway for the chosen address family, or <c>null</c> when none is configured.
    /// </summary>
    Task<string?> GetDefaultGatewayAsync(
        bool ipv6 = false,
        CancellationToken ct = default);

    /// <summary>
    /// Every default gateway configured for the chosen address family — the full set of ways off
    /// this host's own subnets, when more than one is configured.
    /// </summary>
    Task<IReadOnlyList<DefaultGatewayInfo>> GetDefaultGatewaysAsync(
        bool ipv6 = false,
        CancellationToken ct = default);

    /// <summary>
    /// Configured DNS server addresses, in the order the resolver will try them.
    /// </summary>
    Task<IReadOnlyList<string>> GetDnsServersAsync(
        CancellationToken ct = default);

    /// <summary>
    /// This host's own neighbor (ARP) cache — a snapshot of what it returned and when.
    /// </summary>
    Task<ArpTableSnapshot> GetArpTableAsync(
        CancellationToken ct = default);

    /// <summary>
    /// This host's own Wi-Fi link, as the OS reports it.
    /// </summary>
    Task<WifiStateSnapshot> GetWifiStateAsync(
        CancellationToken ct = default);

    /// <summary>
    /// VPN adapters present on this host.
    /// </summary>
    Task<IReadOnlyList<VpnAdapterInfo>> GetVpnAdaptersAsync(
        CancellationToken ct = default);

    /// <summary>
    /// The first connected VPN adapter from <see cref="GetVpnAdaptersAsync"/>, or <c>null</c> when none is connected.
    /// </summary>
    async Task<VpnAdapterInfo?> GetVpnStateAsync(CancellationToken ct = default) =>
        (await GetVpnAdaptersAsync(ct).ConfigureAwait(false)).FirstOrDefault(v => v.IsConnected);

    /// <summary>
    /// Subscribe to OS observations of network-configuration change.
    /// Events are emitted as they happen on the platform.
    /// </summary>
    IAsyncEnumerable<NetworkChangeEvent> WatchForChangesAsync(
        CancellationToken ct = default);
}
