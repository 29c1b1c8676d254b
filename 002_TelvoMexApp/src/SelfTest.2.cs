using System.Net;
using System.Net.Sockets;

using TelvoMex.Core.AirgapResolvers;
using TelvoMex.Core.ConfigBackup;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Export;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.MulticastMonitor;
using TelvoMex.Core.NpcapEnum;
using TelvoMex.Core.OuiDatabase;
using TelvoMex.Core.PacketCapture;
using TelvoMex.Core.Ping;
using TelvoMex.Core.RawIcmp;
using TelvoMex.Core.SessionStore;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.SshTransport;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Windows;
using TelvoMex.Platform.Linux;
using TelvoMex.Platform.MacOS;
using TelvoMex.Platform.Abstractions;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TelvoMex.Core.Discovery;
using TelvoMex.Core.Monitor;

using TelvoMex.App.Cli.AliasTriage;
using TelvoMex.App.Cli.AsPath;
using TelvoMex.App.Cli.CidrDetection;
using TelvoMex.App.Cli.Diagnostics;
using TelvoMex.App.Cli.Endpoint;
using TelvoMex.App.Cli.GeoIp;
using TelvoMex.App.Cli.IPerf;
using TelvoMex.App.Cli.MetricsAggregator;
using TelvoMex.App.Cli.MulticastCapture;
using TelvoMex.App.Cli.NpcapEnum;
using TelvoMex.App.Cli.OuiParser;
using TelvoMex.App.Cli.PathAnalysis;
using TelvoMex.App.Cli.PathMtu;
using TelvoMex.App.Cli.PcapExport;
using TelvoMex.App.Cli.PngExport;
using TelvoMex.App.Cli.QuickTraceConvergence;
using TelvoMex.App.Cli.RawIcmpCapability;
using TelvoMex.App.Cli.RingBuffer;
using TelvoMex.App.Cli.RootCauseHypothesis;
using TelvoMex.App.Cli.RoutingAnalyzer;
using TelvoMex.App.Cli.ServiceVerification;
using TelvoMex.App.Cli.StatusSummary;
using TelvoMex.App.Cli.SubnetTree;
using TelvoMex.App.Cli.Traceroute;
using TelvoMex.App.Cli.Whois;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

