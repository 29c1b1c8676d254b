using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using TelvoMex.App;
using TelvoMex.Core.Updates;
using TelvoMex.Platform;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.MacOS;

namespace TelvoMex.Tests;

/// <summary>
/// The platform services the App registers for a non-Windows, non-macOS host (its else-branch), asked on
/// this machine and checked against what the OS itself says.
/// </summary>
public class PlatformServicesTests
{
    private readonly ServiceProvider _registered = new ServiceCollection().AddPlatformServices().BuildServiceProvider();
    private readonly MacOsNetworkService _network;

    public PlatformServicesTests() => _network = Assert.IsType<MacOsNetworkService>(_registered.GetRequiredService<IPlatformNetwork>());

    [Fact]
    public void System_names_this_host_and_its_os()
    {
        IPlatformSystem system = _registered.GetRequiredService<IPlatformSystem>();

        Assert.Equal(Dns.GetHostName(), system.GetHostName());
        Assert.Equal(system.GetHostName(), system.GetHostname());
        Assert.False(string.IsNullOrWhiteSpace(system.GetOsDescription()));
        if (OperatingSystem.IsLinux() && File.Exists("/etc/os-release"))
        {
            var pretty = File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
            if (pretty is not null)
            {
                Assert.Equal(pretty["PRETTY_NAME=".Length..].Trim('"'), system.GetOsDescription());
            }
        }

        Assert.True(File.Exists(system.GetHostsFilePath()));
        Assert.StartsWith(system.GetSettingsDirectoryPath(), system.GetAutoSaveDirectoryPath(), StringComparison.Ordinal);
    }

    [Fact]
    public async Task Elevation_matches_root_or_cap_net_raw()
    {
        IPlatformElevation elevation = _registered.GetRequiredService<IPlatformElevation>();
        var capNetRaw = OperatingSystem.IsLinux() && MacOsElevationService.HasCapability(File.ReadAllText("/proc/self/status"), MacOsElevationService.CapNetRaw);

        Assert.Equal(Environment.IsPrivilegedProcess || capNetRaw, elevation.IsElevated);
        var check = await elevation.IsElevatedAsync();
        Assert.True(check.IsSuccess);
        Assert.Equal(elevation.IsElevated, check.Value);
        Assert.True(MacOsElevationService.HasCapability("Name:\tx\nCapEff:\t0000000000002000\n", MacOsElevationService.CapNetRaw));
        Assert.False(MacOsElevationService.HasCapability("Name:\tx\nCapEff:\t0000000000001000\n", MacOsElevationService.CapNetRaw));
    }

