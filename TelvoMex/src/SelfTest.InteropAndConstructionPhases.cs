/*
 * Self-test phases that run the app against real external tools and build UI view models. The two
 * iperf3 phases check that iperf3 starts, bring up the app's own IPerfServer on a port from
 * StartIperfServerOnProvenPort, and run a real iperf3 UDP client against it on loopback. They then
 * parse the client's JSON report to judge packet counts, received bytes against a derived pacing
 * bound, and loss. The ECMP, nmap and path-stability phases drive probe engines from the service
 * provider toward SelfTestHost or loopback under bounded deadlines, while the construction phases
 * build view models and check a few fresh-state properties. Every method catches exceptions and
 * reports them as a PhaseOutcome.
 */
using System.Diagnostics;
using System.Text.Json;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Discovery;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Privacy;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    /// <summary>
    /// Forward UDP interop: the real client sends and our server receives. The packet and loss
    /// figures read here come from the results our server hands back to the client, so they test
    /// the server's receive accounting.
    /// </summary>
    private static async Task<PhaseOutcome> RunIperfUdpInteropTestAsync(IServiceProvider provider)
    {
        try
        {
            // Starting "iperf3 --version" only checks that the executable can be launched. Its
            // output is redirected and never read; only the start and the exit matter.
            using var verProc = Process.Start(new ProcessStartInfo("iperf3", "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // A null process is treated the same as a missing tool and skips the phase rather than
            // failing it.
            if (verProc is null)
                return Skip("iperf3 not found");
            await verProc.WaitForExitAsync();

            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            // Each phase builds its own server instance, and serverCts is the only way it is
            // stopped in the finally block below.
            var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
            using var serverCts = new CancellationTokenSource();
            // Port last proven answered, not a fixed one raced on the shared host.
            var (serverTask, port) = StartIperfServerOnProvenPort(server, serverCts.Token);

            // A fixed half-second pause before the client starts, so the client's connect does not
            // race the server's listener coming up.
            await Task.Delay(500);

            try
            {
                // Standard iperf3 flags: -u for UDP, -b 4000000 bits per second (4 Mbps), -t 2
                // seconds, and -J for a single JSON report on stdout, which is parsed below.
                var psi = new ProcessStartInfo("iperf3",
                    $"-c 127.0.0.1 -p {port} -u -b 4000000 -t 2 -J")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var clientProc = Process.Start(psi);
                if (clientProc is null)
                    return Fail("iperf3 client process did not start");

                // Both pipes are drained before waiting for exit. If the client filled an unread
                // pipe buffer, it would block on the write while this method waited for it to
                // exit.
                var clientStdoutTask = clientProc.StandardOutput.ReadToEndAsync();
                var clientStderrTask = clientProc.StandardError.ReadToEndAsync();

                // When IPerfClientHangGuard expires, WaitForExitAsync throws
                // OperationCanceledException, which is reported as a hang rather than a timeout of
                // the whole phase.
                using var clientDeadline = new CancellationTokenSource(IPerfClientHangGuard);
                try
                {
                    await clientProc.WaitForExitAsync(clientDeadline.Token);
                }
                catch (OperationCanceledException)
                {
                    // Kill can throw if the process exits between the timeout and this call, so
                    // that exception is swallowed.
                    try { clientProc.Kill(); } catch { /* already exited */ }
                    return Fail("UDP INTEROP: real iperf3 -u client HUNG against our server");
                }

                // The read tasks are awaited only after exit, so each holds the complete stream.
                var clientStdout = await clientStdoutTask;
                var clientStderr = await clientStderrTask;
                // Any nonzero exit fails with the client's own stderr, trimmed, as the reason.
                if (clientProc.ExitCode != 0)
                    return Fail($"UDP INTEROP: iperf3 -u exited {clientProc.ExitCode}: {clientStderr.Trim()}");

                // The counts gate on a nonzero floor so a parse miss
                // fails closed instead of passing as 0/0.

                using var doc = JsonDocument.Parse(clientStdout);
                // GetProperty throws if end, sum or either count is absent, and JsonDocument.Parse
                // throws on non-JSON output; both land in the final catch as a Fail.
                var end = doc.RootElement.GetProperty("end");
                var clientSum = end.GetProperty("sum");
                var lostPackets = clientSum.GetProperty("lost_packets").GetInt64();
                var totalPackets = clientSum.GetProperty("packets").GetInt64();

                // Hard sentinel for the pre-fix defect: the envelope's normal stream used to carry a
                // hardcoded "packets":0. The receiver count must be present, sane, and internally consistent.
                if (totalPackets == 0)
                    return Fail("UDP INTEROP (#393): real iperf3 reports 0 packets — our envelope is still sending the hardcoded packets:0 instead of the measured receiver count");
                // Zero loss is required here: for example, 3 lost of 1700 packets fails even
                // though that is under 1%.
                if (lostPackets != 0)
                    return Fail($"UDP INTEROP (#395): real iperf3 reports {lostPackets}/{totalPackets} lost on a lossless " +
                        "4 Mbps loopback run — the figure comes from OUR envelope, so this is phantom loss (the 0-based-expectation signature) or broken receive accounting");

                // The pass text names both figures so a run's log shows what the client actually
                // saw.
                return Pass($"UDP INTEROP OK: real iperf3 shows {totalPackets} packets, {lostPackets} lost " +
                    "(both figures from our server's envelope)");
            }
            finally
            {
                // The server is cancelled first, then given up to 5 seconds. A TimeoutException
                // from WaitAsync, or any server fault, is ignored so that it cannot replace the
                // outcome already returned.
                serverCts.Cancel();
                try { await serverTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { /* server shutdown is best effort */ }
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Launching a file that does not exist surfaces from Process.Start as Win32Exception;
            // this is mapped to Skip, not Fail.
            return Skip("iperf3 not installed");
        }
        catch (Exception ex) when (IsMissingExecutable(ex))
        {
            // Other exception shapes that IsMissingExecutable recognises also skip, so a missing
            // tool never fails the self-test.
            return Skip("iperf3 not installed");
        }
        catch (Exception ex)
        {
            // Everything else, including JSON parse and missing-property errors, fails with the
            // exception type and message.
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Reverse UDP against a real iperf3 client: the pacing
    /// bound and the client's own loss count.
    /// </summary>
    private static async Task<PhaseOutcome> RunIperfReverseUdpInteropTestAsync(IServiceProvider provider)
    {
        try
        {
            using var verProc = Process.Start(new ProcessStartInfo("iperf3", "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (verProc is null)
                return Skip("iperf3 not found");
            await verProc.WaitForExitAsync();

            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
            using var serverCts = new CancellationTokenSource();
            var (serverTask, port) = StartIperfServerOnProvenPort(server, serverCts.Token);

            await Task.Delay(500);

            try
            {
                // Rates are in bits per second: 4,000,000 is 4 Mbps. Unlike the forward test, this
                // one tolerates up to 2% loss.
                const long asked = 4_000_000; // well under every sane cap
                const int durationSeconds = 2;
                const double maxLossPercent = 2.0;
                // -R reverses the direction: our server transmits the UDP stream and the real
                // client receives and counts it.
                var psi = new ProcessStartInfo("iperf3",
                    $"-c 127.0.0.1 -p {port} -u -R -b {asked} -t {durationSeconds} -J")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var clientProc = Process.Start(psi);
                if (clientProc is null)
                    return Fail("iperf3 client process did not start");

                var clientStdoutTask = clientProc.StandardOutput.ReadToEndAsync();
                var clientStderrTask = clientProc.StandardError.ReadToEndAsync();

                // This phase uses its own fixed 120-second deadline, matching the number in its
                // hang message.
                using var clientDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(120));
                try
                {
                    await clientProc.WaitForExitAsync(clientDeadline.Token);
                }
                catch (OperationCanceledException)
                {
                    try { clientProc.Kill(); } catch { /* already exited */ }
                    return Fail("UDP -R INTEROP: real iperf3 -u -R client HUNG for 120s against our server");
                }

                var clientStdout = await clientStdoutTask;
                var clientStderr = await clientStderrTask;
                if (clientProc.ExitCode != 0)
                    return Fail($"UDP -R INTEROP: iperf3 -u -R exited {clientProc.ExitCode}: {clientStderr.Trim()}");

                using var reverseUdpJson = JsonDocument.Parse(clientStdout);
                var end = reverseUdpJson.RootElement.GetProperty("end");

                long received;
                // Prefers end.sum_received.bytes when present and positive, otherwise falls back
                // to end.sum.bytes. For example, if sum_received.bytes reads 0, the fallback is
                // used; if sum has no bytes field either, GetProperty throws and the phase fails.
                if (end.TryGetProperty("sum_received", out var sumReceived) && sumReceived.TryGetProperty("bytes", out var receivedBytes) && receivedBytes.GetInt64() > 0)
                    received = receivedBytes.GetInt64();
                else
                    received = end.GetProperty("sum").GetProperty("bytes").GetInt64();

                // Zero received bytes means the download produced nothing usable, so the later
                // pacing and loss checks would be meaningless.
                if (received == 0)
                    return Fail("UDP -R INTEROP: real iperf3 client received 0 bytes — the server's UDP download is dead");

                // This check fires only when sum_sent.packets exists and is zero or negative. An
                // absent field lets the run continue to the pacing check.
                if (end.TryGetProperty("sum_sent", out var sumSent) && sumSent.TryGetProperty("packets", out var sentPackets) && sentPackets.GetInt64() <= 0)
                    return Fail($"UDP -R INTEROP: the real iperf3 client's sender line reads {sentPackets.GetInt64()} " +
                        $"datagrams sent while it received {received} bytes — our results envelope carries no usable " +
                        "\"omitted_packets\", which a 3.21 client reads as every datagram omitted");

                // The pacing bound is DERIVED: the server must never transmit above the connection's
                // own negotiated rate over the run.
                var maxExpected = IPerfBandwidthPolicy.MaxExpectedPacedBytes(asked, durationSeconds, 2);
                // For scale, 4,000,000 bits per second over 2 seconds is 8,000,000 bits, or
                // 1,000,000 bytes. The comparison uses the policy's bound, not that raw product,
                // and the message reports 4,000,000 / 1,000,000 = 4 Mbps.
                if (received > maxExpected)
                    return Fail($"UDP -R INTEROP (#380): client received {received} bytes, above the derived {maxExpected}-byte bound " +
                        $"for a {asked / 1_000_000L} Mbps cap — the server is not pacing at the negotiated bandwidth (the pre-fix hardcoded 100 Mbps lands ~9x over)");

                // The CLIENT counts `end.sum.lost_packets`.
                // Lost on a lossless loopback is the smoking gun.
                var clientSumLoss = reverseUdpJson.RootElement.GetProperty("end").GetProperty("sum");
                // Loss is judged only when both counts are present and packets is positive, which
                // also keeps the division below from dividing by zero.
                if (clientSumLoss.TryGetProperty("lost_packets", out var lost) && clientSumLoss.TryGetProperty("packets", out var total) && total.GetInt64() > 0)
                {
                    var lostN = lost.GetInt64();
                    var totalN = total.GetInt64();
                    // Worked examples: 10 lost of 1000 gives 1.0% and passes; 30 of 1000 gives
                    // 3.0% and fails against the 2.0% limit.
                    var lossPct = lostN * 100.0 / totalN;
                    if (lossPct > maxLossPercent)
                        return Fail($"UDP -R INTEROP (#408): client reports {lostN}/{totalN} lost " +
                            $"({lossPct:F1}%) on lossless loopback — the server is sending datagrams smaller " +
                            $"than the negotiated len, so the client's blksize-driven reads fabricate loss " +
                            $"(the pre-fix 1460-byte floor lands at ~98%)");
                    return Pass($"UDP -R INTEROP OK (#380/#408): client asked {asked / 1_000_000L} Mbps reverse UDP and received {received} bytes " +
                        $"(≤ derived bound {maxExpected}), loss {lostN}/{totalN} ({lossPct:F1}% ≤ {maxLossPercent}%)");
                }

                // Reached when the client's JSON lacks the loss fields; the pacing result alone
                // decides the pass.
                return Pass($"UDP -R INTEROP OK (#380): client asked {asked / 1_000_000L} Mbps reverse UDP and received {received} bytes " +
                    $"(≤ derived bound {maxExpected}; this iperf3's JSON carries no end.sum loss fields, #408 check not applicable)");
            }
            finally
            {
                serverCts.Cancel();
                try { await serverTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { /* server shutdown is best effort */ }
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return Skip("iperf3 not installed");
        }
        catch (Exception ex) when (IsMissingExecutable(ex))
        {
            return Skip("iperf3 not installed");
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>ECMP enumeration toward <see cref="SelfTestHost"/> under a bounded deadline.</summary>
    private static async Task<PhaseOutcome> RunEcmpTestAsync(IServiceProvider provider)
    {
        // The executor is created outside the main try so that only its InvalidOperationException
        // becomes a Skip. Any other exception from CreateAsync is not caught by this method.
        var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();
        IProbeExecutor executor;
        try
        {
            executor = await executorFactory.CreateAsync(ProbeMode.Udp, SelfTestHost, CancellationToken.None);
        }
        catch (InvalidOperationException ex)
        {
            return Skip(ex.Message);
        }

        // CI runs use fewer flows and the CI hop and timeout limits, which also shrinks the budget
        // computed from them.
        var flowCount = IsCI ? 2 : 4;
        var config = new ProbeSessionConfig
        {
            Target = SelfTestHost,
            ResolvedIp = SelfTestHost,
            MaxHops = IsCI ? CIMaxHops : 8,
            Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
            Mode = ProbeMode.Udp,
        };
        // The budget is computed from this same flow count, hop limit and timeout, so changing the
        // config changes the deadline with it.
        var ecmpBudget = SequentialProbeBudget(flowCount, config.MaxHops, config.Timeout);
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var engine = provider.GetRequiredService<ITracerouteEngine>();
            var analyzer = new PathAnalyzer(null, null);
            var enumerator = new EcmpEnumerator(loggerFactory.CreateLogger<EcmpEnumerator>());
            // The token cancels after ecmpBudget. The OperationCanceledException it causes is
            // caught below and reported as a wedged enumerator.
            using var cts = new CancellationTokenSource(ecmpBudget);
            var result = await enumerator.EnumerateAsync(engine, executor, config, analyzer, flowCount, 40000, null, cts.Token);
            // The pass or fail decision for the enumeration result is left entirely to
            // ClassifyEcmpResult.
            return ClassifyEcmpResult(result);
        }
        catch (OperationCanceledException)
        {
            return Fail($"ECMP enumeration did not finish within its {ecmpBudget.TotalSeconds:F0}s bounded " +
                "deadline — the budget clears the all-timeouts worst case of its own config, so this is the enumerator wedging, not a slow network");
        }
        catch (Exception ex)
        {
            return Fail("ECMP failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Construction phases pass if the constructor returns. Any exception from it, or from
    /// resolving its services, becomes a Fail with the exception type.
    /// </summary>
    private static async Task<PhaseOutcome> RunMulticastConstructionTestAsync(IServiceProvider provider)
    {
        try
        {
            var vm = new MulticastViewModel(provider.GetRequiredService<ILoggerFactory>().CreateLogger<MulticastViewModel>());
            // Awaiting a completed task keeps the async signature shared by all phases; the method
            // still runs synchronously.
            await Task.CompletedTask;
            return Pass("created OK, type=" + vm.GetType().Name);
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static async Task<PhaseOutcome> RunCdpLldpConstructionTestAsync(IServiceProvider provider)
    {
        try
        {
            var vm = new CdpLldpViewModel(provider.GetRequiredService<ILoggerFactory>().CreateLogger<CdpLldpViewModel>());
            await Task.CompletedTask;
            // SequenceEqual is order-sensitive, so the dropdown must list the same families in the
            // same order as L2FrameFamilies.FilterOptions.
            var declaredFilters = L2FrameFamilies.FilterOptions;
            if (!vm.FilterOptions.SequenceEqual(declaredFilters))
                return Fail($"filter dropdown is [{string.Join(", ", vm.FilterOptions)}] but the family " +
                    $"declaration says [{string.Join(", ", declaredFilters)}]");
            // A new view model must not start out capturing.
            if (vm.IsCapturing)
                return Fail("a freshly constructed CdpLldpViewModel reported IsCapturing");
            return Pass($"created OK, type={vm.GetType().Name}, " +
                $"filters=[{string.Join(", ", vm.FilterOptions)}]");
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static async Task<PhaseOutcome> RunSubnetVisualizerConstructionTestAsync(IServiceProvider provider)
    {
        try
        {
            var vm = new SubnetVisualizerViewModel(provider.GetRequiredService<ILoggerFactory>().CreateLogger<SubnetVisualizerViewModel>());
            await Task.CompletedTask;
            return Pass("created OK, type=" + vm.GetType().Name);
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static async Task<PhaseOutcome> RunOuiLookupConstructionTestAsync(IServiceProvider provider)
    {
        try
        {
            // OuiDatabase comes from the container, so a missing registration makes
            // GetRequiredService throw and the phase fail.
            var vm = new OuiLookupViewModel(
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<OuiLookupViewModel>(),
                provider.GetRequiredService<OuiDatabase>());
            await Task.CompletedTask;
            return Pass("created OK, type=" + vm.GetType().Name);
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static async Task<PhaseOutcome> RunSystemContextConstructionTestAsync(IServiceProvider provider)
    {
        try
        {
            // The using declaration disposes the view model when the method returns, after the
            // pass text has been built.
            using var vm = new SystemContextViewModel(
                provider.GetRequiredService<IPlatformNetwork>(),
                provider.GetRequiredService<IPlatformSystem>(),
                provider.GetRequiredService<IPlatformElevation>(),
                provider.GetRequiredService<IDnsServerProber>(),
                provider.GetRequiredService<IHostPinger>(),
                provider.GetRequiredService<ILocationConsent>(),
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<SystemContextViewModel>(),
                null);
            // Hostname and IsElevated are read after a half-second pause, so the pass text shows
            // whatever they hold at that moment.
            await Task.Delay(500);
            return Pass($"host={vm.Hostname}, elevated={vm.IsElevated}");
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Nmap: presence check, then a ping-only scan of the loopback host.</summary>
    private static async Task<PhaseOutcome> RunNmapTestAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var detector = provider.GetRequiredService<ExternalToolDetector>();
            // Absent and Unknown both skip, with Unknown carrying its reason; any other
            // availability goes on to a real scan.
            var availability = detector.Describe(ExternalTool.Nmap);
            if (availability is ToolAvailability.Absent)
                return Skip("nmap not installed");
            if (availability is ToolAvailability.Unknown unknown)
                return Skip("nmap presence could not be determined: " + unknown.Reason);

            var engine = new NmapEngine(
                loggerFactory.CreateLogger<NmapEngine>(),
                detector,
                provider.GetRequiredService<IDnsResolver>(),
                provider.GetRequiredService<IAirgapPolicy>());
            // The scan is cancelled after 15 seconds. The resulting exception falls into the catch
            // below as a Fail.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Standard nmap flags: -sn for host discovery only with no port scan, and -n for no
            // DNS resolution. The phase passes with whatever exit code and host count come back,
            // and records them in the text.
            var result = await engine.ScanAsync("127.0.0.1", "-sn -n", null, cts.Token);
            return Pass($"exitCode={result.ExitCode}, hosts={result.Hosts.Count}, " +
                $"scanner={result.Scanner}, version={result.NmapVersion}");
        }
        catch (Exception ex)
        {
            return Fail("Nmap: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Repeated traceroutes to <see cref="SelfTestHost"/>, watching for path switches and hop-count variance.</summary>
    private static async Task<PhaseOutcome> RunPathStabilityTestAsync(IServiceProvider provider, int stabilityCycles)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var engine = provider.GetRequiredService<ITracerouteEngine>();
            var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();
            // TryCreateIcmpExecutorAsync returns either an executor or the outcome to return when
            // ICMP probing is unavailable.
            var (executor, skipOutcome) = await TryCreateIcmpExecutorAsync(executorFactory, SelfTestHost);
            if (executor is null)
                return skipOutcome;

            var logger = loggerFactory.CreateLogger("SelfTest.PathStability");
            var analyzer = new PathAnalyzer(null, logger);
            var config = new ProbeSessionConfig
            {
                Target = SelfTestHost,
                ResolvedIp = SelfTestHost,
                MaxHops = IsCI ? CIMaxHops : 15,
                Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
                Interval = TimeSpan.FromSeconds(1),
            };

            var hopCounts = new List<int>();
            var pathChanges = new List<string>();
            // Handlers are attached before the first cycle so that the initial path discovery is
            // recorded in the summary's event list.
            analyzer.PathDiscovered += (_, p) => pathChanges.Add($"+path#{p.PathId}({p.HopSequence.Count}hops)");
            // Item1 can be null, so the previous path id prints empty in that case.
            analyzer.PathChanged += (_, evt) => pathChanges.Add($"switch:{evt.Item1?.PathId}→{evt.Item2.PathId}");

            var answeredCycles = 0;
            // Runs use no cancellation token, so the phase's length depends on the engine keeping
            // to MaxHops and Timeout on each run, plus the 200 ms pause between cycles.
            for (var cycle = 0; cycle < stabilityCycles; cycle++)
            {
                var result = await engine.RunAsync(config, executor, CancellationToken.None);
                hopCounts.Add(result.HopCount);
                // A cycle counts as answered if any single hop replied, even if the target itself
                // did not.
                if (result.Hops.Any(h => !h.IsTimeout)) answeredCycles++;
                analyzer.ProcessResult(result);
                await Task.Delay(200);
            }

            // No answer in any cycle means no peer at the target: there is no path to judge.
            if (answeredCycles == 0)
                return Skip($"{SelfTestHost} and every hop toward it stayed silent in all {stabilityCycles} cycles — no ICMP peer answering there");
            var paths = analyzer.TotalPathsDiscovered;
            // With zero cycles, answeredCycles is 0 and the method has already skipped; that order
            // matters because Min and Max throw on an empty list.
            var minHops = hopCounts.Min();
            var maxHops = hopCounts.Max();
            // Example: hop counts 8, 9 and 11 give a range of 8-11 and a variance of 3, which
            // triggers the warning below.
            var variance = maxHops - minHops;
            var summary = $"paths={paths}, hopRange={minHops}-{maxHops} (variance={variance}), " +
                $"events=[{string.Join(", ", pathChanges)}]";
            // Warnings are prepended, but the phase still passes. When both warnings apply, the
            // hop-count warning ends up first because it is prepended last.
            if (paths > 3)
                summary = $"WARNING: {paths} paths in {stabilityCycles} cycles (possible path instability). " + summary;
            if (variance > 2)
                summary = $"WARNING: hop count varies by {variance} (possible trimming issue). " + summary;
            return Pass(summary);
        }
        catch (Exception ex)
        {
            return Fail("Path stability test failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
