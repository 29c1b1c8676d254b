using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SharpPcap;
using SharpPcap.LibPcap;
using TelvoMex.App;
using TelvoMex.Core.Discovery;
using TelvoMex.Core.Settings;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.Tests;

/// <summary>
/// Brings up the hosts of <c>.ci/netns</c> when the CI script has not, and removes them again
/// afterwards in that case only. Needs root (network namespaces, capture).
/// </summary>
public sealed class NetnsFixture : IDisposable
{
    private readonly bool _broughtUp;

    public NetnsFixture()
    {
        if (File.Exists("/run/netns/tmx-host") && File.Exists("/run/netns/tmx-l2")) return;
        Run("bash", Script, "up");
        _broughtUp = true;
    }

    public static string Script { get; } = Path.Combine(RepoRoot(), ".ci", "netns");

    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    public static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    /// <summary>Runs a command to its end and returns its stdout; a non-zero exit fails the test.</summary>
    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', args)}: exit {p.ExitCode}: {stderr}");
        return stdout.Result;
    }

    public void Dispose()
    {
        if (_broughtUp) Run("bash", Script, "down");
    }
}

/// <summary>Runs the namespace tests on their own, not alongside the other timing-sensitive classes.</summary>
[CollectionDefinition("netns", DisableParallelization = true)]
public sealed class NetnsCollection : ICollectionFixture<NetnsFixture>;

