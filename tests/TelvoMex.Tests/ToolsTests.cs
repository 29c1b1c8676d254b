using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Routing;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;

namespace TelvoMex.Tests;

/// <summary>
/// The tool pages' engines as the program builds them: OUI lookup on the embedded registry, a pasted
/// route table resolved, a CIDR split into its tree, and an Nmap scan of a port this test opens.
/// </summary>
public class ToolsTests
{
    private static async Task<OuiDatabase> LoadedOuiAsync()
    {
        var db = new OuiDatabase(NullLogger<OuiDatabase>.Instance);
        await db.LoadAsync();
        Assert.True(db.IsLoaded);
        return db;
    }

    [Fact]
    public async Task Oui_lookup_finds_vendor_by_mac_and_by_name()
    {
        var db = await LoadedOuiAsync();

        Assert.Equal("Cisco Systems, Inc", db.Lookup("00:00:0C:12:34:56")?.VendorName);
        Assert.Equal("Cisco Systems, Inc", db.Lookup("0000.0c12.3456")?.VendorName);
        // An MA-M block is named after its holder, not the registration authority holding the /24.
        var mam = db.Lookup("98-06-37-5A-BC-DE");
        Assert.Equal("MA-M", mam?.BlockType);
        Assert.Equal("GS GLOBAL SECURITY INC", mam?.VendorName);

        Assert.Null(db.Lookup("not-a-mac"));
        Assert.Null(OuiDatabase.NormalizeMac("00:zz:0c"));

        var cisco = db.SearchByVendor("cisco systems");
        Assert.Contains(cisco, e => e.Prefix == "00000C");
        Assert.All(cisco, e => Assert.Contains("cisco systems", e.VendorName, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Pasted_route_table_resolves_destination_to_its_route()
    {
        const string paste = """
            R1#show ip route
            Codes: L - local, C - connected, S - static, O - OSPF

            Gateway of last resort is 10.0.0.2 to network 0.0.0.0

            S*    0.0.0.0/0 [1/0] via 10.0.0.2
                  10.0.0.0/8 is variably subnetted, 3 subnets, 2 masks
            C        10.0.0.0/24 is directly connected, GigabitEthernet0/0
            L        10.0.0.1/32 is directly connected, GigabitEthernet0/0
            O        10.20.0.0/16 [110/3] via 10.0.0.3, 00:01:02, GigabitEthernet0/0
            this line is not route output
            """;

        var result = RouteTextParser.Parse(paste);
        Assert.True(result.IsParsed, result.RefusalReason);
        var table = result.Table!;
        Assert.Equal(4, table.Count);
        Assert.Single(table.Unparsed);

        var ospf = table.Resolve(IPAddress.Parse("10.20.5.5"));
        Assert.Equal("10.20.0.0/16", ospf.Match!.Winner.Prefix.ToString());
        Assert.Equal(PathOutcome.Forwards, ospf.Paths[0].Outcome);
        Assert.Equal("GigabitEthernet0/0", ospf.Paths[0].EgressInterface);
        Assert.Equal(IPAddress.Parse("10.0.0.3"), ospf.Paths[0].AdjacentNextHop);

        // The default route's recursive next hop resolves through the connected /24.
        var outside = table.Resolve(IPAddress.Parse("192.0.2.9"));
        Assert.Equal(0, outside.Match!.Winner.Prefix.Length);
        Assert.Equal("GigabitEthernet0/0", outside.Paths[0].EgressInterface);

        Assert.Equal(PathOutcome.DeliveredLocally, table.Resolve(IPAddress.Parse("10.0.0.1")).Paths[0].Outcome);
        Assert.False(RouteTextParser.Parse("no routes here").IsParsed);
    }

    [Fact]
    public void Subnet_tree_splits_with_right_counts()
    {
        var tree = new SubnetTree("192.168.1.77/24");
        Assert.Equal("192.168.1.0/24", tree.Root.ToString());
        Assert.Equal(254, tree.Root.HostCount);

        Assert.True(tree.Split(tree.Root));
        Assert.True(tree.Split(tree.Root.Right!));
        var leaves = tree.GetLeaves();
        Assert.Equal(["192.168.1.0/25", "192.168.1.128/26", "192.168.1.192/26"], leaves.Select(l => l.ToString()));
        Assert.Equal([126L, 62L, 62L], leaves.Select(l => l.HostCount));
        Assert.Equal("192.168.1.191", leaves[1].BroadcastAddress);
        Assert.Equal("255.255.255.192", leaves[1].Netmask);
        Assert.Equal(2, leaves[2].Depth);

        Assert.True(tree.Join(tree.Root.Right!));
        Assert.Equal(2, tree.GetLeaves().Count);
        Assert.Equal(2, new SubnetTree("10.0.0.0/31").Root.HostCount);
        Assert.Throws<FormatException>(() => new SubnetTree("10.0.0.0/33"));
    }

    [Fact]
    public async Task Nmap_scan_of_loopback_lists_the_open_port()
    {
        var detector = new ExternalToolDetector(NullLogger<ExternalToolDetector>.Instance,
            UnsupportedInstalledProgramRegistry.Instance, HostToolSearchEnvironment.Instance);
        Assert.IsType<ToolAvailability.Present>(detector.Describe(ExternalTool.Nmap));
        var airgap = new FixedAirgap();
        var engine = new NmapEngine(NullLogger<NmapEngine>.Instance, detector,
            new DnsResolver(NullLogger<DnsResolver>.Instance, airgap), airgap);

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var result = await engine.ScanAsync("127.0.0.1", $"-sT -Pn -p {port}", null, cts.Token);

        Assert.Equal(0, result.ExitCode);
        Assert.Equal("nmap", result.Scanner);
        var host = Assert.Single(result.Hosts);
        Assert.Equal("127.0.0.1", host.Address);
        Assert.True(host.IsUp);
        var open = Assert.Single(host.OpenPorts);
        Assert.Equal(port, open.Number);
        // In-app DNS is off, so Nmap was told not to resolve names itself.
        Assert.Contains("-n", result.CommandLine.Split(' '));

        await Assert.ThrowsAsync<ArgumentException>(() => engine.ScanAsync("127.0.0.1", "-oN /tmp/x", null, cts.Token));
    }

    /// <summary>Airgap with in-app DNS blocked and enrichment off.</summary>
    private sealed class FixedAirgap : IAirgapPolicy
    {
        public bool AllowExternalEnrichment => false;
        public bool AllowInAppDns => false;
        public event EventHandler? Changed { add { } remove { } }
    }
}