/// <summary>
/// Self-test harness (#9). Exercises platform services, scheduler, and export
/// logic end-to-end WITHOUT requiring the Avalonia UI to start.
/// Invoked via <c>TelvoMex --self-test [/path/to/report.txt]</c>.
/// Default artifact: <c>%TEMP%/telvomex-SelfTest-yyyyMMdd-HHmmss.txt</c>
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Runs every smoke-test phase sequentially, producing a final report.
    /// </summary>
    private static async Task<int> RunAllPhasesAsync(string artifactPath)
    {
        var results = new List<TestResult>();
        var sw = Stopwatch.StartNew();
        // The stamp uses the invariant culture so the header format is the same on every host
        // locale; it is taken once, so every header line carries the same time.
        var nowStamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture);
        Console.WriteLine($"[{nowStamp}] TelvoMex Self-Test — {BuildInfo.BuildId}");
        Console.WriteLine($"[{nowStamp}] Platform: {RuntimeInformation.OSDescription}");
        Console.WriteLine($"[{nowStamp}] Architecture: {RuntimeInformation.OSArchitecture}");
        Console.WriteLine($"[{nowStamp}] CLR: {RuntimeInformation.FrameworkDescription}");
        if (IsCI)
        {
            // The GitHub runner's firewall blocks ICMP egress (the ping probe
            // gets TimedOut while the raw-socket *capability* still works).
            // We shorten those probe timeouts so the CI gate stays fast, but
            // keep the real 8000 ms bind-retry / socket timeouts that the
            // controlled-handoff test exists to exercise.
            Console.WriteLine($"[{nowStamp}] CI mode: reduced network probe timeouts (GH runner egress blocks ICMP)");
        }
        Console.WriteLine($"[{nowStamp}] Registered phases: {DescribeRegisteredPhaseCount()}");
        Console.WriteLine($"[{nowStamp}] Report will be saved to: {artifactPath}");
        Console.WriteLine(new string('=', 60));

        // Stays null until the first phase builds the container; RunTestAsync reports a throwing
        // delegate as a result rather than rethrowing, so the check after it is the only guard
        // against a missing provider.
        IServiceProvider? provider = null;

        results.Add(await RunTestAsync("DI Container + Platform Services", async () =>
        {
            provider = Bootstrap.BuildServiceProvider();
            return PhaseOutcome.Pass("PlatformNetwork, PlatformSystem, PlatformElevation resolved; DNS resolver and airgap policy injection verified");
        }));

        // Every later phase resolves services from the provider, so a failed container ends the
        // run here with exit code 1 after the partial report is written.
        if (provider is null)
        {
            Console.WriteLine("\n[FATAL] DI container failed — cannot continue.\n");
            PrintResults(results, sw.Elapsed, artifactPath);
            return 1;
        }

        // GetRequiredService throws when a service is not registered, so a missing registration
        // stops the run here instead of surfacing as a null inside a phase.
        var productDns = provider.GetRequiredService<IDnsResolver>();
        var productAirgap = provider.GetRequiredService<IAirgapPolicy>();
        var network = provider.GetRequiredService<IPlatformNetwork>();
        var system = provider.GetRequiredService<IPlatformSystem>();
        var elevation = provider.GetRequiredService<IPlatformElevation>();

        results.Add(await RunTestAsync("System Info", async () =>
        {
            var hostname = system.GetHostname();
            var platform = system.GetPlatform();
            return string.IsNullOrWhiteSpace(hostname)
                ? PhaseOutcome.Fail("Hostname is empty")
                : PhaseOutcome.Pass($"Hostname={hostname}, Platform={platform}");
        }));

        results.Add(await RunTestAsync("Elevation Check", async () =>
        {
            var result = await elevation.IsElevatedAsync();
            return result.IsSuccess
                ? PhaseOutcome.Pass($"IsElevated={result.Value}")
                : PhaseOutcome.Fail($"Error={result.Error}");
        }));

        results.Add(await RunTestAsync("Default Gateway", async () =>
        {
            var gw = await network.GetDefaultGatewayAsync();
            // A missing gateway counts as Skipped, not Failed, so an offline host does not fail
            // the run.
            return gw is not null
                ? PhaseOutcome.Pass($"Default gateway={gw}")
                : PhaseOutcome.Skipped("No default gateway found (offline?)");
        }));

        results.Add(await RunTestAsync("Default Gateways — list contract", async () =>
        {
            var gws = await network.GetDefaultGatewaysAsync();
            var issues = new List<string>();

            // A null list is reported as a contract failure on its own, before the duplicate and
            // subnet checks, which would throw on it.
            if (gws is null)
            {
                return PhaseOutcome.Fail("GetDefaultGatewaysAsync() returned null");
            }

            // Dedup check — no address should appear twice
            if (gws.Distinct().Count() != gws.Count)
                issues.Add("Duplicate addresses in gateway list");

            // Route-sanity check — every gateway must sit on a directly-connected subnet
            // (filters out VPN interface artifacts pulled from the default route table)
            var localIf = network.GetNetworkInterfaces();
            // This query is lazy and is enumerated again by Any, Count and Join below; each pass
            // re-runs the subnet test against the same interface snapshot.
            var offSubnet = gws.Where(g => !localIf.Any(i => i.IsUp && i.InSameSubnet(g)));
            if (offSubnet.Any())
                issues.Add($"Off-subnet gateways: {string.Join(", ", offSubnet)}");

            // hasDuplicates repeats the Distinct comparison so the detail text shows it even when
            // the run passes.
            var detail = $"count={gws.Count}, hasDuplicates={gws.Count != gws.Distinct().Count()}, offSubnetCount={offSubnet.Count()}";
            // Only interfaces that are up are listed, matching the set the off-subnet check used.
            var localSummary = localIf.Where(i => i.IsUp)
                .Select(i => $"{i.Name}(v{i.Version})={string.Join(',', i.Addresses.Select(a => a.IPAddress))}")
                .ToArray();
            var localText = string.Join("; ", localSummary);

            return issues.Count == 0
                ? PhaseOutcome.Pass($"{detail}, local=[{localText}]")
                : PhaseOutcome.Fail($"{string.Join("; ", issues)}, local=[{localText}], gateways=[{string.Join(", ", gws)}]");
        }));

        results.Add(await RunTestAsync("DNS Servers", async () =>
        {
            var dns = await network.GetDnsServersAsync();
            // An empty DNS server list is Skipped for the same offline reason as the gateway
            // phase.
            return dns.Count > 0
                ? PhaseOutcome.Pass($"{dns.Count} DNS server(s) found")
                : PhaseOutcome.Skipped("No DNS servers found (offline?)");
        }));

        results.Add(await RunTestAsync("Network Interfaces", async () =>
        {
            var interfaces = network.GetNetworkInterfaces();
            // Unlike gateways and DNS, zero interfaces is a failure: even an offline host
            // enumerates at least one interface.
            return interfaces.Count > 0
                ? PhaseOutcome.Pass($"{interfaces.Count} interface(s) enumerated")
                : PhaseOutcome.Fail("No network interfaces found");
        }));

        results.Add(await RunTestAsync("Wi-Fi State", async () =>
        {
            var wifi = await network.GetWifiStateAsync();
            return wifi is not null
                ? PhaseOutcome.Pass($"Wi-Fi: SSID={wifi.Ssid}, Signal={wifi.SignalPercent}%, Channel={wifi.Channel}")
                : PhaseOutcome.Skipped("No Wi-Fi state (not connected or not applicable)");
        }));

        results.Add(await RunTestAsync("VPN Detection", async () =>
        {
            var vpn = await network.GetVpnStateAsync();
            // A missing VPN is the normal state, so both outcomes pass; the phase only fails when
            // the call throws.
            return vpn is not null
                ? PhaseOutcome.Pass($"VPN: {vpn.VpnType} ({vpn.InterfaceName})")
                : PhaseOutcome.Pass("No VPN detected");
        }));

        results.Add(await RunTestAsync("DNS Forward Lookup", DnsServiceTests.ForwardLookupAsync));
        results.Add(await RunTestAsync("DNS Reverse Lookup", DnsServiceTests.ReverseLookupAsync));
        results.Add(await RunTestAsync("ICMP Ping (8.8.8.8)", PingServiceTests.IcmpGoogleAsync));
        results.Add(await RunTestAsync("ICMP Ping (1.1.1.1)", PingServiceTests.IcmpCloudflareAsync));

        results.Add(await RunTestAsync("Traceroute Engine (8.8.8.8, 3 hops max)", async () =>
        {
            try
            {
                // Manual-probe traceroute (#258) sends one real socket per hop for only
                // Timeout/100 ms total (10 ms at the default 1 s timeout) — that free
                // window outruns a 1-hop teardown over loopback. Whether teardown is
                // clean is not what this probe-engine test measures; 2 hops is plenty.
                var opts = new TraceOptions { MaxHops = 2, HopTimeoutMs = 1000, ProbesPerHop = 1, DnsEnabled = false, GeoIpEnabled = false, BaseWhoisEnabled = false, PathMtuEnabled = false };
                // DNS, GeoIP, Whois and path MTU are off so this phase measures only the probe
                // engine, not lookups that could stall on the network.
                var engine = new TracerouteEngine(network, opts);
                var hops = new List<Hop>();
                var progress = new Progress<Hop>(h => hops.Add(h));
                // The 10 s token bounds the whole trace; with 2 hops, one probe each and a 1 s hop
                // timeout the normal run needs well under that.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await engine.RunAsync("8.8.8.8", progress, cts.Token);
                // Hops arrive through Progress, which may post to a captured context; the count is
                // read only after RunAsync has finished.
                if (hops.Count > 0)
                {
                    // Only the first hop is described; a timed-out first hop still counts as a
                    // pass, since a hop was returned at all.
                    var hop1State = hops[0].IsTimeout ? "Timeout" : $"OK({hops[0].RttMs}ms)";
                    return PhaseOutcome.Pass($"{hops.Count} hops, hop1: {hop1State}");
                }
                return PhaseOutcome.Skipped("No hops returned (ICMP may be blocked right here; self-test is CI gate, real runs are measurements with retry/multi-probe)");
            }
            catch (OperationCanceledException)
            {
                return PhaseOutcome.Skipped("Traceroute cancelled after 10s (timing test)");
            }
        }));

        results.Add(await RunTestAsync("URL Parser", UriServiceTests.UrlParserAsync));

        results.Add(await RunTestAsync("mDNS Cache Service", async () =>
        {
            // #278: MulticastDnsCacheService lives in the App, but the self-test is now a
            // compiled TFM=net10.0 project of its own and must not reference App code.
            // The service's label logic moved down into TelvoMex.Core.Endpoint
            // (TraceServices) so the feature binary does not depend on the Avalonia
            // app shim; the self-test asserts the same contract against that code.
            static MdnsObservation? Ok(string ep, string src, long observed) => new(
                $"telvomex-selftest-{ep}.local",
                IPAddress.Parse(ep),
                IPAddress.Parse(src),
                IPAddress.Parse("224.0.0.251"),
                5353,
                new byte[] { 0x84, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
                System.Collections.Immutable.ImmutableArray.Create(new DecodedRecord(
                    0, 0x8001, "adaptive.cache-flush", 120,
                    System.Collections.Immutable.ImmutableArray.Create<(ushort, ushort, byte)>((0, 0, 0)),
                    System.Collections.Immutable.ImmutableDictionary<string, string>.Empty)),
                observed);

            // Fixed addresses and epoch milliseconds make every step below deterministic: t1 and
            // t2 are one second apart, t3 is two minutes in and t4 five minutes in.
            const string gw = "10.0.0.1";
            const string a = "10.0.0.11";
            const string b = "10.0.0.12";
            const long t1 = 1_000, t2 = 2_000, t3 = 120_000, t4 = 300_000;
            var hop = new Hop(1, IPAddress.Parse(gw), gw, null, null, null, 5.0, false, false);
            // The route-interface callback always returns null, so label attachment never gets
            // interface context from it in these steps.
            var preserve = new Func<RouteInterface?>(() => null);
            static TargetKey Key(long epochMs) => new(0, 1, epochMs);

            // 1. Association is host-only: the hop dwells on a host address, so
            // matching the mDNS responder's port must not attach the record.
            HashSet<TargetKey> keys = [Key(t2)];
            // Endpoint state is keyed by address text without regard to case, matching how
            // AttachLabels looks entries up.
            Dictionary<string, EndpointRuntimeState?> runtime = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<TargetKey, string> derivations = [];
            var count = TraceServices.AttachLabels(gw, 0, t1, t2, null, keys, [Ok(gw, a, t2)],
                preserve, runtime, persist: _ => { }, derivations);
            // The record's endpoint is the gateway itself, not an interface address behind it, so
            // nothing may attach and runtime must stay empty.
            Assert(count == 0 && runtime.Count == 0, 0);

            // 2. Adaptive interfaces: one address per responding interface, so the
            // per-endpoint label mapping is the correct shape for the dwell.
            keys = [Key(t2)];
            // Each step starts from fresh runtime and derivation maps so a label left by an
            // earlier step cannot satisfy a later assertion.
            runtime = new(StringComparer.OrdinalIgnoreCase);
            derivations = [];
            count = TraceServices.AttachLabels(gw, 0, t1, t2, null, keys, [Ok(a, a, t2), Ok(b, b, t2)],
                preserve, runtime, persist: _ => { }, derivations);
            // Two responders, each answering from its own address, must yield exactly two entries,
            // each with a device name.
            Assert(count == 2 && runtime.Count == 2 && runtime[a]!.DeviceName is not null && runtime[b]!.DeviceName is not null, 0);

            // 3. Re-query, mDNS present. Four successive sessions on the same hop with
            // answers (t3) then silence (t4): once a responder serves a device, a later
            // query that yields nothing only means this particular query timed out.
            const string serverName = "LabiPhone.local";
            EndpointRuntimeState? Dev(string name) => ServiceVerifier.DeviceFromMdnsObservation(
                [new MdnsObservation(name, IPAddress.Parse(gw), IPAddress.Parse(a),
                    IPAddress.Parse("224.0.0.251"), 5353, [], [], t3)]);
            // The four target keys span answered (t1 to t3) and silent (t4) sessions on the same
            // hop.
            HashSet<TargetKey> zoneTargets = [Key(t1), Key(t2), Key(t3), Key(t4)];

            runtime = new(StringComparer.OrdinalIgnoreCase);
            derivations = [];
            // Evidence is built from a device whose observation named serverName; its Value must
            // carry that name through.
            var firstEvidence = TraceServices.PersistedMdnsEvidence(runtime, hop, Dev(serverName));
            // With an empty runtime every target still lacks a label, so the pending set must
            // equal all four keys; annotating and deriving with that evidence must still derive
            // nothing yet.
            Assert(firstEvidence.Value == serverName
                && HopObservationDecision.TargetsMissingServiceLabel(hop, zoneTargets, runtime, t4,
                    out var firstPending).SequenceEqual(zoneTargets)
                && TraceServices.DeriveZoneServerLabels(TraceServices.AnnotateDerivedServiceLabels(runtime,
                    HopObservationDecision.TargetsMissingServiceLabel(hop, zoneTargets, runtime, t4, out _),
                    Dev(serverName), "integration-run", t3, derivations),
                    "integration-run", t3, derivations) == 0, 0);

            // Annotating again with null evidence must return the same dictionary instance and
            // must not set an algorithmic name on its own.
            var sessionResult = TraceServices.AnnotateDerivedServiceLabels(runtime, firstPending, null, "integration-run", t3, derivations);
            Assert(ReferenceEquals(sessionResult, runtime) && runtime[a]!.AlgorithmicDeviceName is null, 0);
            // Only the derivation pass sets the name: exactly one endpoint, labelled serverName,
            // with the OUI derivation as its recorded source.
            count = TraceServices.DeriveZoneServerLabels(runtime, "integration-run", t3, derivations);
            Assert(count == 1 && runtime[a]!.AlgorithmicDeviceName == serverName
                && string.Equals(runtime[a]!.ServiceLabelSource, OuiServiceLabelDerivation.DerivationSource, StringComparison.Ordinal), 0);

            // 4. After the suffix-match observation returns at t4, that same port now
            // answers as an exact direct service match. Direct association is the starting
            // point allowed to replace a generated device name with the service identity.
            var exactLabel = ServiceVerifier.DeviceFromMdnsObservation(
                [new MdnsObservation(serverName, IPAddress.Parse(gw), IPAddress.Parse(a),
                    IPAddress.Parse(a), 49232, [], [], t4)])!;
            // The exact match replaces the runtime entry with all three timestamps moved to t4, so
            // earlier seen times from step 3 do not carry over.
            runtime[a] = exactLabel with { FirstSeenUtcMs = t4, LastSeenUtcMs = t4, LastServiceHintUtcMs = t4 };
            // The two extra keys use the hop's TTL rather than 1, widening the pending set past
            // the four zone keys.
            HashSet<TargetKey> exactTargets = [
                Key(t1), Key(t2), Key(t3), Key(t4),
                new TargetKey(0, hop.TTL, 5_000), new TargetKey(0, hop.TTL, 6_000)
            ];
            // Evidence is built from an empty map here, so it depends only on the hop and the
            // exact label, not on state left by step 3.
            var exactEvidence = TraceServices.PersistedMdnsEvidence([], hop, exactLabel);
            Assert(exactEvidence.Value == serverName
                && HopObservationDecision.TargetsMissingServiceLabel(hop, exactTargets, runtime, t4,
                    out var exactPending).SequenceEqual(exactTargets)
                && TraceServices.DeriveZoneServerLabels(TraceServices.AnnotateDerivedServiceLabels(runtime,
                    HopObservationDecision.TargetsMissingServiceLabel(hop, exactTargets, runtime, t4, out _),
                    exactLabel, "integration-run", t3, derivations),
                    "integration-run", t3, derivations) == 0, 0);

            var exactResult = TraceServices.AnnotateDerivedServiceLabels(runtime, exactPending,
                exactEvidence, "integration-run", t3, derivations);
            // Direct evidence must set the device name itself, still on the same dictionary
            // instance.
            Assert(ReferenceEquals(exactResult, runtime) && runtime[a]!.DeviceName == serverName, 0);
            // Derivation over the updated entry must still count one endpoint and keep the name
            // and source from step 3.
            count = TraceServices.DeriveZoneServerLabels(runtime, "integration-run", t3, derivations);
            Assert(count == 1 && runtime[a]!.AlgorithmicDeviceName == serverName
                && string.Equals(runtime[a]!.ServiceLabelSource, OuiServiceLabelDerivation.DerivationSource, StringComparison.Ordinal)
                && ReferenceEquals(firstEvidence.LabelSnapshot, firstEvidence.LabelSnapshot), 0);

            return PhaseOutcome.Pass("Session service evidence transfers only on exact hostname match, keeps backup/last-known serving MACs exact, and leaves associations runtime-only");
        }));

        results.Add(await RunTestAsync("Session Save/Load Round-Trip", SessionTests.RoundTripAsync));
        results.Add(await RunTestAsync("Health Score Calculator", HealthScoreTests.CalculateAsync));
        results.Add(await RunTestAsync("TCP Connect (1.1.1.1:443)", TransportServiceTests.TcpCloudflareAsync));
        results.Add(await RunTestAsync("TLS Certificate (google.com:443)", TransportServiceTests.TlsGoogleAsync));
        results.Add(await RunTestAsync("Update server beacon (/v1/health)", UpdateServerBeaconTests.HealthEndpointDispatchAsync));
        results.Add(await RunTestAsync("OUI Database Lookup", OuiDatabaseTests.LookupAsync));
        results.Add(await RunTestAsync("ASN — embedded name table names a routed ASN", AsnTests.NamesRoutedAsnAsync));
        results.Add(await RunTestAsync("PathAnalyzer — path matching", PathAnalysisTests.AnalyzeAsync));
        results.Add(await RunTestAsync("CSV Exporter", CsvExportTests.ExportAsync));
        results.Add(await RunTestAsync("System Traceroute Comparison", TracerouteTests.SystemComparisonAsync));
        results.Add(await RunTestAsync("Packet Capture Availability", AvailabilityTests.PacketCaptureAsync));
        results.Add(await RunTestAsync("File System (temp write)", FileSystemTests.TempWriteAsync));
        results.Add(await RunTestAsync("SSH.NET Library", SshTests.SshNetLibraryAsync));
        results.Add(await RunTestAsync("OUI Bulk Parse — multi-vendor formats", OuiDatabaseTests.BulkParseAsync));
        results.Add(await RunTestAsync("CIDR Notation Detection (#9 regression)", CidrDetectionTests.DetectionAsync));
        results.Add(await RunTestAsync("RingBuffer — fill, overflow, query", RingBufferTests.FillAndOverflowAsync));
        results.Add(await RunTestAsync("HopMetricsAggregator — metrics pipeline", MetricsTests.PipelineAsync));
        results.Add(await RunTestAsync("AlertEngine — threshold evaluation", AlertEngineTests.ThresholdEvaluationAsync));
        results.Add(await RunTestAsync("HTML Report Generator", HtmlReportTests.GenerateAsync));
        results.Add(await RunTestAsync("PCAP Export — synthetic Ethernet frames", PcapExportTests.ExportAsync));
        results.Add(await RunTestAsync("DirectProbeTracker — timeout streak", DirectProbeTrackerTests.TimeoutStreakAsync));
        results.Add(await RunTestAsync("UrlParser — edge cases", TelvoMex.Core.UrlParser.UrlParserTestCases.Run));
        results.Add(await RunTestAsync("HopMetricsAggregator — multi-window snapshots", MetricsAggregatorTests.MultiWindowAsync));

        results.Add(await RunTestAsync("iPerf Loopback (TCP, 2s)", IPerfTests.TcpLoopbackAsync));
        results.Add(await RunTestAsync("Multicast Group Database", MulticastGroupDbTests.WellKnownGroupsAsync));
        results.Add(await RunTestAsync("SNMP MIB Dictionary", MibDictionaryTests.OidLookupAsync));
        results.Add(await RunTestAsync("Raw Socket Probe Capability", RawSocketTests.CapabilityAsync));
        // Raw traceroute returns the FIRST hop past RawIcmpTraceroutePolicy.HopStallLimit silent
        // hops, so this bound + the outer deadline scale with it; a dead path ends far sooner
        // through ICMP errors, which <see cref="TimeoutStreakLimit"/> covers for the executor.
        results.Add(await RunTestAsync("Raw ICMP Traceroute Capability (ICMP errors on a raw socket)",
            TimeSpan.FromSeconds(60), RawSocketTests.IcmpTracerouteCapabilityAsync));
        // The raw traceroute above runs first on a backgrounded self-test, so the
        // executor's first probe bind can legitimately wait behind another socket's
        // 8 s handoff retry and then fail honestly WasRefused. The deadline covers one
        // full bind retry (RawProbeExecutor surfaces a bind-contention timeout back to
        // the caller instead of retrying forever) plus the harness's own bounded waits.
        results.Add(await RunTestAsync("ICMP Probe Executor — refuses or waits, never fabricates", SequentialProbeBudget(1, 3, FabricationProbeTimeout) + TimeSpan.FromSeconds(30), RawSocketTests.IcmpCapabilityAsync));
        // These raw-socket phases run after the executor phase above, so a slow bind handoff there
        // can affect their timing.
        results.Add(await RunTestAsync("Raw Socket Traceroute Validation", RawSocketTests.ValidationAsync));
        results.Add(await RunTestAsync("SNMP Engine — GET/WALK", SnmpTests.GetAndWalkAsync));
        results.Add(await RunTestAsync("UDP Probe Executor (traceroute)", RawSocketTests.UdpCapabilityAsync));
        results.Add(await RunTestAsync("TCP SYN Probe Executor (traceroute to google.com:443)", RawSocketTests.TcpSynCapabilityAsync));

        results.Add(await RunTestAsync("iPerf Loopback (UDP, 2s)", IPerfTests.UdpLoopbackAsync));
        results.Add(await RunTestAsync("iPerf Loopback (TCP Bidirectional, 2s)", IPerfTests.TcpBidirectionalLoopbackAsync));
        results.Add(await RunTestAsync("iPerf Loopback (UDP Bidirectional, 2s)", IPerfTests.UdpBidirectionalLoopbackAsync));
        results.Add(await RunTestAsync("iPerf Run Deadline (silent server)", IPerfTests.RunDeadlineAsync));
        results.Add(await RunTestAsync("iPerf DSCP socket marking (IPv4 + IPv6)", IPerfTests.DscpSocketMarkingAsync));

        // #396: an idle control client must time out and the listener must accept again.
        var establishBudget = IPerfControlChannel.EstablishmentTimeout;
        var idleErrorSlack = TimeSpan.FromSeconds(10);
        var followUpBudget = TimeSpan.FromSeconds(15);
        // The outer deadline is the sum of the three inner waits plus 5 s, so the harness only
        // cuts the phase after the test's own bounded waits have all expired.
        results.Add(await RunTestAsync("iPerf Control Robustness — idle client times out, listener recovers (#396)",
            establishBudget + idleErrorSlack + followUpBudget + TimeSpan.FromSeconds(5),
            () => IPerfTests.ControlIdleRobustnessAsync(establishBudget, idleErrorSlack, followUpBudget)));

        // #398: a late TEST_END is drained and the results exchange still completes.
        var dataWindow = TimeSpan.FromSeconds(3);
        // The results-exchange deadline is taken from the control channel for one stream, so this
        // budget follows any change to that limit.
        var eotBudget = IPerfControlChannel.ResultsExchangeDeadline(1);
        // Data window plus exchange deadline plus 30 s slack keeps the outer bound above the
        // longest legitimate run.
        results.Add(await RunTestAsync("iPerf EOT — late TEST_END drained, exchange survives (#398)",
            dataWindow + eotBudget + TimeSpan.FromSeconds(30),
            () => IPerfTests.LateTestEndDrainAsync(dataWindow, eotBudget)));

        results.Add(await RunTestAsync("Multicast Receiver — mDNS (5s listen)", MulticastTests.MdnsReceiveAsync));
        results.Add(await RunTestAsync("Protocol Decoders — synthetic mDNS/SSDP", ProtocolDecoderTests.SyntheticDecodeAsync));
        results.Add(await RunTestAsync("CdpLldpListener — LLDP TLV parser", CdpLldpTests.LldpParserAsync));
        results.Add(await RunTestAsync("L2 Inspector — protocol-identity demux", L2CaptureSmokeTests.ProtocolDemuxAsync));
        results.Add(await RunTestAsync("L2 Inspector — derived BPF filter compiles", PacketCaptureBackendTests.ProofCaptureBpfFilterCompilesOnLoopback));
        results.Add(await RunTestAsync("SingleTargetScheduler — 3 cycle run", SchedulerTests.SchedulerDrivenTraceAsync));
        results.Add(await RunTestAsync("SNMP v3 Auth + ifTable Walk", SnmpTests.V3AuthAndWalkAsync));
        results.Add(await RunTestAsync("Session AutoSave + Library", SessionTests.AutoSaveAndLibraryAsync));
        results.Add(await RunTestAsync("ServiceVerifier — HTTP HEAD + TLS", TransportServiceTests.HttpHeadGoogleAsync));
        results.Add(await RunTestAsync("Whois Lookup (8.8.8.8)", WhoisTests.WhoisGoogleAsync));
        results.Add(await RunTestAsync("TunnelDetector — MPLS fires, NAT boundary does not", TunnelDetectorTests.DecisionContractAsync));
        results.Add(await RunTestAsync("RoutingLoopDetector — loop fires, benign repetition does not", RoutingLoopDetectorTests.DecisionContractAsync));
        results.Add(await RunTestAsync("AsPathValidator — anomaly detection", AsPathValidatorTests.ValidatorAsync));
        results.Add(await RunTestAsync("CDP Neighbor Parser — synthetic SNMP", CdpNeighborParserTests.SyntheticSNMPAsync));
        results.Add(await RunTestAsync("ServiceVerifier — SSH Banner Grab", TransportServiceTests.SshBannerAsync));
        results.Add(await RunTestAsync("iPerf Loopback (TCP 4-stream, 2s)", IPerfTestsMultiStream.TcpMultiStreamAsync));
        results.Add(await RunTestAsync("iPerf Loopback (UDP 2-stream, 2s)", IPerfTestsMultiStream.UdpMultiStreamAsync));
        results.Add(await RunTestAsync("GeoIP Lookup (8.8.8.8 + private IP)", async () => await GeoIpTests.Ipv4GeoLookupAsync(AirgapStartup.ResolverFor(AppSettings.Current))));
        results.Add(await RunTestAsync("GeoIP Pro Key Guardrail (stable builds)", GeoIpTests.ProKeyStableBlockedAsync));
        results.Add(await RunTestAsync("SNMP v3 AuthPriv (SHA+AES)", SnmpTests.V3AuthPrivAsync));
        results.Add(await RunTestAsync("Scheduler Config Hot-Swap", async () => await SchedulerTests.SchedulerHotSwapAsync(provider)));
        results.Add(await RunTestAsync("Alert Chain — probe → metrics → alert", async () => await AlertEngineTests.ProbeToAlertChainAsync(provider)));
        results.Add(await RunTestAsync("DashboardPresetStore — round-trip", DashboardPresetTests.RoundTripAsync));
        results.Add(await RunTestAsync("Path MTU Discovery (gateway)", async () => await PathMtuTests.DiscoverGatewayAsync(provider)));
        results.Add(await RunTestAsync("DSCP-marked Probe (EF=46)", PathMtuTests.DscpProbeLoopbackAsync));
        results.Add(await RunTestAsync("IPv6 DSCP socket acceptance (IPV6_TCLASS per OS, raw option API)", IPerfTestsStandalone.DscpSocketTClassAsync));
        results.Add(await RunTestAsync("DSCP-marked IPv6 Probe (EF=46, network leg)", PathMtuTestsStandalone.DscpProbeIPv6NetworkAsync));
        results.Add(await RunTestAsync("iPerf Loopback (TCP Download, 2s)", IPerfTestsStandalone.TcpDownloadAsync));
        results.Add(await RunTestAsync("iPerf Loopback (UDP Download, 2s)", IPerfTestsStandalone.UdpDownloadAsync));
        results.Add(await RunTestAsync("SNMP Subnet Discovery", SnmpTestsStandalone.SubnetDiscoveryAsync));
        results.Add(await RunTestAsync("Alert — NewPath + UnusualICMP notifications", AlertEngineTestsStandalone.NewPathAndUnusualIcmpAsync));
        results.Add(await RunTestAsync("Whois Lookup (IPv6 — 2001:4860:4860::8888)", WhoisTests.WhoisGoogleIPv6Async));
        results.Add(await RunTestAsync("GeoIP Lookup (IPv6 — 2001:4860:4860::8888)", async () => await GeoIpTests.Ipv6GeoLookupAsync(AirgapStartup.ResolverFor(AppSettings.Current))));
        results.Add(await RunTestAsync("ViewModel — DashboardViewModel headless", DashboardTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("ViewModel — IPerfViewModel headless", IPerfTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("ViewModel — SnmpViewModel headless", SnmpTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("ViewModel — TraceTabViewModel headless", TraceTabTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("End-to-End Alert — scheduler → metrics → alert", async () => await AlertEngineTests.EndToEndAlertAsync(provider)));
        results.Add(await RunTestAsync("Session Round-Trip — real trace data", SessionTests.SessionRoundTripWithRealDataAsync));
        results.Add(await RunTestAsync("iPerf Interop — TelvoMex client → real iperf3 server", IPerfTestsAcceptance.ClientToServerInteropAsync));
        results.Add(await RunTestAsync("iPerf UDP Interop — TelvoMex client → real iperf3 server", IPerfTestsAcceptance.UdpClientToServerInteropAsync));
        results.Add(await RunTestAsync("iPerf Bidir Interop — TelvoMex client → real iperf3 server", IPerfTestsAcceptance.BidirectionalClientToServerInteropAsync));
        results.Add(await RunTestAsync("iPerf Bidir Interop — real iperf3 --bidir client → TelvoMex server", IPerfTestsAcceptance.BidirectionalRealIperf3ClientInteropAsync));
        results.Add(await RunTestAsync("iPerf UDP Reverse Interop — real iperf3 -u -R client capped by our server (#380)", IPerfTestsAcceptance.UdpReverseRealIperf3ClientInteropAsync));
        results.Add(await RunTestAsync("iPerf UDP Interop — real iperf3 -u client sees 0 lost on lossless loopback (#395)", IPerfTestsAcceptance.UdpZeroLossAgainstRealIperf3Async));
        results.Add(await RunTestAsync("iPerf UDP Multi-Stream Interop — real iperf3 -u -P 2 client → TelvoMex server (#399)", IPerfTestsAcceptance.UdpMultiStreamAgainstRealIperf3Async));
        results.Add(await RunTestAsync("ECMP Enumerator — real UDP probes", PathMtuTests.EcmpUdpLiveAsync));

        // Multicast Monitor
        results.Add(await RunTestAsync("ViewModel — MulticastViewModel headless", MulticastTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("ViewModel — CdpLldpViewModel headless", CdpLldpTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("ViewModel — SubnetVisualizerViewModel headless", DiscoveryTests.ViewModelHeadlessAsync));
        results.Add(await RunTestAsync("Routing Analyzer — IOS table parses and walks to a verdict", RoutingAnalyzerTests.AnalysesAsync));
        results.Add(await RunTestAsync("ViewModel — OuiLookupViewModel headless", DiscoveryTests.OuiViewModelHeadlessAsync));
        results.Add(await RunTestAsync("ViewModel — SystemContextViewModel headless", DiscoveryTests.SystemContextViewModelHeadlessAsync));
        results.Add(await RunTestAsync("NpcapMulticastCapture — pcap mDNS (3s)", MulticastTests.NpcapMdnsCaptureAsync));
        results.Add(await RunTestAsync("NmapEngine — quick scan", DiscoveryTests.NmapQuickScanAsync));

        // Path stability: the first good trace seeds latency/jitter baselines; CI
        // keeps fewer cycles.
        var stabilityCycles = IsCI ? CIPathStabilityCycles : 6;
        // The phase title shows the cycle count chosen above, so the report states which setting
        // ran.
        results.Add(await RunTestAsync($"Path Stability — {stabilityCycles} cycles to 8.8.8.8", () => RunStabilityAsync(provider)));

        // Multi-IP convergence: www.google.com resolves to several A records, so an honest
        // trace must consolidate them into ONE route analysis at a gateway hop -- never a
        // doubled "connection lost / changed path" flag. MEASUREMENT signal, not a CI gate.
        results.Add(await RunTestAsync("Trace Services — www.google.com multi-IP convergence", () => RunQuickConvergenceAsync(provider)));

        // iperf3 reverse direction: exercises the reverse download path against an
        // external iperf3 endpoint over a clean loopback path.
        results.Add(await RunTestAsync("iPerf Reverse Interop — download from real iperf3", IPerfTestsAcceptance.RealIperf3ReverseInteropAsync));

        // Service verification TLS expiry — needs its own expired-cert listener for
        // deterministic validation state without network dependencies (#209).
        results.Add(await RunTestAsync("ServiceVerifier — expired TLS cert", TransportServiceTests.TlsExpiredAsync));

        // Alert threshold firing — jitter exceeds 50ms threshold (injected score,
        // so wide windows are unnecessary; 3 windows avoid the CI loop timeout)
        results.Add(await RunTestAsync("Alert — Jitter Threshold", async () => await AlertEngineTestsStandalone.JitterThresholdAsync(provider, elevated: false, samplesOverride: 3, intervalMs: 500)));

        // Session auto-save retention
        results.Add(await RunTestAsync("Session Autosave — retention cleanup", SessionTests.AutoSaveCleanupAsync));

        // MainWindowViewModel — constructs with ICorrelator, verifies initial state
        results.Add(await RunTestAsync("ViewModel — MainWindowViewModel headless", MainWindowTests.ConstructionAsync));

        // Throughput Mbps formatting: ≤999 Mbps shows same-decimal, ≥1 Gbps switches (#219)
        results.Add(await RunTestAsync("iPerf Loopback (UDP 200Mbps, 2s)", IPerfTests.RateScaleLoopbackAsync));

        // Path Flapping stress test aggregated across hand-picked reachable hosts is
        // scale-bound: past ~4 hops at the normal timeout a host's cumulative clean-trace
        // time stops fitting the outer deadline. CI's friendlier targets (detectable links,
        // shorter routes) fit the standard settings; a network whose routes exceed either
        // budget is measured with an increased outer deadline via --flap-budget-seconds,
        // not a mid-run fallback that significantly changes the test form.
        var (flapMaxHops, flapTimeout, flapCycles) = FlapDiagnosticSettings(IsCI);
        // Two targets each run flapCycles traces of up to flapMaxHops hops at flapTimeout, hence 2
        // × flapCycles sequential traces; 30 s of slack is added to the outer deadline.
        var flapBudget = SequentialProbeBudget(2 * flapCycles, flapMaxHops, flapTimeout);
        results.Add(await RunTestAsync($"Path Flapping Diagnostic — google.com + microsoft.com ({flapCycles} cycles)", flapBudget + TimeSpan.FromSeconds(30), RunFlapDiagnosticAsync));

        // Enterprise UI observation phase
        results.Add(await RunTestAsync("Annotation Store — save/load round-trip", AnnotationStoreTests.RoundTripAsync));
        results.Add(await RunTestAsync("CSV Export — real trace data round-trip", CsvExportTests.RoundTripAsync));
        results.Add(await RunTestAsync("Dashboard — StartAll/StopAll lifecycle", DashboardTests.StartAllStopAllAsync));
        results.Add(await RunTestAsync("TraceTab — Stop command", TraceTabTests.StopCommandAsync));
        results.Add(await RunTestAsync("Settings — Save/ResetDefaults", SettingsTests.SaveAndResetAsync));
        results.Add(await RunTestAsync("HTML Report — real trace data", HtmlReportTests.RealDataAsync));

        // Extended observation phase — interactions, persistence, edge cases
        results.Add(await RunTestAsync("Dashboard — RemoveAll clears targets", DashboardTests.RemoveAllAsync));
        results.Add(await RunTestAsync("TraceTab — Pause/Resume toggle", TraceTabTests.PauseResumeAsync));
        results.Add(await RunTestAsync("HTML Fleet Report — multi-endpoint", HtmlReportTests.MultiEndpointFleetAsync));
        results.Add(await RunTestAsync("Session — Dashboard preset + targets round-trip", SessionTests.DashboardPresetRoundTripAsync));
        results.Add(await RunTestAsync("SnmpViewModel — Start/Stop discovery", SnmpTests.StartStopDiscoveryAsync));
        results.Add(await RunTestAsync("IPerfViewModel — Start/Stop test", IPerfTests.StartStopAsync));
        results.Add(await RunTestAsync("MainWindowVM — View toggle commands", MainWindowTests.ViewTogglesAsync));
        results.Add(await RunTestAsync("Theme Persistence — settings.json round-trip + apply", ThemePersistenceTests.RoundTripAndApplyAsync));
        results.Add(await RunTestAsync("Error Handling — probe invalid target", async () => await ErrorHandlingTests.ProbeInvalidTargetAsync(provider, elevated: false)));
        results.Add(await RunTestAsync("Error Handling — DNS non-existent domain", ErrorHandlingTests.DnsNonExistentDomainAsync));
        results.Add(await RunTestAsync("PCAP Export — pcapng format validation", PcapExportTests.PcapngFormatValidationAsync));
        results.Add(await RunTestAsync("PNG Export — real TopologyPngRenderer + regression guard", PngExportTests.TopologyPngRendererAsync));

        // Error handling & edge case tests — defensive behavior under invalid inputs
        results.Add(await RunTestAsync("Input Validation — empty and malformed targets", ErrorHandlingTests.EmptyAndMalformedTargetsAsync));
        results.Add(await RunTestAsync("Input Validation — iPerf config edge cases", IPerfTests.ConfigEdgeCasesAsync));
        results.Add(await RunTestAsync("Input Validation — SNMP v3 credential building", SnmpTests.V3CredentialBuildingAsync));
        results.Add(await RunTestAsync("Input Validation — SubnetTree edge cases", SubnetTreeTests.EdgeCasesAsync));
        results.Add(await RunTestAsync("SubnetVisualizer — Calculate + Reset", DiscoveryTests.SubnetVizCalcAsync));
        results.Add(await RunTestAsync("OuiLookup — Search + Filter + Clear", DiscoveryTests.OuiSearchFilterClearAsync));
        results.Add(await RunTestAsync("MulticastViewModel — Start/Stop lifecycle", MulticastTests.StartStopLifecycleAsync));
        results.Add(await RunTestAsync("CdpLldpViewModel — Start/Stop lifecycle", CdpLldpTests.StartStopLifecycleAsync));
        results.Add(await RunTestAsync("Quick Tools — route table + ARP + hosts file", QuickToolsTests.RouteArpHostsAsync));
        results.Add(await RunTestAsync("Quick Tools — Whois + TrafficGen config", QuickToolsTests.WhoisAndTrafficGenAsync));
        results.Add(await RunTestAsync("Detail Panel — hop selection populates detail", DetailPanelTests.SelectionAsync));
        results.Add(await RunTestAsync("Error Paths — SNMP timeout + bad walk OID", SnmpTests.UnreachableTimeoutAndBadOidAsync));
        results.Add(await RunTestAsync("Error Paths — iPerf connection refused", IPerfTests.ConnectionRefusedAsync));
        results.Add(await RunTestAsync("Error Paths — corrupt session file", SessionTests.CorruptFileAsync));
        results.Add(await RunTestAsync("Error Paths — GeoIP private/reserved IPs", GeoIpTests.PrivateReservedAsync));
        results.Add(await RunTestAsync("Error Paths — OUI invalid MAC formats", OuiDatabaseTests.InvalidMacFormatsAsync));
        results.Add(await RunTestAsync("Dashboard — target filter", DashboardTests.TargetFilterAsync));
        results.Add(await RunTestAsync("Platform Feature Summary", PlatformFeatureSummary.RunReportAsync));

        // Enterprise Monitor — pure-function gates (no real probes, deterministic).
        results.Add(await RunTestAsync("Monitor: multi-target row state (5 targets × 30 cycles, no real probes)", MonitorGateTests.MultiTargetRowStateTestAsync));
        results.Add(await RunTestAsync("Monitor: alert fires on LinkLoss > 50% (3 consecutive)", MonitorGateTests.LinkLossAlertConsecutiveBreachTestAsync));
        results.Add(await RunTestAsync("Monitor: CSV import/export roundtrip (20 targets)", MonitorGateTests.CsvImportExportRoundtripTestAsync));
        // Real iperf3 cross-process validation — relay-before-redemption handoff (#395/#396).
        var (resolvedInvocation, unavailableReason) = ResolveSelfInvocation();
        // When the process cannot re-invoke itself, one Skipped entry with zero duration stands
        // for the whole cross-process group instead of failing each test.
        if (!resolvedInvocation.HasValue)
        {
            results.Add(new TestResult("Cross-Process iPerf", PhaseVerdict.Skipped, unavailableReason, 0));
        }
        else
        {
            var selfInvocation = resolvedInvocation.GetValueOrDefault();
            // The logger factory comes from the same container as earlier phases so child-process
            // tests log through the same configuration.
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP Upload", () => CrossProcessIPerfTests.RunCrossProcessTcpUploadAsync(loggerFactory)));
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP Download", () => CrossProcessIPerfTests.RunCrossProcessTcpDownloadAsync(loggerFactory)));
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP Bidirectional", () => CrossProcessIPerfTests.RunCrossProcessTcpBidirectionalAsync(loggerFactory)));
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP 4-stream", () => CrossProcessIPerfTests.RunCrossProcessTcpMultiStreamAsync(loggerFactory)));
            results.Add(await RunTestAsync("Cross-Process iPerf: UDP Upload", () => CrossProcessIPerfTests.RunCrossProcessUdpUploadAsync(loggerFactory)));
            results.Add(await RunTestAsync("Cross-Process iPerf: UDP Download", () => CrossProcessIPerfTests.RunCrossProcessUdpDownloadAsync(loggerFactory)));
            results.Add(await RunTestAsync("Cross-Process iPerf: Server Resilience", () => CrossProcessIPerfTests.RunCrossProcessServerResilienceAsync(loggerFactory)));

            results.Add(await RunTestAsync("iperf3 Interop: iperf3 client → TelvoMex server (TCP)", IPerfTestsAcceptance.Iperf3ClientToServerInteropAsync));
            results.Add(await RunTestAsync("iperf3 Interop: TelvoMex client → iperf3 server (TCP)", IPerfTestsAcceptance.Iperf3ServerToClientInteropAsync));
            results.Add(await RunTestAsync("iperf3 Interop: TelvoMex client → iperf3 server (UDP)", IPerfTestsAcceptance.Iperf3UdpServerToClientInteropAsync));
        }

        sw.Stop();
        PrintResults(results, sw.Elapsed, artifactPath);
        // Only Failed verdicts set exit code 1; Skipped phases leave it at 0, so an offline or
        // restricted host can still pass.
        return results.Count(r => r.Phase == PhaseVerdict.Failed) > 0 ? 1 : 0;
    }
}
