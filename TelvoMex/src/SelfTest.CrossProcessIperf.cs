/*
 * Self-test phases that drive the iPerf server and client against real iperf3 processes, against a
 * second process of the product, and check multicast capture through pcap. Each phase reports one
 * PhaseOutcome through Pass, Fail or Skip. The phases that start iperf3 report a missing
 * executable as a skip, not a failure. A server started by a phase, in-process or as a child
 * process, is stopped in a finally block, so a failed check still releases its port. Client runs
 * are bounded by IPerfClientHangGuard, so a peer that hangs ends as a failure instead of stalling
 * the run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.Network.Capture;
using TelvoMex.Platform.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App
{
    public static partial class SelfTest
    {
        // UDP plus '-P 2' against a REAL iperf3 client: the client opens one stream per '-P', and every
        // one of them must carry bytes through our server rather than being dropped by a receive path
        // that only follows a single remote.
        private static async Task<PhaseOutcome> RunUdpParallelStreamsInteropTestAsync(IServiceProvider provider)
        {
            // iperf3 applies -b to each stream, so with -P 2 the loopback carries about 2 × 4
            // Mbps, the figure quoted in the loss message.
            const long rateBitsPerSec = 4000000L;
            const int durationSeconds = 2;

            try
            {
                // The version probe only shows that iperf3 can be launched; its output is
                // redirected but not read. When the executable is absent, Process.Start throws and
                // the outer catches turn that into a skip.
                using var versionProbe = Process.Start(new ProcessStartInfo("iperf3", "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (versionProbe == null)
                    return Skip("iperf3 not found");
                await versionProbe.WaitForExitAsync();

                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                // The server under test runs inside this process, so the real iperf3 client is the
                // only foreign party in the exchange.
                var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
                using var serverCts = new CancellationTokenSource();
                // The returned port goes into the client's -p argument, and serverCts is what
                // stops serverTask in the finally below.
                var (serverTask, port) = StartIperfServerOnProvenPort(server, serverCts.Token);
                // A fixed half-second wait gives the listener time to bind before the client
                // connects.
                await Task.Delay(500);

                try
                {
                    // -J makes iperf3 write its whole report as one JSON document on stdout, which
                    // is parsed once the client exits.
                    using var client = Process.Start(new ProcessStartInfo("iperf3", $"-c 127.0.0.1 -p {port} -u -P 2 -b {rateBitsPerSec} -t {durationSeconds} -J")
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    });
                    if (client == null)
                        return Fail("iperf3 client process did not start");

                    // Both pipes are drained before waiting for exit, so a full stdout or stderr
                    // buffer cannot block the client while this method waits.
                    var stdoutTask = client.StandardOutput.ReadToEndAsync();
                    var stderrTask = client.StandardError.ReadToEndAsync();
                    using var hangGuard = new CancellationTokenSource(IPerfClientHangGuard);
                    try
                    {
                        await client.WaitForExitAsync(hangGuard.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // The kill can race with a natural exit, so its errors are ignored and the
                        // hang is reported as the failure.
                        try { client.Kill(); } catch { }
                        return Fail("UDP -P 2 INTEROP: real iperf3 client HUNG against our server");
                    }

                    var stdout = await stdoutTask;
                    var stderr = await stderrTask;
                    if (client.ExitCode != 0)
                        return Fail($"UDP -P 2 INTEROP: iperf3 exited {client.ExitCode}: {stderr.Trim()}");

                    // Loss comes from end.sum, and per-stream byte counts come from the
                    // end.streams array.
                    using var doc = JsonDocument.Parse(stdout);
                    var end = doc.RootElement.GetProperty("end");
                    var lost = end.GetProperty("sum").GetProperty("lost_packets").GetInt64();

                    int streams = 0;
                    int streamsWithBytes = 0;
                    foreach (var stream in end.GetProperty("streams").EnumerateArray())
                    {
                        // A stream entry with a nested "udp" object is read through that object;
                        // otherwise "bytes" is looked up on the entry itself.
                        var udp = stream.TryGetProperty("udp", out var udpElement) ? udpElement : stream;
                        streams++;
                        // A stream with no "bytes" property, or with zero bytes, counts as a
                        // stream but not as one that carried data.
                        if (udp.TryGetProperty("bytes", out var bytes) && bytes.GetInt64() > 0)
                            streamsWithBytes++;
                    }

                    // The checks run in order: stream count, then bytes per stream, then loss. For
                    // example, two streams where one reports 0 bytes fail with "only 1/2", and
                    // loss is never checked.
                    if (streams != 2)
                        return Fail($"UDP -P 2 INTEROP: expected 2 streams in the client's report, found {streams}");
                    if (streamsWithBytes != 2)
                        return Fail($"UDP -P 2 INTEROP (#399): only {streamsWithBytes}/2 streams carried bytes — " +
                                    "a stream is being dropped by a single-remote receive path");
                    if (lost != 0)
                        return Fail($"UDP -P 2 INTEROP: {lost} lost on a lossless 2×4 Mbps loopback run " +
                                    "(figures come from OUR envelope)");

                    return Pass($"UDP -P 2 INTEROP OK: 2/2 streams carried bytes, {lost} lost");
                }
                finally
                {
                    // The server is cancelled and given up to five seconds to stop. Errors here
                    // are swallowed so teardown cannot replace the outcome already returned.
                    serverCts.Cancel();
                    try { await serverTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
                }
            }
            catch (Win32Exception)
            {
                // Process.Start throws Win32Exception when it cannot find the executable.
                return Skip("iperf3 not installed");
            }
            catch (Exception ex) when (IsMissingExecutable(ex))
            {
                // Exceptions accepted by IsMissingExecutable are skips as well; every other
                // exception type becomes a failure below.
                return Skip("iperf3 not installed");
            }
            catch (Exception ex)
            {
                return Fail(ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Multicast capture via pcap for three seconds. A segment with no multicast traffic proves
        // nothing, so an empty capture is a skip, never a pass.
        private static async Task<PhaseOutcome> RunNpcapCaptureTestAsync(IServiceProvider provider)
        {
            try
            {
                int packetCount = 0;
                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                var capture = new NpcapMulticastCapture(loggerFactory.CreateLogger("SelfTest.NpcapMulticast"));
                packetCount = 0;
                // Interlocked keeps the count correct if PacketCaptured is raised on a thread
                // other than the one reading packetCount.
                capture.PacketCaptured += (_, _) => Interlocked.Increment(ref packetCount);

                // The three-second timeout is the normal way capture ends, which is why
                // OperationCanceledException is caught and ignored.
                using var cts = new CancellationTokenSource(3000);
                try
                {
                    await capture.CaptureAsync(null, false, cts.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (CaptureUnavailableException ex) when (ex.Availability.Blocker is CaptureBlocker.LibraryMissing
                                                                 or CaptureBlocker.PermissionDenied
                                                                 or CaptureBlocker.NoDevices)
                {
                    // Only these three blockers become skips; any other
                    // CaptureUnavailableException reaches the outer catch and fails the phase.
                    var detail = ex.Availability.Detail;
                    // The detail is appended in parentheses only when it is present, for example
                    // "NoDevices: <explanation> (<detail>)".
                    return Skip($"{ex.Availability.Blocker}: {ex.Availability.Explanation}" + (detail != null ? " (" + detail + ")" : ""));
                }

                if (packetCount == 0)
                    return Skip("0 multicast packets captured in 3s via pcap — a segment with no multicast traffic (normal on servers and on GitHub-hosted runners) exercises no part of the capture path, so nothing here is verified");

                return Pass($"{packetCount} multicast packets in 3s via pcap");
            }
            catch (Exception ex)
            {
                return Fail("NpcapCapture: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Cross-process iPerf round trips against our own server process, one per protocol × direction cell.
        private static IReadOnlyList<Func<Task<PhaseOutcome>>> CrossProcessIperfPhases(SelfInvocation selfInvocation, ILoggerFactory loggerFactory, IDnsResolver productDns)
        {
            // The array holds deferred calls, so no server or client starts until the caller
            // invokes an entry. The six cells are TCP upload, download, bidirectional, a
            // four-stream TCP upload, and UDP upload and download at 50 Mbps.
            return new Func<Task<PhaseOutcome>>[]
            {
                async () => await RunCrossProcessIperfTestAsync(selfInvocation, loggerFactory, productDns, new IPerfConfig
                {
                    Target = "127.0.0.1", Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Upload, DurationSeconds = 2, Streams = 1,
                }),
                async () => await RunCrossProcessIperfTestAsync(selfInvocation, loggerFactory, productDns, new IPerfConfig
                {
                    Target = "127.0.0.1", Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Download, DurationSeconds = 2, Streams = 1,
                }),
                async () => await RunCrossProcessIperfTestAsync(selfInvocation, loggerFactory, productDns, new IPerfConfig
                {
                    Target = "127.0.0.1", Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Bidirectional, DurationSeconds = 2, Streams = 1,
                }),
                async () => await RunCrossProcessIperfTestAsync(selfInvocation, loggerFactory, productDns, new IPerfConfig
                {
                    Target = "127.0.0.1", Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Upload, DurationSeconds = 2, Streams = 4,
                }),
                async () => await RunCrossProcessIperfTestAsync(selfInvocation, loggerFactory, productDns, new IPerfConfig
                {
                    Target = "127.0.0.1", Protocol = IPerfProtocol.Udp, Direction = IPerfDirection.Upload, DurationSeconds = 2, Streams = 1,
                    BandwidthBitsPerSec = 50000000L,
                }),
                async () => await RunCrossProcessIperfTestAsync(selfInvocation, loggerFactory, productDns, new IPerfConfig
                {
                    Target = "127.0.0.1", Protocol = IPerfProtocol.Udp, Direction = IPerfDirection.Download, DurationSeconds = 2, Streams = 1,
                    BandwidthBitsPerSec = 50000000L,
                }),
            };
        }

        // A TCP iPerf server must survive a client that connects and hangs up: only that client
        // shows whether the server is still accepting afterwards.
        private static async Task<PhaseOutcome> RunIPerfServerSurvivesClientDepartureAsync(SelfInvocation selfInvocation, ILoggerFactory loggerFactory, IDnsResolver productDns)
        {
            // When no process comes back, startError carries the reason, and it goes into the
            // failure message.
            var (serverProc, port, startError) = await StartIperfServerProcessAsync(selfInvocation);
            if (serverProc == null)
                return Fail("iPerf server process did not start: " + startError);

            try
            {
                // A bare connect and close sends no iPerf handshake; this is the departing client
                // the server must survive.
                using var tcp = new TcpClient();
                await tcp.ConnectAsync("127.0.0.1", port);
                tcp.Close();
                // The wait gives the server time to handle the dropped connection before the real
                // client arrives.
                await Task.Delay(500);

                var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
                var config = new IPerfConfig
                {
                    Target = "127.0.0.1",
                    Port = port,
                    Protocol = IPerfProtocol.Tcp,
                    Direction = IPerfDirection.Upload,
                    DurationSeconds = 2,
                    Streams = 1,
                };
                using var cts = new CancellationTokenSource(IPerfClientHangGuard);
                // This method has no catch, so if the server stopped accepting, the exception or
                // hang-guard cancellation goes to the caller instead of becoming a Fail here.
                var summary = await client.RunAsync(config, cts.Token);
                // The rate is shown in megabits per second with no decimals; for example, 1.5e9
                // bits per second prints as "1500 Mbps".
                return Pass($"Server survived disconnect. Recovery test: {summary.AverageBitsPerSecond / 1e6:F0} Mbps, {summary.TotalBytes} bytes");
            }
            finally
            {
                // Stopping the server in finally also covers the path where the recovery run
                // throws.
                KillServerProcess(serverProc);
            }
        }

        // TelvoMex as iPerf CLIENT against a real one-shot iperf3 server.
        private static async Task<PhaseOutcome> RunIperfClientAgainstRealServerAsync(ILoggerFactory loggerFactory, IDnsResolver productDns)
        {
            var port = DrawProvenIperfPort();
            Process? serverProc = null;
            try
            {
                // -1 makes the iperf3 server exit after serving one test, so it cannot outlive
                // this phase by accepting more clients.
                serverProc = Process.Start(new ProcessStartInfo("iperf3", $"-s -p {port} -1")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (serverProc == null)
                    return Skip("iperf3 not found");

                // A fixed wait lets iperf3 bind its port before the client connects; there is no
                // readiness check.
                await Task.Delay(500);

                var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
                var config = new IPerfConfig
                {
                    Target = "127.0.0.1",
                    Port = port,
                    Protocol = IPerfProtocol.Tcp,
                    Direction = IPerfDirection.Upload,
                    DurationSeconds = 2,
                    Streams = 1,
                };
                using var cts = new CancellationTokenSource(IPerfClientHangGuard);
                var summary = await client.RunAsync(config, cts.Token);
                return Pass($"TelvoMex→iperf3: {summary.AverageBitsPerSecond / 1e6:F0} Mbps, {summary.TotalBytes} bytes");
            }
            catch (Win32Exception)
            {
                // Only Win32Exception counts as "not installed" here; any other start or run error
                // is reported as an interop failure.
                return Skip("iperf3 not installed");
            }
            catch (Exception ex)
            {
                return Fail("Interop failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // With -1 the server may already have exited after its single test, so a failing
                // Kill is ignored.
                try { serverProc?.Kill(); } catch { }
            }
        }
    }
}
