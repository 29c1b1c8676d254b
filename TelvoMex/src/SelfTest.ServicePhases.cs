/*
 * Runs self-test phases, each of which builds one component from the service provider, drives it
 * against loopback or the configured self-test host, and reduces what it saw to a Pass, Fail or
 * Skip outcome. Skip marks an environment that lacks what the phase needs, such as a local SSH or
 * SNMP agent, BGP data or enough scheduler cycles. Fail is kept for wrong results. Every phase
 * except the dashboard-preset one turns any exception into a Fail carrying the exception type name
 * and message. The two iPerf phases share the same order of steps: start a server on a port from
 * StartIperfServerOnProvenPort, pause, run a client under IPerfClientHangGuard, then cancel the
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.GeoIp;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using TelvoMex.Platform.Timing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    /// <summary>
    /// The path-collapse check runs whatever the airgap setting is. The rest of the result is
    /// judged by IAirgapPolicy.AllowExternalEnrichment, which decides whether an expected BGP path
    /// may exist at all.
    /// </summary>
    private static async Task<PhaseOutcome> TestAsPathAnomaly(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var airgap = provider.GetRequiredService<IAirgapPolicy>();
            var validator = new AsPathValidator(loggerFactory.CreateLogger<AsPathValidator>(), airgap);

            // Hop ASNs as a trace reports them: unresolved hops are null and a
            // network spanning several hops repeats its ASN.
            var hopAsns = new List<int?> { null, 7922, null, 15169, 15169 };

            // The 5-second budget covers the whole validation, including any external lookup the
            // validator makes.
            using var cts = new CancellationTokenSource(5000);
            var result = await validator.ValidateAsync(hopAsns, "8.8.8.8", cts.Token);
            var observed = string.Join(",", result.ObservedPath);
            // Worked example: [null,7922,null,15169,15169] loses its nulls to give
            // 7922,15169,15169, and merging the adjacent duplicate gives 7922,15169. Any other
            // string means one of those two rules broke.
            if (observed != "7922,15169")
                return Fail("observed AS path collapsed to [" + observed + "] — expected [7922,15169] from [null,7922,null,15169,15169] (nulls dropped, consecutive duplicates merged)");

            if (!airgap.AllowExternalEnrichment)
            {
                // With enrichment forbidden there is no source for an expected path, so a non-null
                // expected path or any anomaly shows that the gate leaked.
                if (result.ExpectedPath != null || result.HasAnomalies)
                {
                    var expectedText = result.ExpectedPath == null
                        ? "null"
                        : "[" + string.Join(",", result.ExpectedPath) + "]";
                    return Fail($"airgap is enabled but AsPathValidator produced RIPEstat-derived data (expectedPath={expectedText}, anomalies={result.HasAnomalies}) — the stat.ripe.net gate did not hold");
                }
                return Pass("observed=[" + observed + "]; airgap on — RIPEstat suppressed and no BGP comparison made (the gate held; anomaly detection itself is unverifiable without the query)");
            }

            // With enrichment allowed, a missing expected path may come from the remote service
            // having no data, so the phase skips instead of failing.
            if (result.ExpectedPath == null)
                return Skip("observed=[" + observed + "] (collapse verified); RIPEstat returned no BGP state for 8.8.8.8 — anomaly detection cannot be verified without an expected path");

            // The phase passes whether or not anomalies were found. It only reports the count and
            // the first anomaly's type and hop.
            return Pass($"observed=[{observed}], expected=[{string.Join(",", result.ExpectedPath)}], " +
                        $"anomalies={result.HasAnomalies}, count={result.Anomalies.Count}" +
                        (result.Anomalies.Count > 0
                            ? $", first={result.Anomalies[0].Type}@hop{result.Anomalies[0].HopPosition}"
                            : ""));
        }
        catch (Exception ex)
        {
            return Fail("AsPathValidator: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Tries each candidate SSH endpoint in order and passes on the first one that yields either a
    /// banner or TLS details.
    /// </summary>
    private static async Task<PhaseOutcome> TestBannerGrab(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger("SelfTest.Banner");
            using var cts = new CancellationTokenSource(10000);

            var hosts = new List<(string Ip, int Port)>();
            // Loopback port 22 is tried only off Windows. On Windows the self-test host is the
            // only candidate.
            if (!OperatingSystem.IsWindows())
                hosts.Add(("127.0.0.1", 22));
            hosts.Add((SelfTestHost, 22));

            foreach (var (ip, port) in hosts)
            {
                try
                {
                    // One 10-second token covers every host in the list, so a slow first attempt
                    // leaves less time for the next.
                    var verification = await ServiceVerifier.VerifyAsync(
                        ip, port, null, provider.GetRequiredService<IAirgapPolicy>(), cts.Token, logger);
                    if (verification.Banner != null)
                    {
                        var banner = verification.Banner.Trim();
                        // Long banners are cut to 60 characters plus "..." to keep the outcome
                        // line short.
                        if (banner.Length > 60)
                            banner = banner.Substring(0, 60) + "...";
                        return Pass($"host={ip}:{port}, banner=\"{banner}\", status={verification.Status}");
                    }
                    // TLS details count only when no banner came back. A reply with neither moves
                    // on to the next host.
                    if (verification.Tls != null)
                        return Pass($"host={ip}:{port}, tls={verification.Tls.Subject}, status={verification.Status}");
                }
                catch
                {
                    // Host not reachable: try the next one.
                }
            }

            // Reached when no host gave a banner or TLS details, including when every attempt
            // threw.
            return Skip($"no SSH banner — SSH not reachable on {string.Join(", ", hosts.Select(h => $"{h.Ip}:{h.Port}"))}");
        }
        catch (Exception ex)
        {
            return Fail("Banner grab failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Four-stream TCP upload over loopback against an in-process server. It passes on any
    /// completed run and reports throughput without checking it against a threshold.
    /// </summary>
    private static async Task<PhaseOutcome> TestIperf4Stream(IServiceProvider provider, IDnsResolver productDns)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(),
                PlatformTcpRetransmitReader.ForCurrentPlatform);
            using var serverCts = new CancellationTokenSource();
            var (_, testPort) = StartIperfServerOnProvenPort(server, serverCts.Token);
            // The 500 ms pause gives the server time to start listening before the client
            // connects.
            await Task.Delay(500);

            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(),
                PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1", Port = testPort,
                Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Upload,
                DurationSeconds = 2, Streams = 4
            };

            using var clientCts = new CancellationTokenSource(IPerfClientHangGuard);
            int intervalCount = 0;
            // The interval callback may run on other threads, so the counter is bumped with
            // Interlocked.
            client.IntervalReported += (_, _) => Interlocked.Increment(ref intervalCount);
            var summary = await client.RunAsync(config, clientCts.Token);
            serverCts.Cancel();

            // Average bits per second divided by 1e6 gives Mbps. For example, 2.5e9 bit/s prints
            // as "2500 Mbps".
            return Pass($"Throughput={summary.AverageBitsPerSecond / 1e6:F0} Mbps, " +
                        $"Bytes={summary.TotalBytes}, Duration={summary.DurationSeconds:F1}s, " +
                        $"Streams=4, Intervals={intervalCount}");
        }
        catch (Exception ex)
        {
            return Fail("iPerf 4-stream failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // A single UDP stream never exercises the one-receiver-per-source path,
    // so two streams are sent and the server's received bytes are checked.
    private static async Task<PhaseOutcome> TestIperfUdp2Stream(IServiceProvider provider, IDnsResolver productDns)
    {
        // Bandwidth and duration are fixed so that the pacing bound computed below is the same on
        // every run.
        const int streams = 2;
        const int durationSeconds = 2;
        const long bandwidthBitsPerSec = 4_000_000L;

        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(),
                PlatformTcpRetransmitReader.ForCurrentPlatform);
            using var serverCts = new CancellationTokenSource();

            // Server errors can be raised from concurrent client handlers, so the list is locked
            // both when adding and when reading.
            var serverErrors = new List<string>();
            server.ClientError += (_, error) =>
            {
                lock (serverErrors)
                    serverErrors.Add(error);
            };
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            // the server thread that raises TestCompleted.
            var serverSummaryReady = new TaskCompletionSource<IPerfSummary>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            server.TestCompleted += (_, s) => serverSummaryReady.TrySetResult(s);

            var (_, testPort) = StartIperfServerOnProvenPort(server, serverCts.Token);
            await Task.Delay(500);

            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(),
                PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1", Port = testPort,
                Protocol = IPerfProtocol.Udp, Direction = IPerfDirection.Upload,
                DurationSeconds = durationSeconds, Streams = streams,
                BandwidthBitsPerSec = bandwidthBitsPerSec
            };

            using var clientCts = new CancellationTokenSource(IPerfClientHangGuard);
            var summary = await client.RunAsync(config, clientCts.Token);
            // Waits at most 5 s for the server's own summary. A timeout throws and ends up as a
            // Fail in the catch below.
            var serverSummary = await serverSummaryReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
            serverCts.Cancel();

            lock (serverErrors)
            {
                // Server-side errors are checked before any byte counts, so they are reported in
                // place of a misleading count mismatch.
                if (serverErrors.Count > 0)
                    return Fail("UDP 2-STREAM: server-side error: " + serverErrors[0]);
            }
            if (summary.UploadBytes == 0)
                return Fail("UDP 2-STREAM: client reports 0 upload bytes");
            // In an upload-only run any download bytes mean the client and server traffic
            // directions got mixed up.
            if (summary.DownloadBytes != 0)
                return Fail("UDP 2-STREAM: upload-only test moved download bytes — role leak");
            if (serverSummary.UploadBytes == 0)
                return Fail("UDP 2-STREAM: server received 0 upload bytes");
            // With two equal streams, dropping one leaves the server with about half the bytes.
            // For example, 1,000,000 sent and 500,000 received fails, while 500,001 received
            // passes.
            if (serverSummary.UploadBytes <= summary.UploadBytes / 2)
                return Fail($"UDP 2-STREAM (#399): server received {serverSummary.UploadBytes} of {summary.UploadBytes} " +
                            "sent bytes (≤ half) — stream 2 is being dropped by a single-remote receive path");

            // The bound doubles the policy's paced-byte estimate for these settings, leaving
            // headroom. The message divides 4,000,000 by 1,000,000 to print "2×4 Mbps".
            long maxExpectedBytes = 2L * IPerfBandwidthPolicy.MaxExpectedPacedBytes(
                bandwidthBitsPerSec, streams, durationSeconds);
            if (summary.UploadBytes > maxExpectedBytes)
                return Fail($"UDP 2-STREAM: client sent {summary.UploadBytes} bytes, above the derived {maxExpectedBytes}-byte bound for {streams}×{bandwidthBitsPerSec / 1_000_000} Mbps — per-stream pacing regression");

            // UploadUdp is expected to carry the server receiver's loss statistics. Its absence
            // fails even when all the byte counts looked right.
            if (summary.UploadUdp is null)
                return Fail("UDP 2-STREAM: summary.UploadUdp is null — the server's receiver stats were not adopted (#393)");

            return Pass($"up={summary.UploadBytes} bytes on {streams} streams (server received {serverSummary.UploadBytes}), " +
                        $"lost={summary.UploadUdp.LostPackets}/{summary.UploadUdp.TotalPackets}");
        }
        catch (Exception ex)
        {
            return Fail("iPerf UDP 2-stream failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A private address must never get a location. Only after that check does a missing public
    /// result lead to a Skip, worded by the airgap setting.
    /// </summary>
    private static async Task<PhaseOutcome> TestGeoIp(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var airgap = provider.GetRequiredService<IAirgapPolicy>();
            var geoIp = new GeoIpService(loggerFactory.CreateLogger<GeoIpService>(), airgap, null);

            using var cts = new CancellationTokenSource(10000);
            var publicResult = await geoIp.LookupAsync("8.8.8.8", cts.Token);
            var privateResult = await geoIp.LookupAsync("192.168.1.1", cts.Token);
            // This check comes before the public result is examined, so a located private address
            // fails even if the public lookup returned nothing.
            if (privateResult != null)
                return Fail($"192.168.1.1 was given a location ({privateResult.Country}/{privateResult.City}) " +
                            "— RFC 1918 space must never be looked up or located");

            var details = new List<string> { "192.168.1.1=null(correct)" };
            if (publicResult == null)
                return Skip("192.168.1.1 correctly returned null, but 8.8.8.8 also resolved to no location — " +
                            (airgap.AllowExternalEnrichment
                                ? "ip-api.com is unreachable and the embedded database returned nothing"
                                : "airgap is on, so only the embedded database was consulted and it returned nothing") +
                            ", leaving the public-address path unverified");

            // The public-address detail is inserted at the front so it leads the outcome text.
            details.Insert(0, $"8.8.8.8={publicResult.Country}({publicResult.CountryCode}),city={publicResult.City}," +
                              $"lat={publicResult.Latitude:F1},lon={publicResult.Longitude:F1}");
            return Pass(string.Join(", ", details) +
                        (airgap.AllowExternalEnrichment ? "" : " [airgap: embedded database only]"));
        }
        catch (Exception ex)
        {
            return Fail("GeoIP failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A v2c "public" probe of loopback first detects whether an agent is running at all. Only then
    /// are v3 authPriv credentials (SHA auth, AES privacy) tried, followed by a walk.
    /// </summary>
    private static async Task<PhaseOutcome> TestSnmpV3(IServiceProvider provider, IDnsResolver productDns)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var mibs = provider.GetRequiredService<MibDictionary>();
            var engine = new SnmpEngine(loggerFactory.CreateLogger<SnmpEngine>(), mibs,
                provider.GetRequiredService<ISnmpTransport>(), productDns);

            var v2cCredentials = new SnmpCredentials { Version = SnmpVersion.V2c, Community = "public" };
            SnmpDiscoveryResult? v2cProbe = null;
            try
            {
                // The presence probe gets a short 1500 ms timeout. Any exception from it is
                // swallowed and handled the same as no reply.
                v2cProbe = await engine.ProbeHostAsync(IPAddress.Loopback, v2cCredentials, 161, 1500, default);
            }
            catch
            {
                // Treated below as no local agent.
            }
            if (v2cProbe is null || !v2cProbe.IsResponsive)
                return Skip("no local snmpd");

            var v3Creds = new SnmpCredentials
            {
                Version = SnmpVersion.V3,
                UserName = SnmpV3UserName,
                AuthProtocol = SnmpAuthProtocol.Sha,
                AuthPassword = SnmpV3AuthPassword,
                PrivProtocol = SnmpPrivProtocol.Aes,
                PrivPassword = SnmpV3PrivPassword
            };
            var v3Probe = await engine.ProbeHostAsync(IPAddress.Loopback, v3Creds, 161, 3000, default);
            // A non-null outcome from ClassifyV3Probe ends the phase. Null means the v3 probe is
            // good enough to go on to the walk. The v2c sysName is passed in for comparison.
            if (ClassifyV3Probe(v3Probe, v2cProbe.SysName, 3000) is { } outcome)
                return outcome;

            // Walks the MIB-2 system subtree over v3, so a single successful GET is not enough on
            // its own.
            var walk = await engine.WalkAsync("127.0.0.1", "1.3.6.1.2.1.1", v3Creds, 161, 3000, 25, null, default);
            // The walk's status, reason and partial OID count are reported so an authenticated but
            // incomplete walk can be told apart from no answer.
            if (!walk.IsComplete)
                return Fail($"v3 probe answered but the v3 walk did not complete: {walk.Status} " +
                            $"({walk.Reason ?? "no answer"}) after {walk.Results.Count} OIDs");

            return Pass($"v3 authPriv OK: sysName={v3Probe.SysName}, vendor={v3Probe.Vendor}, " +
                        $"uptime={v3Probe.UptimeDisplay}, sysGroupOids={walk.Results.Count}");
        }
        catch (Exception ex)
        {
            return Fail("SNMP v3 failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the single-target scheduler for at least two cycles, raises MaxHops and shortens the
    /// interval through UpdateConfig, then checks that later cycles reach deeper than the old
    /// ceiling.
    /// </summary>
    private static async Task<PhaseOutcome> TestHotSwapConfig(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var traceEngine = provider.GetRequiredService<ITracerouteEngine>();
            var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();
            // The helper returns either an ICMP executor or a ready-made outcome explaining why
            // none could be created.
            var (executor, unavailable) = await TryCreateIcmpExecutorAsync(executorFactory, SelfTestHost);
            if (executor is null)
                return unavailable;

            // CI runs get their own hop limit and probe timeout. Locally the starting ceiling is 3
            // hops with a 2-second timeout.
            var config = new ProbeSessionConfig
            {
                Target = SelfTestHost, ResolvedIp = SelfTestHost,
                MaxHops = IsCI ? CIMaxHops : 3,
                Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(2),
                Interval = TimeSpan.FromSeconds(1)
            };
            var scheduler = new SingleTargetScheduler(traceEngine, executor, config,
                loggerFactory.CreateLogger("SelfTest.HotSwap"), PlatformTimerResolution.ForCurrentPlatform);

            int cyclesBeforeSwap = 0;
            int cyclesAfterSwap = 0;
            int maxHopsBefore = 0;
            int maxHopsAfter = 0;
            bool swapped = false;
            bool reachedBefore = false;
            // The handler files each cycle under before or after using the swapped flag. A cycle
            // finishing between UpdateConfig and the flag being set is still counted as before.
            scheduler.TracerouteCycleCompleted += (_, result) =>
            {
                if (!swapped)
                {
                    cyclesBeforeSwap++;
                    maxHopsBefore = Math.Max(maxHopsBefore, result.HopCount);
                    reachedBefore |= result.ReachedDestination;
                    return;
                }
                cyclesAfterSwap++;
                maxHopsAfter = Math.Max(maxHopsAfter, result.HopCount);
            };

            using var cts = new CancellationTokenSource(IsCI ? 8000 : 15000);
            // Start is not awaited. The loops below poll every 200 ms until two cycles are seen or
            // the 8 s (CI) or 15 s budget runs out.
            _ = scheduler.StartAsync(cts.Token);
            while (cyclesBeforeSwap < 2 && !cts.IsCancellationRequested)
                await Task.Delay(200);

            // The record copy keeps the target, timeout and resolved IP and changes only MaxHops
            // to 8 and Interval to 500 ms.
            var newConfig = config with { MaxHops = 8, Interval = TimeSpan.FromMilliseconds(500) };
            scheduler.UpdateConfig(newConfig);
            swapped = true;

            while (cyclesAfterSwap < 2 && !cts.IsCancellationRequested)
                await Task.Delay(200);
            // The scheduler is stopped before the counters are read, so no handler can change them
            // during the checks below.
            await scheduler.StopAsync();

            // Cycles missing on either side of the swap give no basis to judge the swap, so the
            // phase skips instead of failing.
            if (cyclesBeforeSwap < 2 || cyclesAfterSwap < 2)
                return Skip($"the scheduler ran {cyclesBeforeSwap} cycles before the swap and {cyclesAfterSwap} after within the budget — too few to tell a hot-swap from a slow " +
                            "machine, so the config change is unverified");

            // Worked example: locally the old ceiling is 3. If the destination answered at hop 2
            // before the swap, raising the ceiling cannot change anything and the next check
            // skips.
            int oldMaxHops = config.MaxHops;
            int newMaxHops = newConfig.MaxHops;
            // A path that ends inside the old ceiling reads the same under either ceiling, so the
            // raise cannot show there.
            if (reachedBefore && maxHopsBefore <= oldMaxHops)
                return Skip($"the path to {SelfTestHost} ends at hop {maxHopsBefore}, within the old MaxHops {oldMaxHops}, so " +
                            $"raising it to {newMaxHops} cannot show — needs a peer more than {oldMaxHops} hops away");
            // Example: old 3, new 8, deepest hop after the swap still 3 gives a Fail, while
            // reaching hop 5 passes.
            if (newMaxHops > oldMaxHops && maxHopsAfter <= oldMaxHops)
                return Fail($"MaxHops was hot-swapped from {oldMaxHops} to {newMaxHops} and the " +
                            $"deepest hop reached stayed at {maxHopsAfter} (was {maxHopsBefore}) — the old ceiling " +
                            "is still binding, so UpdateConfig did not reach the running scheduler");

            return Pass($"before: {cyclesBeforeSwap} cycles (maxHops={maxHopsBefore}), " +
                        $"after: {cyclesAfterSwap} cycles (maxHops={maxHopsAfter}), hotSwap applied");
        }
        catch (Exception ex)
        {
            return Fail("Hot-swap test failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike the other phases there is no catch, so exceptions from the store reach the caller.
    /// The finally block removes the scratch directory either way.
    /// </summary>
    private static async Task<PhaseOutcome> TestDashboardPreset(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        // A GUID-named directory under the temp path keeps this run apart from real presets and
        // from other runs.
        var tempDir = Path.Combine(Path.GetTempPath(), $"TelvoMex_preset_test_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        try
        {
            var store = new DashboardPresetStore(tempDir, loggerFactory.CreateLogger<DashboardPresetStore>());
            var targets = new List<TargetListEntry>
            {
                new TargetListEntry { Target = "8.8.8.8", Label = "Google DNS", Group = "DNS", Mode = "trace" },
                new TargetListEntry { Target = "1.1.1.1", Label = "Cloudflare", Group = "DNS", Mode = "ping" },
                new TargetListEntry { Target = "192.168.1.1", Label = "Gateway", Group = "LAN", Mode = "ping" }
            };

            // Save, list, load, delete and list run back to back. Only a null load fails; the
            // counts and the deleted flag are reported but not checked.
            store.SavePreset("Test Preset", targets, false);
            var list = store.ListPresets();
            var loaded = store.LoadPreset("Test Preset");
            var deleted = store.DeletePreset("Test Preset");
            var listAfter = store.ListPresets();
            // The store calls are synchronous, so this await only satisfies the async signature.
            await Task.CompletedTask;

            if (loaded is null)
                return Fail("LoadPreset returned null");

            return Pass($"saved=3 targets, list={list.Count} presets, loaded={loaded.Targets.Count} targets " +
                        $"(first={loaded.Targets.FirstOrDefault()?.Target}), deleted={deleted}, after={listAfter.Count}");
        }
        finally
        {
            try
            {
                // Deletes recursively, since the store may have written files into the directory.
                Directory.Delete(tempDir, true);
            }
            catch
            {
                // Best-effort removal of the scratch directory.
            }
        }
    }

    /// <summary>
    /// Searches the path MTU to the self-test host starting from a 1500-byte ceiling. Every verdict
    /// maps to Pass or Skip, so only an exception produces a Fail.
    /// </summary>
    private static async Task<PhaseOutcome> TestPathMtu(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var prober = new PathMtuProber(loggerFactory.CreateLogger("SelfTest.PathMtu"),
                provider.GetRequiredService<IPathMtuProbeSender>());
            // The setting's peer stands in for the default gateway, so no probe leaves this machine.
            var gw = SelfTestHost;

            // The budget allows 3 s per probe for the worst-case probe count plus two spare
            // probes. For example, a bound of 11 would give 3000 × 13 = 39,000 ms.
            using var cts = new CancellationTokenSource(
                3000 * (PathMtuSearchPolicy.ProbeCountUpperBound(1500) + 2));
            var result = await prober.DiscoverAsync(gw, 1500, null, cts.Token);

            // Bracketed proves an exact MTU and CeilingReached proves at least the ceiling, so
            // both pass. Unanswered, Unsupported and any other verdict skip with the prober's
            // detail.
            return result.Verdict switch
            {
                PathMtuVerdict.Bracketed =>
                    Pass($"gateway={gw}, MTU={result.ProvenMtu} bytes (refused at {result.SmallestTooBig})"),
                PathMtuVerdict.CeilingReached =>
                    Pass($"gateway={gw}, MTU>={result.ProvenMtu} bytes (reached the {result.Ceiling}-byte ceiling)"),
                PathMtuVerdict.Unanswered =>
                    Skip($"gateway={gw}: {result.UnansweredSize}-byte probe unanswered after retry; floor {result.ProvenMtu} — MTU unknown"),
                PathMtuVerdict.Unsupported =>
                    Skip($"gateway={gw}: sized DF probes unsupported here ({result.Detail})"),
                _ => Skip($"gateway={gw}: {result.Verdict} ({result.Detail})")
            };
        }
        catch (Exception ex)
        {
            return Fail("PathMTU failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