    [Fact]
    public async Task Interfaces_are_listed_with_their_addresses()
    {
        var interfaces = await _network.GetNetworkInterfacesAsync();

        Assert.NotEmpty(interfaces);
        Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).Order(), interfaces.Select(i => i.Name).Order());
        Assert.Contains(interfaces, i => i.IsLoopback && i.IpAddresses.Contains("127.0.0.1"));
        Assert.All(interfaces.SelectMany(i => i.IpAddresses), a => Assert.True(IPAddress.TryParse(a, out _), a));
    }

    [Fact]
    public async Task Gateways_are_real_next_hops_on_listed_interfaces()
    {
        var names = (await _network.GetNetworkInterfacesAsync()).Select(i => i.Name).ToHashSet();

        foreach (var ipv6 in new[] { false, true })
        {
            var gateways = await _network.GetDefaultGatewaysAsync(ipv6);
            foreach (var gateway in gateways)
            {
                var address = IPAddress.Parse(gateway.Address);
                Assert.False(IPAddress.IsLoopback(address), gateway.Address);
                Assert.False(address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any), gateway.Address);
                Assert.Equal(ipv6, address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                Assert.Contains(gateway.InterfaceName, names);
            }

            Assert.Equal(gateways.FirstOrDefault()?.Address, await _network.GetDefaultGatewayAsync(ipv6));
        }
    }

    [Fact]
    public void Proc_route_yields_only_gateway_default_routes()
    {
        const string table =
            "Iface\tDestination\tGateway \tFlags\tRefCnt\tUse\tMetric\tMask\t\tMTU\tWindow\tIRTT\n" +
            "wlan0\t00000000\t0101A8C0\t0003\t0\t0\t600\t00000000\t0\t0\t0\n" +
            "eth0\t00000000\t0100000A\t0003\t0\t0\t100\t00000000\t0\t0\t0\n" +
            "wg0\t00000000\t00000000\t0001\t0\t0\t50\t00000000\t0\t0\t0\n" +
            "eth0\t0000000A\t00000000\t0001\t0\t0\t0\t000000FF\t0\t0\t0\n";

        var routes = MacOsNetworkService.ParseProcRoute(table).ToList();

        Assert.Equal([("eth0", IPAddress.Parse("10.0.0.1")), ("wlan0", IPAddress.Parse("192.168.1.1"))], routes);
    }

    [Fact]
    public async Task Dns_servers_are_the_resolv_conf_nameservers()
    {
        var servers = await _network.GetDnsServersAsync();

        var expected = File.Exists("/etc/resolv.conf")
            ? File.ReadAllLines("/etc/resolv.conf")
                .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length >= 2 && f[0] == "nameserver")
                .Select(f => f[1]).Distinct().ToList()
            : [];
        Assert.Equal(expected, servers);
    }

    [Fact]
    public async Task Arp_table_is_read_and_the_prober_answers_from_it()
    {
        var table = await _network.GetArpTableAsync();
        Assert.True(table.WasRead, table.UnavailableReason);
        Assert.All(table.Entries, e => Assert.True(IPAddress.TryParse(e.IpAddress, out _)));

        var prober = _registered.GetRequiredService<IArpProber>();
        Assert.Equal(ArpProbeResult.NoResponse, await prober.LookupCachedAsync("not an address"));
        if (table.Entries.FirstOrDefault(e => e.MacAddress is { Length: > 0 }) is { } known)
        {
            Assert.Equal(ArpProbeResult.Resolved(known.MacAddress!), await prober.ResolveAsync(known.IpAddress));
        }

        var parsed = MacOsNetworkService.ParseProcArp(
            "IP address       HW type     Flags       HW address            Mask     Device\n" +
            "192.0.2.7        0x1         0x0         00:00:00:00:00:00     *        eth0\n" +
            "192.0.2.1        0x1         0x2         02:fc:00:00:00:05     *        eth0\n");
        Assert.Equal(("incomplete", ""), (parsed[0].Type, parsed[0].MacAddress));
        Assert.Equal(("dynamic", "02:FC:00:00:00:05"), (parsed[1].Type, parsed[1].MacAddress));
    }

    [Fact]
    public async Task Wifi_state_says_why_there_is_no_link_on_a_host_without_a_radio()
    {
        var hasRadio = Directory.Exists("/sys/class/net")
            && Directory.GetDirectories("/sys/class/net").Any(d => Directory.Exists(Path.Combine(d, "wireless")));
        if (!OperatingSystem.IsLinux() || hasRadio)
        {
            return;
        }

        var wifi = await _network.GetWifiStateAsync();

        Assert.NotEqual(WifiState.Connected, wifi.State);
        Assert.False(string.IsNullOrWhiteSpace(wifi.Detail));
        Assert.Equal("", wifi.Ssid);
    }

    [Fact]
    public async Task Vpn_adapters_are_interfaces_of_this_host()
    {
        var names = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).ToHashSet();

        var vpns = await _network.GetVpnAdaptersAsync();

        Assert.All(vpns, v => Assert.Contains(v.Name, names));
        Assert.Equal(vpns.FirstOrDefault(v => v.IsConnected), await ((IPlatformNetwork)_network).GetVpnStateAsync());
    }

    [Fact]
    public void Update_staging_folder_is_private_to_this_user()
    {
        var outcome = _registered.GetRequiredService<IUpdateStagingArea>().Create();

        Assert.Null(outcome.Refusal);
        try
        {
            Assert.True(Directory.Exists(outcome.Directory!.Path));
            Assert.True(outcome.Directory.IsProtected);
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
                File.GetUnixFileMode(outcome.Directory.Path));
        }
        finally
        {
            outcome.Directory?.Discard();
        }
    }

    [Fact]
    public async Task Hand_off_installer_keeps_a_verified_download_and_deletes_a_tampered_one()
    {
        var installer = _registered.GetRequiredService<IInstallerService>();
        Assert.Equal(InstallEdition.Portable, installer.DetectInstallEdition());

        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(path, [1, 2, 3]);
            var right = Sha256Digest.FromHash(SHA256.HashData(new byte[] { 1, 2, 3 }));
            var wrong = Sha256Digest.FromHash(SHA256.HashData(new byte[] { 9 }));

            var kept = await installer.VerifyAndLaunchAsync(path, right, CancellationToken.None);
            Assert.Equal(InstallerLaunchOutcome.NotSupported, kept.Outcome);
            Assert.True(File.Exists(path));

            var refused = await installer.VerifyAndLaunchAsync(path, wrong, CancellationToken.None);
            Assert.Equal(InstallerLaunchOutcome.DigestMismatch, refused.Outcome);
            Assert.False(File.Exists(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
