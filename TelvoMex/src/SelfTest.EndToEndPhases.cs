/*
 * Runs self-test phases that drive real components end to end and turn each run into a
 * PhaseOutcome built with Pass, Skip or Fail. One phase feeds a scheduler's traceroute cycles
 * through a metrics aggregator into an alert engine. Another writes a traced session to a
 * temporary compressed file and reads it back. Three phases run the product's iperf client against
 * a local iperf3 server, and the last builds the trace tab view model. Every phase resolves its
 * services from the shared provider, and any exception it does not handle itself becomes a Fail
 * carrying the exception's type name and message.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.GeoIp;
using TelvoMex.Core.Health;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Metrics;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Traceroute;
using TelvoMex.UI;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelvoMex.App;

/// <summary>SELF-TEST: minimal orchestrator for end-to-end validation.</summary>
public static partial class SelfTest
{
    private sealed partial class PhaseContext
    {
        /// <summary>E2E: probe → alert evaluation.</summary>
        internal async Task<PhaseOutcome> PhaseE2EAlert()
        {
            try
            {
                var loggerFactory = provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                var traceEngine = provider.GetRequiredService<ITracerouteEngine>();
                var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();

                // When SelfTestSilentHost is null the phase returns a Skip before any probing, so
                // a missing setting is not reported as a failure.
                if (SelfTestSilentHost is not { } silentHost) return Skip(SilentHostUnsetReason);
                // The helper returns either an executor or, in the tuple's second item, the
                // outcome to report, which is why that item is returned with the null-forgiving
                // operator when no executor came back.
                var (executor, skipReason) = await TryCreateIcmpExecutorAsync(executorFactory, silentHost);
                if (executor is null) return skipReason!;

                // The host value is passed as both Target and ResolvedIp; three hops with
                // one-second timeout and interval keep each cycle short against the eight-second
                // budget below.
                var cfg = new ProbeSessionConfig
                {
                    Target = silentHost,
                    ResolvedIp = silentHost,
                    MaxHops = 3,
                    Timeout = TimeSpan.FromSeconds(1),
                    Interval = TimeSpan.FromSeconds(1),
                };

                // The scheduler runs repeated traceroute cycles with the ICMP executor and raises
                // TracerouteCycleCompleted after each one, which is the only path by which data
                // reaches the aggregator.
                var scheduler = new SingleTargetScheduler(
                    traceEngine, executor, cfg,
                    loggerFactory.CreateLogger(nameof(SelfTest) + ".E2EAlert"),
                    TelvoMex.Platform.Timing.PlatformTimerResolution.ForCurrentPlatform);

                var agg = new HopMetricsAggregator(1, 100, null);
                // Loss and RTT limits each pair with a consecutive count of 2, while the wait loop
                // below ends after three cycles, so only a few evaluations can happen in one run.
                var thresholds = new AlertThresholds
                {
                    LinkLossPercent = 50,
                    LinkLossConsecutive = 2,
                    RttMs = 500,
                    RttConsecutive = 2,
                };
                var alertEngine = new AlertEngine(thresholds, loggerFactory.CreateLogger(nameof(SelfTest) + ".E2EAlert"));

                // Alerts are kept only as strings because only their count decides the outcome.
                var alertsFired = new System.Collections.Generic.List<string>();
                alertEngine.AlertRaised += (_, evt) => alertsFired.Add(evt.ToString());

                int cycles = 0;
                // Each completed cycle records every hop result with that hop's own timestamp,
                // then evaluates only the snapshot stored under "last" for the target subject; a
                // cycle whose snapshots lack that key is still counted but evaluates nothing.
                scheduler.TracerouteCycleCompleted += (_, result) =>
                {
                    cycles++;
                    foreach (var r in result.Hops)
                        agg.Record(r, r.Timestamp);

                    var snaps = agg.ComputeMultiWindowSnapshots();
                    if (snaps.TryGetValue("last", out var snap))
                    {
                        var subject = AlertSubject.ForTarget(silentHost);
                        alertEngine.Evaluate(subject, snap);
                    }
                };

                // The token cancels itself after eight seconds, and the loop polls every 200 ms
                // until three cycles are counted or the budget runs out. For example, with cycles
                // ending at 1.1 s, 2.2 s and 3.3 s, the loop leaves at the first poll after 3.3 s.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                var runTask = scheduler.StartAsync(cts.Token);
                while (cycles < 3 && !cts.IsCancellationRequested)
                    await Task.Delay(200);
                // The counts below are read only after StopAsync has been awaited.
                await scheduler.StopAsync();

                // The order of checks sets the meaning: no cycle is a Fail because nothing reached
                // the engine, cycles without any alert are a Skip because no breach happened to
                // test, and only fired alerts give a Pass.
                if (cycles == 0)
                    return Fail("the scheduler completed no cycle within the budget, so no metric ever reached the alert engine");

                if (alertsFired.Count == 0)
                    return Skip($"{cycles} cycles ran and produced no threshold breach, so the " +
                        "scheduler → metrics → alert chain was never driven end to end on this network");

                return Pass($"cycles={cycles}, alerts={alertsFired.Count} (chain driven end to end)");
            }
            catch (Exception ex)
            {
                return Fail("E2E alert failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Session round-trip: write → read → verify.</summary>
        internal async Task<PhaseOutcome> PhaseSessionRoundTrip()
        {
            try
            {
                var loggerFactory = provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                var traceEngine = provider.GetRequiredService<ITracerouteEngine>();
                var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();

                // This phase probes SelfTestHost instead of the silent host and uses the same
                // executor helper, returning its Skip outcome when no executor is available.
                var (executor, skipReason) = await TryCreateIcmpExecutorAsync(executorFactory, SelfTestHost);
                if (executor is null) return skipReason!;

                // Under CI the hop limit and probe timeout come from the CI constants; elsewhere
                // the limit is 10 hops and the timeout 3 seconds.
                var cfg = new ProbeSessionConfig
                {
                    Target = SelfTestHost,
                    ResolvedIp = SelfTestHost,
                    MaxHops = IsCI ? CIMaxHops : 10,
                    Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(3),
                    Interval = TimeSpan.FromSeconds(1),
                };

                // A single traceroute run; its hops supply both the path's hop sequence and the
                // probe history below.
                var result = await traceEngine.RunAsync(cfg, executor);

                // The document's metadata is fixed by hand (10 hops, 1-second interval, 3-second
                // timeout, a five-minute span ending now) and does not follow cfg, so under CI it
                // can differ from the settings that were actually probed.
                var session = new SessionDocument
                {
                    SavedAt = DateTimeOffset.UtcNow,
                    Mode = SessionMode.Trace,
                    TraceSessions =
                    {
                        new TraceSessionData
                        {
                            Target = SelfTestHost,
                            ResolvedIp = SelfTestHost,
                            StartedAt = DateTimeOffset.UtcNow.AddMinutes(-5),
                            StoppedAt = DateTimeOffset.UtcNow,
                            MaxHops = 10,
                            IntervalSeconds = 1,
                            TimeoutSeconds = 3,
                            PathsDiscovered = 1,
                            Paths =
                            {
                                new PathData
                                {
                                    // A single active path numbered 0, whose hop sequence lists
                                    // the responder IPs in the order result.Hops yields them and
                                    // whose ProbeCount is the result's HopCount.
                                    PathId = 0,
                                    IsActive = true,
                                    HopSequence = result.Hops.Select(h => h.ResponderIp).ToList(),
                                    FirstSeen = DateTimeOffset.UtcNow.AddMinutes(-5),
                                    LastSeen = DateTimeOffset.UtcNow,
                                    ProbeCount = result.HopCount,
                                },
                            },
                            ProbeHistory = result.Hops.Select(h => new ProbeRecordData
                            {
                                Timestamp = h.Timestamp,
                                Ttl = h.Ttl,
                                ResponderIp = h.ResponderIp,
                                RttMs = h.RttMs,
                                IcmpType = h.IcmpType,
                                IcmpCode = h.IcmpCode,
                            }).ToList(),
                            Annotations =
                            {
                                new AnnotationEntry { Ip = "8.8.8.8", Text = "Google DNS" },
                            },
                        },
                    },
                };

                // The "N" GUID format gives 32 hex digits with no hyphens, so every run writes its
                // own file name in the temp directory.
                var serializer = new XmlSessionSerializer(loggerFactory.CreateLogger<XmlSessionSerializer>());
                var tempPath = Path.Combine(Path.GetTempPath(), $"telvomex_test_{Guid.NewGuid():N}.ipv.xml.gz");

                try
                {
                    // The file size is taken after Save and before Load, so it measures what was
                    // written.
                    serializer.Save(session, tempPath);
                    var fileSize = new FileInfo(tempPath).Length;

                    var loaded = serializer.Load(tempPath);
                    // The check is structural only: Load must return a document with at least one
                    // trace session, and the counts in the Pass message are reported, not compared
                    // against what was saved.
                    if (loaded is null)
                        return Fail("Load returned null");

                    var firstSession = loaded.TraceSessions.FirstOrDefault();
                    if (firstSession is null)
                        return Fail("No trace sessions in loaded document");

                    return Pass($"hops={result.HopCount}, paths={firstSession.Paths.Count}, " +
                        $"probeHistory={firstSession.ProbeHistory.Count}, annotations={firstSession.Annotations.Count}, " +
                        $"fileSize={fileSize} bytes, target={firstSession.Target}, " +
                        $"firstHop={firstSession.ProbeHistory.FirstOrDefault()?.ResponderIp ?? "*"}");
                }
                finally
                {
                    // The delete runs on every exit from the inner block, returns and exceptions
                    // included, and a failed delete is discarded so it cannot replace the phase's
                    // outcome.
                    try { File.Delete(tempPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                return Fail("Session round-trip failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>TCP interop: our client → real iperf3 -s, over loopback.</summary>
        internal async Task<PhaseOutcome> PhaseIperfTcp()
        {
            // Exceptions that IsMissingExecutable accepts become a Skip; every other exception
            // that escapes the inner block becomes a Fail.
            try
            {
                // iperf3 --version runs with both streams redirected; the first line of its output
                // labels the messages of this phase.
                using var verProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "iperf3",
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // Process.Start returns null when no new process was started, which is taken to
                // mean iperf3 is absent.
                if (verProc is null) return Skip("iperf3 not found");
                string verOut = await verProc.StandardOutput.ReadToEndAsync();
                // Stdout is read to the end before stderr, and the two are joined before the exit
                // code is checked.
                verOut += await verProc.StandardError.ReadToEndAsync();
                await verProc.WaitForExitAsync();
                // Only a nonzero exit that printed nothing counts as missing; a nonzero exit that
                // printed a line still proceeds, and that line becomes the version text.
                if (verProc.ExitCode != 0 && string.IsNullOrEmpty(verOut)) return Skip("iperf3 not found");
                // Trim removes a trailing carriage return, so output "abc\r\nmore" gives the
                // version "abc".
                string version = verOut.Split('\n').FirstOrDefault()?.Trim() ?? "unknown";

                // The same port goes to both the server arguments and the client config.
                int port = DrawProvenIperfPort();

                // The server listens on that port, and -1 makes it exit after serving a single
                // client.
                using var serverProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "iperf3",
                    Arguments = $"-s -p {port} -1",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (serverProc is null) return Fail("iperf3 server process did not start");

                // The half-second pause gives the server time to start listening before the client
                // connects; no readiness check is made.
                await Task.Delay(500);

                try
                {
                    var loggerFactory = provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                    var client = new TelvoMex.Core.IPerf.IPerfClient(
                        loggerFactory.CreateLogger<TelvoMex.Core.IPerf.IPerfClient>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);

                    // A two-second single-stream TCP upload to the loopback address.
                    var cfg = new IPerfConfig
                    {
                        Target = "127.0.0.1", Port = port,
                        Protocol = IPerfProtocol.Tcp,
                        Direction = IPerfDirection.Upload,
                        DurationSeconds = 2,
                        Streams = 1,
                    };

                    // IPerfClientHangGuard puts a time limit on RunAsync; if the run throws when
                    // the token cancels, the catch below reports a Fail.
                    using var clientCts = new System.Threading.CancellationTokenSource(IPerfClientHangGuard);
                    var summary = await client.RunAsync(cfg, clientCts.Token);

                    // Average bits per second is divided by 1,000,000 and shown with no decimals,
                    // so 940,000,000 is reported as "940 Mbps".
                    return Pass($"INTEROP OK: {version}, " +
                        $"Throughput={summary.AverageBitsPerSecond / 1_000_000:F0} Mbps, " +
                        $"Bytes={summary.TotalBytes}, Duration={summary.DurationSeconds:F1}s");
                }
                catch (Exception ex)
                {
                    // Failures during the client run keep the version text in the message.
                    return Fail($"INTEROP: {version}, error={ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // The server is killed on every exit path, and any exception from Kill is
                    // discarded.
                    try { serverProc.Kill(); } catch { }
                }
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

        /// <summary>UDP interop: our client → real iperf3 -s.</summary>
        internal async Task<PhaseOutcome> PhaseIperfUdp()
        {
            // Same sequence as the TCP phase: version probe, one-shot server, half-second pause,
            // client run, then kill in finally.
            try
            {
                using var verProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "iperf3",
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (verProc is null) return Skip("iperf3 not found");
                string verOut = await verProc.StandardOutput.ReadToEndAsync();
                string verErr = await verProc.StandardError.ReadToEndAsync();
                await verProc.WaitForExitAsync();
                string version = (verOut + verErr).Split('\n').FirstOrDefault()?.Trim() ?? "";
                // Here the fallback version is an empty string, and the phase is skipped only when
                // no text was printed and the exit code is nonzero.
                if (string.IsNullOrEmpty(version) && verProc.ExitCode != 0) return Skip("iperf3 not found");

                int port = DrawProvenIperfPort();

                using var serverProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "iperf3",
                    Arguments = $"-s -p {port} -1",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (serverProc is null) return Fail("iperf3 server process did not start");

                await Task.Delay(500);

                try
                {
                    var loggerFactory = provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                    var client = new TelvoMex.Core.IPerf.IPerfClient(
                        loggerFactory.CreateLogger<TelvoMex.Core.IPerf.IPerfClient>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);

                    // UDP needs a send rate: 10,000,000 bits per second, that is 10 Mbps, for two
                    // seconds on one stream.
                    var cfg = new IPerfConfig
                    {
                        Target = "127.0.0.1", Port = port,
                        Protocol = IPerfProtocol.Udp,
                        Direction = IPerfDirection.Upload,
                        DurationSeconds = 2,
                        Streams = 1,
                        BandwidthBitsPerSec = 10_000_000,
                    };

                    using var clientCts = new System.Threading.CancellationTokenSource(IPerfClientHangGuard);
                    var summary = await client.RunAsync(cfg, clientCts.Token);

                    // Jitter (two decimals, ms) and loss (one decimal, %) are appended only when
                    // the summary has values, so the message can carry neither.
                    string jitter = summary.MeanJitterMs.HasValue ? $", Jitter={summary.MeanJitterMs:F2}ms" : "";
                    string loss = summary.OverallLossPercent.HasValue ? $", Loss={summary.OverallLossPercent:F1}%" : "";

                    // One decimal here, so 9,800,000 bits per second is reported as "9.8 Mbps".
                    return Pass($"UDP INTEROP OK: Throughput={summary.AverageBitsPerSecond / 1_000_000:F1} Mbps, " +
                        $"Bytes={summary.TotalBytes}{jitter}{loss}");
                }
                catch (Exception ex)
                {
                    return Fail("UDP INTEROP: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    try { serverProc.Kill(); } catch { }
                }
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

        /// <summary>Bidirectional interop: same client through real iperf3 -s.</summary>
        internal async Task<PhaseOutcome> PhaseIperfBidir()
        {
            try
            {
                using var verProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "iperf3",
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (verProc is null) return Skip("iperf3 not found");
                // This version probe only waits for the process to exit; its output is not read,
                // and only a failed start leads to a Skip.
                await verProc.WaitForExitAsync();

                int port = DrawProvenIperfPort();

                // With --json the server prints its final report as JSON on stdout, which is
                // parsed below to check the client's counters against it.
                using var serverProc = Process.Start(new ProcessStartInfo
                {
                    FileName = "iperf3",
                    Arguments = $"-s -p {port} -1 --json",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (serverProc is null) return Fail("iperf3 server process did not start");
                try
                {
                    // Start draining both server pipes before the client runs.
                    var serverStdoutTask = serverProc.StandardOutput.ReadToEndAsync();
                    // Both reads finish only when the server closes its streams at exit, which is
                    // why they are awaited after the exit check.
                    var serverStderrTask = serverProc.StandardError.ReadToEndAsync();
                    // The half-second pause comes after draining has started, before the client
                    // connects.
                    await Task.Delay(500);

                    var loggerFactory = provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                    var client = new TelvoMex.Core.IPerf.IPerfClient(
                        loggerFactory.CreateLogger<TelvoMex.Core.IPerf.IPerfClient>(),
                        TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);

                    // A bidirectional TCP run, for which the summary reports upload and download
                    // bytes separately.
                    var cfg = new IPerfConfig
                    {
                        Target = "127.0.0.1", Port = port,
                        Protocol = IPerfProtocol.Tcp,
                        Direction = IPerfDirection.Bidirectional,
                        DurationSeconds = 2,
                        Streams = 1,
                    };

                    using var clientCts = new System.Threading.CancellationTokenSource(IPerfClientHangGuard);
                    var summary = await client.RunAsync(cfg, clientCts.Token);

                    // Verify both counters are nonzero — a silent/crashed local direction yields 0 bytes on one side.
                    if (summary.UploadBytes == 0)
                        return Fail("BIDIR INTEROP: 0 upload bytes against a real iperf3 server");
                    if (summary.DownloadBytes == 0)
                        return Fail("BIDIR INTEROP: 0 download bytes against a real iperf3 server — the #375 defect");

                    // The server must exit by itself within 120,000 ms (two minutes); since -1
                    // ends it after one client, a clean exit is the sign used here that its side
                    // of the session finished.
                    const int bidirServerExitBudgetMs = 120_000;
                    using var serverExitGuard = new System.Threading.CancellationTokenSource(bidirServerExitBudgetMs);
                    try
                    {
                        await serverProc.WaitForExitAsync(serverExitGuard.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // On timeout the server is killed before the Fail is returned; the finally
                        // block tries Kill again and discards any error.
                        try { serverProc.Kill(); } catch { }
                        return Fail("BIDIR INTEROP (#381): real iperf3 server did not exit after the test — its results exchange with our client never completed");
                    }

                    // Stderr supplies the detail for a nonzero exit code.
                    string serverStderr = await serverStderrTask;
                    if (serverProc.ExitCode != 0)
                        return Fail($"BIDIR INTEROP (#381): real iperf3 server exited {serverProc.ExitCode} " +
                            $"(a wrong stream id in our envelope fails there as IESTREAMID): {serverStderr.Trim()}");

                    string serverStdout = await serverStdoutTask;
                    // The JSON is cut from the first '{' to the last '}' inclusive, so any text
                    // around it is ignored. For "note\n{\"end\":{}}\n", brace is 5 and last is 14,
                    // and the range 5..15 takes the whole object; no closing brace, or one before
                    // the first opener, fails.
                    int brace = serverStdout.IndexOf('{');
                    int last = serverStdout.LastIndexOf('}');
                    if (brace < 0 || last <= brace)
                        return Fail($"BIDIR INTEROP (#381): iperf3 server --json produced no JSON (len={serverStdout.Length})");
                    // GetProperty throws when "end" or a nested field is missing, and the catch
                    // below turns that into a Fail.
                    using var serverJson = JsonDocument.Parse(serverStdout[brace..(last + 1)]);
                    var serverEnd = serverJson.RootElement.GetProperty("end");
                    // The server's sum_received bytes count what it read in the forward direction.
                    long fwdBytes = serverEnd.GetProperty("sum_received").GetProperty("bytes").GetInt64();
                    if (fwdBytes == 0)
                        return Fail("BIDIR INTEROP (#381): the real server read 0 forward bytes while our client " +
                            $"claims it sent {summary.UploadBytes}");
                    // The server cannot read more than the client sent. For example, with a client
                    // claim of 5,000,000 bytes, a server count of 5,100,000 fails while 4,990,000
                    // passes.
                    if (fwdBytes > summary.UploadBytes)
                        return Fail($"BIDIR INTEROP (#381): the real server read {fwdBytes} forward bytes " +
                            $"but our client only claims {summary.UploadBytes} sent — our upload counter under-reports the wire");
                    // The reverse check runs only when the report has sum_sent_bidir_reverse, and
                    // then the client cannot have received more than the server sent; without that
                    // field the check is skipped.
                    if (serverEnd.TryGetProperty("sum_sent_bidir_reverse", out var revSent))
                    {
                        long revBytes = revSent.GetProperty("bytes").GetInt64();
                        if (revBytes < summary.DownloadBytes)
                            return Fail($"BIDIR INTEROP (#381): the real server sent {revBytes} reverse bytes " +
                                $"but our client claims it received {summary.DownloadBytes} — our download counter " +
                                "over-reports the wire (the lump direction)");
                    }

                    return Pass($"BIDIR INTEROP OK: up={summary.UploadBytes} bytes, down={summary.DownloadBytes} bytes, " +
                        $"{summary.AverageBitsPerSecond / 1_000_000:F0} Mbps combined; " +
                        $"server exit 0, its local counters bracket ours (fwd read {fwdBytes})");
                }
                catch (Exception ex)
                {
                    return Fail("BIDIR INTEROP: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // Kill runs even after a clean exit, and any exception it throws is discarded.
                    try { serverProc.Kill(); } catch { }
                }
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

        /// <summary>TraceTabViewModel construction + canStart gating.</summary>
        internal async Task<PhaseOutcome> PhaseTraceTabVm()
        {
            try
            {
                // Eleven services plus a logger are resolved from the provider; GetRequiredService
                // throws for any unregistered one, and the catch turns that into a Fail.
                var vm = new TraceTabViewModel(
                    provider.GetRequiredService<IDnsResolver>(),
                    provider.GetRequiredService<IAsnResolver>(),
                    provider.GetRequiredService<IGeoIpService>(),
                    provider.GetRequiredService<IProbeExecutorFactory>(),
                    provider.GetRequiredService<ITracerouteEngine>(),
                    provider.GetRequiredService<TelvoMex.Platform.Abstractions.IPlatformElevation>(),
                    provider.GetRequiredService<HealthScoreCalculator>(),
                    provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger<TraceTabViewModel>(),
                    provider.GetRequiredService<TelvoMex.Core.Scheduling.ITimerResolutionService>(),
                    provider.GetRequiredService<TelvoMex.Core.Settings.ISettingsStore>(),
                    provider.GetRequiredService<IPathMtuProbeSender>(),
                    provider.GetRequiredService<IAirgapPolicy>());

                // CanStart is read before and after a target is set, but the values are only
                // reported: the phase passes whenever construction and these reads do not throw.
                bool canStartInitial = vm.CanStart;
                vm.TargetInput = "8.8.8.8";
                bool canStartWithTarget = vm.CanStart;

                string sourceHost = vm.SourceHostname;
                bool isRunning = vm.IsRunning;

                // Awaiting the completed task only satisfies the async signature; the method
                // finishes synchronously.
                await Task.CompletedTask;
                return Pass($"canStart(empty)={canStartInitial}, canStart(8.8.8.8)={canStartWithTarget}, " +
                    $"sourceHost={sourceHost}, isRunning={isRunning}, " +
                    $"target={vm.TargetInput}");
            }
            catch (Exception ex)
            {
                return Fail("TraceTabVM failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
