/*
 * Runs the command-line self-test as one long, fixed sequence of phases and reports the results.
 * Each phase is awaited through RunTestAsync, which returns a TestResult that is appended to a
 * shared list, so the report lists phases in the order they ran. The first phase builds the
 * dependency-injection container and stores it in the shared provider field. If that phase fails,
 * the run stops with exit code 1. Otherwise the resolved services are kept in fields and passed to
 * later phases, and cross-process iPerf phases run only when a self-invocation can be resolved.
 * The method ends by printing the report and returning 1 if any phase failed, else 0.
 */
using System.Net;
using System.Net.Sockets;

using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Windows;
using TelvoMex.Platform.Linux;
using TelvoMex.Platform.MacOS;
using TelvoMex.Platform.Abstractions;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TelvoMex.Core.Discovery;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

/// <summary>
/// Self-test harness. Exercises platform services, scheduler, and export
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
        // Collects one TestResult per phase in run order; both exit paths hand this list to
        // PrintResults, so even a fatal early exit reports the phases that already ran.
        var results = new List<TestResult>();
        // Measures the whole run, not one phase; the elapsed time is passed to PrintResults on
        // both the fatal path and the normal path.
        var sw = Stopwatch.StartNew();
        // Computed once, so every header line carries the same timestamp; the invariant culture
        // keeps the digits and separators in the same form whatever the machine's locale.
        var nowStamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture);
        Console.WriteLine($"[{nowStamp}] TelvoMex Self-Test — {BuildInfo.BuildId}");
        Console.WriteLine($"[{nowStamp}] Platform: {RuntimeInformation.OSDescription}");
        Console.WriteLine($"[{nowStamp}] Architecture: {RuntimeInformation.OSArchitecture}");
        Console.WriteLine($"[{nowStamp}] CLR: {RuntimeInformation.FrameworkDescription}");
        // This branch only writes a notice. The CI-specific values are chosen further down: the
        // path stability cycle count and the flap diagnostic settings both read IsCI.
        if (IsCI)
        {
            // The GitHub runner's firewall blocks ICMP egress (the ping probe
            // gets TimedOut while the raw-socket *capability* still works).
            // We shorten those probe timeouts so the CI gate stays fast, but
            // keep the real 8000 ms bind-retry / socket timeouts that the
            // controlled-handoff test exists to exercise.
            Console.WriteLine($"[{nowStamp}] CI mode: reduced network probe timeouts (GH runner egress blocks ICMP)");
        }
        // Header lines go to the console only; the report itself is written later by PrintResults
        // to artifactPath.
        Console.WriteLine($"[{nowStamp}] Registered phases: {DescribeRegisteredPhaseCount()}");
        Console.WriteLine($"[{nowStamp}] Report will be saved to: {artifactPath}");
        // A 60-character rule separates the header from the per-phase output.
        Console.WriteLine(new string('=', 60));

        // Clears the shared provider field so that the null check after the container phase
        // reflects this run alone; the null-forgiving operator lets a null go into a field
        // declared non-nullable.
        provider = null!;

        // RunTestAsync takes the report label and the phase body; its TestResult is added even
        // when the body fails, so a broken container still appears in the report.
        results.Add(await RunTestAsync("DI Container + Platform Services", async () =>
        {
            // Builds the full application container with verbose output off, so the self-test
            // console is not filled with composition logging.
            var built = AppCompositionRoot.Build(verbose: false);
            // Each service the later phases need is resolved here, so the detail below states
            // what was actually verified.
            _ = built.GetRequiredService<IPlatformNetwork>();
            _ = built.GetRequiredService<IPlatformSystem>();
            _ = built.GetRequiredService<IPlatformElevation>();
            _ = built.GetRequiredService<IDnsResolver>();
            _ = built.GetRequiredService<IAirgapPolicy>();
            // Assigned only after all five resolutions above succeed, so a throw from any of them
            // leaves provider null and sends the run down the fatal path below.
            provider = built;
            // Keeps the lambda asynchronous, matching the delegate RunTestAsync expects, without
            // awaiting any real work.
            await Task.CompletedTask;
            return PhaseOutcome.Pass("PlatformNetwork, PlatformSystem, PlatformElevation resolved; DNS resolver and airgap policy injection verified");
        }));

        // Every later phase resolves services from provider, so none of them can run without it.
        if (provider is null)
        {
            // The leading and trailing newlines set the fatal message apart from the per-phase
            // console output.
            Console.WriteLine("\n[FATAL] DI container failed — cannot continue.\n");
            PrintResults(results, sw.Elapsed, artifactPath);
            // A non-zero exit code tells a calling script or CI job that the self-test failed.
            return 1;
        }

        // The DNS resolver and airgap policy go into shared fields because many later phases
        // receive them (iPerf, SNMP and the collected network phases); network and system stay
        // local and are passed explicitly.
        productDns = provider.GetRequiredService<IDnsResolver>();
        productAirgap = provider.GetRequiredService<IAirgapPolicy>();
        var network = provider.GetRequiredService<IPlatformNetwork>();
        var system = provider.GetRequiredService<IPlatformSystem>();
        // Kept in a field because the raw-socket precondition phase and the collected network
        // phases take it as well as the elevation check.
        elevation = provider.GetRequiredService<IPlatformElevation>();

        // Each phase is awaited before the next starts, so no two phases share sockets or ports at
        // the same time, and the order below is the order they run.
        results.Add(await RunTestAsync("System Info", () => PlatformSystemPhaseAsync(system)));
        results.Add(await RunTestAsync("Elevation Check", () => PlatformElevationPhaseAsync(elevation)));
        results.Add(await RunTestAsync("Default Gateway", () => DefaultGatewayPhaseAsync(network)));
        results.Add(await RunTestAsync("Default Gateways — list contract", () => DefaultGatewaysContractPhaseAsync(network)));
        results.Add(await RunTestAsync("DNS Servers", () => DnsServersPhaseAsync(network)));
        results.Add(await RunTestAsync("Network Interfaces", () => NetworkInterfacesPhaseAsync(network)));
        results.Add(await RunTestAsync("Wi-Fi State", () => WifiStatePhaseAsync(network)));
        results.Add(await RunTestAsync("VPN Detection", () => VpnAdaptersPhaseAsync(network)));

        // Phases whose bodies need no container are passed as method groups; RunTestAsync invokes
        // them without arguments.
        results.Add(await RunTestAsync("DNS Forward Lookup", Phases.DnsForwardResolutionAsync));
        results.Add(await RunTestAsync("DNS Reverse Lookup", Phases.DnsReverseResolutionAsync));
        // The label names SelfTestHost together with the address being pinged, so the report shows
        // which host and which address each probe used.
        results.Add(await RunTestAsync($"ICMP Ping ({SelfTestHost}, for 8.8.8.8)", Phases.IcmpEchoGoogleAsync));
        results.Add(await RunTestAsync($"ICMP Ping ({SelfTestHost}, for 1.1.1.1)", Phases.IcmpEchoCloudflareAsync));

        // The traceroute phase resolves its engine from the provider instead of taking a prebuilt
        // service.
        results.Add(await RunTestAsync($"Traceroute Engine ({SelfTestHost}, 3 hops max)", () => TracerouteEnginePhaseAsync(provider)));

        results.Add(await RunTestAsync("URL Parser", Phases.UrlParserAsync));

        // The mDNS cache, session, health score, beacon, OUI and ASN phases all take provider and
        // resolve their own services from it.
        results.Add(await RunTestAsync("mDNS Cache Service", () => MdnsCacheServicePhaseAsync(provider)));

        results.Add(await RunTestAsync("Session Save/Load Round-Trip", () => SessionRoundTripPhaseAsync(provider)));
        results.Add(await RunTestAsync("Health Score Calculator", () => HealthScorePhaseAsync(provider)));
        // Both port 443 phases reach SelfTestHost; the labels, not the method names, are what the
        // report shows.
        results.Add(await RunTestAsync($"TCP Connect ({SelfTestHost}:443)", Phases.TcpProbeCloudflareAsync));
        results.Add(await RunTestAsync($"TLS Certificate ({SelfTestHost}:443)", Phases.TcpProbeGoogleAsync));
        results.Add(await RunTestAsync("Update server beacon (/v1/health)", () => UpdateBeaconPhaseAsync(provider)));
        results.Add(await RunTestAsync("OUI Database Lookup", () => OuiLookupPhaseAsync(provider)));
        results.Add(await RunTestAsync("ASN — embedded name table names a routed ASN", () => AsnNamesRoutedPhaseAsync(provider)));
        // Pure in-process checks such as path matching, parsing and aggregation run as method
        // groups with no network or container input.
        results.Add(await RunTestAsync("PathAnalyzer — path matching", PathAnalyzerPhaseAsync));
        results.Add(await RunTestAsync("CSV Exporter", Phases.CsvExportAsync));
        results.Add(await RunTestAsync("System Traceroute Comparison", Phases.TracerouteComparisonAsync));
        results.Add(await RunTestAsync("Packet Capture Availability", Phases.CapturePipelineAsync));
        results.Add(await RunTestAsync("File System (temp write)", Phases.FileSystemAccessAsync));
        results.Add(await RunTestAsync("SSH.NET Library", Phases.SshDotNetPackagingAsync));
        results.Add(await RunTestAsync("OUI Bulk Parse — multi-vendor formats", OuiBulkParseAsync));
        results.Add(await RunTestAsync("CIDR Notation Detection (#9 regression)", CidrDetectionAsync));
        results.Add(await RunTestAsync("RingBuffer — fill, overflow, query", RingBufferPhaseAsync));
        results.Add(await RunTestAsync("HopMetricsAggregator — metrics pipeline", HopMetricsPipelinePhaseAsync));
        results.Add(await RunTestAsync("AlertEngine — threshold evaluation", () => AlertThresholdEvaluationAsync(provider)));
        results.Add(await RunTestAsync("HTML Report Generator", HtmlReportGeneratorAsync));
        // This writer round-trip runs again near the end under a pcapng label; each run adds its
        // own result, so the report counts it twice.
        results.Add(await RunTestAsync("PCAP Export — synthetic Ethernet frames", TestPcapngWriterRoundTrip));
        results.Add(await RunTestAsync("DirectProbeTracker — timeout streak", () => RunProbeTest(provider)));
        results.Add(await RunTestAsync("UrlParser — edge cases", UrlParserEdgeCasesAsync));
        results.Add(await RunTestAsync("HopMetricsAggregator — multi-window snapshots", HopMetricsMultiWindowPhaseAsync));

        // The iPerf loopback phase receives productDns explicitly, alongside the provider.
        results.Add(await RunTestAsync("iPerf Loopback (TCP, 2s)", () => RunIPerfTest(provider, productDns)));
        // The multicast judge is synchronous, so its verdict is wrapped in a completed task; the
        // database lookup and protocol identifier are passed in as delegates rather than called
        // here.
        results.Add(await RunTestAsync("Multicast Group Database", () => Task.FromResult(JudgeMulticastGroupDatabase(Core.Multicast.MulticastGroupDatabase.Lookup, Core.Multicast.MulticastGroupDatabase.IdentifyProtocol))));
        results.Add(await RunTestAsync("SNMP MIB Dictionary", () => RunSnmpFullTest(provider)));
        // Receives the shared elevation service, because raw sockets depend on the process's
        // privilege level.
        results.Add(await RunTestAsync("Raw Socket Probe Capability", () => RunDgramIcmpProbePreconditionsTest(provider, elevation)));
        // Raw traceroute returns the FIRST hop past RawIcmpTraceroutePolicy.HopStallLimit silent
        // hops, so this bound + the outer deadline scale with it; a dead path ends far sooner
        // through ICMP errors, which <see cref="TimeoutStreakLimit"/> covers for the executor.
        results.Add(await RunTestAsync("Raw ICMP Traceroute Capability (ICMP errors on a raw socket)",
            TimeSpan.FromSeconds(60), () => RunRawIcmpTracerouteCapabilityTest(provider)));
        // The raw traceroute above runs first on a backgrounded self-test, so the
        // executor's first probe bind can legitimately wait behind another socket's
        // 8 s handoff retry and then fail honestly WasRefused. The deadline covers one
        // full bind retry (RawProbeExecutor surfaces a bind-contention timeout back to
        // the caller instead of retrying forever) plus the harness's own bounded waits.
        results.Add(await RunTestAsync("ICMP Probe Executor — refuses or waits, never fabricates", SequentialProbeBudget(1, 3, FabricationProbeTimeout) + TimeSpan.FromSeconds(30), () => RunProbeExecutionEvidenceFabricationTest(provider)));
        // Runs after the probe executor phase, so any bind contention left by the earlier
        // raw-socket phases has had its deadline to settle.
        results.Add(await RunTestAsync("Raw Socket Traceroute Validation", () => RunRawSocketTracerouteSelfTest(provider)));
        // SNMP GET/WALK receives productDns explicitly, so it uses the same resolver the product
        // uses.
        results.Add(await RunTestAsync("SNMP Engine — GET/WALK", () => RunSnmpProbeTest(provider, productDns)));
        results.Add(await RunTestAsync("UDP Probe Executor (traceroute)", () => RunUdpProbeTest(provider)));
        // Each PhaseContext phase gets a freshly constructed instance, so no state carries from
        // one of these phases to the next through the context object.
        results.Add(await RunTestAsync($"TCP SYN Probe Executor (traceroute to {SelfTestHost}:443)", new PhaseContext().Phase0_TcpSynTraceroute));

        // Together with the following lines, these loopback phases cover UDP, bidirectional TCP
        // and UDP, a silent-server run deadline and DSCP marking, each with its own context.
        results.Add(await RunTestAsync("iPerf Loopback (UDP, 2s)", new PhaseContext().Phase1_IPerfUdpLoopback));
        results.Add(await RunTestAsync("iPerf Loopback (TCP Bidirectional, 2s)", new PhaseContext().Phase2_IPerfBidirectional));
        results.Add(await RunTestAsync("iPerf Loopback (UDP Bidirectional, 2s)", new PhaseContext().Phase3_IPerfUdpBidirectional));
        results.Add(await RunTestAsync("iPerf Run Deadline (silent server)", new PhaseContext().Phase4_RunDeadline));
        // Passed as a method group; it needs neither the provider nor a context instance.
        results.Add(await RunTestAsync("iPerf DSCP socket marking (IPv4 + IPv6)", IPerfDscpSocketMarkingAsync));

        // An idle control client must time out and the listener must accept again.
        var establishBudget = IPerfControlChannel.EstablishmentTimeout;
        // The deadline is establishment timeout + 10 s + 15 s + 5 s; with, say, a 10 s
        // establishment timeout the phase gets 40 s. The same three budgets are passed into the
        // phase body, so its inner waits fit inside the outer deadline.
        var idleErrorSlack = TimeSpan.FromSeconds(10);
        // Time left for the listener to accept a second client after the idle one has been
        // dropped.
        var followUpBudget = TimeSpan.FromSeconds(15);
        // If EstablishmentTimeout grows, this deadline grows with it automatically, because it is
        // read from the channel rather than copied as a literal.
        results.Add(await RunTestAsync("iPerf Control Robustness — idle client times out, listener recovers (#396)",
            establishBudget + idleErrorSlack + followUpBudget + TimeSpan.FromSeconds(5),
            () => IPerfControlIdleRobustnessAsync(provider, establishBudget, idleErrorSlack, followUpBudget)));

        // A late TEST_END is drained and the results exchange still completes.
        var dataWindow = TimeSpan.FromSeconds(3);
        // The outer deadline is the 3-second data window + this exchange deadline + 30 s of slack,
        // and both values are also handed to the phase body so it waits within them.
        var eotBudget = IPerfControlChannel.ResultsExchangeDeadline(1);
        // Checks that a TEST_END arriving late is drained and the results exchange still
        // completes, within the computed deadline.
        results.Add(await RunTestAsync("iPerf EOT — late TEST_END drained, exchange survives (#398)",
            dataWindow + eotBudget + TimeSpan.FromSeconds(30),
            () => IPerfLateTestEndDrainAsync(provider, dataWindow, eotBudget)));

        // A real mDNS listen of about five seconds; it adds to the wall time of the whole run.
        results.Add(await RunTestAsync("Multicast Receiver — mDNS (5s listen)", () => RunMulticastTestAsync(provider)));
        // The decoders are fed synthetic mDNS/SSDP payloads, so this phase does not depend on live
        // traffic.
        results.Add(await RunTestAsync("Protocol Decoders — synthetic mDNS/SSDP", () => RunDecodersTestAsync(provider)));
        // The LLDP parser check is a method group working on in-process data, with no provider.
        results.Add(await RunTestAsync("CdpLldpListener — LLDP TLV parser", LldpTlvParserAsync));
        // The demux phase resolves the L2 inspector through the provider.
        results.Add(await RunTestAsync("L2 Inspector — protocol-identity demux", () => RunL2DemuxTestAsync(provider)));
        // Checks that the derived BPF filter compiles against a live handle.
        results.Add(await RunTestAsync("L2 Inspector — derived BPF filter compiles", LiveFilterAndHandle));
        // The scheduler runs exactly three cycles.
        results.Add(await RunTestAsync("SingleTargetScheduler — 3 cycle run", () => RunSchedulerTestAsync(provider)));
        // The following phases take the provider for their services; the SNMP v3, iPerf
        // multi-stream and second iPerf calls also take productDns.
        results.Add(await RunTestAsync("SNMP v3 Auth + ifTable Walk", () => RunSnmpEngineTestAsync(provider)));
        // Session AutoSave and Library.
        results.Add(await RunTestAsync("Session AutoSave + Library", () => PhaseSessionAutoSaveAsync(provider)));
        // HTTP HEAD and TLS verification.
        results.Add(await RunTestAsync("ServiceVerifier — HTTP HEAD + TLS", () => RunServiceVerifierTestAsync(provider)));
        // Whois for an IPv4 address.
        results.Add(await RunTestAsync("Whois Lookup (8.8.8.8)", () => PhaseWhoisAsync(provider)));
        // Tunnel and loop detectors are synthetic positive-and-negative pairs: each checks that
        // the detector fires on one case and stays quiet on the benign one.
        results.Add(await RunTestAsync("TunnelDetector — MPLS fires, NAT boundary does not", TestMplsTunnelDetector));
        // Routing-loop detection.
        results.Add(await RunTestAsync("RoutingLoopDetector — loop fires, benign repetition does not", TestRoutingLoopDetector));
        // AS-path anomaly.
        results.Add(await RunTestAsync("AsPathValidator — anomaly detection", () => TestAsPathAnomaly(provider)));
        // CDP from synthetic SNMP data.
        results.Add(await RunTestAsync("CDP Neighbor Parser — synthetic SNMP", TestCdpLldpSnmpParse));
        // SSH banner grab.
        results.Add(await RunTestAsync("ServiceVerifier — SSH Banner Grab", () => TestBannerGrab(provider)));
        // Four TCP streams over loopback.
        results.Add(await RunTestAsync("iPerf Loopback (TCP 4-stream, 2s)", () => TestIperf4Stream(provider, productDns)));
        // Two UDP streams over loopback.
        results.Add(await RunTestAsync("iPerf Loopback (UDP 2-stream, 2s)", () => TestIperfUdp2Stream(provider, productDns)));
        // GeoIP lookups cover one public address and one private address, exercising both the
        // lookup path and the private-range path.
        results.Add(await RunTestAsync("GeoIP Lookup (8.8.8.8 + private IP)", () => TestGeoIp(provider)));
        // Needs no provider; it only checks a build-time guardrail.
        results.Add(await RunTestAsync("GeoIP Pro Key Guardrail (stable builds)", TestGeoIpKeyGuardrail));
        // SNMP v3 AuthPriv with SHA and AES.
        results.Add(await RunTestAsync("SNMP v3 AuthPriv (SHA+AES)", () => TestSnmpV3(provider, productDns)));
        // Hot-swaps the scheduler configuration.
        results.Add(await RunTestAsync("Scheduler Config Hot-Swap", () => TestHotSwapConfig(provider)));
        // The alert chain runs a probe, then metrics, then an alert.
        results.Add(await RunTestAsync("Alert Chain — probe → metrics → alert", () => PhaseAlertChainAsync(provider)));
        // DashboardPresetStore round-trip.
        results.Add(await RunTestAsync("DashboardPresetStore — round-trip", () => TestDashboardPreset(provider)));
        // Path MTU discovery.
        results.Add(await RunTestAsync($"Path MTU Discovery ({SelfTestHost}, for the gateway)", () => TestPathMtu(provider)));
        // The DSCP, download, discovery, notification, IPv6 GeoIP and view-model checks are the bodies
        // RunNetworkAndViewModelPhasesAsync hands to RunPhaseAsync; each runs here under its registry name.
        var networkPhases = await CollectNetworkAndViewModelPhasesAsync(provider, elevation, productDns, productAirgap);
        // CollectedPhase picks a body out of networkPhases by its collection key; the report label
        // is different from that key, so renaming either side means keeping the key string in step
        // with the collection.
        results.Add(await RunTestAsync("DSCP-marked Probe (EF=46)", CollectedPhase(networkPhases, "DSCP=46 IPv4 (raw ICMP)")));
        // Tests socket-level IPv6 traffic-class acceptance directly, separate from the collected
        // network-leg probe that follows.
        results.Add(await RunTestAsync("IPv6 DSCP socket acceptance (IPV6_TCLASS per OS, raw option API)", TestIpv6TrafficClassOption));
        // Network leg of the DSCP-marked IPv6 probe.
        results.Add(await RunTestAsync("DSCP-marked IPv6 Probe (EF=46, network leg)", CollectedPhase(networkPhases, "DSCP=46 IPv6 (raw ICMPv6 + IPV6_TCLASS)")));
        // Both download phases come from the same collection.
        results.Add(await RunTestAsync("iPerf Loopback (TCP Download, 2s)", CollectedPhase(networkPhases, "iPerf TCP Download Test")));
        results.Add(await RunTestAsync("iPerf Loopback (UDP Download, 2s)", CollectedPhase(networkPhases, "iPerf UDP Download Test")));
        // Discovery runs only over the small loopback range named in the key.
        results.Add(await RunTestAsync("SNMP Subnet Discovery", CollectedPhase(networkPhases, "SNMP Discovery (127.0.0.0/30)")));
        results.Add(await RunTestAsync("Alert — NewPath + UnusualICMP notifications", CollectedPhase(networkPhases, "AlertEngine notification wiring")));
        // IPv6 Whois runs directly with the provider, not through the collected set.
        results.Add(await RunTestAsync("Whois Lookup (IPv6 — 2001:4860:4860::8888)", () => PhaseWhoisIpv6Async(provider)));
        // IPv6 GeoIP comes from the collection.
        results.Add(await RunTestAsync("GeoIP Lookup (IPv6 — 2001:4860:4860::8888)", CollectedPhase(networkPhases, "IPv6 GeoIP (2001:4860:4860::8888)")));
        // These headless view-model checks come from the same collection; the TraceTab one below
        // uses its own context instead.
        results.Add(await RunTestAsync("ViewModel — DashboardViewModel headless", CollectedPhase(networkPhases, "ViewModel DI resolution")));
        results.Add(await RunTestAsync("ViewModel — IPerfViewModel headless", CollectedPhase(networkPhases, "IPerfViewModel state")));
        results.Add(await RunTestAsync("ViewModel — SnmpViewModel headless", CollectedPhase(networkPhases, "SnmpViewModel state")));
        // Each view-model check gets its own context instance.
        results.Add(await RunTestAsync("ViewModel — TraceTabViewModel headless", new PhaseContext().PhaseTraceTabVm));
        // End-to-end alert: scheduler, then metrics, then alert.
        results.Add(await RunTestAsync("End-to-End Alert — scheduler → metrics → alert", new PhaseContext().PhaseE2EAlert));
        // Session round-trip with real trace data.
        results.Add(await RunTestAsync("Session Round-Trip — real trace data", new PhaseContext().PhaseSessionRoundTrip));
        // The three client-side interop phases run the product client against an external iperf3
        // server, each with a fresh context.
        results.Add(await RunTestAsync("iPerf Interop — TelvoMex client → real iperf3 server", new PhaseContext().PhaseIperfTcp));
        // UDP interop.
        results.Add(await RunTestAsync("iPerf UDP Interop — TelvoMex client → real iperf3 server", new PhaseContext().PhaseIperfUdp));
        // Bidirectional interop.
        results.Add(await RunTestAsync("iPerf Bidir Interop — TelvoMex client → real iperf3 server", new PhaseContext().PhaseIperfBidir));
        // From here the direction flips: a real iperf3 client drives the product's server,
        // resolved from the provider.
        results.Add(await RunTestAsync("iPerf Bidir Interop — real iperf3 --bidir client → TelvoMex server", () => RunIperfBidirInteropAsync(provider)));
        // Reverse UDP.
        results.Add(await RunTestAsync("iPerf UDP Reverse Interop — real iperf3 -u -R client capped by our server (#380)", () => RunIperfReverseUdpInteropTestAsync(provider)));
        // UDP with no loss expected.
        results.Add(await RunTestAsync("iPerf UDP Interop — real iperf3 -u client sees 0 lost on lossless loopback (#395)", () => RunIperfUdpInteropTestAsync(provider)));
        // UDP with two parallel streams.
        results.Add(await RunTestAsync("iPerf UDP Multi-Stream Interop — real iperf3 -u -P 2 client → TelvoMex server (#399)", () => RunUdpParallelStreamsInteropTestAsync(provider)));
        // ECMP enumeration sends real UDP probes, so its outcome depends on the network path at
        // run time.
        results.Add(await RunTestAsync("ECMP Enumerator — real UDP probes", () => RunEcmpTestAsync(provider)));

        // Multicast Monitor
        results.Add(await RunTestAsync("ViewModel — MulticastViewModel headless", () => RunMulticastConstructionTestAsync(provider)));
        // Construction-only view-model checks: each confirms the view model can be built from the
        // container without starting the UI.
        results.Add(await RunTestAsync("ViewModel — CdpLldpViewModel headless", () => RunCdpLldpConstructionTestAsync(provider)));
        // Subnet visualizer construction.
        results.Add(await RunTestAsync("ViewModel — SubnetVisualizerViewModel headless", () => RunSubnetVisualizerConstructionTestAsync(provider)));
        // The routing analyzer parses a table and walks it to a verdict, all in process; it needs
        // no provider.
        results.Add(await RunTestAsync("Routing Analyzer — IOS table parses and walks to a verdict", DerivedTableLookup));
        // OUI lookup construction.
        results.Add(await RunTestAsync("ViewModel — OuiLookupViewModel headless", () => RunOuiLookupConstructionTestAsync(provider)));
        // System context construction.
        results.Add(await RunTestAsync("ViewModel — SystemContextViewModel headless", () => RunSystemContextConstructionTestAsync(provider)));
        // Listens for three seconds through the pcap capture path.
        results.Add(await RunTestAsync("NpcapMulticastCapture — pcap mDNS (3s)", () => RunNpcapCaptureTestAsync(provider)));
        // Runs a quick scan through the Nmap engine.
        results.Add(await RunTestAsync("NmapEngine — quick scan", () => RunNmapTestAsync(provider)));

        // Path stability: the first good trace seeds latency/jitter baselines; CI
        // keeps fewer cycles.
        var stabilityCycles = IsCI ? CIPathStabilityCycles : 6;
        // The label states the cycle count actually used, either CIPathStabilityCycles under CI or
        // 6 otherwise, so reports from the two modes can be told apart.
        results.Add(await RunTestAsync($"Path Stability — {stabilityCycles} cycles to {SelfTestHost}", () => RunPathStabilityTestAsync(provider, stabilityCycles)));

        // Multi-IP convergence: www.google.com resolves to several A records, so an honest
        // trace must consolidate them into ONE route analysis at a gateway hop -- never a
        // doubled "connection lost / changed path" flag. MEASUREMENT signal, not a CI gate.
        results.Add(await RunTestAsync($"Trace Services — {SelfTestHost} multi-IP convergence", () => RunQuickConvergenceAsync(provider)));

        // iperf3 reverse direction: exercises the reverse download path against an
        // external iperf3 endpoint over a clean loopback path.
        results.Add(await RunTestAsync("iPerf Reverse Interop — download from real iperf3", () => IPerfReverseInteropAsync(provider)));

        // Service verification TLS expiry — needs its own expired-cert listener for
        // deterministic validation state without network dependencies.
        results.Add(await RunTestAsync("ServiceVerifier — expired TLS cert", () => ServiceVerifierExpiredTlsAsync(provider)));

        // Alert threshold firing — jitter exceeds 50ms threshold (injected score,
        // so wide windows are unnecessary; 3 windows avoid the CI loop timeout)
        results.Add(await RunTestAsync("Alert — Jitter Threshold", () => AlertJitterThresholdAsync(provider, elevated: false, samplesOverride: 3, intervalMs: 500)));

        // Session auto-save retention
        results.Add(await RunTestAsync("Session Autosave — retention cleanup", () => SessionAutoSaveRetentionAsync(provider)));

        // MainWindowViewModel — constructs with ICorrelator, verifies initial state
        results.Add(await RunTestAsync("ViewModel — MainWindowViewModel headless", () => MainWindowViewModelConstructionAsync(provider)));

        // Throughput Mbps formatting: ≤999 Mbps shows same-decimal, ≥1 Gbps switches
        results.Add(await RunTestAsync("iPerf Loopback (UDP 200Mbps, 2s)", () => IPerfUdpRateScaleLoopbackAsync(provider, productDns)));

        // Path Flapping stress test aggregated across hand-picked reachable hosts is
        // scale-bound: past ~4 hops at the normal timeout a host's cumulative clean-trace
        // time stops fitting the outer deadline. CI's friendlier targets (detectable links,
        // shorter routes) fit the standard settings; a network whose routes exceed either
        // budget is measured with an increased outer deadline via --flap-budget-seconds,
        // not a mid-run fallback that significantly changes the test form.
        (flapMaxHops, flapTimeout, flapCycles) = FlapDiagnosticSettings(IsCI);
        // The flap settings are class fields, so they must be assigned before the Flap phase runs.
        // The budget covers 2 × flapCycles sequential traces of up to flapMaxHops at flapTimeout
        // each; for example, 5 cycles give 10 sequential traces.
        flapBudget = SequentialProbeBudget(2 * flapCycles, flapMaxHops, flapTimeout);
        // The outer deadline is the computed flap budget plus 30 s, and Flap is passed as a method
        // group taking no arguments from here.
        results.Add(await RunTestAsync($"Path Flapping Diagnostic — {SelfTestHost} ({flapCycles} cycles)", flapBudget + TimeSpan.FromSeconds(30), Flap));

        // Enterprise UI observation phase
        results.Add(await RunTestAsync("Annotation Store — save/load round-trip", TestAnnotationStoreRoundTrip));
        // These UI-observation phases are method groups; whatever inputs they need do not come
        // from this method.
        results.Add(await RunTestAsync("CSV Export — real trace data round-trip", TraceCompletion));
        // StartAll/StopAll lifecycle.
        results.Add(await RunTestAsync("Dashboard — StartAll/StopAll lifecycle", DashboardLifecycle));
        // The Stop command.
        results.Add(await RunTestAsync("TraceTab — Stop command", TraceTabStop));
        // Settings Save and ResetDefaults.
        results.Add(await RunTestAsync("Settings — Save/ResetDefaults", TestSettingsAndTheme));
        // HTML report rendered from real trace data.
        results.Add(await RunTestAsync("HTML Report — real trace data", HtmlReportRender));

        // Extended observation phase — interactions, persistence, edge cases
        results.Add(await RunTestAsync("Dashboard — RemoveAll clears targets", DashboardCollectionClear));
        // Pause and resume.
        results.Add(await RunTestAsync("TraceTab — Pause/Resume toggle", TraceTabPauseResume));
        // Fleet report covering several endpoints.
        results.Add(await RunTestAsync("HTML Fleet Report — multi-endpoint", FleetReportRender));
        // InteractionPhases is constructed fresh for each phase, as PhaseContext is above.
        results.Add(await RunTestAsync("Session — Dashboard preset + targets round-trip", new InteractionPhases().DashboardPresetRoundTrip));
        // SNMP discovery start and stop.
        results.Add(await RunTestAsync("SnmpViewModel — Start/Stop discovery", new InteractionPhases().SnmpViewModelStartStop));
        // iPerf start and stop.
        results.Add(await RunTestAsync("IPerfViewModel — Start/Stop test", new InteractionPhases().IPerfViewModelStartStop));
        // View toggle commands.
        results.Add(await RunTestAsync("MainWindowVM — View toggle commands", new InteractionPhases().ViewToggleCommands));
        // Theme round-trip through settings.json.
        results.Add(await RunTestAsync("Theme Persistence — settings.json round-trip + apply", ThemePersistence));
        // An invalid probe target.
        results.Add(await RunTestAsync("Error Handling — probe invalid target", new InteractionPhases().ProbeInvalidTarget));
        // A DNS lookup for a domain that does not exist.
        results.Add(await RunTestAsync("Error Handling — DNS non-existent domain", TestResolutionFailurePath));
        // Second run of the same pcapng writer round-trip, recorded under its own label.
        results.Add(await RunTestAsync("PCAP Export — pcapng format validation", TestPcapngWriterRoundTrip));
        // The real PNG renderer, with its regression guard.
        results.Add(await RunTestAsync("PNG Export — real TopologyPngRenderer + regression guard", PngExport));

        // Error handling & edge case tests — defensive behavior under invalid inputs
        results.Add(await RunTestAsync("Input Validation — empty and malformed targets", new InteractionPhases().EmptyAndMalformedTargets));
        // Input validation for iPerf config edge cases.
        results.Add(await RunTestAsync("Input Validation — iPerf config edge cases", new InteractionPhases().IPerfConfigEdgeCases));
        // SNMP v3 credential building.
        results.Add(await RunTestAsync("Input Validation — SNMP v3 credential building", TestSnmpCredentialsAndGuardrail));
        // SubnetTree edge cases.
        results.Add(await RunTestAsync("Input Validation — SubnetTree edge cases", SubnetTreeEdgeCases));
        // View-model command phases that resolve their view models from the provider.
        results.Add(await RunTestAsync("SubnetVisualizer — Calculate + Reset", () => SubnetVisualizerCalculateResetPhaseAsync(provider)));
        // Search, filter and clear.
        results.Add(await RunTestAsync("OuiLookup — Search + Filter + Clear", () => OuiSearchClearPhaseAsync(provider)));
        // Start and stop lifecycle.
        results.Add(await RunTestAsync("MulticastViewModel — Start/Stop lifecycle", () => MulticastViewModelLifecyclePhaseAsync(provider)));
        // Start and stop lifecycle.
        results.Add(await RunTestAsync("CdpLldpViewModel — Start/Stop lifecycle", () => CdpLldpViewModelLifecyclePhaseAsync(provider)));
        // The only phase here that takes the local network service in addition to the provider.
        results.Add(await RunTestAsync("Quick Tools — route table + ARP + hosts file", () => QuickToolsRouteArpHostsPhaseAsync(provider, network)));
        // Whois and TrafficGen config.
        results.Add(await RunTestAsync("Quick Tools — Whois + TrafficGen config", () => TrafficGenConfigWhoisPhaseAsync(provider)));
        // Hop selection fills the detail panel.
        results.Add(await RunTestAsync("Detail Panel — hop selection populates detail", () => DetailPanelSelectionPhaseAsync(provider)));
        // The SNMP and iPerf error paths take productDns explicitly, like their success-path
        // counterparts above.
        results.Add(await RunTestAsync("Error Paths — SNMP timeout + bad walk OID", () => SnmpUnreachableAgentPhaseAsync(provider, productDns)));
        // Connection refused.
        results.Add(await RunTestAsync("Error Paths — iPerf connection refused", () => IPerfConnectionRefusedPhaseAsync(provider, productDns)));
        // A corrupt session file.
        results.Add(await RunTestAsync("Error Paths — corrupt session file", () => SessionCorruptFilePhaseAsync(provider)));
        // Private and reserved IPs.
        results.Add(await RunTestAsync("Error Paths — GeoIP private/reserved IPs", () => GeoIpPrivateReservedPhaseAsync(provider)));
        // PhaseScope, like the other phase holders, gets a new instance per phase.
        results.Add(await RunTestAsync("Error Paths — OUI invalid MAC formats", new PhaseScope().OuiDatabaseLookup));
        // Dashboard target filter.
        results.Add(await RunTestAsync("Dashboard — target filter", new PhaseScope().DashboardTargetFilter));
        // Platform feature summary.
        results.Add(await RunTestAsync("Platform Feature Summary", new PhaseScope().PlatformFeatures));

        // Enterprise Monitor — pure-function gates (no real probes, deterministic).
        results.Add(await RunTestAsync("Monitor: multi-target row state (5 targets × 30 cycles, no real probes)", new PhaseScope().DashboardMultiTargetCycles));
        // Pure-function gates with no real probes.
        results.Add(await RunTestAsync("Monitor: alert fires on LinkLoss > 50% (3 consecutive)", new PhaseScope().MonitorAlertLinkLoss));
        // Round-trip of 20 targets.
        results.Add(await RunTestAsync("Monitor: CSV import/export roundtrip (20 targets)", new PhaseScope().DashboardCsvRoundTrip));
        // Real iperf3 cross-process validation — relay-before-redemption handoff.
        var (resolvedInvocation, unavailableReason) = ResolveSelfInvocation();
        // When no self-invocation can be resolved, a single Skipped entry stands in for the whole
        // cross-process block and carries the reason in its detail.
        if (!resolvedInvocation.HasValue)
        {
            // Recorded with zero duration and never passed through RunTestAsync. Skipped does not
            // count as Failed, so it does not change the exit code.
            results.Add(new TestResult("Cross-Process iPerf", PhaseVerdict.Skipped, unavailableReason, 0));
        }
        else
        {
            // Safe to unwrap after the HasValue check; stored in a field because the
            // server-resilience phase below also receives it.
            selfInvocation = resolvedInvocation.GetValueOrDefault();
            // One logger factory from the container is shared by every cross-process phase in this
            // block.
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            // The returned phases are taken by index 0 to 5, so the collection must hold at least
            // six entries, and the labels below are tied to their positions.
            var crossProcessPhases = CrossProcessIperfPhases(selfInvocation, loggerFactory, productDns);
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP Upload", crossProcessPhases[0]));
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP Download", crossProcessPhases[1]));
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP Bidirectional", crossProcessPhases[2]));
            results.Add(await RunTestAsync("Cross-Process iPerf: TCP 4-stream", crossProcessPhases[3]));
            results.Add(await RunTestAsync("Cross-Process iPerf: UDP Upload", crossProcessPhases[4]));
            results.Add(await RunTestAsync("Cross-Process iPerf: UDP Download", crossProcessPhases[5]));
            // Built directly rather than taken from the indexed collection, with the same
            // invocation, logger factory and resolver.
            results.Add(await RunTestAsync("Cross-Process iPerf: Server Resilience", () => RunIPerfServerSurvivesClientDepartureAsync(selfInvocation, loggerFactory, productDns)));

            // A real iperf3 client drives the product's server over TCP.
            results.Add(await RunTestAsync("iperf3 Interop: iperf3 client → TelvoMex server (TCP)", new PhaseScope().IperfOmitInterop));
            // The product client against an iperf3 server over TCP.
            results.Add(await RunTestAsync("iperf3 Interop: TelvoMex client → iperf3 server (TCP)", () => RunIperfClientAgainstRealServerAsync(loggerFactory, productDns)));
            // The same UDP interop body as earlier in the run, on a fresh context, so it appears
            // twice in the report under different labels.
            results.Add(await RunTestAsync("iperf3 Interop: TelvoMex client → iperf3 server (UDP)", new PhaseContext().PhaseIperfUdp));
        }

        // Stopped before printing, so the reported time covers the phases and not the report
        // writing.
        sw.Stop();
        // Writes the collected results with the total elapsed time to the chosen report path.
        PrintResults(results, sw.Elapsed, artifactPath);
        // Exit code 1 when at least one phase has the Failed verdict; runs with only passed or
        // skipped phases return 0.
        return results.Count(r => r.Verdict == PhaseVerdict.Failed) > 0 ? 1 : 0;
    }
}
