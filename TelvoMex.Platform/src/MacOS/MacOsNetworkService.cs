using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Linux;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// Network state on macOS and on every other non-Windows system (Linux included): interfaces through
/// .NET's view of the OS, the routing and neighbour tables from the kernel, DNS from <c>resolv.conf</c>,
/// and Wi-Fi through the OS's own tool.
/// </summary>
/// <remarks>
/// <para>Linux exposes its tables as text under <c>/proc/net</c>: <c>route</c> and <c>ipv6_route</c> for the
/// default routes, <c>arp</c> for the neighbour cache. macOS has no <c>/proc</c>: its default routes come
/// from the gateway list .NET reads from the routing socket, and its neighbour cache from <c>arp -an</c>.</para>
/// <para>Wi-Fi is read through NetworkManager (<c>nmcli</c>) on Linux and <c>system_profiler</c> on macOS;
/// where neither applies the snapshot says so.</para>
/// </remarks>
public sealed class MacOsNetworkService : PlatformNetworkBase
{
    internal const string ProcRoute = "/proc/net/route";
    internal const string ProcIpv6Route = "/proc/net/ipv6_route";
    internal const string ProcArp = "/proc/net/arp";
    internal const string ResolvConf = "/etc/resolv.conf";

    /// <summary>RTF_UP | RTF_GATEWAY: a usable route through a next hop.</summary>
    private const int RouteUpGateway = 0x0001 | 0x0002;

    /// <summary>ATF_COM (a completed entry) and ATF_PERM (a permanent one) in /proc/net/arp's flags.</summary>
    private const int ArpComplete = 0x02;
    private const int ArpPermanent = 0x04;

    private readonly CommandRunner _run;

    public MacOsNetworkService()
        : this(ProcessCommandRunner.Instance)
    {
    }