/// <summary>
/// The pages as the program builds them, against real hosts in network namespaces: a trace two
/// routers away, the dashboard's DNS, NTP and silent targets, and the L2 and
/// multicast pages capturing frames sent into a veth pair.
/// </summary>
[Collection("netns")]
public sealed class NamespaceTests : IDisposable
{
    private static readonly string TraceHost = NetnsFixture.Env("TMX_NETNS_TRACE_HOST", "10.83.3.2");
    private static readonly string DnsHost = NetnsFixture.Env("TMX_NETNS_DNS_HOST", "10.83.4.2");
    private static readonly string NtpHost = NetnsFixture.Env("TMX_NETNS_NTP_HOST", "10.83.4.3");
    private static readonly string SilentHost = NetnsFixture.Env("TMX_NETNS_SILENT_HOST", "10.83.5.1");
    private static readonly string CaptureIf = NetnsFixture.Env("TMX_NETNS_CAPTURE_IF", "tmx-l2a");
    private static readonly string SenderNs = NetnsFixture.Env("TMX_NETNS_SENDER_NS", "tmx-l2");
    private static readonly string SenderIf = NetnsFixture.Env("TMX_NETNS_SENDER_IF", "tmx-l2b");
    private static readonly string SenderAddr = NetnsFixture.Env("TMX_NETNS_SENDER_ADDR", "10.83.9.2");
    private static readonly byte[] SrcMac = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55];

    private readonly ProgramServices _services = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("telvomex-netns-").FullName;

    public void Dispose()
    {
        _services.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private static Task<bool> WaitFor(Func<bool> condition, TimeSpan limit) => ProgramServices.WaitFor(condition, limit);

    [Fact]
    public async Task TraceTwoRoutersAwayShowsThreeHopsWithRttAndLoss()
    {
        var tab = _services.Get<TraceTabViewModel>();
        tab.TargetInput = TraceHost;
        tab.SelectedInterval = "0.5s";
        await tab.StartCommand.ExecuteAsync(null);
        try
        {
            Assert.True(tab.IsRunning, $"{tab.ValidationError} / {tab.ProbeAvailability.Disclosure}");
            Assert.True(await WaitFor(() => tab.Hops.Count >= 3 && tab.Hops.Take(3).All(h => h.TotalReceived >= 3) && tab.HealthScore is not null,
                TimeSpan.FromSeconds(20)), $"hops: {string.Join(", ", tab.Hops.Select(h => $"{h.Ttl}:{h.IpAddress} {h.TotalReceived}/{h.TotalSent}"))} {tab.StatusText}");

            Assert.Equal(3, tab.Hops.Count);
            Assert.Equal(["10.83.1.1", "10.83.2.2", TraceHost], tab.Hops.Select(h => h.IpAddress));
            Assert.Equal([1, 2, 3], tab.Hops.Select(h => h.Ttl));
            Assert.All(tab.Hops, h =>
            {
                Assert.True(h.AvgRttMs > 0);
                Assert.Equal(0, h.WindowLossPercent);
            });
            Assert.InRange(tab.HealthScore!.Value, 90, 100);
        }
        finally
        {
            await tab.StopCommand.ExecuteAsync(null);
        }
        Assert.False(tab.IsRunning);
    }

    [Fact]
    public async Task DashboardMonitorsDnsNtpAndASilentHost()
    {
        // The DNS probe is in-app DNS: this test alone leaves it unblocked (its targets are addresses).
        using var services = new ProgramServices(blockInAppDns: false);
        var dash = services.Get<DashboardViewModel>();
        dash.AutoStartOnAdd = false;
        dash.ProbeIntervalSeconds = 1;
        dash.ProbeTimeoutMs = 800;

        dash.NewTargetInput = "bad_host$";
        await dash.ConfirmAddTargetCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrEmpty(dash.AddTargetError));
        Assert.Empty(dash.Targets);

        foreach (var (target, mode) in new[] { (DnsHost, "UDP:53"), (NtpHost, "UDP:123"), (SilentHost, "ICMP") })
        {
            dash.NewTargetInput = target;
            dash.NewTargetProbeMode = mode;
            await dash.ConfirmAddTargetCommand.ExecuteAsync(null);
            Assert.Null(dash.AddTargetError);
        }
        Assert.Equal(3, dash.Targets.Count);
        var dns = dash.Targets.Single(t => t.Target == DnsHost);
        var ntp = dash.Targets.Single(t => t.Target == NtpHost);
        var silent = dash.Targets.Single(t => t.Target == SilentHost);
        Assert.Equal("UDP:53", dns.ProbeMode);
        Assert.Equal("UDP:123", ntp.ProbeMode);

        dash.StartAllCommand.Execute(null);
        try
        {
            Assert.True(dash.IsProbing);
            Assert.True(await WaitFor(() => dns.TotalReceived >= 3 && ntp.TotalReceived >= 3 && silent.State == "Down" && silent.LastAlert != "",
                TimeSpan.FromSeconds(25)), $"dns {dns.State} {dns.Detail}; ntp {ntp.State} {ntp.Detail}; silent {silent.State} {silent.Detail} {silent.LastAlert}");

            foreach (var row in new[] { dns, ntp })
            {
                Assert.Equal("Up", row.State);
                Assert.Equal(DashboardRowViewModel.HealthyText, row.HealthStatus);
                Assert.True(row.LastRttMs > 0, row.Detail);
            }
            Assert.Contains("stratum", ntp.Detail);
            Assert.Equal("Down", silent.HealthStatus);
            Assert.Equal(0, silent.TotalReceived);
            Assert.StartsWith("Packet loss", silent.LastAlert);
            Assert.Contains(dash.Alerts, a => a.Contains("Packet loss") && a.Contains(SilentHost));
            Assert.Equal(2, dash.HealthyCount);
        }
        finally
        {
            dash.StopAllCommand.Execute(null);
        }
        Assert.False(dash.IsProbing);
        Assert.All(dash.Targets, t => Assert.False(t.IsRunning));
        var sent = dash.Targets.Sum(t => t.TotalSent);
        await Task.Delay(2500);
        Assert.Equal(sent, dash.Targets.Sum(t => t.TotalSent));
    }

    [Fact]
    public async Task L2PageCapturesLldpAndCdpNeighboursFiltersAndExportsPcapng()
    {
        var page = _services.Get<CdpLldpViewModel>();
        page.SelectedDevice = CaptureIf;
        page.ExportDirectory = _dir;
        await page.StartCaptureCommand.ExecuteAsync(null);
        byte[] lldp = LldpFrame(), cdp = CdpFrame(), arp = ArpFrame();
        try
        {
            Assert.True(page.IsCapturing, page.StatusText);
            await Task.Delay(300);
            SendFrames(lldp, cdp, arp);
            Assert.True(await WaitFor(() => page.Neighbors.Count >= 2 && page.Frames.Any(f => f.FrameType == L2FrameType.ARP),
                TimeSpan.FromSeconds(10)), $"{page.Frames.Count} frames, {page.Neighbors.Count} neighbours: {page.StatusText}");
        }
        finally
        {
            await page.StopCaptureCommand.ExecuteAsync(null);
        }
        // The capture's end is posted back to the context the page was built on.
        Assert.True(await WaitFor(() => !page.IsCapturing, TimeSpan.FromSeconds(5)));

        var lldpNeighbor = page.Neighbors.Single(n => n.Protocol == "LLDP");
        Assert.Equal("00:11:22:33:44:55", lldpNeighbor.DeviceId);
        Assert.Equal("Gi1/0/24", lldpNeighbor.RemotePort);
        Assert.Equal("core-sw1", lldpNeighbor.SystemName);
        var cdpNeighbor = page.Neighbors.Single(n => n.Protocol == "CDP");
        Assert.Equal("edge-sw2", cdpNeighbor.DeviceId);
        Assert.Equal("GigabitEthernet0/3", cdpNeighbor.RemotePort);
        Assert.Equal("cisco WS-C2960", cdpNeighbor.Platform);

        page.SelectedFilter = "ARP/RARP/GARP";
        Assert.All(page.VisibleFrames, f => Assert.Equal(L2FrameType.ARP, f.FrameType));
        page.SelectedFilter = "CDP/LLDP";
        Assert.Equal(2, page.VisibleFrames.Count);

        await page.ExportPcapCommand.ExecuteAsync(null);
        var file = Assert.Single(Directory.GetFiles(_dir, "*.pcapng"));
        var bytes = await File.ReadAllBytesAsync(file);
        Assert.Equal(0x0A0D0D0Au, BitConverter.ToUInt32(bytes, 0));                  // section header block
        var read = new List<byte[]>();
        using (var reader = new CaptureFileReaderDevice(file))
        {
            reader.Open(new DeviceConfiguration());
            while (reader.GetNextPacket(out var capture) == GetPacketStatus.PacketRead) read.Add(capture.GetPacket().Data);
        }
        Assert.Equal(2, read.Count);
        Assert.Contains(read, d => d.SequenceEqual(lldp));
        Assert.Contains(read, d => d.SequenceEqual(cdp));
    }

    [Theory]
    [InlineData(true)]  // NIC capture, so the page listens on the veth only
    [InlineData(false)] // the UDP join, on the chosen interface
    public async Task MulticastPageOnTheVethListsAnMdnsQueryWithItsSource(bool portAny)
    {
        var page = _services.Get<MulticastViewModel>();
        page.GroupAddress = "10.0.0.1";
        Assert.Equal("10.0.0.1 is not an IPv4 multicast group — multicast is 224.0.0.0 to 239.255.255.255", page.GroupError);
        page.GroupAddress = "224.0.0.251";
        Assert.Null(page.GroupError);
        page.Port = 5353;
        page.PortAny = portAny;
        page.InterfaceName = CaptureIf;
        await page.JoinGroupCommand.ExecuteAsync(null);
        try
        {
            Assert.True(page.IsCapturing, page.StatusText);
            await Task.Delay(300);
            // A PTR query for _http._tcp.local, from a real UDP socket in the sender namespace.
            const string send = "import socket,sys\n" +
                "s=socket.socket(socket.AF_INET,socket.SOCK_DGRAM)\n" +
                "s.setsockopt(socket.IPPROTO_IP,socket.IP_MULTICAST_TTL,255)\n" +
                "s.bind((sys.argv[1],5353))\n" +
                "s.sendto(bytes.fromhex(sys.argv[2]),('224.0.0.251',5353))\n";
            byte[] query = [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 5, .. "_http"u8, 4, .. "_tcp"u8, 5, .. "local"u8, 0, 0, 12, 0, 1];
            NetnsFixture.Run("ip", "netns", "exec", SenderNs, "python3", "-c", send, SenderAddr, Convert.ToHexString(query));
            Assert.True(await WaitFor(() => page.Packets.Any(p => p.Protocol == "mDNS"), TimeSpan.FromSeconds(10)),
                $"{page.Packets.Count} packets: {string.Join("; ", page.Packets.Select(p => $"{p.SourceDisplay} {p.Protocol}"))} {page.StatusText}");
        }
        finally
        {
            await page.StopCaptureCommand.ExecuteAsync(null);
        }
        // The capture's end is posted back to the context the page was built on.
        Assert.True(await WaitFor(() => !page.IsCapturing, TimeSpan.FromSeconds(5)));
        var packet = page.Packets.First(p => p.Protocol == "mDNS");
        Assert.Equal(SenderAddr, packet.SourceAddress);
        Assert.Equal($"{SenderAddr}:5353", packet.SourceDisplay);
        Assert.Equal("224.0.0.251:5353", packet.GroupDisplay);
        Assert.Contains("_http._tcp.local", packet.Summary + packet.DecodedDetail);
    }

    /// <summary>Writes the frames onto the sender end of the veth pair with an AF_PACKET socket in its namespace.</summary>
    private static void SendFrames(params byte[][] frames)
    {
        const string send = "import socket,sys\n" +
            "s=socket.socket(socket.AF_PACKET,socket.SOCK_RAW)\n" +
            "s.bind((sys.argv[1],0))\n" +
            "[s.send(bytes.fromhex(h)) for h in sys.argv[2:]]\n";
        NetnsFixture.Run("ip", ["netns", "exec", SenderNs, "python3", "-c", send, SenderIf, .. frames.Select(Convert.ToHexString)]);
    }

    // Frame layouts as in L2NeighborDecodeTests: IEEE 802.1AB LLDP, Cisco CDP over LLC/SNAP, ARP.
    private static byte[] LldpFrame()
    {
        byte[] body = [.. LldpTlv(1, [4, .. SrcMac]), .. LldpTlv(2, [5, .. Encoding.ASCII.GetBytes("Gi1/0/24")]),
            .. LldpTlv(3, [0x00, 0x78]), .. LldpTlv(5, Encoding.ASCII.GetBytes("core-sw1")), .. LldpTlv(0, [])];
        return Ethernet([0x01, 0x80, 0xC2, 0x00, 0x00, 0x0E], 0x88CC, body);
    }

    private static byte[] CdpFrame()
    {
        byte[] body = [2, 180, 0, 0, .. CdpTlv(0x0001, Encoding.ASCII.GetBytes("edge-sw2")),
            .. CdpTlv(0x0003, Encoding.ASCII.GetBytes("GigabitEthernet0/3")), .. CdpTlv(0x0006, Encoding.ASCII.GetBytes("cisco WS-C2960"))];
        byte[] llc = [0xAA, 0xAA, 0x03, 0x00, 0x00, 0x0C, 0x20, 0x00, .. body];
        return Ethernet([0x01, 0x00, 0x0C, 0xCC, 0xCC, 0xCC], (ushort)llc.Length, llc);
    }

    private static byte[] ArpFrame() => Ethernet([0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF], 0x0806,
        [0, 1, 8, 0, 6, 4, 0, 1, .. SrcMac, 10, 83, 9, 2, 0, 0, 0, 0, 0, 0, 10, 83, 9, 1]);

    private static byte[] Ethernet(byte[] dst, ushort typeOrLength, byte[] payload) =>
        [.. dst, .. SrcMac, (byte)(typeOrLength >> 8), (byte)typeOrLength, .. payload];

    private static byte[] LldpTlv(int type, byte[] value)
    {
        int header = (type << 9) | value.Length;
        return [(byte)(header >> 8), (byte)header, .. value];
    }

    private static byte[] CdpTlv(ushort type, byte[] value)
    {
        int length = value.Length + 4;
        return [(byte)(type >> 8), (byte)type, (byte)(length >> 8), (byte)length, .. value];
    }
}
