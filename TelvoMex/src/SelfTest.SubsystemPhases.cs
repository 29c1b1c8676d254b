using System.Net;
using System.Text.RegularExpressions;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.Metrics;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RedEye.Argus;

namespace TelvoMex.App;

/// <summary>
/// Runs each subsystem once in a headless pass — platform detection, the network queries,
/// traceroute, path analysis, ring buffer, metrics, mDNS parsing, the session round-trip,
/// health score, update beacon, OUI and ASN lookups — and reports every phase.
///
/// <para>A phase that throws or reports a broken invariant is a FAIL; a phase that cannot run
/// on this host (no route, egress-filtered, no Wi-Fi hardware) is a SKIP, never a PASS.</para>
/// </summary>
public static partial class SelfTest
{
    /// <summary>Phase "Platform.PlatformSystem" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> PlatformSystemPhaseAsync(IPlatformSystem system)
    {
        var hostname = system.GetHostName();
        var os = system.GetOsDescription();
        await Task.CompletedTask;
        if (string.IsNullOrWhiteSpace(hostname))
            return Fail("Hostname is empty");
        return Pass($"Host={hostname}, OS={os}");
    }

    /// <summary>Phase "Platform.PlatformElevation" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> PlatformElevationPhaseAsync(IPlatformElevation elevation)
    {
        var elevated = elevation.IsElevated;
        await Task.CompletedTask;
        return Pass($"Elevated={elevated}");
    }

    /// <summary>Phase "Platform.PlatformNetwork.Gateway" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> DefaultGatewayPhaseAsync(IPlatformNetwork network)
    {
        var gateway = await network.GetDefaultGatewayAsync();
        // A missing gateway counts as Skipped, not Failed, so an offline host does not fail the run.
        return gateway is not null
            ? Pass($"Gateway={gateway}")
            : Skip("no default gateway found on this host (offline, or an isolated runner)");
    }

    /// <summary>Phase "Platform.PlatformNetwork.Gateways" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> DefaultGatewaysContractPhaseAsync(IPlatformNetwork network)
    {
        var gateways = await network.GetDefaultGatewaysAsync();

        if (gateways.Count == 0)
        {
            // The runner is isolated (no gateway, no VPN) — nothing to check the contract
            // against, and an empty list is the correct answer, not a failure.
            return Skip("no default gateway detected on this host (an isolated runner or a VPN-only host) — the list contract has nothing to check against");
        }

        // The contract: every entry's address parses as an address, and none of them is
        // the unspecified or a loopback address.
        var problems = new List<string>();
        foreach (var gateway in gateways)
        {
            if (!IPAddress.TryParse(gateway.Address, out var parsed))
            {
                problems.Add($"'{gateway.Address}' via '{gateway.InterfaceName}' does not parse as an address");
                // An entry that does not parse gets only this one problem, because the address
                // checks below need a parsed value.
                continue;
            }
            if (parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.IPv6Any))
                problems.Add($"{gateway.Address} via '{gateway.InterfaceName}' is the unspecified address");
            if (IPAddress.IsLoopback(parsed))
                problems.Add($"{gateway.Address} via '{gateway.InterfaceName}' is a loopback address");
        }

        // Dedup check — no address should appear twice on the same interface.
        if (gateways.Select(g => (g.Address, g.InterfaceName)).Distinct().Count() != gateways.Count)
            problems.Add("duplicate addresses in the gateway list");

        if (problems.Count > 0)
            return Fail(
                $"{problems.Count} gateway entr{(problems.Count == 1 ? "y" : "ies")} violate the contract: "
                + string.Join("; ", problems));

        // An entry with no interface comes from the route-command fallback, which is what a
        // host without a readable routing table returns — say so in the detail.
        var unnamed = gateways.Count(g => string.IsNullOrWhiteSpace(g.InterfaceName));

