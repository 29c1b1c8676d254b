using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Privacy;
using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.Windows;

/// <summary>
/// Network state on Windows: interfaces, gateways and DNS servers through the IP Helper view .NET reads
/// (<c>GetAdaptersAddresses</c>), the ARP cache through <c>GetIpNetTable</c>, and Wi-Fi through the Native
/// WiFi API under the user's location consent.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsNetworkService : PlatformNetworkBase
{
    private const uint ErrorInsufficientBuffer = 122;
    private const uint ErrorNoData = 232;

    /// <summary>MIB_IPNET_TYPE values.</summary>
    private const int NetTypeInvalid = 2;
    private const int NetTypeDynamic = 3;
    private const int NetTypeStatic = 4;

    /// <summary>MIB_IPNETROW: dwIndex, dwPhysAddrLen, bPhysAddr[8], dwAddr, dwType.</summary>
    private const int IpNetRowSize = 24;

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetIpNetTable(IntPtr table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order);

    private readonly WlanWifiStateReader _wifi;

    public WindowsNetworkService(ILocationConsent consent, ILogger<WindowsNetworkService>? logger = null)
    {
        _wifi = new WlanWifiStateReader(new NativeWlanApi(), consent, (ILogger?)logger ?? NullLogger.Instance);
    }

    /// <inheritdoc />
    public override Task<IReadOnlyList<NetworkInterfaceInfo>> GetNetworkInterfacesAsync(CancellationToken ct = default) =>
        Task.Run(() => ManagedNetworkInterfaces.Read(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211), ct);

    /// <inheritdoc />
    public override async Task<string?> GetDefaultGatewayAsync(bool ipv6 = false, CancellationToken ct = default) =>
        (await GetDefaultGatewaysAsync(ipv6, ct).ConfigureAwait(false)).FirstOrDefault()?.Address;

    /// <inheritdoc />
    public override Task<IReadOnlyList<DefaultGatewayInfo>> GetDefaultGatewaysAsync(bool ipv6 = false, CancellationToken ct = default) =>
        Task.Run(() => DefaultGateway.Clean(
            UpInterfaces().SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => (n.Name, g.Address))),
            ipv6), ct);

    /// <inheritdoc />
    public override Task<IReadOnlyList<string>> GetDnsServersAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<string>>(() => UpInterfaces()
            .SelectMany(n => n.GetIPProperties().DnsAddresses)
            // fec0:0:0:ffff::1-3 are the site-local placeholders Windows lists when no IPv6 DNS is set.
            .Where(a => !a.IsIPv6SiteLocal)
            .Select(a => a.ToString())
            .Distinct()
            .ToList(), ct);

    /// <inheritdoc />
    public override Task<ArpTableSnapshot> GetArpTableAsync(CancellationToken ct = default) =>
        Task.Run(ReadIpNetTable, ct);

    /// <inheritdoc />
    public override Task<WifiStateSnapshot> GetWifiStateAsync(CancellationToken ct = default) =>
        Task.Run(_wifi.Read, ct);

    /// <inheritdoc />
    public override Task<IReadOnlyList<VpnAdapterInfo>> GetVpnAdaptersAsync(CancellationToken ct = default) =>
        Task.Run(ManagedNetworkInterfaces.FindVpnAdapters, ct);

    private static IEnumerable<NetworkInterface> UpInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    /// <summary>The IPv4 ARP cache from <c>GetIpNetTable</c>, rows named by their interface.</summary>
    private static ArpTableSnapshot ReadIpNetTable()
    {
        uint size = 0;
        var status = GetIpNetTable(IntPtr.Zero, ref size, true);
        if (status == ErrorNoData)
        {
            return ArpTableSnapshot.Read([]);
        }

        if (status != ErrorInsufficientBuffer)
        {
            return ArpTableSnapshot.Unavailable($"GetIpNetTable failed with error {status}");
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            status = GetIpNetTable(buffer, ref size, true);
            if (status != 0)
            {
                return ArpTableSnapshot.Unavailable($"GetIpNetTable failed with error {status}");
            }

            var names = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => (Nic: n, Index: IndexOf(n)))
                .Where(p => p.Index is not null)
                .GroupBy(p => p.Index!.Value)
                .ToDictionary(g => g.Key, g => g.First().Nic);

            var count = Marshal.ReadInt32(buffer);
            var entries = new List<ArpTableEntry>(count);
            for (var i = 0; i < count; i++)
            {
                var row = buffer + 4 + i * IpNetRowSize;
                var index = Marshal.ReadInt32(row);
                var macLength = Math.Min(Marshal.ReadInt32(row + 4), 8);
                var macBytes = new byte[macLength];
                Marshal.Copy(row + 8, macBytes, 0, macLength);
                var ip = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row + 16))).ToString();
                var type = Marshal.ReadInt32(row + 20);
                if (type == NetTypeInvalid)
                {
                    continue;
                }

                var mac = ManagedNetworkInterfaces.FormatMac(macBytes);
                var state = mac.Length == 0 || macBytes.All(b => b == 0)
                    ? "incomplete"
                    : type == NetTypeStatic ? "static" : type == NetTypeDynamic ? "dynamic" : "other";
                names.TryGetValue(index, out var nic);
                entries.Add(new ArpTableEntry(ip, state == "incomplete" ? "" : mac, state,
                    nic?.Id ?? index.ToString(System.Globalization.CultureInfo.InvariantCulture), nic?.Name ?? "", index));
            }

            return ArpTableSnapshot.Read(entries);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int? IndexOf(NetworkInterface nic)
    {
        try
        {
            return nic.Supports(NetworkInterfaceComponent.IPv4) ? nic.GetIPProperties().GetIPv4Properties()?.Index : null;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
