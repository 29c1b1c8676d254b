/*
 * Adds five self-test phases to the nested PhaseContext, each reporting pass, fail or skip through
 * SelfTest.Pass, Fail and Skip. The first runs a TCP SYN traceroute toward the self-test host. The
 * other four drive the iPerf client on loopback, three against an in-process IPerfServer and one
 * against a listener that never answers. The loopback phases that use a server run in the same
 * order: build the server, start it on a port from StartIperfServerOnProvenPort, pause 500 ms, run
 * the client under a cancellation guard, cancel the server, then compare byte counts. The phases
 * take services from the shared provider and give productDns to every client they build.
 */
using System.Net;
using System.Net.Sockets;
using TelvoMex.Core;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    private sealed partial class PhaseContext
    {
        internal async Task<SelfTest.PhaseOutcome> Phase0_TcpSynTraceroute()
        {
            var executorFactory = provider.GetRequiredService<IProbeExecutorFactory>();
            IProbeExecutor executor;
            try
            {
                // This call sits outside the outer try. An InvalidOperationException is treated as
                // TCP SYN probing being unavailable here, so the phase is skipped instead of
                // failed. Any other exception from the factory leaves the method as a faulted
                // task.
                executor = await executorFactory.CreateAsync(ProbeMode.TcpSyn, SelfTest.SelfTestHost, default);
            }
            catch (InvalidOperationException ex)
            {
                return SelfTest.Skip(ex.Message);
            }

            try
            {
                var traceEngine = provider.GetRequiredService<ITracerouteEngine>();

                // The host is resolved here as well so the traceroute and the destination check
                // below both use one fixed IPv4 address. The first InterNetwork entry is taken,
                // and a host that resolves only to IPv6 fails the phase.
                var addrs = await System.Net.Dns.GetHostAddressesAsync(SelfTest.SelfTestHost);
                var ipv4 = addrs.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ipv4 is null)
                    return SelfTest.Fail($"DNS returned no IPv4 address for {SelfTest.SelfTestHost}");

                // Under CI, hop count and timeout come from the SelfTest CI settings. Elsewhere
                // the run uses 10 hops and a 3-second timeout, and it probes only port 443.
                var config = new ProbeSessionConfig
                {
                    Target = SelfTest.SelfTestHost,
                    ResolvedIp = ipv4.ToString(),
                    MaxHops = SelfTest.IsCI ? SelfTest.CIMaxHops : 10,
                    Timeout = SelfTest.IsCI ? SelfTest.CIProbeTimeout : TimeSpan.FromSeconds(3),
                    Interval = TimeSpan.FromSeconds(1),
                    Mode = ProbeMode.TcpSyn,
                    TcpPorts = [443],
                };

                var result = await traceEngine.RunAsync(config, executor, default);
                var destination = ipv4.ToString();
                // Hops without a ResponderIp got no answer. They are left out of both the count
                // and the path text, which reads like "A (1.2 ms) → B (8.4 ms)".
                var hopsWithResponder = result.Hops.Count(h => h.ResponderIp is not null);
                var path = string.Join(" → ",
                    result.Hops.Where(h => h.ResponderIp is not null)
                        .Select(h => $"{h.ResponderIp} ({h.RttMs:F1} ms)"));

                // Verifying a traceroute needs a router to have answered,
                // not merely the destination.
                if (hopsWithResponder == 0)
                    return SelfTest.Skip(
                        $"{result.HopCount} hops probed but no router answered any TCP SYN probe — " +
                        "TCP SYN traceroute cannot be verified on a network that returns no ICMP " +
                        "TTL-exceeded (guaranteed on GitHub-hosted runners, whose egress filtering " +
                        "blocks it)");

                // Intermediate hops are responders whose address text differs from
                // ipv4.ToString(). This separates routers on the way from an answer by the target
                // itself.
                var intermediate = result.Hops
                    .Where(h => h.ResponderIp is not null && h.ResponderIp != destination)
                    .ToList();
                if (intermediate.Count == 0)
                    return SelfTest.Skip(
                        $"only the destination answered ({destination}, reached={result.ReachedDestination}, " +
                        $"{result.HopCount} hops probed): no ICMP error answering a TCP SYN was received " +
                        $"from any router, so the intermediate hops a TCP SYN traceroute exists to " +
                        $"find cannot be verified on this network (the macOS lab box's first hop is a " +
                        $"firewall that answers TTL expiry for UDP and ICMP but not for TCP, #980)");

                // Hops that answered must come in under the probe timeout;
                // an RTT at or past it is the timeout written in as a round trip.
                var timeoutMs = config.Timeout.TotalMilliseconds;
                // Only intermediate hops are tested, and the comparison is inclusive. With a 3000
                // ms timeout, a hop at 2999.9 ms passes and one at 3000.0 ms fails; the
                // destination's own RTT is never checked.
                var atOrBeyondTimeout = intermediate
                    .Where(h => h.RttMs >= timeoutMs)
                    .ToList();
                if (atOrBeyondTimeout.Count > 0)
                    return SelfTest.Fail(
                        $"{atOrBeyondTimeout.Count} of {intermediate.Count} intermediate hop(s) reported an RTT at or past " +
                        $"the {timeoutMs:F0} ms probe timeout — the timeout written in as a round trip (#990): " +
                        string.Join(", ", atOrBeyondTimeout.Select(h =>
                            $"TTL {h.Ttl} {h.ResponderIp} {h.RttMs:F1} ms")));

                return SelfTest.Pass($"{result.HopCount} hops, {intermediate.Count} intermediate responding, " +
                    $"reached={result.ReachedDestination}, path=[{path}]");
            }
            catch (Exception ex)
            {
                // Any exception from resolution, the engine or the checks above becomes a failure
                // that names the exception type.
                return SelfTest.Fail($"TCP SYN probe failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends UDP in the upload direction only, at 100 Mbps for 2 seconds. It checks that bytes
        /// moved one way only, that the count stays under the paced bound, that jitter is not
        /// negative, and that the server's receiver stats reached the summary.
        /// </summary>
        internal async Task<SelfTest.PhaseOutcome> Phase1_IPerfUdpLoopback()
        {
            try
            {
                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
                using var serverCts = new CancellationTokenSource();

                // The server starts before the client exists. The fixed 500 ms pause gives the
                // server task a head start before the client sends anything.
                var (serverTask, testPort) = SelfTest.StartIperfServerOnProvenPort(server, serverCts.Token);
                await Task.Delay(500);

                var client = new IPerfClient(
                    loggerFactory.CreateLogger<IPerfClient>(),
                    PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);

                // 100 Mbps, not the unlimited default.
                var config = new IPerfConfig
                {
                    Target = "127.0.0.1",
                    Port = testPort,
                    Protocol = IPerfProtocol.Udp,
                    Direction = IPerfDirection.Upload,
                    DurationSeconds = 2,
                    Streams = 1,
                    BandwidthBitsPerSec = 100_000_000,
                };

                // IPerfClientHangGuard cancels the token given to RunAsync, so a stalled run is
                // cut off after that span instead of holding the phase.
                using var clientCts = new CancellationTokenSource(SelfTest.IPerfClientHangGuard);
                var summary = await client.RunAsync(config, clientCts.Token);
                // The server is cancelled only once the client has returned a summary, so it stays
                // up for the whole run.
                serverCts.Cancel();

                // A nonzero upload count is the only sign that a server took part. A client that
                // finished with 0 bytes is treated as having run alone.
                if (summary.UploadBytes == 0)
                    return SelfTest.Fail("UDP upload moved 0 bytes — the client 'succeeded' without a participating server");

                if (summary.DownloadBytes != 0)
                    return SelfTest.Fail($"upload-only test moved {summary.DownloadBytes} download bytes — role leak");

                // The bound comes from the bandwidth policy for 100 Mbps over the configured 2
                // seconds, with 2 as the last argument. The failure message calls that extra
                // allowance grace.
                var maxAllowedBytes = IPerfBandwidthPolicy.MaxExpectedPacedBytes(
                    100_000_000, config.DurationSeconds, 2);
                if (summary.UploadBytes > maxAllowedBytes)
                    return SelfTest.Fail($"UDP upload sent {summary.UploadBytes} bytes, above the derived {maxAllowedBytes}-byte " +
                        $"bound for {100} Mbps over {config.DurationSeconds}s+grace — pacing regression (#380 class)");

                // The pattern `is < 0` is false for null. A summary with no jitter value passes,
                // and only a present negative value fails.
                if (summary.MeanJitterMs is < 0)
                    return SelfTest.Fail($"negative jitter ({summary.MeanJitterMs}ms) — the accounting is broken");

                // UploadUdp carries the receiver-side stats that come from the server. Null means
                // they never made it into the client's summary.
                if (summary.UploadUdp is null)
                    return SelfTest.Fail("summary.UploadUdp is null — the server's receiver stats were not adopted (#393)");

                // Jitter and loss appear in the pass message only when the summary has them.
                // Throughput is bits per second over one million, so 99,800,000 prints as "100
                // Mbps" under F0.
                var jitter  = summary.MeanJitterMs is { } j ? $", Jitter={j:F2}ms" : "";
                var lossTxt = summary.OverallLossPercent is { } l ? $", Loss={l:F1}%" : "";
                return SelfTest.Pass($"Throughput={summary.AverageBitsPerSecond / 1_000_000.0:F0} Mbps, " +
                    $"Bytes={summary.TotalBytes}, Duration={summary.DurationSeconds:F1}s{jitter}{lossTxt}");
            }
            catch (Exception ex)
            {
                return SelfTest.Fail($"iPerf UDP loopback failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs TCP in both directions for 2 seconds. It cross-checks the client's summary against
        /// the summary the server raises through TestCompleted, checks the interval sums and
        /// interval durations, and checks server errors.
        /// </summary>
        internal async Task<SelfTest.PhaseOutcome> Phase2_IPerfBidirectional()
        {
            try
            {
                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                var server = new IPerfServer(
                    loggerFactory.CreateLogger<IPerfServer>(),
                    PlatformTcpRetransmitReader.ForCurrentPlatform);
                using var serverCts = new CancellationTokenSource();

                // The handlers add under a lock and the checks below read under the same lock.
                // Event callbacks on other threads then cannot race the reads.
                var serverErrors = new List<string>();
                server.ClientError += (_, e) => { lock (serverErrors) serverErrors.Add(e); };

                // RunContinuationsAsynchronously keeps the code awaiting this task from running
                // inline inside the server's TestCompleted raise. TrySetResult ignores any later
                // completion.
                var serverSummaryReady = new TaskCompletionSource<IPerfSummary>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                server.TestCompleted += (_, s) => serverSummaryReady.TrySetResult(s);

                var (serverTask, testPort) = SelfTest.StartIperfServerOnProvenPort(server, serverCts.Token);
                await Task.Delay(500);

                var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
                var clientIntervals = new List<IPerfIntervalResult>();
                client.IntervalReported += (_, r) => { lock (clientIntervals) clientIntervals.Add(r); };

                var config = new IPerfConfig
                {
                    Target = "127.0.0.1",
                    Port = testPort,
                    Protocol = IPerfProtocol.Tcp,
                    Direction = IPerfDirection.Bidirectional,
                    DurationSeconds = 2,
                    Streams = 1,
                };

                // A 20-second token bounds the client run. If it fires, the resulting exception is
                // reported by the catch below.
                using var clientCts = new CancellationTokenSource(20_000);
                var summary = await client.RunAsync(config, clientCts.Token);

                // The client returning does not mean the server has raised its summary, so the
                // phase waits up to 5 seconds for it. If TestCompleted never fires, WaitAsync
                // throws a TimeoutException, which becomes a failure.
                var serverSummary = await serverSummaryReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
                serverCts.Cancel();

                // The server's summary must report the protocol and direction the client asked
                // for. Otherwise its byte counts would be compared against the wrong kind of run.
                if (serverSummary.Protocol != IPerfProtocol.Tcp)
                    return SelfTest.Fail($"BIDIR: server summary says protocol {serverSummary.Protocol}, expected Tcp (#401)");
                if (serverSummary.Direction != IPerfDirection.Bidirectional)
                    return SelfTest.Fail($"BIDIR: server summary says direction {serverSummary.Direction}, expected Bidirectional (#401)");

                // Both directions must have moved bytes.
                if (summary.UploadBytes == 0)
                    return SelfTest.Fail("BIDIR: client reports 0 upload bytes");
                // Each of the four counts is checked for zero on its own, so a single direction
                // that stalled on either side is caught and named.
                if (summary.DownloadBytes == 0)
                    return SelfTest.Fail("BIDIR: client reports 0 download bytes");
                if (serverSummary.UploadBytes == 0)
                    return SelfTest.Fail("BIDIR: server observed 0 upload (client→server) bytes on its sockets");
                if (serverSummary.DownloadBytes == 0)
                    return SelfTest.Fail("BIDIR: server wrote 0 download (server→client) bytes");

                // Each direction's accounting must agree across the two
                // stacks: what one side read cannot exceed what the other
                // wrote, and should not fall far below it.
                if (serverSummary.UploadBytes > summary.UploadBytes)
                    return SelfTest.Fail($"BIDIR: server read {serverSummary.UploadBytes} upload bytes but the client only wrote {summary.UploadBytes}");
                // The upper bounds stop either reader from counting more than its peer wrote.
                if (summary.DownloadBytes > serverSummary.DownloadBytes)
                    return SelfTest.Fail($"BIDIR: client read {summary.DownloadBytes} download bytes but the server only wrote {serverSummary.DownloadBytes}");
                // This lower bound uses integer division. If the client wrote 1,000,000 upload
                // bytes, the server must have read at least 500,000, so 499,999 fails.
                if (serverSummary.UploadBytes < summary.UploadBytes / 2)
                    return SelfTest.Fail($"BIDIR: client claims {summary.UploadBytes} upload bytes but the server only saw {serverSummary.UploadBytes}");
                if (summary.DownloadBytes < serverSummary.DownloadBytes / 2)
                    return SelfTest.Fail($"BIDIR: server wrote {serverSummary.DownloadBytes} download bytes but the client only saw {summary.DownloadBytes}");

                // Intervals account for the whole and both directions.
                long intUp, intDown;
                // Sums are taken under the lock because IntervalReported handlers may still be
                // adding. The interval totals must equal the summary totals exactly, with no
                // tolerance.
                lock (clientIntervals)
                {
                    intUp = clientIntervals.Sum(r => r.UploadBytes);
                    intDown = clientIntervals.Sum(r => r.DownloadBytes);
                }
                if (intUp != summary.UploadBytes || intDown != summary.DownloadBytes)
                    return SelfTest.Fail($"BIDIR: intervals account for up={intUp}/down={intDown} " +
                        $"but the summary claims up={summary.UploadBytes}/down={summary.DownloadBytes}");
                if (summary.Intervals.Count == 0)
                    return SelfTest.Fail("BIDIR: summary carries no intervals");
                // This check needs at least two server intervals. With a first interval of 1.00 s,
                // a longest interval of 2.05 s fails because it reaches 2.00 s, while intervals
                // near 1 s each pass.
                if (serverSummary.Intervals.Count >= 2 &&
                    serverSummary.Intervals.Max(r => r.DurationSeconds) >= serverSummary.Intervals[0].DurationSeconds + 1.0)
                    return SelfTest.Fail($"BIDIR: server interval durations grow ({serverSummary.Intervals[0].DurationSeconds:F2}s → " +
                        $"{serverSummary.Intervals.Max(r => r.DurationSeconds):F2}s) — cumulative-elapsed stamping is back");
                // Here server errors are checked last, after every count has passed. The UDP phase
                // checks them first.
                lock (serverErrors)
                    if (serverErrors.Count > 0) return SelfTest.Fail("BIDIR: server-side error: " + serverErrors[0]);

                return SelfTest.Pass($"up={summary.UploadBytes} bytes (server read {serverSummary.UploadBytes}), " +
                    $"down={summary.DownloadBytes} bytes (server wrote {serverSummary.DownloadBytes}), " +
                    $"{summary.AverageBitsPerSecond / 1_000_000.0:F0} Mbps combined, {summary.Intervals.Count} intervals");
            }
            catch (Exception ex)
            {
                return SelfTest.Fail($"iPerf bidirectional failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Same layout as the TCP bidirectional phase, but over UDP paced at 50 Mbps. It keeps only
        /// upper bounds on the cross-stack counts and requires both per-direction UDP stats.
        /// </summary>
        internal async Task<SelfTest.PhaseOutcome> Phase3_IPerfUdpBidirectional()
        {
            try
            {
                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                var server = new IPerfServer(
                    loggerFactory.CreateLogger<IPerfServer>(),
                    PlatformTcpRetransmitReader.ForCurrentPlatform);
                using var serverCts = new CancellationTokenSource();

                var serverErrors = new List<string>();
                server.ClientError += (_, e) => { lock (serverErrors) serverErrors.Add(e); };

                var serverSummaryReady = new TaskCompletionSource<IPerfSummary>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                server.TestCompleted += (_, s) => serverSummaryReady.TrySetResult(s);

                var (serverTask, testPort) = SelfTest.StartIperfServerOnProvenPort(server, serverCts.Token);
                await Task.Delay(500);

                var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);

                var config = new IPerfConfig
                {
                    Target = "127.0.0.1",
                    Port = testPort,
                    Protocol = IPerfProtocol.Udp,
                    Direction = IPerfDirection.Bidirectional,
                    DurationSeconds = 2,
                    Streams = 1,
                    BandwidthBitsPerSec = 50_000_000,
                };

                using var clientCts = new CancellationTokenSource(20_000);
                var summary = await client.RunAsync(config, clientCts.Token);

                var serverSummary = await serverSummaryReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
                serverCts.Cancel();

                if (serverSummary.Protocol != IPerfProtocol.Udp)
                    return SelfTest.Fail($"UDP BIDIR: server summary says protocol {serverSummary.Protocol}, expected Udp (#401)");
                if (serverSummary.Direction != IPerfDirection.Bidirectional)
                    return SelfTest.Fail($"UDP BIDIR: server summary says direction {serverSummary.Direction}, expected Bidirectional (#401)");

                // Server errors are checked before any byte count. A server-side exception is then
                // reported ahead of the zero-byte failures that follow it.
                lock (serverErrors)
                    if (serverErrors.Count > 0)
                        return SelfTest.Fail("UDP BIDIR: server-side error (the pre-#375 signature was SocketException 10048): " + serverErrors[0]);

                if (summary.UploadBytes == 0)
                    return SelfTest.Fail("UDP BIDIR: client reports 0 upload bytes");
                if (summary.DownloadBytes == 0)
                    return SelfTest.Fail("UDP BIDIR: client reports 0 download bytes — the #375 defect");
                if (serverSummary.UploadBytes == 0)
                    return SelfTest.Fail("UDP BIDIR: server received 0 upload datagram bytes");
                if (serverSummary.DownloadBytes == 0)
                    return SelfTest.Fail("UDP BIDIR: server sent 0 download datagram bytes");

                // Each direction's accounting must agree across the two
                // stacks: no side may receive more than the other sent.
                if (serverSummary.UploadBytes > summary.UploadBytes)
                    return SelfTest.Fail($"UDP BIDIR: server received {serverSummary.UploadBytes} upload bytes but the client only sent {summary.UploadBytes}");
                // Unlike the TCP phase there is no lower bound. Any amount of datagram loss
                // passes, as long as no side received more than its peer sent.
                if (summary.DownloadBytes > serverSummary.DownloadBytes)
                    return SelfTest.Fail($"UDP BIDIR: client received {summary.DownloadBytes} download bytes but the server only sent {serverSummary.DownloadBytes}");

                // DownloadUdp comes from the client's own receive path and UploadUdp from the
                // server's report. The two are checked separately so the message names the path
                // that broke.
                if (summary.DownloadUdp is null)
                    return SelfTest.Fail("UDP BIDIR: summary.DownloadUdp is null — the client's own receive stats path broke (#393)");
                if (summary.UploadUdp is null)
                    return SelfTest.Fail("UDP BIDIR: summary.UploadUdp is null — the server's receiver stats were not adopted (#393)");

                // Loss is added to the pass message only when the summary reports it.
                var lossHint = summary.OverallLossPercent is { } l ? $", loss={l:F1}%" : "";
                return SelfTest.Pass($"up={summary.UploadBytes} bytes (server received {serverSummary.UploadBytes}), " +
                    $"down={summary.DownloadBytes} bytes (server sent {serverSummary.DownloadBytes}){lossHint}");
            }
            catch (Exception ex)
            {
                return SelfTest.Fail($"iPerf UDP bidirectional failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks that a run against a peer that accepts but never answers ends with
        /// IPerfRunDeadlineExceededException at the deadline passed to RunAsync. Returning a
        /// summary or throwing any other exception fails the phase.
        /// </summary>
        internal async Task<SelfTest.PhaseOutcome> Phase4_RunDeadline()
        {
            // A listener that completes the connect but never handshakes.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the operating system choose a free loopback port, which is read back
            // from LocalEndpoint below.
            silent.Start();
            try
            {
                var port = ((IPEndPoint)silent.LocalEndpoint).Port;
                // A background task accepts one connection and reads until the peer closes or the
                // read throws. It never writes, so the client gets no reply, and every exception
                // is swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var c = await silent.AcceptTcpClientAsync();
                        var buf = new byte[4096];
                        while (await c.GetStream().ReadAsync(buf, default) > 0) { }
                    }
                    catch { /* the deadline tears the stream down */ }
                });

                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
                // Protocol and Direction are not set, so the run uses IPerfConfig's defaults.
                var config = new IPerfConfig
                {
                    Target = "127.0.0.1",
                    Port = port,
                    DurationSeconds = 1,
                    Streams = 1,
                };

                try
                {
                    // No cancellation token is given, so the 5-second deadline argument is the
                    // only thing that can end the run. Getting a summary back counts as the
                    // deadline never firing.
                    var summary = await client.RunAsync(config, CancellationToken.None, TimeSpan.FromSeconds(5));
                    return SelfTest.Fail($"run against a silent server returned a summary ({summary.TotalBytes} bytes) — the deadline never fired");
                }
                catch (IPerfRunDeadlineExceededException ex)
                {
                    // Deadline is printed whole under F0, so the 5-second deadline shows as "5s".
                    return SelfTest.Pass($"typed deadline fired at {ex.Deadline.TotalSeconds:F0}s: {ex.Message}");
                }
                catch (Exception ex)
                {
                    // Any other exception fails the phase, even one that also marks a timeout,
                    // because only the typed deadline exception counts.
                    return SelfTest.Fail($"expected IPerfRunDeadlineExceededException, got {ex.GetType().Name}: {ex.Message}");
                }
            }
            finally
            {
                // Stop runs whatever the outcome and releases the port. A pending accept then ends
                // in an exception that the background task swallows.
                silent.Stop();
            }
        }
    }
}