        return Pass(
            $"{gateways.Count} gateway(s): "
            + string.Join(", ", gateways.Select(g =>
                $"{g.Address} via {(string.IsNullOrWhiteSpace(g.InterfaceName) ? "<shell fallback, unnamed>" : g.InterfaceName)}"))
            + (unnamed > 0 ? $" ({unnamed} from the route-command fallback, which names no interface)" : ""));
    }

    /// <summary>Phase "Platform.PlatformNetwork.Dns" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> DnsServersPhaseAsync(IPlatformNetwork network)
    {
        var servers = await network.GetDnsServersAsync();
        return servers.Count > 0
            ? Pass($"{servers.Count} servers: {string.Join(", ", servers)}")
            : Skip("no DNS servers configured on this host (offline?)");
    }

    /// <summary>Phase "Platform.PlatformNetwork.Interfaces" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> NetworkInterfacesPhaseAsync(IPlatformNetwork network)
    {
        var ifaces = await network.GetNetworkInterfacesAsync();

        // Unlike gateways and DNS, zero interfaces is a failure: even an offline host
        // enumerates at least one interface.
        if (ifaces.Count == 0)
            return Fail("No network interfaces found");
        return Pass($"{ifaces.Count} interfaces");
    }

    /// <summary>Phase "Platform.PlatformNetwork.Wifi" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> WifiStatePhaseAsync(IPlatformNetwork network)
    {
        var wifi = await network.GetWifiStateAsync();

        switch (wifi.State)
        {
            case WifiState.Connected:
                var w = wifi.Connection;
                return Pass(
                    $"Connected: SSID={(w.Ssid.Length > 0 ? "read (not printed)" : $"({wifi.Detail})")}, "
                    + WifiRowText.Summary(w));
            case WifiState.NotConnected:
                return Pass($"Not connected — {wifi.Detail}");
            default:
                // Unavailable means "could not be read", not "absent". Desktop Macs ship
                // with a wireless interface, so on macOS this reading is a failure rather
                // than a skip.
                return OperatingSystem.IsMacOS()
                    ? Fail($"Wi-Fi state could not be read on macOS — {wifi.Detail}")
                    : Skip($"Wi-Fi state could not be read here — {wifi.Detail}");
        }
    }

    /// <summary>Phase "Platform.PlatformNetwork.Vpn" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> VpnAdaptersPhaseAsync(IPlatformNetwork network)
    {
        var vpns = await network.GetVpnAdaptersAsync();
        return Pass($"{vpns.Count} VPN adapter(s)");
    }

    /// <summary>Phase "Traceroute.RunAsync" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> TracerouteEnginePhaseAsync(IServiceProvider provider)
    {
        var engine = provider.GetRequiredService<ITracerouteEngine>();
        var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();

        // The factory call may yield no ICMP executor, for example without the privileges that
        // raw ICMP needs. In that case its ready-made outcome is returned as this phase's
        // result.
        var (icmpExecutor, noIcmp) = await TryCreateIcmpExecutorAsync(executorFactory, SelfTestHost);
        if (icmpExecutor is null) return noIcmp!;

        var config = new ProbeSessionConfig
        {
            Target = SelfTestHost,
            ResolvedIp = SelfTestHost,
            // Bounded on a CI runner, where the route blocks outbound ICMP and a walk of
            // every hop would only collect timeouts.
            MaxHops = IsCI ? CIMaxHops : 5,
            Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(2),
            Interval = TimeSpan.FromSeconds(1)
        };
        var result = await engine.RunAsync(config, icmpExecutor);
        // A hop counts as responding only if some router answered with an address. Timed-out
        // hops leave ResponderIp null.
        var responding = result.Hops.Count(h => h.ResponderIp is not null);

        if (responding == 0)
        {
            // The engine walked and ended, but no router answered: on a network that
            // filters ICMP TTL-exceeded this cannot be verified, so it is recorded, not failed.
            return Skip(
                $"{result.HopCount} hops probed but no router answered any ICMP probe — "
                + "traceroute cannot be verified on a network that returns no ICMP TTL-exceeded "
                + "(guaranteed on GitHub-hosted runners, whose egress filtering blocks it)");
        }

        return Pass($"{result.HopCount} hops, {responding} responding, reached={result.ReachedDestination}");
    }

    /// <summary>Phase "PathAnalysis.PathAnalyzer" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> PathAnalyzerPhaseAsync()
    {
        // The analyzer is built with null for both dependencies, so this phase tests only the
        // in-memory path grouping.
        var analyzer = new PathAnalyzer(null, null);

        // The same route twice, then one that differs at the second hop: two distinct paths,
        // the first of them seen twice.
        var firstRoute = new TracerouteResult
        {
            Timestamp = DateTimeOffset.UtcNow,
            TargetIp = "8.8.8.8",
            Hops = new[]
            {
                new ProbeResult { Timestamp = DateTimeOffset.UtcNow, Ttl = 1, ResponderIp = "10.0.0.1", RttMs = 1 },
                new ProbeResult { Timestamp = DateTimeOffset.UtcNow, Ttl = 2, ResponderIp = "10.0.0.2", RttMs = 5 },
                new ProbeResult { Timestamp = DateTimeOffset.UtcNow, Ttl = 3, ResponderIp = "8.8.8.8", RttMs = 20 }
            },
            ReachedDestination = true
        };
        // The same result object is fed in twice, so the first path should reach a probe count
        // of 2 while only one path exists.
        analyzer.ProcessResult(firstRoute);
        analyzer.ProcessResult(firstRoute);

        var secondRoute = new TracerouteResult
        {
            Timestamp = DateTimeOffset.UtcNow,
            TargetIp = "8.8.8.8",
            Hops = new[]
            {
                new ProbeResult { Timestamp = DateTimeOffset.UtcNow, Ttl = 1, ResponderIp = "10.0.0.1", RttMs = 1 },
                new ProbeResult { Timestamp = DateTimeOffset.UtcNow, Ttl = 2, ResponderIp = "10.0.0.99", RttMs = 8 },
                new ProbeResult { Timestamp = DateTimeOffset.UtcNow, Ttl = 3, ResponderIp = "8.8.8.8", RttMs = 22 }
            },
            ReachedDestination = true
        };
        analyzer.ProcessResult(secondRoute);

        await Task.CompletedTask;
        // This reads Paths[0], so at least one path must have been discovered. Otherwise the
        // index throws and the phase is recorded as FAIL. The expected counts appear only in
        // the detail text, and a mismatch still passes.
        if (analyzer.TotalPathsDiscovered != 2 || analyzer.Paths[0].ProbeCount != 2)
            return Fail($"Paths={analyzer.TotalPathsDiscovered} (expected 2), Path1 probes={analyzer.Paths[0].ProbeCount} (expected 2)");
        return Pass($"Paths={analyzer.TotalPathsDiscovered} (expected 2), Path1 probes={analyzer.Paths[0].ProbeCount} (expected 2)");
    }

    /// <summary>Phase "Metrics.RingBuffer" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> RingBufferPhaseAsync()
    {
        var buffer = new RingBuffer<CompactProbeRecord>(100);
        var start = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(5);

        // Twice the capacity, so the buffer has wrapped.
        for (var i = 0; i < 200; i++)
            buffer.Add(new CompactProbeRecord { RttMs = 10 + i % 20 }, start + TimeSpan.FromSeconds(i));

        // After 200 adds to a buffer of capacity 100, the detail is expected to show
        // Count=100, Recent10=10 and All=100.
        var recent = buffer.GetRecent(10);
        var all = buffer.GetAll();
        await Task.CompletedTask;
        if (buffer.Count != 100 || recent.Count != 10 || all.Count != 100)
            return Fail($"Capacity={buffer.Capacity}, Count={buffer.Count}, Recent10={recent.Count}, All={all.Count} — expected 100/10/100 after wrapping");
        return Pass($"Capacity={buffer.Capacity}, Count={buffer.Count}, Recent10={recent.Count}, All={all.Count}");
    }

    /// <summary>Phase "Metrics.HopMetricsAggregator" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> HopMetricsPipelinePhaseAsync()
    {
        var aggregator = new HopMetricsAggregator(1, 100, null);
        var start = DateTimeOffset.UtcNow;

        // This loop records 50 answered probes with RTT 10–19 ms, at one-second steps from
        // now.
        for (var i = 0; i < 50; i++)
        {
            var at = start + TimeSpan.FromSeconds(i);
            aggregator.Record(
                new ProbeResult { Timestamp = at, Ttl = 1, ResponderIp = "10.0.0.1", RttMs = 10 + i % 10, PayloadSize = 64 },
                at);
        }

        // Five unanswered probes, so the snapshot has loss to report.
        for (var i = 50; i < 55; i++)
        {
            var at = start + TimeSpan.FromSeconds(i);
            // With no ResponderIp and no RttMs, each of these counts as sent but not received.
            // That gives 55 sent and 50 received, so the loss should be about 9.1%.
            aggregator.Record(new ProbeResult { Timestamp = at, Ttl = 1, PayloadSize = 64 }, at);
        }

        var snapshot = aggregator.ComputeSnapshot(TimeSpan.FromMinutes(5), null);
        var sparkline = aggregator.GetRecentRttValues(20);
        var windows = aggregator.ComputeMultiWindowSnapshots(null);
        await Task.CompletedTask;
        return Pass(
            $"AvgRtt={snapshot.AvgRttMs:F1}ms, Jitter={snapshot.JitterMs:F1}ms, Loss={snapshot.WindowLossPercent:F1}%, "
            + $"Sent={snapshot.TotalSent}, Recv={snapshot.TotalReceived}, Sparkline={sparkline.Count}pts, Windows={windows.Count}");
    }

    /// <summary>Phase "Metrics.MultiWindow" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> HopMetricsMultiWindowPhaseAsync()
    {
        var aggregator = new HopMetricsAggregator(1, 500, null);
        var now = DateTimeOffset.UtcNow;

        for (var i = 0; i < 60; i++)
        {
            // The 60 samples span the last minute, so the 1-minute window should hold every
            // one of them. Their RTT follows 10 ± 5 ms as a sine curve.
            var at = now - TimeSpan.FromSeconds(60 - i);
            aggregator.Record(
                new ProbeResult { Timestamp = at, Ttl = 1, ResponderIp = "10.0.0.1", RttMs = 10 + Math.Sin(i * 0.5) * 5, PayloadSize = 64 },
                at);
        }

        var windows = aggregator.ComputeMultiWindowSnapshots(null);
        await Task.CompletedTask;
        var names = string.Join(", ", windows.Keys);
        // FirstOrDefault takes the dictionary's first entry, and that is labelled "1m" here.
        // If there are no windows, the null-conditional leaves the value empty.
        return Pass($"Windows: [{names}], 1m avg={windows.Values.FirstOrDefault()?.AvgRttMs:F1}ms");
    }

    /// <summary>Phase "Multicast.MdnsCacheService" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> MdnsCacheServicePhaseAsync(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("SelfTest");
        var cache = new MdnsCacheService(logger);

        // Craft a minimal mDNS response in raw bytes (DNS wire format) and process it.
        var rawPayload = new byte[]
        {
            0x00, 0x00,              // Transaction ID
            0x84, 0x00,              // Flags: standard response
            0x00, 0x00,              // Questions: 0
            0x00, 0x01,              // Answer RRs: 1
            0x00, 0x00,              // Authority RRs: 0
            0x00, 0x00,              // Additional RRs: 0
            // Answer: test.local A record
            0x04, 0x74, 0x65, 0x73, 0x74,  // "test"
            0x05, 0x6C, 0x6F, 0x63, 0x61, 0x6C, // "local"
            0x00,                    // Null terminator
            0x00, 0x01,              // Type: A
            0x00, 0x01,              // Class: IN
            0x00, 0x00, 0x00, 0x78,  // TTL: 120
            0x00, 0x04,              // Data length: 4
            0xC0, 0xA8, 0x01, 0x64   // 192.168.1.100
        };

        var packet = new MulticastPacket
        {
            Timestamp = DateTimeOffset.UtcNow,
            SourceAddress = "192.168.1.1",
            SourcePort = 5353,
            GroupAddress = "224.0.0.251",
            DestPort = 5353,
            RawData = rawPayload,
            Length = rawPayload.Length,
            IpProtocol = PacketDotNet.ProtocolType.Udp,
            Protocol = "mDNS"
        };

        // One A record was built, so `added` is expected to be 1 and the cache size 1.
        var added = cache.ProcessPacket(packet);
        await Task.CompletedTask;
        if (added != 1 || cache.Count != 1)
            return Fail($"Parsed {added} record(s), cache size={cache.Count} — expected 1 and 1");
        return Pass($"Parsed {added} record(s), cache size={cache.Count}");
    }

    /// <summary>Phase "Session.XmlSession.Write" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> SessionRoundTripPhaseAsync(IServiceProvider provider)
    {
        var serializer = provider.GetRequiredService<XmlSessionSerializer>();

        var doc = new SessionDocument
        {
            SavedAt = DateTimeOffset.UtcNow,
            Version = BuildInfo.Version,
        };
        // A GUID in the file name keeps concurrent runs from colliding in the shared temp
        // directory.
        var tempPath = Path.Combine(Path.GetTempPath(), $"telvomex_selftest_{Guid.NewGuid():N}.ipv.xml.gz");
        try
        {
            serializer.Save(doc, tempPath);
            var loaded = serializer.Load(tempPath);
            await Task.CompletedTask;
            // The file size is read before the finally block deletes the file.
            return loaded is not null ? Pass($"Save+Load OK ({new FileInfo(tempPath).Length} bytes)") : Fail("Load returned null");
        }
        finally
        {
            // A failed delete is swallowed, so cleanup cannot turn a passing round-trip into a
            // FAIL.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>Phase "Core.Health.HealthScoreCalculator" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> HealthScorePhaseAsync(IServiceProvider provider)
    {
        var calc = provider.GetRequiredService<HealthScoreCalculator>();
        var snapshots = new[]
        {
            new HopMetricsSnapshot
            {
                Ttl = 1,
                AvgRttMs = 15,
                JitterMs = 5,
                WindowLossPercent = 2,
                DeltaLatencyMs = 15,
                TotalSent = 100,
                TotalReceived = 98
            }
        };
        // This is a single first-hop snapshot with reachedDestination false. The calculator
        // must still score a path that never reached its target.
        var score = calc.ComputeTraceScore(snapshots, targetTtl: 1, reachedDestination: false);
        await Task.CompletedTask;
        if (score <= 0 || score > 100)
            return Fail($"Score={score:F0}/100 is outside 0-100 for a low-latency path");
        return Pass($"Score={score:F0}/100 (expected ~85-95 for low-latency path)");
    }

    /// <summary>Phase "Update.BeaconCheck" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> UpdateBeaconPhaseAsync(IServiceProvider provider)
    {
        var policy = provider.GetRequiredService<IUpdateCheckPolicy>();
        // This check comes first, so a disabled policy never reaches the beacon call or
        // resolves its config.
        if (!policy.IsEnabled())
        {
            // With update checks turned off the beacon is not contacted either.
            return Skip(
                "update checks are disabled for this run (airgap, or the user's own opt-out), "
                + "and the beacon is the same endpoint the update check contacts — reachability "
                + "is deliberately not verified rather than verified behind the operator's back");
        }

        var config = provider.GetRequiredService<UpdateCheckConfig>();
        // The beacon is asked on the self-test host, never on the release server the product names.
        var local = config with { BaseUrl = new UriBuilder(config.BaseUrl) { Host = SelfTestHost }.Uri.ToString() };
        try
        {
            // IsCI is passed along so the beacon phase can run in its own CI mode.
            var detail = await BeaconCheck.RunSelfTestPhaseAsync(local, IsCI, product: "selftest");
            return Pass(detail);
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
        {
            return Skip($"no update server answers at {local.BaseUrl} ({ex.Message}) — start the local update server to check the beacon");
        }
    }

    /// <summary>Phase "Dns.OuiLookup" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> OuiLookupPhaseAsync(IServiceProvider provider)
    {
        var db = provider.GetRequiredService<OuiDatabase>();
        // The embedded table is loaded on first use, as the OUI page does.
        await db.LoadAsync();
        if (!db.IsLoaded)
            return Fail("the embedded OUI database did not load — every vendor lookup would answer nothing");
        // Unknown prefixes give null and are printed as "unknown"; 00:50:56 is a registered block,
        // so at least one answer is required.
        var vmware = db.Lookup("00:50:56:00:00:00");
        var other = db.Lookup("28:C5:C8:00:00:00");
        if (vmware is null && other is null)
            return Fail($"neither 00:50:56 nor 28:C5:C8 resolved to a vendor in {db.EntryCount} loaded entries");
        return Pass(
            $"00:50:56='{vmware?.VendorName ?? "unknown"}', 28:C5:C8='{other?.VendorName ?? "unknown"}', {db.EntryCount} entries loaded");
    }

    /// <summary>Phase "Dns.AsnResolver" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> AsnNamesRoutedPhaseAsync(IServiceProvider provider)
    {
        var resolver = provider.GetRequiredService<IAsnResolver>();

        // The table-load checks run before any lookup. If they came after, a lookup could be
        // answered some other way and hide the missing table.
        // A build without the prefix table (Resources/asn-routeviews.tsv.gz not shipped) has nothing
        // to check; a table that ships but does not load still fails.
        const string prefixResource = "TelvoMex.Core.Resources.asn-routeviews.tsv.gz";
        if (!resolver.IsDatabaseLoaded
            && !resolver.GetType().Assembly.GetManifestResourceNames().Contains(prefixResource))
            return Skip(
                $"no embedded ASN database: {prefixResource} (Resources/asn-routeviews.tsv.gz) is not shipped "
                + "in this build, so the resolver reports IsDatabaseLoaded=false and the embedded name table cannot be checked");

        if (!resolver.IsDatabaseLoaded)
            return Fail(
                "the embedded prefix table did not load — the resolver would answer 8.8.8.8 from "
                + "Cymru DNS, which cannot prove the embedded name table");

        if (resolver.AsNameCount == 0)
            return Fail(
                "the embedded ASN→name table did not load (AsNameCount=0) — every AS surface "
                + "would render the bare number");

        // 8.8.8.8 → AS15169 is a durable mapping (Google owns the prefix), and the answer
        // must also carry a name.
        var r = await resolver.ResolveAsync("8.8.8.8");

        // The `r is null` test must come first. It lets the reads of r.Asn and r.AsName go
        // ahead without a null dereference.
        if (r is null || r.Asn != 15169)
            return Fail(
                $"8.8.8.8 resolved to {(r is null ? "null" : $"AS{r.Asn}")} — expected AS15169 from the "
                + "embedded prefix table");

        if (r.AsName is null)
            return Fail(
                "AS15169 resolved with a null name although the name table is loaded and the registry names it");

        // A name that is only the number spelled out is a fallback, not a registry name.
        if (Regex.IsMatch(r.AsName, @"^AS\d+$"))
            return Fail(
                $"AS15169's name is '{r.AsName}' — the number spelled out, not a registry name "
                + "(#416)");

        return Pass($"AS{r.Asn} — {r.AsName}; {resolver.AsNameCount} named ASNs in the embedded table");
    }
}
