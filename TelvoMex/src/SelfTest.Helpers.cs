using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;

namespace TelvoMex.App;

/// <summary>
/// Built-in self-test that validates the application's core functionality.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Whether the test is running on a CI runner.
    /// Detected from the <c>CI</c> and <c>GITHUB_ACTIONS</c> environment variables.
    /// </summary>
    private static readonly bool IsCI =
        Environment.GetEnvironmentVariable("CI") == "true"
        || Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true";

    /// <summary>
    /// The probe timeout used on a CI runner.
    /// </summary>
    private static readonly TimeSpan CIProbeTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Traceroute hop cap used on a CI runner.
    /// </summary>
    private static readonly int CIMaxHops = 3;

    /// <summary>
    /// Cycle count for the path-stability phase on a CI runner.
    /// </summary>
    private static readonly int CIPathStabilityCycles = 2;

    /// <summary>
    /// Deadline for a fabrication probe.
    /// </summary>
    internal static readonly TimeSpan FabricationProbeTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The deadline a self-test phase enforces. Finite, so hanging code becomes a
    /// classified failure once it expires.
    /// </summary>
    internal static readonly TimeSpan DefaultPhaseDeadline = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The hang-safety deadline for every <c>IPerfClient</c> run in the iPerf self-test phases.
    /// It makes a stalled stream surface as a bounded failure rather than consuming the
    /// whole phase deadline, and is comfortably below that deadline.
    /// </summary>
    internal static readonly TimeSpan IPerfClientHangGuard = TimeSpan.FromSeconds(120);

    public readonly record struct PhaseOutcome
    {
        private readonly string _detail;

        private PhaseOutcome(PhaseVerdict verdict, string detail)
        {
            Verdict = verdict;
            _detail = detail;
        }

        public PhaseVerdict Verdict { get; }

        /// <summary>
        /// Why the phase reached its verdict. A phase that returned
        /// <c>default(PhaseOutcome)</c> gets an explanation naming that defect.
        /// </summary>
        public string Detail => _detail
            ?? "phase returned default(PhaseOutcome) — it never stated a verdict";

        public static PhaseOutcome Pass(string detail) => new(PhaseVerdict.Passed, detail);
        public static PhaseOutcome Fail(string reason) => new(PhaseVerdict.Failed, reason);
        public static PhaseOutcome Skip(string reason) => new(PhaseVerdict.Skipped, reason);
    }

    /// <summary>
    /// Spawns a <c>--iperf-server</c> child process and waits up to 5 s for the
    /// <c>READY</c> signal. The caller must kill the returned process when done.
    /// </summary>
    internal static async Task<(Process? Proc, string? Reason)> SpawnIperfServerProcessAsync(
        SelfInvocation self,
        int port)
    {
        try
        {
            var psi = new ProcessStartInfo(self.FileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            if (self.HostedDll != null)
                psi.ArgumentList.Add(self.HostedDll);

            psi.ArgumentList.Add("--iperf-server");
            psi.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));

            var proc = Process.Start(psi);
            if (proc is null)
                return (null, "Process.Start returned null");

            // The 5000 ms budget covers the whole READY wait, not each line; any output lines
            // before READY are skipped while the budget lasts.
            using var readyCts = new CancellationTokenSource(5000);
            try
            {
                while (!readyCts.IsCancellationRequested)
                {
                    var line = await proc.StandardOutput.ReadLineAsync(readyCts.Token).ConfigureAwait(false);
                    if (line == "READY")
                        return (proc, null);
                    // A null line means the child closed stdout, so it exited or will never
                    // signal; waiting longer would only burn the remaining budget.
                    if (line is null)
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Killed before stderr is read, because ChildStderrAsync reads to end and would
                // otherwise wait on a child that is still running.
                try { proc.Kill(); } catch { }
                var stderrText = await ChildStderrAsync(proc).ConfigureAwait(false);
                return (null, "Timeout waiting for READY signal" + stderrText);
            }

            // Reached only when stdout ended without READY. Kill is still attempted so stderr
            // reaches end of stream before it is read.
            try { proc.Kill(); } catch { }
            var stderrTxt = await ChildStderrAsync(proc).ConfigureAwait(false);
            return (null, "Server process exited before READY" + stderrTxt);
        }
        catch (Exception ex)
        {
            // Any start or read failure becomes a reason string, so callers only ever see a null
            // process plus a reason, never an exception.
            return (null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the child process's redirected stderr AFTER the child has exited, bounded so
    /// a child that left the pipe open cannot stall the caller. Returns either a leading
    /// <c>": &lt;content&gt;"</c> suffix or <c>" (the child wrote nothing to stderr)"</c>,
    /// ready to be appended to a failure reason.
    /// </summary>
    private static async Task<string> ChildStderrAsync(Process proc)
    {
        try
        {
            // ReadToEndAsync returns only once the child closes stderr; WaitAsync limits the wait
            // to 5 s and turns an overrun into TimeoutException.
            var text = await proc.StandardError
                .ReadToEndAsync()
                .WaitAsync(TimeSpan.FromSeconds(5))
                .ConfigureAwait(false);
            return !string.IsNullOrWhiteSpace(text)
                ? ": " + text.Trim()
                : " (the child wrote nothing to stderr)";
        }
        catch (TimeoutException)
        {
            return " (the child's stderr could not be read within 5 s)";
        }
        catch (Exception ex)
        {
            return " (the child's stderr could not be read: " + ex.GetType().Name + ")";
        }
    }

    /// <summary>Closes stdin to stop a <c>--iperf-server</c> child process.</summary>
    private static void KillServerProcess(Process proc)
    {
        try
        {
            // Closing stdin is the stop signal for the server child. It gets 2 s to exit on its
            // own before it is killed.
            try { proc.StandardInput.Close(); } catch { }
            if (!proc.WaitForExit(2000))
            {
                proc.Kill();
                proc.WaitForExit(1000);
            }
        }
        catch { }
        finally
        {
            // Disposal sits in finally so the handle is released even when Kill or WaitForExit
            // throws.
            try { proc.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Runs a single cross-process iPerf test: spawns a server child, configures the client
    /// with the OS-chosen port, runs the iPerf client, then kills the server.
    ///
    /// <para>
    /// Constructs the <see cref="IPerfClient"/> with the production
    /// <see cref="IDnsResolver"/>.
    /// </para>
    /// </summary>
    private static async Task<PhaseOutcome> RunCrossProcessIperfTestAsync(
        SelfInvocation self,
        ILoggerFactory loggerFactory,
        IDnsResolver productDns,
        IPerfConfig config)
    {
        var (serverProc, port, spawnReason) = await StartIperfServerProcessAsync(self);
        if (serverProc is null)
            return Fail($"iPerf server process did not start: {spawnReason}");

        try
        {
            // The port the server child reports overrides any port in the caller's config, so the
            // client always targets this child.
            config = config with { Port = port };
            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), TelvoMex.Platform.Net.PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            // Bounds the client run at IPerfClientHangGuard, below DefaultPhaseDeadline, so a
            // stalled stream fails this test rather than the whole phase.
            using var cts = new CancellationTokenSource(IPerfClientHangGuard);
            var summary = await client.RunAsync(config, cts.Token);

            var label = $"{config.Protocol}/{config.Direction}";
            var streams = config.Streams > 1 ? $", streams={config.Streams}" : "";
            // Converts bits per second to Mbps; for example 940,000,000 bits/s prints as "940
            // Mbps".
            var mbps = summary.AverageBitsPerSecond / 1_000_000.0;
            var jitter = summary.MeanJitterMs.HasValue
                ? $", jitter={summary.MeanJitterMs:F2}ms" : "";
            var loss = summary.OverallLossPercent.HasValue
                ? $", loss={summary.OverallLossPercent:F1}%" : "";

            // Bidirectional needs bytes in both directions. A run that reports throughput but
            // moved nothing one way would otherwise pass.
            var requiresUpload = config.Direction
                is IPerfDirection.Upload or IPerfDirection.Bidirectional;
            var requiresDownload = config.Direction
                is IPerfDirection.Download or IPerfDirection.Bidirectional;

            if (requiresUpload && summary.UploadBytes == 0)
                return Fail(label + " — 0 upload bytes transferred (server may have rejected connection)");
            if (requiresDownload && summary.DownloadBytes == 0)
                return Fail(label + " — 0 download bytes transferred (server may have rejected connection)");

            var detail = config.Direction == IPerfDirection.Bidirectional
                ? $" (up={summary.UploadBytes}, down={summary.DownloadBytes})"
                : "";
            return Pass($"{label}: {mbps:F0} Mbps, {summary.TotalBytes} bytes{detail}, {summary.DurationSeconds:F1}s{streams}{jitter}{loss}");
        }
        catch (Exception ex)
        {
            return Fail($"Cross-process {config.Protocol}/{config.Direction} failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Runs on pass, fail and exception alike, so no server child outlives this test.
            KillServerProcess(serverProc);
        }
    }

    /// <summary>
    /// Maps each opcode's numeric Value to its OpCode, built from every public static OpCode field
    /// of OpCodes. ToDictionary throws if two fields share a Value.
    /// </summary>
    private static readonly Dictionary<short, OpCode> OpCodeTable = typeof(OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => f.GetValue(null))
        .OfType<OpCode>()
        .ToDictionary(op => op.Value);

    /// <summary>
    /// Reads exactly <paramref name="buffer"/>.Length bytes from the stream, throwing if the
    /// peer closes before the buffer is full.
    /// </summary>
    internal static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        // A single ReadAsync may return fewer bytes than requested, so the loop continues until
        // the buffer is full.
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), ct);
            // Zero bytes means the peer closed, and further reads would also return zero, so the
            // loop throws instead of spinning.
            if (read == 0)
                throw new EndOfStreamException("peer closed mid-read");
            offset += read;
        }
    }

    /// <summary>Reads a single byte from the stream.</summary>
    internal static async Task<byte> ReadSingleByteAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[1];
        await ReadExactAsync(stream, buffer, ct);
        return buffer[0];
    }

    /// <summary>
    /// Reads the OS neighbour table and reports whether it holds a MAC-address entry,
    /// or <c>null</c> when no neighbour-table command could be run successfully.
    /// </summary>
    internal static async Task<bool?> NeighbourTableHasMacEntryAsync()
    {
        // On platforms other than Windows and macOS, "ip neigh show" is tried first and "arp -an"
        // is the fallback, in that order.
        var commands = OperatingSystem.IsWindows()
            ? new[] { (FileName: "arp", Arguments: "-a") }
            : OperatingSystem.IsMacOS()
                ? new[] { (FileName: "arp", Arguments: "-an") }
                : new[] { (FileName: "ip", Arguments: "neigh show"), (FileName: "arp", Arguments: "-an") };

        foreach (var (fileName, arguments) in commands)
        {
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var proc = Process.Start(psi);
                if (proc is null)
                    continue;

                // Stdout is drained before waiting for exit, so a full output pipe cannot leave
                // the child blocked and the wait unending.
                var output = await proc.StandardOutput.ReadToEndAsync();
                await proc.WaitForExitAsync();
                // A failed command gives no answer either way, so the next command is tried
                // instead of returning false.
                if (proc.ExitCode != 0)
                    continue;

                // Looks for the start of a MAC address, three hex pairs joined by ':' or '-', such
                // as "aa:bb:cc" or "0-1b-2c". The first command that succeeds decides the result,
                // even when no match is found.
                return Regex.IsMatch(output, @"\b[0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}[:-][0-9a-fA-F]{1,2}[:-]");
            }
            catch
            {
            }
        }

        // Null means no command ran successfully, which callers can tell apart from a table read
        // with no MAC entry.
        return null;
    }

    /// <summary>
    /// Host name for the export tests: index 1 carries CSV-hostile characters, index 2 a
    /// spreadsheet formula, every other index a plain numbered name.
    /// </summary>
    internal static string ExportTestHostName(int index) => index switch
    {
        1 => "Core, \"east\" rack\r\nrow 2",
        2 => "=HYPERLINK(\"http://example.invalid/\",\"x\")",
        _ => $"Host-{index:D2}",
    };

    public record TestResult(string Name, PhaseVerdict Verdict, string Detail, long ElapsedMs);

    internal readonly record struct SelfInvocation(string FileName, string? HostedDll);

    internal readonly record struct RegisteredPhase(string Name, bool NameIsLiteral);
}
