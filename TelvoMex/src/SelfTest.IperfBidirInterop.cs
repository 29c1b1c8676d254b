/*
 * Runs a loopback interop check of our iperf server against a real iperf3 --bidir client. It
 * probes for an iperf3 executable and starts an IPerfServer on the port returned by
 * StartIperfServerOnProvenPort. It then runs the client in JSON mode for two seconds. The summary
 * that the server raises through TestCompleted reaches this method through a TaskCompletionSource.
 * Forward bytes in the client's report must equal the server's upload count, and the reverse
 * sender's bytes must equal its download count. Once the server has started, a finally block
 * cancels it and waits for it on each return.
 */
using System.Diagnostics;
using System.Text.Json;
using TelvoMex.Core.IPerf;
using TelvoMex.Platform.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    /// <summary>
    /// Drive a real <c>iperf3 --bidir</c> client against our own server. It checks that the client's
    /// forward byte counts match what our server counted as upload. It also checks that the reverse
    /// (server→client) sender the client reports matches our server's download count.
    /// </summary>
    private static async Task<PhaseOutcome> RunIperfBidirInteropAsync(IServiceProvider provider)
    {
        try
        {
            // Probes for the executable. With UseShellExecute off, a missing iperf3 makes
            // Process.Start throw, and the outer catch routes that through IsMissingExecutable.
            // The version output is redirected but never read.
            using var versionProcess = Process.Start(new ProcessStartInfo("iperf3", "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // A null process counts as a skip rather than a failure.
            if (versionProcess == null)
            {
                return Skip("iperf3 not found");
            }
            await versionProcess.WaitForExitAsync();

            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
            using var serverCts = new CancellationTokenSource();
            // RunContinuationsAsynchronously keeps this method's continuation off the thread that
            // raises TestCompleted. TrySetResult ignores any later completion.
            var serverSummaryReady = new TaskCompletionSource<IPerfSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.TestCompleted += (_, summary) => serverSummaryReady.TrySetResult(summary);
            var (serverTask, port) = StartIperfServerOnProvenPort(server, serverCts.Token);
            // Gives the server half a second to begin listening before the client connects.
            await Task.Delay(500);
            try
            {
                // -t 2 runs a two-second test, and -J makes the client print the JSON report
                // parsed below.
                using var client = Process.Start(new ProcessStartInfo("iperf3", $"-c 127.0.0.1 -p {port} --bidir -t 2 -J")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (client == null)
                {
                    return Fail("iperf3 client process did not start");
                }
                // Both pipes are drained concurrently before waiting, so a full output buffer
                // cannot stall the client while it waits to exit.
                var stdoutTask = client.StandardOutput.ReadToEndAsync();
                var stderrTask = client.StandardError.ReadToEndAsync();
                // 120000 ms is the 120-second limit named in the failure message below.
                using var clientTimeout = new CancellationTokenSource(120000);
                try
                {
                    await client.WaitForExitAsync(clientTimeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // Kill errors are swallowed because the process may exit between the timeout
                    // and the kill.
                    try
                    {
                        client.Kill();
                    }
                    catch
                    {
                    }
                    return Fail("BIDIR INTEROP: real iperf3 --bidir client HUNG for 120s against our server (the EXCHANGE_RESULTS-held-hostage regression)");
                }
                var stdout = await stdoutTask;
                var stderr = await stderrTask;
                if (client.ExitCode != 0)
                {
                    return Fail($"BIDIR INTEROP: iperf3 --bidir exited {client.ExitCode}: {stderr.Trim()}");
                }

                // Output that is not valid JSON, or a missing property, throws here or below and
                // is reported by the general catch.
                using var report = JsonDocument.Parse(stdout);
                var end = report.RootElement.GetProperty("end");
                var sentBytes = end.GetProperty("sum_sent").GetProperty("bytes").GetInt64();
                var receivedBytes = end.GetProperty("sum_received").GetProperty("bytes").GetInt64();
                // Reads the peer's block size and sender stream count. These feed the tolerance
                // used by DescribeForwardByteMismatch and the allowance shown in the pass message.
                if (!IPerfInteropBounds.TryReadPeerBlockShape(report.RootElement, out var blockSize, out var senderStreams, out var shapeError))
                {
                    return Fail("BIDIR INTEROP (#381): " + shapeError);
                }
                if (sentBytes == 0)
                {
                    return Fail("BIDIR INTEROP: real iperf3 client reports 0 bytes sent");
                }
                if (receivedBytes == 0)
                {
                    return Fail("BIDIR INTEROP: real iperf3 client reports 0 bytes received — the #375 defect");
                }

                // Waits at most 5 seconds for the server's summary. A timeout throws and ends as a
                // failure in the general catch.
                var summary = await serverSummaryReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
                if (summary.UploadBytes == 0 || summary.DownloadBytes == 0)
                {
                    return Fail($"BIDIR INTEROP: our server's summary lost a direction (up={summary.UploadBytes}, down={summary.DownloadBytes})");
                }
                // Sent and received bytes may differ within a bound derived from blockSize and
                // senderStreams. A non-null result is the failure text.
                var forwardMismatch = IPerfInteropBounds.DescribeForwardByteMismatch(sentBytes, receivedBytes, blockSize, senderStreams);
                if (forwardMismatch != null)
                {
                    return Fail(forwardMismatch);
                }
                // Unlike the tolerant client-side comparison, this check requires exact equality
                // with the server's upload count.
                if (receivedBytes != summary.UploadBytes)
                {
                    return Fail($"BIDIR INTEROP (#381): forward sum_received={receivedBytes} but our server counted "
                        + $"uploadBytes={summary.UploadBytes} — the figure the client prints comes from OUR envelope and must match exactly");
                }

                // If the report has end.sum_sent_bidir_reverse, its bytes are used directly.
                // Otherwise the reverse total is rebuilt from the per-stream entries.
                long? reverseSentBytes = null;
                if (end.TryGetProperty("sum_sent_bidir_reverse", out var reverseSum))
                {
                    reverseSentBytes = reverseSum.GetProperty("bytes").GetInt64();
                }
                else
                {
                    const int expectedReverseStreams = 1;
                    var reverseStreams = 0;
                    long reverseBytes = 0;
                    var sawSenderFlag = false;
                    // Each stream's "sender" object carries a boolean "sender" flag, and false
                    // marks a server→client stream. For example, streams with {sender:true,
                    // bytes:1000} and {sender:false, bytes:800} give reverseStreams=1 and
                    // reverseBytes=800. Streams without a boolean flag are ignored.
                    foreach (var stream in end.GetProperty("streams").EnumerateArray())
                    {
                        if (stream.TryGetProperty("sender", out var senderEntry)
                            && senderEntry.TryGetProperty("sender", out var senderFlag)
                            && senderFlag.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        {
                            sawSenderFlag = true;
                            if (senderFlag.ValueKind == JsonValueKind.False)
                            {
                                reverseStreams++;
                                reverseBytes += senderEntry.GetProperty("bytes").GetInt64();
                            }
                        }
                    }
                    if (!sawSenderFlag)
                    {
                        return Fail("BIDIR INTEROP (#381): this iperf3's JSON has neither end.sum_sent_bidir_reverse nor a per-stream sender flag — the reverse direction cannot be attributed; run iperf3 --version and teach the phase this version's field names");
                    }
                    // The client runs without -P, so one reverse stream is expected. A count of
                    // zero or of two or more both fail.
                    if (reverseStreams != expectedReverseStreams)
                    {
                        return Fail($"BIDIR INTEROP (#381): expected {expectedReverseStreams} reverse "
                            + $"(server→client) stream in the client's report but found {reverseStreams}");
                    }
                    reverseSentBytes = reverseBytes;
                }
                // reverseSentBytes is always assigned by this point, so this lifted comparison
                // checks plain value equality.
                if (reverseSentBytes != summary.DownloadBytes)
                {
                    return Fail($"BIDIR INTEROP (#381): the client's report attributes {reverseSentBytes?.ToString() ?? "no bytes"} to the reverse (server→client) sender but our "
                        + $"server sent downloadBytes={summary.DownloadBytes} — the pre-fix envelope had no reverse entry at all");
                }

                // The "+#;-#;0" format shows the signed difference: 12 prints "+12", -4096 prints
                // "-4096", and 0 prints "0".
                return Pass($"BIDIR INTEROP OK: iperf3 sent={sentBytes} bytes, received={receivedBytes} bytes "
                    + $"(== our uploadBytes, {receivedBytes - sentBytes:+#;-#;0} vs its own send counter, within the {IPerfInteropBounds.PeerSentUndercountAllowance(blockSize, senderStreams)}-byte "
                    + $"cancellation allowance), reverse sender={reverseSentBytes} (== our downloadBytes); "
                    + $"our server: up={summary.UploadBytes}, down={summary.DownloadBytes}");
            }
            finally
            {
                // Cancels the server and waits for it for up to 5 seconds. Any exception,
                // including the timeout, is swallowed so that cleanup cannot replace the outcome
                // already returned.
                serverCts.Cancel();
                try
                {
                    await serverTask.WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch
                {
                }
            }
        }
        catch (Exception ex) when (IsMissingExecutable(ex))
        {
            return Skip("iperf3 not installed");
        }
        catch (Exception ex)
        {
            // Only exceptions that IsMissingExecutable accepts become a skip. JSON errors,
            // timeouts and all other exceptions end here as a failure named by type and message.
            return Fail($"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