    internal MacOsNetworkService(CommandRunner run)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
    }

    /// <inheritdoc />
    public override Task<IReadOnlyList<NetworkInterfaceInfo>> GetNetworkInterfacesAsync(CancellationToken ct = default) =>
        Task.Run(() => ManagedNetworkInterfaces.Read(IsWireless), ct);

    /// <inheritdoc />
    public override async Task<string?> GetDefaultGatewayAsync(bool ipv6 = false, CancellationToken ct = default) =>
        (await GetDefaultGatewaysAsync(ipv6, ct).ConfigureAwait(false)).FirstOrDefault()?.Address;

    /// <inheritdoc />
    public override Task<IReadOnlyList<DefaultGatewayInfo>> GetDefaultGatewaysAsync(bool ipv6 = false, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (OperatingSystem.IsLinux())
            {
                var path = ipv6 ? ProcIpv6Route : ProcRoute;
                var text = File.Exists(path) ? File.ReadAllText(path) : "";
                return DefaultGateway.Clean(ipv6 ? ParseProcIpv6Route(text) : ParseProcRoute(text), ipv6);
            }

            // Elsewhere (macOS) .NET reads the gateways per interface from the routing socket.
            return DefaultGateway.Clean(
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown)
                    .SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => (n.Name, g.Address))),
                ipv6);
        }, ct);

    /// <inheritdoc />
    public override async Task<IReadOnlyList<string>> GetDnsServersAsync(CancellationToken ct = default)
    {
        if (!File.Exists(ResolvConf))
        {
            return Array.Empty<string>();
        }

        return ParseResolvConf(await File.ReadAllTextAsync(ResolvConf, ct).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public override async Task<ArpTableSnapshot> GetArpTableAsync(CancellationToken ct = default)
    {
        if (OperatingSystem.IsLinux())
        {
            try
            {
                return ArpTableSnapshot.Read(ParseProcArp(await File.ReadAllTextAsync(ProcArp, ct).ConfigureAwait(false)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return ArpTableSnapshot.Unavailable($"{ProcArp} could not be read: {ex.Message}");
            }
        }

        const string args = "-an";
        var outcome = await _run("arp", args, ct).ConfigureAwait(false);
        return outcome.Succeeded
            ? ArpTableSnapshot.Read(ArpTableParser.Parse(outcome.StdOut))
            : ArpTableSnapshot.Unavailable(outcome.DescribeFailure("arp " + args));
    }

    /// <inheritdoc />
    public override Task<WifiStateSnapshot> GetWifiStateAsync(CancellationToken ct = default)
    {
        if (OperatingSystem.IsMacOS())
        {
            return MacOsWifiStateReader.ReadAsync(_run, ct);
        }

        if (OperatingSystem.IsLinux())
        {
            return LinuxWifiStateReader.ReadAsync(_run, ct);
        }

        return Task.FromResult(WifiStateSnapshot.Unavailable(
            $"TelvoMex has no Wi-Fi reader for {System.Runtime.InteropServices.RuntimeInformation.OSDescription}"));
    }

    /// <inheritdoc />
    public override Task<IReadOnlyList<VpnAdapterInfo>> GetVpnAdaptersAsync(CancellationToken ct = default) =>
        Task.Run(ManagedNetworkInterfaces.FindVpnAdapters, ct);

    /// <summary>A Linux radio has a <c>wireless</c> node in sysfs; elsewhere the OS's interface type says.</summary>
    private static bool IsWireless(NetworkInterface nic) =>
        nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
        || (OperatingSystem.IsLinux() && Directory.Exists($"/sys/class/net/{nic.Name}/wireless"));

    /// <summary>
    /// Default routes from <c>/proc/net/route</c>: destination and mask 0, flags UP|GATEWAY, ordered by
    /// metric. Addresses are little-endian hex.
    /// </summary>
    internal static IEnumerable<(string InterfaceName, IPAddress Address)> ParseProcRoute(string text)
    {
        var routes = new List<(int Metric, string Name, IPAddress Address)>();
        foreach (var line in text.Split('\n').Skip(1))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 8
                || f[1] != "00000000" || f[7] != "00000000"
                || !int.TryParse(f[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flags)
                || (flags & RouteUpGateway) != RouteUpGateway
                || !uint.TryParse(f[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var gateway))
            {
                continue;
            }

            int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var metric);
            // The kernel prints the address in host (little-endian) order; its bytes are the address.
            routes.Add((metric, f[0], new IPAddress(BitConverter.GetBytes(gateway))));
        }

        return routes.OrderBy(r => r.Metric).Select(r => (r.Name, r.Address));
    }

    /// <summary>
    /// Default routes from <c>/proc/net/ipv6_route</c>: destination ::/0 with a next hop, ordered by metric.
    /// Columns: destination, prefix length, source, source prefix length, next hop, metric, refcount, use,
    /// flags, device.
    /// </summary>
    internal static IEnumerable<(string InterfaceName, IPAddress Address)> ParseProcIpv6Route(string text)
    {
        var routes = new List<(uint Metric, string Name, IPAddress Address)>();
        foreach (var line in text.Split('\n'))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 10 || f[0] != new string('0', 32) || f[1] != "00" || f[4].Length != 32
                || !uint.TryParse(f[8], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flags)
                || (flags & RouteUpGateway) != RouteUpGateway)
            {
                continue;
            }

            uint.TryParse(f[5], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var metric);
            routes.Add((metric, f[9], new IPAddress(Convert.FromHexString(f[4]))));
        }

        return routes.OrderBy(r => r.Metric).Select(r => (r.Name, r.Address));
    }

    /// <summary>The <c>nameserver</c> lines of a resolv.conf, in order, each address once.</summary>
    internal static IReadOnlyList<string> ParseResolvConf(string text)
    {
        var servers = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 2 && f[0] == "nameserver" && IPAddress.TryParse(f[1], out _) && !servers.Contains(f[1]))
            {
                servers.Add(f[1]);
            }
        }

        return servers;
    }

    /// <summary>
    /// Rows of <c>/proc/net/arp</c>: IP address, HW type, flags, HW address, mask, device. A row without
    /// ATF_COM is incomplete and carries no MAC.
    /// </summary>
    internal static IReadOnlyList<ArpTableEntry> ParseProcArp(string text)
    {
        var entries = new List<ArpTableEntry>();
        foreach (var line in text.Split('\n').Skip(1))
        {
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 6 || !IPAddress.TryParse(f[0], out _)
                || !int.TryParse(f[2].Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flags))
            {
                continue;
            }

            var complete = (flags & ArpComplete) != 0;
            var mac = complete ? ArpTableParser.NormalizeMac(f[3]) : "";
            var type = !complete || mac.Length == 0 ? "incomplete" : (flags & ArpPermanent) != 0 ? "permanent" : "dynamic";
            entries.Add(new ArpTableEntry(f[0], mac, type, f[5], f[5]));
        }

        return entries;
    }
}
