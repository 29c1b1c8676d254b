using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// The interface list and the VPN adapters every platform reads through .NET's own
/// <see cref="NetworkInterface"/> view of the OS, shared by the per-OS network services.
/// </summary>
internal static class ManagedNetworkInterfaces
{
    /// <summary>Name prefixes of the virtual adapters VPN software creates, with the type they are reported as.</summary>
    private static readonly (string Prefix, string Type)[] VpnNamePrefixes =
    [
        ("wg", "WireGuard"),
        ("tun", "TUN (OpenVPN or similar)"),
        ("tap", "TAP (OpenVPN or similar)"),
        ("utun", "utun (system or app VPN)"),
        ("ipsec", "IPsec"),
        ("vti", "IPsec (VTI)"),
        ("ppp", "PPP"),
        ("tailscale", "Tailscale (WireGuard)"),
        ("zt", "ZeroTier"),
        ("nordlynx", "NordLynx (WireGuard)"),
    ];

    /// <summary>Words in an adapter's description that name VPN software (Windows describes its adapters by product).</summary>
    private static readonly (string Word, string Type)[] VpnDescriptionWords =
    [
        ("WireGuard", "WireGuard"),
        ("TAP-Windows", "TAP (OpenVPN)"),
        ("OpenVPN", "OpenVPN"),
        ("Wintun", "Wintun (WireGuard or OpenVPN)"),
        ("AnyConnect", "Cisco AnyConnect"),
        ("Cisco Secure Client", "Cisco Secure Client"),
        ("Fortinet", "FortiClient"),
        ("PANGP", "GlobalProtect"),
        ("GlobalProtect", "GlobalProtect"),
        ("Juniper", "Juniper / Pulse"),
        ("Pulse Secure", "Pulse Secure"),
        ("Tailscale", "Tailscale (WireGuard)"),
        ("ZeroTier", "ZeroTier"),
        ("SonicWall", "SonicWall NetExtender"),
        ("WAN Miniport", "Windows RAS VPN"),
    ];

    /// <summary>Every interface the OS lists, with its addresses, state and MTUs.</summary>
    public static IReadOnlyList<NetworkInterfaceInfo> Read(Func<NetworkInterface, bool> isWireless)
    {
        var result = new List<NetworkInterfaceInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPInterfaceProperties? properties = Try(nic.GetIPProperties);
            var unicast = properties?.UnicastAddresses.ToList() ?? [];
            var mask = unicast.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString() ?? "";
            result.Add(new NetworkInterfaceInfo(
                Name: nic.Name,
                Description: nic.Description,
                MacAddress: FormatMac(Try(nic.GetPhysicalAddress)?.GetAddressBytes() ?? []),
                IpAddresses: unicast.Select(u => u.Address.ToString()).ToList(),
                SubnetMask: mask,
                SpeedBitsPerSecond: Try(() => nic.Speed),
                IsUp: nic.OperationalStatus == OperationalStatus.Up,
                IsWireless: isWireless(nic),
                InterfaceType: nic.NetworkInterfaceType.ToString(),
                OperationalStatus: nic.OperationalStatus.ToString(),
                Ipv4Mtu: nic.Supports(NetworkInterfaceComponent.IPv4) ? Try(() => properties?.GetIPv4Properties()?.Mtu) : null,
                Ipv6Mtu: nic.Supports(NetworkInterfaceComponent.IPv6) ? Try(() => properties?.GetIPv6Properties()?.Mtu) : null));
        }

        return result;
    }

    /// <summary>The adapters that are VPN tunnels, by the name or description the VPN software gives them.</summary>
    public static IReadOnlyList<VpnAdapterInfo> FindVpnAdapters()
    {
        var result = new List<VpnAdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            var type = VpnNamePrefixes.FirstOrDefault(p => nic.Name.StartsWith(p.Prefix, StringComparison.OrdinalIgnoreCase)).Type
                ?? VpnDescriptionWords.FirstOrDefault(w => nic.Description.Contains(w.Word, StringComparison.OrdinalIgnoreCase)).Type
                ?? (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel ? nic.NetworkInterfaceType.ToString() : null);
            if (type is null)
            {
                continue;
            }

            var properties = Try(nic.GetIPProperties);
            var addresses = properties?.UnicastAddresses.Select(u => u.Address).ToList() ?? [];
            // A Linux tun device has no carrier and reports "Unknown" while it carries traffic; one with an
            // address counts as connected.
            var connected = nic.OperationalStatus == OperationalStatus.Up
                || (nic.OperationalStatus == OperationalStatus.Unknown && addresses.Count > 0);
            var remote = properties?.GatewayAddresses.Select(g => g.Address).FirstOrDefault(DefaultGateway.IsUsable)?.ToString() ?? "";
            result.Add(new VpnAdapterInfo(nic.Name, type, connected, remote));
        }

        return result;
    }

    /// <summary>Six bytes as AA:BB:CC:DD:EE:FF; anything else (no hardware address) as "".</summary>
    internal static string FormatMac(byte[] bytes) =>
        bytes.Length == 6 ? string.Join(":", bytes.Select(b => b.ToString("X2"))) : "";

    /// <summary>A property some OSes do not implement reads as its default instead of throwing.</summary>
    private static T? Try<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NetworkInformationException or NotImplementedException)
        {
            return default;
        }
    }
}
