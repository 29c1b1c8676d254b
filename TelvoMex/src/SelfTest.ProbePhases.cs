/*
 * Runs the probing, throughput and SNMP self-test phases and turns each into a pass, fail or skip
 * outcome. Each phase gets its services from the provider, builds or requests the component under
 * test, exercises it once against loopback, the default gateway, the configured peer host or a
 * destination expected not to answer, and checks the results against what the host can actually
 * do. The ICMP phases share the executor factory, the raw-socket check and the factory's
 * raw-traceroute verdict, so a wrong executor choice shows up as a conflict between those three.
 */
using System.Diagnostics;
using System.Net;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    static async Task<PhaseOutcome> RunProbeTest(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("SelfTest");

        // A threshold of 3 means exactly three timeouts in a row should be enough to trigger a
        // direct probe.
        var tracker = new DirectProbeTracker(logger, 3);

        tracker.RecordResult(1, "10.0.0.1", false);
        tracker.RecordResult(1, null, true);
        tracker.RecordResult(1, null, true);
        tracker.RecordResult(1, null, true);

        // Every call runs before any check, so a wrong value from an early call does not stop the
        // later calls from being made.
        var shouldProbe = tracker.ShouldDirectProbe(1);
        var knownIp = tracker.GetKnownIp(1);

        // The values 15.5 and true are read back below and must come out unchanged, so this checks
        // the stored result rather than any real probe.
        tracker.MarkDirectProbed(1, true, 15.5);
        var (attempted, succeeded, rtt) = tracker.GetDirectProbeResult(1);

        // Lets the method keep its async Task signature even though no other await runs in it.
        await Task.CompletedTask;

        if (!shouldProbe)
            return Fail("ShouldDirectProbe(1) returned false after 3 consecutive timeouts against a threshold of 3 — the timeout streak is not being counted");
        if (knownIp != "10.0.0.1")
            return Fail($"GetKnownIp(1) returned '{knownIp ?? "null"}' — the responder recorded before the timeout streak must survive it, or a direct probe has nowhere to go");
        if (!attempted || !succeeded || rtt != 15.5)
            return Fail($"MarkDirectProbed(1, true, 15.5) round-tripped as attempted={attempted}, succeeded={succeeded}, rtt={rtt} — the recorded direct-probe result is not being kept");

        return Pass(
            $"ShouldProbe={shouldProbe} (expected true), KnownIp={knownIp}, " +
            $"DirectProbe: attempted={attempted}, succeeded={succeeded}, rtt={rtt}ms");
    }

    static async Task<PhaseOutcome> RunIPerfTest(IServiceProvider provider, TelvoMex.Core.Dns.IDnsResolver productDns)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var serverLogger = loggerFactory.CreateLogger<IPerfServer>();
            var clientLogger = loggerFactory.CreateLogger<IPerfClient>();

            var server = new IPerfServer(
                serverLogger,
                TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform);
            using var serverCts = new CancellationTokenSource();
            // The server runs in the background under serverCts's token, and the client is pointed
            // at the port this call returns.
            var (_, testPort) = StartIperfServerOnProvenPort(server, serverCts.Token);

            // The half-second wait comes before the client connects to the server just started.
            await Task.Delay(500);

            var client = new IPerfClient(
                clientLogger,
                TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1",
                Port = testPort,
                Protocol = IPerfProtocol.Tcp,
                Direction = IPerfDirection.Upload,
                DurationSeconds = 2,
                Streams = 1
            };

            // CancellationTokenSource cancels itself after IPerfClientHangGuard, so a client that
            // never finishes ends with an exception here and is reported through the catch below.
            using var clientCts = new CancellationTokenSource(IPerfClientHangGuard);
            var result = await client.RunAsync(config, clientCts.Token);

            // Cancelling the server's token after the run ends the loopback server before the
            // results are checked.
            serverCts.Cancel();

            // Zero upload bytes means no data reached the server, even if RunAsync returned
            // normally.
            if (result.UploadBytes == 0)
                return Fail("TCP upload moved 0 bytes — the client 'succeeded' without a participating server");

            // The config asks for upload only, so any download bytes mean the two roles were
            // mixed.
            if (result.DownloadBytes != 0)
                return Fail($"upload-only test moved {result.DownloadBytes} download bytes — role leak");

            // For example, AverageBitsPerSecond of 940,000,000 gives 940.0, printed with F0 as
            // "940 Mbps".
            var mbps = result.AverageBitsPerSecond / 1_000_000.0;
            return Pass($"Throughput={mbps:F0} Mbps, Bytes={result.TotalBytes}, Duration={result.DurationSeconds:F1}s");
        }
        catch (Exception ex)
        {
            // Any exception, including the hang-guard cancellation, becomes a failure that carries
            // the exception type and message.
            return Fail($"iPerf loopback failed (may need firewall exception): {ex.GetType().Name}: {ex.Message}");
        }
    }

    static async Task<PhaseOutcome> RunSnmpFullTest(IServiceProvider provider)
    {
        var mibs = provider.GetRequiredService<MibDictionary>();

        // Verify MIB dictionary resolves builtin OIDs
        var sysDescr = mibs.Resolve("1.3.6.1.2.1.1.1.0");
        // Each resolved name goes straight into the pass message, so a wrong resolution has to be
        // spotted by reading the output.
        var sysName = mibs.Resolve("1.3.6.1.2.1.1.5.0");
        var ifPhysAddr = mibs.Resolve("1.3.6.1.2.1.2.2.1.6");

        // Keeps the async signature with no real await in the method.
        await Task.CompletedTask;
        return Pass($"sysDescr='{sysDescr}', sysName='{sysName}', ifPhysAddress='{ifPhysAddr}'");
    }

    static async Task<PhaseOutcome> RunSnmpProbeTest(IServiceProvider provider, TelvoMex.Core.Dns.IDnsResolver productDns)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var mibs = provider.GetRequiredService<MibDictionary>();
            var engine = new SnmpEngine(
                loggerFactory.CreateLogger<SnmpEngine>(),
                mibs,
                provider.GetRequiredService<ISnmpTransport>(), productDns);

            // These V2c credentials are used for the probe and for both walks below.
            var creds = new SnmpCredentials { Version = SnmpVersion.V2c, Community = "public" };
            // Loopback is tried first, and the default gateway is added only when the platform
            // reports one.
            var targets = new List<string> { "127.0.0.1" };
            var network = provider.GetRequiredService<IPlatformNetwork>();
            var gateway = await network.GetDefaultGatewayAsync();

            if (gateway is not null) targets.Add(gateway);

            string? respondingHost = null;
            SnmpDiscoveryResult? probeResult = null;

            // The first target that answers wins, and the loop stops there.
            foreach (var target in targets)
            {
                try
                {
                    // IPAddress.Parse throws on text that is not an address literal, and that
                    // throw is swallowed like any probe failure, so the loop just moves to the
                    // next target.
                    probeResult = await engine.ProbeHostAsync(IPAddress.Parse(target), creds);
                    if (probeResult.IsResponsive)
                    {
                        respondingHost = target;
                        break;
                    }
                }
                catch { }
            }

            // probeResult may hold an unresponsive result from the last target, so only
            // respondingHost shows that a host actually answered.
            if (respondingHost is null || probeResult is null)
                return Skip($"no SNMP-responsive host (tried: {string.Join(", ", targets)}) — install snmpd for full coverage");

            var walkResults = await engine.WalkAsync(
                respondingHost,
                "1.3.6.1.2.1.1", // system group
                creds);

            var ifDescrResults = await engine.WalkAsync(
                respondingHost,
                "1.3.6.1.2.1.2.2.1.2",  // ifDescr column
                creds);

            // Both walks must complete; the message reports each walk's status and uses "no
            // answer" when it has no reason.
            if (!walkResults.IsComplete || !ifDescrResults.IsComplete)
                return Fail($"{respondingHost} answered the probe but a walk did not complete: " +
                    $"sysGroup={walkResults.Status} ({walkResults.Reason ?? "no answer"}), " +
                    $"ifDescr={ifDescrResults.Status} ({ifDescrResults.Reason ?? "no answer"})");

            return Pass($"host={respondingHost}, sysName={probeResult.SysName}, " +
                        $"uptime={probeResult.UptimeDisplay}, vendor={probeResult.Vendor}, " +
                        $"sysGroup={walkResults.Results.Count} OIDs, ifDescr={ifDescrResults.Results.Count} interfaces");
        }
        catch (Exception ex)
        {
            return Fail($"SNMP test failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Drives the shared measurement against the platform's raw socket and
    /// reports the verdict.
    ///
    /// The value — whether an ICMP Time Exceeded generated on this host
    /// reaches a process holding a raw ICMP socket — is read from this host
    /// and from nothing else. On a host where the value is false the product
    /// selects the platform's own ICMP path; the phase then passes.
    ///
    /// The phase skips when the machine offers <em>no</em> raw ICMP socket or
    /// when the measurement cannot decide.
    ///
    /// The probe goes to <see cref="SelfTestHost"/>, never the default gateway, so
    /// it tests the path to that peer rather than the LAN.
    /// </summary>
    static async Task<PhaseOutcome> RunRawIcmpTracerouteCapabilityTest(IServiceProvider provider)
    {
        // Without a raw ICMP socket there is nothing to measure, so the phase skips before any
        // service is resolved.
        if (!RawIcmpSocketOpens())
        {
            return Skip(
                "no raw ICMP socket opens here, so there is no socket to measure — " +
                "run as root or grant CAP_NET_RAW via setcap");
        }

        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("SelfTest.RawIcmpTracerouteCapability");

        // The fallback is the Windows echo-API executor on Windows; elsewhere it is the datagram
        // ICMP executor when that is available, and null when it is not.
        var fallbackExecutor = System.OperatingSystem.IsWindows()
            ? (IProbeExecutor)new IcmpProbeExecutor(
                loggerFactory.CreateLogger<IcmpProbeExecutor>(),
                TelvoMex.Platform.Net.PlatformIcmpEchoApi.ForCurrentPlatform)
            : (DgramIcmpProbeExecutor.IsAvailable()
                ? new DgramIcmpProbeExecutor(
                    loggerFactory.CreateLogger<DgramIcmpProbeExecutor>())
                : null);

        var verdict = await RawIcmpTracerouteVerdict.Probe.MeasureAsync(
            SystemRawSocketFactory.Instance,
            fallbackExecutor,
            SelfTestHost,
            RawIcmpTracerouteVerdict.Probe.DefaultWindow,
            logger);

        // Evidence is null when the measurement stopped before deciding, so the counters fall back
        // to a fixed note.
        var counters = verdict.Evidence?.Counters
            ?? "(no counters — the measurement did not run to a decision)";

        // Unmeasured: the target was refused or is not IPv4 (SelfTestHost may name either).
        if (verdict.Outcome is RawIcmpTracerouteOutcome.Inconclusive or RawIcmpTracerouteOutcome.Unmeasured)
        {
            return Skip($"the measurement could not decide: {verdict.Summary}");
        }

        if (verdict.Outcome == RawIcmpTracerouteOutcome.Unusable)
        {
            // A measured refusal: the product uses the operating system's own
            // ICMP path on this host.
            return Pass(
                $"MEASURED REFUSAL — this machine does not deliver ICMP Time Exceeded to a " +
                $"raw socket, so TelvoMex uses the operating system's own ICMP path here " +
                $"(#889). {counters}");
        }

        // Only the Usable outcome reaches this line, because the branches above handle every other
        // outcome.
        return Pass($"raw-socket traceroute is usable on this machine: {counters}");
    }

    /// <summary>
    /// Checks the factory's ICMP executor choice against whether a raw ICMP
    /// socket opens here and against the measured raw-traceroute verdict.
    /// </summary>
    static async Task<PhaseOutcome> RunDgramIcmpProbePreconditionsTest(IServiceProvider provider, IPlatformElevation elevation)
    {
        var factory = provider.GetRequiredService<IProbeExecutorFactory>();

        // Checked up front so that a refusal from the factory can be judged against it.
        var rawSocketOpens = RawIcmpSocketOpens();

        IProbeExecutor executor;
        try
        {
            executor = await factory.CreateAsync(ProbeMode.Icmp, SelfTestHost);
        }
        catch (ProbeExecutorUnavailableException ex)
        {
            // On Windows or with a working raw socket, ICMP is possible, so a refusal here is a
            // failure.
            if (System.OperatingSystem.IsWindows() || rawSocketOpens)
            {
                return Fail(
                    $"the factory refused ICMP on a host that can send it " +
                    $"(windows={System.OperatingSystem.IsWindows()}, rawSocket={rawSocketOpens}) — " +
                    $"an over-broad refusal: {ex.Message}");
            }

            // A Mac whose datagram ICMP socket opens also has a way to send ICMP, so a refusal
            // there is a failure too.
            if (System.OperatingSystem.IsMacOS() && DgramIcmpProbeExecutor.IsAvailable())
            {
                return Fail(
                    $"the factory refused ICMP on a Mac whose datagram ICMP socket opens: {ex.Message}");
            }

            // Only a host with none of those ICMP paths can pass when the factory refuses.
            return Pass(
                $"refused, correctly — no raw ICMP socket and no datagram fallback on this host: {ex.Message}");
        }

        var executorType = executor.GetType().Name;
        // The executor counts as raw only if its type name contains "Raw", and both the probe
        // below and the verdict checks depend on this.
        var isRaw = executorType.Contains("Raw");

        string probeResult = "skipped";
        // Only a raw executor sends a live probe; any other executor leaves the result as
        // "skipped".
        if (isRaw)
        {
            try
            {
                // The setting's peer stands in for the default gateway, so no probe leaves this machine.
                var gw = SelfTestHost;
                if (gw != null)
                {
                    var config = new ProbeSessionConfig
                    {
                        Target = gw,
                        ResolvedIp = gw,
                        MaxHops = 2,
                        Timeout = TimeSpan.FromSeconds(2),
                        Interval = TimeSpan.FromSeconds(1),
                    };
                    // A single probe sent to the peer with argument 1; timeouts and exceptions
                    // only change the reported text and never the verdict.
                    var result = await executor.SendProbeAsync(gw, 1, config);
                    probeResult = result.IsTimeout
                        ? $"timeout (gateway {gw} may filter ICMP)"
                        : $"RTT={result.RttMs:F1}ms from {result.ResponderIp}";
                }
                else
                {
                    probeResult = "no gateway found";
                }
            }
            catch (Exception ex)
            {
                probeResult = $"error: {ex.Message}";
            }
        }

        await Task.CompletedTask;

        // The factory's stored verdict is compared with the executor it actually chose, in both
        // directions.
        var verdict = factory.RawTracerouteVerdict;

        if (verdict.Outcome == RawIcmpTracerouteOutcome.Usable && !isRaw)
        {
            return Fail(
                $"a raw ICMP socket on this host was measured to receive ICMP Time Exceeded " +
                $"and the factory still chose {executorType} — the selection rule " +
                $"and the measurement disagree");
        }

        if (verdict.Outcome == RawIcmpTracerouteOutcome.Unusable && isRaw)
        {
            return Fail(
                $"a raw ICMP socket on this host was measured NOT to receive ICMP Time Exceeded " +
                $"and the factory chose {executorType} anyway — this is #889: " +
                $"every intermediate hop would be reported silent from zero received packets");
        }

        // The phase passes when the verdict and the choice agree, and whenever the verdict is
        // neither Usable nor Unusable, whichever executor was chosen.
        return Pass(
            $"executor={executorType}, elevated={elevation.IsElevated}, rawSocket={rawSocketOpens}, " +
            $"rawTracerouteVerdict={verdict.Outcome}, probe={probeResult}");
    }

    /// <summary>
    /// Probes a destination that cannot answer (a TEST-NET-2 address,
    /// RFC 5737) and asserts that a run where nothing answered returned only
    /// after roughly the executor's per-probe timeout elapsed.
    /// </summary>
    static async Task<PhaseOutcome> RunProbeExecutionEvidenceFabricationTest(IServiceProvider provider)
    {
        var factory = provider.GetRequiredService<IProbeExecutorFactory>();
        // With no silent host configured, there is no destination that is sure not to answer, so
        // the phase skips.
        if (SelfTestSilentHost is not { } silentHost) return Skip(SilentHostUnsetReason);

        var rawSocketOpens = RawIcmpSocketOpens();

        IProbeExecutor executor;
        try
        {
            // The executor is created for SelfTestHost, not the silent host, so executor choice
            // matches the other ICMP phases.
            executor = await factory.CreateAsync(ProbeMode.Icmp, SelfTestHost);
        }
        catch (ProbeExecutorUnavailableException ex)
        {
            if (System.OperatingSystem.IsWindows() || rawSocketOpens)
            {
                return Fail(
                    $"the factory refused ICMP on a host that can send it " +
                    $"(windows={System.OperatingSystem.IsWindows()}, rawSocket={rawSocketOpens}) — " +
                    $"an over-broad refusal: {ex.Message}");
            }

            // Unlike the preconditions phase, a refusal on a host with no ICMP path is a skip
            // here, since there is no executor to time.
            return Skip($"ICMP probing refused on this host — {ex.Message}");
        }

        var config = new ProbeSessionConfig
        {
            Target = silentHost,
            ResolvedIp = silentHost,
            MaxHops = 1,
            Timeout = FabricationProbeTimeout,
            Interval = TimeSpan.FromSeconds(1),
        };

        // Three probes, each given the full budget, so a genuine no-reply
        // probe costs its timeout.
        var elapsedMs = new List<long>();
        var anyAnswered = false;
        // Each probe is timed on its own, so one fast return can be told apart from a probe that
        // really waited.
        for (var probe = 0; probe < 3; probe++)
        {
            var sw = Stopwatch.StartNew();
            var result = await executor.SendProbeAsync(silentHost, 1, config);
            sw.Stop();
            elapsedMs.Add(sw.ElapsedMilliseconds);

            if (!result.IsTimeout)
            {
                // A router actually answered a non-routable destination.
                anyAnswered = true;
            }
        }

        // Only the slowest of the three has to reach the floor. For example, a 2000 ms timeout
        // with a 0.5 fraction gives a 1000 ms floor, and times of 3/2/4 ms with no answer fail.
        var slowest = elapsedMs.Max();
        var floorMs = FabricationProbeTimeout.TotalMilliseconds * FabricationFloorFraction;

        // Once any probe is answered, timing is no longer checked and the phase passes.
        if (!anyAnswered && slowest < floorMs)
        {
            return Fail(
                $"{executor.GetType().Name} reported 3 timeouts in " +
                $"{string.Join("/", elapsedMs)} ms against {FabricationProbeTimeout.TotalMilliseconds:F0} ms — " +
                "no probe was sent; a timeout costs its timeout");
        }

        return Pass($"executor={executor.GetType().Name}, probes={string.Join("/", elapsedMs)} ms against {FabricationProbeTimeout.TotalMilliseconds:F0} ms, answered={anyAnswered}");
    }

    /// <summary>
    /// The product's own <see cref="ITracerouteEngine"/> driven through the
    /// factory's raw-socket executor. Skips when the factory does not choose a
    /// raw-socket executor or when no router answers.
    /// </summary>
    static async Task<PhaseOutcome> RunRawSocketTracerouteSelfTest(IServiceProvider provider)
    {
        var factory = provider.GetRequiredService<IProbeExecutorFactory>();

        // When the factory refuses ICMP, the helper's returned outcome is passed on unchanged.
        var (executor, refusal) = await TryCreateIcmpExecutorAsync(factory, SelfTestHost);
        if (executor is null)
            return refusal;

        var executorType = executor.GetType().Name;
        // The engine is only checked through a raw executor; any other choice skips with the
        // factory's reason.
        if (!executorType.Contains("Raw"))
            return Skip(DescribeWhyNotRaw(factory));

        var engine = provider.GetRequiredService<ITracerouteEngine>();
        // CI runs use their own hop and timeout limits; other runs allow 10 hops at 3 seconds
        // each.
        var config = new ProbeSessionConfig
        {
            Target = SelfTestHost,
            ResolvedIp = SelfTestHost,
            MaxHops = IsCI ? CIMaxHops : 10,
            Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
            Interval = TimeSpan.FromSeconds(1),
        };
        var result = await engine.RunAsync(config, executor);
        var hops = result.Hops.Where(h => h.ResponderIp != null).ToList();
        var path = string.Join(" → ", hops.Select(h => h.ResponderIp));

        // No responding hop is treated as a network that cannot show the path, not as an engine
        // fault, so the phase skips.
        if (hops.Count == 0)
        {
            return Skip(
                $"{result.HopCount} hops probed through the raw-socket executor and no router " +
                "answered — raw-socket traceroute cannot be validated on a network that returns no ICMP TTL-exceeded");
        }

        return Pass($"{result.HopCount} hops, {hops.Count} responding, reached={result.ReachedDestination}, path=[{path}]");
    }

    static async Task<PhaseOutcome> RunUdpProbeTest(IServiceProvider provider)
    {
        var factory = provider.GetRequiredService<IProbeExecutorFactory>();
        IProbeExecutor executor;
        try
        {
            // This creation sits outside the second try, so only InvalidOperationException is
            // turned into a skip, and any other exception escapes the phase.
            executor = await factory.CreateAsync(ProbeMode.Udp, SelfTestHost);
        }
        catch (InvalidOperationException ex)
        {
            return Skip(ex.Message);
        }

        try
        {
            var engine = provider.GetRequiredService<ITracerouteEngine>();
            // Mode is set to Udp here as well as on the factory, so the engine and the executor
            // both run in UDP mode.
            var config = new ProbeSessionConfig
            {
                Target = SelfTestHost,
                ResolvedIp = SelfTestHost,
                MaxHops = IsCI ? CIMaxHops : 10,
                Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
                Interval = TimeSpan.FromSeconds(1),
                Mode = ProbeMode.Udp,
            };
            var result = await engine.RunAsync(config, executor);

            // As in the raw-socket phase, only hops that answered are counted and joined into the
            // path.
            var hops = result.Hops.Where(h => h.ResponderIp != null).ToList();
            var path = string.Join(" → ", hops.Select(h => h.ResponderIp));

            if (hops.Count == 0)
            {
                return Skip(
                    $"{result.HopCount} hops probed but no router answered any UDP probe — " +
                    "UDP traceroute cannot be verified on a network that returns no ICMP TTL-exceeded " +
                    "(guaranteed on GitHub-hosted runners, whose egress filtering blocks it)");
            }

            return Pass($"{result.HopCount} hops, {hops.Count} responding, reached={result.ReachedDestination}, path=[{path}]");
        }
        catch (Exception ex)
        {
            // Any exception from the engine or from resolving it becomes a failure with its type
            // and message.
            return Fail($"UDP probe failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
