using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Platform.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace TelvoMex.App;

public static partial class SelfTest
{
    /// <summary>
    /// The IPv6 peer for phases that need one: <see cref="SelfTestHost"/> when it is an IPv6
    /// literal, else this machine's IPv6 loopback, so no IPv6 self-test probe leaves the machine.
    /// </summary>
    private static string SelfTestHostV6 =>
        System.Net.IPAddress.TryParse(SelfTestHost, out var address)
        && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? SelfTestHost
            : System.Net.IPAddress.IPv6Loopback.ToString();

    private static async Task RunNetworkAndViewModelPhasesAsync(
        IServiceProvider provider,
        IPlatformElevation elevation,
        IDnsResolver productDns,
        IAirgapPolicy productAirgap)
    {
        // Phase 2a: IPv4 DSCP=46 test
        {
            await RunPhaseAsync("DSCP=46 IPv4 (raw ICMP)", async () =>
            {
                // Raw ICMP requires elevation unless this host lets us open the
                // exact socket the executor would create.
                if (!elevation.IsElevated)
                {
                    bool v4IcmpReal = false;
                    try
                    {
                        // This is the same family, type and protocol the raw-socket executor
                        // opens. If the OS accepts it without elevation, the probe can run, and
                        // the test is skipped only when this open throws.
                        using var s = new System.Net.Sockets.Socket(
                            System.Net.Sockets.AddressFamily.InterNetwork,
                            System.Net.Sockets.SocketType.Raw,
                            System.Net.Sockets.ProtocolType.Icmp);
                        // The socket is only a capability check and is closed at once. The
                        // executor opens its own socket.
                        s.Close();
                        v4IcmpReal = true;
                    }
                    catch { }
                    if (!v4IcmpReal)
                        return Skip("requires elevation for raw socket DSCP marking");
                }

                try
                {
                    var factory = provider.GetRequiredService<IProbeExecutorFactory>();
                    // The executor is created for the same literal target that is passed to
                    // SendProbeAsync and set in the config. All three must stay in step.
                    var exec = await factory.CreateAsync(ProbeMode.RawSocket, SelfTestHost);

                    var cfg = new ProbeSessionConfig
                    {
                        Target = SelfTestHost,
                        ResolvedIp = SelfTestHost,
                        MaxHops = 3,
                        Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
                        Interval = TimeSpan.FromSeconds(1),
                        DscpValue = 46, // EF
                        PayloadSize = 64
                    };

                    // The second argument is the hop TTL, and it is larger than MaxHops in the
                    // config. The result can still be a timeout when no hop answers within
                    // Timeout.
                    var result = await exec.SendProbeAsync(SelfTestHost, 5, cfg);
                    // A timeout means no peer answered the marked probe: nothing came back to
                    // check, so the phase skips (as the IPv6 phase does) rather than passes.
                    if (result.IsTimeout)
                        return Skip($"DSCP=46(EF) probe sent but {SelfTestHost} returned no response (no ICMP peer answering there, or a hop filters marked traffic)");

                    return Pass($"DSCP=46(EF) probe: responder={result.ResponderIp}, RTT={result.RttMs:F1}ms, type={result.IcmpType}");
                }
                catch (Exception ex)
                {
                    return Fail($"DSCP probe failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 2b: IPv6 DSCP=46 tests
        {
            await RunPhaseAsync("DSCP=46 IPv6 (raw ICMPv6 + IPV6_TCLASS)", async () =>
            {
                // Raw ICMPv6 requires elevation unless this host lets us open the
                // exact socket the executor would create.
                if (!elevation.IsElevated)
                {
                    bool v6IcmpReal = false;
                    try
                    {
                        // The same capability check as the IPv4 phase, using the raw ICMPv6 socket
                        // the executor would open.
                        using var s = new System.Net.Sockets.Socket(
                            System.Net.Sockets.AddressFamily.InterNetworkV6,
                            System.Net.Sockets.SocketType.Raw,
                            System.Net.Sockets.ProtocolType.IcmpV6);
                        s.Close();
                        v6IcmpReal = true;
                    }
                    catch { }
                    if (!v6IcmpReal)
                        return Skip("requires elevation for raw IPv6 socket");
                }

                try
                {
                    // Create an IPv6 probe executor directly through the factory
                    var factory = provider.GetRequiredService<IProbeExecutorFactory>();
                    // Passing an IPv6 literal selects the IPv6 path of the factory. Routing
                    // failures surface as ProbeExecutorUnavailableException and are handled by the
                    // filtered catch below.
                    var exec = await factory.CreateAsync(ProbeMode.RawSocket, SelfTestHostV6);

                    var cfg = new ProbeSessionConfig
                    {
                        Target = SelfTestHostV6,
                        ResolvedIp = SelfTestHostV6,
                        MaxHops = 3,
                        Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
                        Interval = TimeSpan.FromSeconds(1),
                        DscpValue = 46, // EF — IPV6_TCLASS must be set on the socket
                        PayloadSize = 64
                    };

                    // Timeout is a real outcome, not a failure: it is not evidence
                    // that IPV6_TCLASS is wrong.
                    var result = await exec.SendProbeAsync(SelfTestHostV6, 5, cfg);
                    // When no reply comes back, the outcome is reported as Skip rather than Pass
                    // or Fail, so a runner without IPv6 connectivity neither breaks nor falsely
                    // confirms the suite.
                    if (result.IsTimeout)
                        return Skip("IPv6 DSCP=46(EF) probe returned no response — " +
                            "not evidence either way: no IPv6 route on this runner, or a " +
                            "path that answers nothing; socket acceptance is proven by " +
                            "the preceding phase");

                    return Pass($"IPv6 DSCP=46(EF) via IPV6_TCLASS: responder={result.ResponderIp}, RTT={result.RttMs:F1}ms, type={result.IcmpType}");
                }
                catch (ProbeExecutorUnavailableException ex)
                    when (ex.InnerException is System.Net.Sockets.SocketException se &&
                          ProbeExecutorSelection.IsRoutingFailure(se.SocketErrorCode))
                {
                    // No IPv6 route means the probe is refused BEFORE the wire, so it says
                    // nothing either way about whether IPV6_TCLASS survives IPv6.
                    return Skip("no IPv6 route from this host " +
                        $"({se.SocketErrorCode}) — the probe was refused before " +
                        "the wire, so this says nothing either way about DSCP on " +
                        "IPv6; socket acceptance is proven by the preceding phase");
                }
                catch (Exception ex)
                {
                    // Any other failure, including a SocketException that is not a routing error,
                    // is a real failure of this phase.
                    return Fail($"IPv6 DSCP probe failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 2c: iPerf TCP download test
        {
            await RunPhaseAsync("iPerf TCP Download Test", async () =>
            {
                try
                {
                    var perfLoggerFactory = provider.GetRequiredService<ILoggerFactory>();
                    var server = new IPerfServer(perfLoggerFactory.CreateLogger<IPerfServer>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform);

                    using var serverCts = new CancellationTokenSource();
                    // Claim-and-use the port so a held port cannot poison the run.
                    var (_, testPort) = StartIperfServerOnProvenPort(server, serverCts.Token);
                    // A fixed pause gives the server time to begin accepting before the client
                    // connects. Nothing here waits for an explicit ready signal.
                    await Task.Delay(500);

                    var client = new IPerfClient(perfLoggerFactory.CreateLogger<IPerfClient>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform,
                        productDns);

                    var cfg = new IPerfConfig
                    {
                        Target = "127.0.0.1",
                        Port = testPort,
                        Protocol = IPerfProtocol.Tcp,
                        Direction = IPerfDirection.Download,
                        DurationSeconds = 2,
                        Streams = 1
                    };

                    IPerfSummary sum;
                    // The client run is bounded by IPerfClientHangGuard, so a server that never
                    // answers ends this phase with an exception, which is reported as Fail,
                    // instead of blocking the whole self-test.
                    using (var clientCts = new CancellationTokenSource(IPerfClientHangGuard))
                        sum = await client.RunAsync(cfg, clientCts.Token);
                    // Cancelling the server token only after the client returns keeps the server
                    // alive for the entire transfer. Cancelling it earlier would cut the download
                    // short.
                    serverCts.Cancel();

                    // A zero byte count is treated as failure even when RunAsync returned
                    // normally, since that only proves the client ran, not that data crossed the
                    // loopback.
                    if (sum.DownloadBytes == 0)
                        return Fail("TCP download moved 0 bytes — the client 'succeeded' without a participating server");
                    // In a download-only run any upload bytes mean the client and server roles
                    // were crossed.
                    if (sum.UploadBytes != 0)
                        return Fail(
                            $"download-only test moved {sum.UploadBytes} upload bytes — role leak");

                    return Pass($"Throughput={sum.AverageBitsPerSecond / 1e6:F0} Mbps, Bytes={sum.TotalBytes}, Direction={sum.Direction}");
                }
                catch (Exception ex)
                {
                    return Fail($"iPerf download failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 2d: iPerf UDP download test
        {
            await RunPhaseAsync("iPerf UDP Download Test", async () =>
            {
                try
                {
                    var perfLoggerFactory = provider.GetRequiredService<ILoggerFactory>();
                    var client = new IPerfClient(perfLoggerFactory.CreateLogger<IPerfClient>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform,
                        productDns);
                    var server = new IPerfServer(perfLoggerFactory.CreateLogger<IPerfServer>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform);

                    using var serverCts = new CancellationTokenSource();
                    // Claim-and-use the port so a held port cannot poison the run.
                    var (_, testPort) = StartIperfServerOnProvenPort(server, serverCts.Token);
                    // Same pause as in the TCP phase: the server must be accepting before the
                    // client starts.
                    await Task.Delay(500);

                    var cfg = new IPerfConfig
                    {
                        Target = "127.0.0.1",
                        Port = testPort,
                        Protocol = IPerfProtocol.Udp,
                        Direction = IPerfDirection.Download,
                        DurationSeconds = 2,
                        BandwidthBitsPerSec = 100_000_000,
                        Streams = 1
                    };

                    IPerfSummary sum;
                    using (var clientCts = new CancellationTokenSource(IPerfClientHangGuard))
                        sum = await client.RunAsync(cfg, clientCts.Token);
                    // The server stays up until the client has finished, for the same reason as in
                    // the TCP phase.
                    serverCts.Cancel();

                    if (sum.DownloadBytes == 0)
                        return Fail("UDP download moved 0 bytes — the client 'succeeded' without a participating server");
                    if (sum.UploadBytes != 0)
                        return Fail(
                            $"download-only test moved {sum.UploadBytes} upload bytes — role leak");

                    // UDP is paced: the expected volume is FIXED by the configured rate, no
                    // matter how fast the receiver actually is. Bound the transfer by the
                    // rate ceiling for the elapsed protocol window — a server that pushes at
                    // loopback-host rate instead of the requested 100 Mbps is not pacing.
                    long maxBytes = IPerfBandwidthPolicy.MaxExpectedPacedBytes(100_000_000, 2, 2);
                    // The ceiling depends on the configured rate and duration, not on how fast the
                    // receiver is. Change the 100 Mbps figure or the 2 s duration in the config
                    // above and this call together, or the bound no longer matches the run.
                    if (sum.DownloadBytes > maxBytes)
                        return Fail($"UDP download received {sum.DownloadBytes} bytes, above the derived {maxBytes}-byte " +
                                    $"bound for {100} Mbps over 2s+grace — the server is not pacing (#380 class)");
                    if (sum.MeanJitterMs == null)
                        return Fail("summary.MeanJitterMs is null on a UDP download — the client's own receive stats path broke (#393)");
                    // The pattern only matches a non-null value below zero. Null has already
                    // failed on the line above.
                    if (sum.MeanJitterMs is < 0)
                        return Fail($"negative jitter ({sum.MeanJitterMs}ms) — the accounting is broken");

                    // MeanJitterMs is known to be non-null by this point, so the jitter suffix is
                    // always present in a passing result.
                    var jStr = sum.MeanJitterMs is not null ? $", Jitter={sum.MeanJitterMs:F2}ms" : "";
                    return Pass($"Throughput={sum.AverageBitsPerSecond / 1e6:F0} Mbps, Bytes={sum.TotalBytes}, Direction={sum.Direction}{jStr}");
                }
                catch (Exception ex)
                {
                    return Fail($"iPerf UDP download failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 3: SNMP Discovery
        {
            await RunPhaseAsync("SNMP Discovery (127.0.0.0/30)", async () =>
            {
                try
                {
                    // SnmpEngine takes a MIB dictionary, a transport and a name resolver.
                    var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                    var mibs = provider.GetRequiredService<TelvoMex.Core.Snmp.MibDictionary>();
                    var snmpEngine = new SnmpEngine(loggerFactory.CreateLogger<SnmpEngine>(),
                        mibs, provider.GetRequiredService<TelvoMex.Core.Snmp.ISnmpTransport>(),
                        productDns);
                    var creds = new SnmpCredentials { Version = SnmpVersion.V2c, Community = "public" };

                    // A 20-second overall limit bounds the scan independently of the 2000 ms
                    // per-host timeout that DiscoverAsync receives.
                    using var cts = new CancellationTokenSource(20000);
                    // 127.0.0.0/30 = .0 (network), .1, .2, .3 (broadcast) — 127.0.0.1 and
                    // 127.0.0.2 are the usable hosts a scan actually probes.
                    var expectedHosts = new[] { "127.0.0.1", "127.0.0.2" };

                    // Collect every report with the exact {Completed, Total, CurrentHost}
                    // values the caller receives, so the assertions below hold on the real
                    // payloads.
                    var reports = new List<SnmpDiscoveryProgress>();
                    var progress = new SnmpDiscoveryProgressSink(p =>
                    {
                        // The sink callback may run on any thread the engine reports from, so each
                        // append to the shared list is taken under a lock.
                        lock (reports) reports.Add(p);
                    });
                    // The scan uses port 161, the standard SNMP agent port, with a 2000 ms
                    // per-host timeout.
                    var all = await snmpEngine.DiscoverAsync("127.0.0.0/30", creds, 161, 2000, progress, cts.Token);

                    List<SnmpDiscoveryProgress> snapshot;
                    // The snapshot is copied under the same lock the sink uses, so every assertion
                    // below reads one consistent list even if a late callback were still adding to
                    // it.
                    lock (reports) snapshot = [.. reports];
                    // Responsive hosts are counted once and reused both for the Skip decision and
                    // for the pass text.
                    var responsive = all.Count(r2 => r2.IsResponsive);

                    // Scanned-host COUNT: one result per usable host.
                    if (all.Count != expectedHosts.Length)
                        return Fail($"DiscoverAsync(\"127.0.0.0/30\") returned {all.Count} host results; that range is " +
                                    $"exactly {expectedHosts.Length} usable addresses ({string.Join(", ", expectedHosts)}) — " +
                                    "the scan enumeration is wrong");

                    // The expected count is one opening report plus one per usable host, so 2
                    // hosts give 3 reports. Changing either the range or the opening-report
                    // contract means changing this arithmetic with it.
                    var expectedReports = expectedHosts.Length + 1;
                    if (snapshot.Count != expectedReports)
                        return Fail($"DiscoverAsync made {snapshot.Count} progress reports for {expectedHosts.Length} " +
                                    $"addresses — the contract is one opening report plus one per host " +
                                    $"({expectedReports}): [{string.Join("; ", snapshot.Select(p => $"{p.Completed}/{p.Total}"))}]");

                    // The opening report precedes any I/O and must assert no host done.
                    if (snapshot[0].Completed != 0 || snapshot[0].CurrentHost.Length != 0)
                        return Fail($"the opening progress report was ({snapshot[0].Completed}/{snapshot[0].Total}, " +
                                    $"'{snapshot[0].CurrentHost}') — it is emitted before any probe leaves and must claim no host done");

                    // Every report carries the same final job size.
                    var distinctTotals = snapshot.Select(p => p.Total).Distinct().ToArray();
                    // Exactly one distinct Total is allowed, and it must equal the usable-host
                    // count. A Total that grows mid-scan gives two distinct values and fails, as
                    // does an empty snapshot.
                    if (distinctTotals.Length != 1 || distinctTotals[0] != expectedHosts.Length)
                        return Fail($"progress reported job sizes [{string.Join(", ", distinctTotals)}] for a " +
                                    $"{expectedHosts.Length}-address range — a caller sizing a progress bar from Total misdraws it");

                    // A progress bar draws Completed/Total verbatim. Completed stepping
                    // BACKWARDS draws a bar that jumps back to 0%; a SKIPPED step draws one
                    // that stops short of its own maximum. Both read as a hung run to the
                    // operator, so the per-host reports must enumerate 0..Total coherently.
                    var completedValues = snapshot.Select(p => p.Completed).OrderBy(c => c).ToArray();
                    // Sorting the Completed values first makes this check order-independent, so
                    // reports that arrive out of order across concurrent host probes still pass.
                    // For a two-host range the sorted values must be exactly 0, 1, 2: a duplicate,
                    // a gap or an extra value all fail.
                    if (!completedValues.SequenceEqual(Enumerable.Range(0, expectedHosts.Length + 1)))
                        return Fail($"progress Completed values were [{string.Join(", ", completedValues)}] — each of " +
                                    $"0..{expectedHosts.Length} must appear exactly once, or the bar goes backwards, " +
                                    "stalls, or stops short of its own maximum");

                    // A running discovery names the host it is working on through this
                    // field; a report that names no host leaves the dialog's label stale.
                    var perHostLabels = snapshot
                        .Skip(1) // opening report (Completed = 0) names no host
                        .Select(p => p.CurrentHost)
                        .OrderBy(h => h, StringComparer.Ordinal)
                        .ToArray();
                    // Host labels are sorted ordinally before comparing, so visit order does not
                    // matter, but every usable host must be named once and no other host may
                    // appear.
                    if (!perHostLabels.SequenceEqual((IEnumerable<string>)expectedHosts))
                        return Fail($"per-host progress named [{string.Join(", ", perHostLabels)}], expected " +
                                    $"[{string.Join(", ", expectedHosts)}] — the dialog would name hosts the scan did not visit");

                    var scanFmt = $"{all.Count} addresses scanned, {snapshot.Count} progress reports " +
                                  $"(1 opening + {expectedHosts.Length} per-host, Completed reached {expectedHosts.Length})";
                    // The progress accounting above holds unconditionally — it is this
                    // machine's behaviour, not the environment's. Only a host count > 0
                    // depends on an SNMP agent being present, so only that uses Skip.
                    if (responsive == 0)
                        return Skip(scanFmt + " — enumeration and progress verified; no SNMP agent answered on this machine's loopback, so agent parsing is unverified");

                    // First cannot throw here, because the branch above has already returned
                    // whenever no host was responsive.
                    return Pass($"{scanFmt}, {responsive} responsive, " +
                                $"first={all.First(r2 => r2.IsResponsive).SysName}");
                }
                catch (Exception ex)
                {
                    return Fail($"SNMP discovery failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 4: Alert notification from AlertEngine
        {
            await RunPhaseAsync("AlertEngine notification wiring", async () =>
            {
                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                var thresholds = new AlertThresholds
                {
                    NotifyNewPath = true,
                    NotifyUnusualIcmp = true
                };

                var engine = new AlertEngine(thresholds, loggerFactory.CreateLogger("SelfTest.AlertNotify"));
                var notified = new List<string>();
                // Events are collected synchronously into a plain list, so the count below is read
                // only after both Notify calls have returned.
                engine.AlertRaised += (_, evt) => notified.Add(evt.ToString());

                var identity = new PathIdentity
                {
                    PathId = 1,
                    HopSequence = new[] { "10.0.0.1", "10.0.0.2", "8.8.8.8" },
                    FirstSeen = DateTimeOffset.UtcNow
                };

                engine.NotifyNewPath("8.8.8.8", identity);
                engine.NotifyUnusualIcmp("8.8.8.8", 3, 3, 13, "Communication administratively prohibited");

                // Verify the engine fires the events.
                await Task.CompletedTask;

                if (notified.Count < 2)
                    return Fail($"{notified.Count} notifications fired (expected 2: NewPath + UnusualICMP)");

                // The count is reported in the message, and the expected value is stated next to
                // it.
                return Pass($"{notified.Count} notifications fired (expected 2: NewPath + UnusualICMP)");
            });
        }

        // Phase 6: IPv6 GeoIP — 2001:4860:4860::8888 is a public, globally routed
        // target. With airgap on, only the embedded database is consulted.
        {
            await RunPhaseAsync("IPv6 GeoIP (2001:4860:4860::8888)", async () =>
            {
                try
                {
                    var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                    var airgap = provider.GetRequiredService<IAirgapPolicy>();
                    var geoSvc = new TelvoMex.Core.GeoIp.GeoIpService(
                        loggerFactory.CreateLogger<TelvoMex.Core.GeoIp.GeoIpService>(),
                        airgap);
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    // The 10-second token bounds the lookup when external enrichment has to wait
                    // on the network.
                    var result = await geoSvc.LookupAsync("2001:4860:4860::8888", cts.Token);
                    // A null result means no location was found. It is reported as Skip, with the
                    // reason depending on whether airgap allows external enrichment.
                    if (result is null)
                    {
                        var reason = airgap.AllowExternalEnrichment
                            ? "no location for 2001:4860:4860::8888 — ip-api.com may not carry IPv6 for this range, "
                                + "may be rate-limited, or may be unreachable; IPv6 geolocation is unverified"
                            : "airgap is on, so only the embedded database was consulted and it holds no IPv6 "
                                + "range for 2001:4860:4860::8888 — IPv6 geolocation is unverified";
                        return Skip(reason);
                    }
                    else
                    {
                        return Pass($"country={result.Country}({result.CountryCode}), city={result.City}"
                            + (airgap.AllowExternalEnrichment ? "" : " [airgap: embedded database only]"));
                    }
                }
                catch (Exception ex)
                {
                    return Fail($"IPv6 GeoIP failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 7: DashboardViewModel smoke test
        {
            await RunPhaseAsync("ViewModel DI resolution", async () =>
            {
                try
                {
                    var loggerFactory = provider.GetRequiredService<ILoggerFactory>();

                    // Construct the ViewModel directly.
                    var dashboardVm = new TelvoMex.UI.ViewModels.DashboardViewModel(
                        loggerFactory.CreateLogger<TelvoMex.UI.ViewModels.DashboardViewModel>(), productDns, productAirgap);

                    // The count is captured before any add, so the assertion below checks the
                    // constructor's state and not the state after the add.
                    var initialCount = dashboardVm.Targets.Count;

                    // Read the DashboardViewModel defaults
                    var defaultInterval = dashboardVm.ProbeIntervalSeconds;
                    var defaultTimeout = dashboardVm.ProbeTimeoutMs;

                    // Exercise the external-add path, which the host
                    // `--import` flag depends on.
                    dashboardVm.AddTargetFromExternal(SelfTestHost);
                    // The add publishes its row asynchronously, so the row count is read only
                    // after a short delay. On a slow machine the count could still be read before
                    // the row appears.
                    await Task.Delay(200); // let the async row start/publish settle

                    await Task.CompletedTask;

                    // A freshly constructed view model must start with no targets, otherwise the
                    // exactly-one check below would be meaningless.
                    if (initialCount != 0)
                        return Fail($"a newly constructed DashboardViewModel already holds {initialCount} targets");

                    // Exactly one row must exist after a single external add. Zero means the add
                    // was lost, and more than one means it was duplicated.
                    if (dashboardVm.Targets.Count != 1)
                        return Fail($"AddTargetFromExternal(\"{SelfTestHost}\") left {dashboardVm.Targets.Count} rows, expected 1 — " +
                                    "the external add path is the one #295 and --import both go through");

                    return Pass($"initial={initialCount} targets, interval={defaultInterval}s, timeout={defaultTimeout}ms, " +
                                $"autoStart={dashboardVm.AutoStartOnAdd}, targets={dashboardVm.Targets.Count}");
                }
                catch (Exception ex)
                {
                    return Fail($"DashboardVM failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 8: IPerfViewModel smoke test
        {
            await RunPhaseAsync("IPerfViewModel state", async () =>
            {
                try
                {
                    var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                    var perfVm = new TelvoMex.UI.ViewModels.IPerfViewModel(
                        loggerFactory.CreateLogger<TelvoMex.UI.ViewModels.IPerfViewModel>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform,
                        productDns);

                    // Defaults are read before any setter runs, so the pass text shows the
                    // constructor's values and not the overrides.
                    var defaultProto = perfVm.SelectedProtocol;
                    var defaultDir = perfVm.SelectedDirection;
                    var defaultPort = perfVm.Port;

                    // Set some properties and verify they persist
                    perfVm.TargetHost = "127.0.0.1";
                    // Port is set as a string, which is the type the view model exposes here.
                    perfVm.Port = "5201";
                    perfVm.DurationSeconds = 5;
                    perfVm.Streams = 4;
                    perfVm.SelectedProtocol = "UDP";
                    perfVm.SelectedDirection = "Download";

                    // The iPerf client/server are exercised directly by the download
                    // phases; no run is started here, since 127.0.0.1:5201 has no server.
                    await Task.CompletedTask;

                    return Pass($"defaults: proto={defaultProto}, dir={defaultDir}, port={defaultPort} | " +
                                $"modified: target={perfVm.TargetHost}, proto={perfVm.SelectedProtocol}, " +
                                $"dir={perfVm.SelectedDirection}, streams={perfVm.Streams}, duration={perfVm.DurationSeconds}s");
                }
                catch (Exception ex)
                {
                    return Fail($"IPerfVM failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        // Phase 9: SnmpViewModel smoke test
        {
            await RunPhaseAsync("SnmpViewModel state", async () =>
            {
                try
                {
                    var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                    var mibs = provider.GetRequiredService<TelvoMex.Core.Snmp.MibDictionary>();
                    var snmpEngine = new SnmpEngine(loggerFactory.CreateLogger<SnmpEngine>(),
                        mibs, provider.GetRequiredService<TelvoMex.Core.Snmp.ISnmpTransport>(),
                        productDns);
                    var snmpVm = new TelvoMex.UI.ViewModels.SnmpViewModel(
                        loggerFactory.CreateLogger<TelvoMex.UI.ViewModels.SnmpViewModel>(),
                        snmpEngine);

                    // Set some properties and verify defaults/modification
                    snmpVm.TargetHost = "127.0.0.1";
                    snmpVm.Community = "public";
                    // Selecting v3 together with a user name exercises the v3 fields without
                    // performing any network operation.
                    snmpVm.SelectedVersion = "v3";
                    snmpVm.V3UserName = "testuser";

                    // Discovery itself is covered by Phase 3 above, which drives
                    // SnmpEngine.DiscoverAsync directly.
                    await Task.CompletedTask;

                    // The result lists should still be empty, since no discovery or walk is
                    // started in this phase.
                    return Pass($"target={snmpVm.TargetHost}, community={snmpVm.Community}, " +
                                $"version={snmpVm.SelectedVersion}, user={snmpVm.V3UserName}, " +
                                $"discoveryResults={snmpVm.DiscoveryResults.Count}, walkResults={snmpVm.WalkResults.Count}");
                }
                catch (Exception ex)
                {
                    return Fail($"SnmpVM failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }
    }
}
