/*
 * Adds self-test phases to the nested phase scope, each returning an outcome built from product
 * services resolved through the shared provider. The dashboard phases each build a fresh view
 * model with automatic probing switched off, so they test row bookkeeping, filtering and CSV
 * export and import without sending traffic. Other phases check the vendor lookup against
 * malformed MACs, report which capture, scanning, raw-socket and elevation features the host
 * offers, and drive the alert engine through breach, recovery and breach again. The last phase
 * runs a real iperf3 client with omitted seconds against a server process this program starts.
 * Phases that create files or processes clean them up in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Tools;
using TelvoMex.UI.ViewModels;
using SharpPcap;

namespace TelvoMex.App;

public static partial class SelfTest
{
    private sealed partial class PhaseScope
    {
        // An empty, a garbage, a too-short or a null MAC must resolve to no
        // vendor. The valid control is OUI 00:00:0C (Cisco), which proves the
        // embedded database answers a well-formed lookup at all.
        internal async Task<PhaseOutcome> OuiDatabaseLookup()
        {
            var oui = provider.GetRequiredService<OuiDatabase>();

            // The valid lookup is taken first but judged last, after the malformed cases, so a
            // failure names every offender before the control is checked.
            var valid = oui.Lookup("00:00:0C:AA:BB:CC");
            var empty = oui.Lookup(string.Empty);
            var garbage = oui.Lookup("not-a-mac");
            var tooShort = oui.Lookup("AA:BB");
            var nullMac = oui.Lookup(null);

            // Lookup is synchronous; awaiting a completed task only keeps the async signature
            // shared with the other phases.
            await Task.CompletedTask;

            // Each malformed input that still yielded a vendor is recorded as input→vendor, so one
            // run reports all of them instead of stopping at the first.
            var offenders = new List<string>();
            if (empty is not null)
                offenders.Add("\"\"→" + empty.VendorName);
            if (garbage is not null)
                offenders.Add("\"not-a-mac\"→" + garbage.VendorName);
            if (tooShort is not null)
                offenders.Add("\"AA:BB\"→" + tooShort.VendorName);
            if (nullMac is not null)
                offenders.Add("null→" + nullMac.VendorName);

            if (offenders.Count > 0)
                return Fail("the OUI database returned a vendor for malformed input: " + string.Join(", ", offenders));

            if (valid is null)
                return Fail(
                    "00:00:0C:AA:BB:CC (Cisco) resolved to no vendor — the " +
                    "embedded OUI database is not answering a well-formed lookup, " +
                    "so the rejections above prove nothing");

            return Pass($"valid={valid.VendorName}, empty/garbage/tooShort/null all correctly rejected");
        }

        internal async Task<PhaseOutcome> DashboardTargetFilter()
        {
            try
            {
                var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
                // Each dashboard phase builds its own view model, passing null for the last three
                // constructor arguments, so rows from one phase never reach another.
                var vm = new DashboardViewModel(loggerFactory.CreateLogger<DashboardViewModel>(), productDns, productAirgap, null, null, null);
                // Filtering needs rows, not probes: the three public addresses stay data and are never sent to.
                vm.AutoStartOnAdd = false;
                vm.AddTargetFromExternal("8.8.8.8");
                vm.AddTargetFromExternal("1.1.1.1");
                vm.AddTargetFromExternal("9.9.9.9");
                // The half-second pause allows time for any asynchronous handling of the external
                // adds before the rows are counted.
                await Task.Delay(500);

                var total = vm.Targets.Count;
                // This is a plain substring match, and only one of the three added addresses
                // contains "8.8", so exactly one row is expected.
                var matching = vm.Targets.Where(t => t.Target.Contains("8.8")).ToList();

                // The row count is checked before the match count, so a lost or duplicated add is
                // reported as itself rather than as a filter mismatch.
                if (total != 3)
                    return Fail($"three external adds produced {total} rows");

                if (matching.Count != 1)
                    return Fail(
                        $"filtering three targets on \"8.8\" matched {matching.Count} rows, expected 1 " +
                        $"(rows: {string.Join(", ", vm.Targets.Select(t => t.Target))})");

                return Pass($"total={total}, matching8.8={matching.Count}");
            }
            catch (Exception ex)
            {
                // Any exception, from the constructor, the adds or the queries, becomes a failed
                // outcome instead of escaping the phase.
                return Fail("Filter: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        internal async Task<PhaseOutcome> PlatformFeatures()
        {
            var features = new List<string>();
            // At most one OS label is added; on any other OS the list starts with the capture
            // entry.
            if (OperatingSystem.IsWindows())
                features.Add("Windows(full)");
            else if (OperatingSystem.IsMacOS())
                features.Add("macOS(raw-sockets)");
            else if (OperatingSystem.IsLinux())
                features.Add("Linux(raw-sockets)");

            var hasPcap = false;
            try
            {
                // Any exception while enumerating capture devices is treated as "no", just like an
                // empty device list.
                hasPcap = CaptureDeviceList.Instance.Count > 0;
            }
            catch
            {
            }
            features.Add(hasPcap ? "Npcap/libpcap(yes)" : "Npcap/libpcap(no)");

            var nmap = "Nmap(no)";
            try
            {
                var detector = provider.GetRequiredService<ExternalToolDetector>();
                // Maps the detector's answer to a label; any other value, or an exception while
                // resolving or querying the detector, leaves "Nmap(no)".
                nmap = detector.Describe(ExternalTool.Nmap) switch
                {
                    ToolAvailability.Present => "Nmap(yes)",
                    ToolAvailability.Unknown => "Nmap(undetermined)",
                    _ => "Nmap(no)",
                };
            }
            catch
            {
            }
            features.Add(nmap);

            var rawSocket = false;
            try
            {
                // Opening an IPv4 raw ICMP socket is the test itself: if it opens, the process may
                // create raw sockets. It is closed at once and never used.
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
                socket.Close();
                rawSocket = true;
            }
            catch
            {
            }
            features.Add(rawSocket ? "RawSocket(yes)" : "RawSocket(no)");
            features.Add(elevation.IsElevated ? "Elevated(yes)" : "Elevated(no)");

            await Task.CompletedTask;
            // This phase always passes because it reports capabilities; a missing feature appears
            // as "(no)" in the message rather than as a failure.
            return Pass(string.Join(", ", features));
        }

        internal async Task<PhaseOutcome> DashboardMultiTargetCycles()
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var vm = new DashboardViewModel(loggerFactory.CreateLogger<DashboardViewModel>(), productDns, productAirgap, null, null, null);
            vm.AutoStartOnAdd = false;

            // Five rows are added straight to the collection, bypassing the add path, with
            // documentation-range addresses and zero-padded labels such as Host-01.
            for (var i = 1; i <= 5; i++)
                vm.Targets.Add(new DashboardRowViewModel { Target = $"192.0.2.{i}", Label = $"Host-{i:D2}", ProbeMode = "ICMP" });

            // Thirty simulated cycles each add one send and one receive and write a healthy,
            // loss-free snapshot, so every row ends at TotalSent 30 with no network traffic.
            for (var cycle = 0; cycle < 30; cycle++)
            {
                foreach (var row in vm.Targets)
                {
                    row.TotalSent++;
                    row.TotalReceived++;
                    row.AvgRttMs = 12.5;
                    row.WindowLossPercent = 0;
                    row.HealthStatus = "Healthy";
                }
            }

            await Task.CompletedTask;

            // Failures in this phase are thrown as exceptions rather than returned through Fail.
            if (vm.Targets.Count != 5)
                throw new Exception($"Expected 5 targets, got {vm.Targets.Count}");

            foreach (var row in vm.Targets)
            {
                if (row.TotalSent != 30)
                    throw new Exception($"Target {row.Target}: expected TotalSent=30, got {row.TotalSent}");
                if (row.HealthStatus != "Healthy")
                    throw new Exception("Target " + row.Target + ": expected Healthy, got " + row.HealthStatus);
            }

            // HealthyCount comes from the view model, not from the loop, so checking it shows
            // whether the view model picked up the HealthStatus values set directly on the rows.
            if (vm.HealthyCount != 5)
                throw new Exception($"Expected HealthyCount=5, got {vm.HealthyCount}");

            return Pass($"5 targets × 30 cycles: sent=30 each, all Healthy, HealthyCount={vm.HealthyCount}");
        }

        internal async Task<PhaseOutcome> MonitorAlertLinkLoss()
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            // Only link loss is armed: latency, RTT and jitter are null and both notices are off,
            // so the 50% rule needing three consecutive breaches is the one under test.
            var thresholds = new AlertThresholds
            {
                DeltaLatencyMs = null,
                RttMs = null,
                LinkLossPercent = 50,
                LinkLossConsecutive = 3,
                JitterMs = null,
                NotifyNewPath = false,
                NotifyUnusualIcmp = false,
            };
            var engine = new AlertEngine(thresholds, loggerFactory.CreateLogger("SelfTest.MonitorAlertLinkLoss"));
            var alertsFired = new List<AlertEvent>();
            // The handler records each raised alert in order, and the phase compares counts before
            // and after each stage.
            engine.AlertRaised += (_, e) => alertsFired.Add(e);

            // A loss of 75% is above the 50% threshold, and three evaluations meet the consecutive
            // count of 3.
            var breach = new HopMetricsSnapshot { Ttl = 1, IpAddress = "192.0.2.1", LinkLossPercent = 75 };

            for (var i = 0; i < 3; i++)
                engine.Evaluate(AlertSubject.ForTarget("192.0.2.1"), breach, null);

            // At least one alert is required, not exactly one.
            if (alertsFired.Count < 1)
                throw new Exception($"Expected alert to fire after 3 consecutive >50% loss; got {alertsFired.Count}");

            var initialCount = alertsFired.Count;

            // A single sample at 10% is below the threshold and breaks the consecutive run, so the
            // three breaches that follow must build a new run of 3 to fire again.
            var recovery = new HopMetricsSnapshot { Ttl = 1, IpAddress = "192.0.2.1", LinkLossPercent = 10 };
            engine.Evaluate(AlertSubject.ForTarget("192.0.2.1"), recovery, null);
            var beforeRefire = alertsFired.Count;

            for (var i = 0; i < 3; i++)
                engine.Evaluate(AlertSubject.ForTarget("192.0.2.1"), breach, null);

            // Passing needs at least one new alert after the recovery; if the engine stayed
            // latched on the first alert, the count would not grow.
            if (alertsFired.Count <= beforeRefire)
                throw new Exception(
                    $"Expected alert to re-fire after recovery + 3 more breaches; " +
                    $"alerts before re-fire={beforeRefire}, after={alertsFired.Count}");

            await Task.CompletedTask;
            return Pass(
                $"alerts fired={alertsFired.Count} (initial={initialCount}, after re-fire={alertsFired.Count}); " +
                $"first description='{alertsFired[0].Description}'");
        }

        /// <summary>
        /// The label written for row <paramref name="i"/> of the CSV round trip: row 1 holds a comma, a
        /// quote and a line break (all three force RFC 4180 quoting), row 2 is shaped as a spreadsheet
        /// formula, every other row is plain text.
        /// </summary>
        private static string RoundTripLabel(int i) => i switch
        {
            1 => "Core, \"north\" rack\r\nsecond line",
            2 => "=SUM(A1:A2)",
            _ => $"Host {i}",
        };

        internal async Task<PhaseOutcome> DashboardCsvRoundTrip()
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            // A GUID-named folder under the temp path keeps repeated or parallel runs from sharing
            // a file; finally deletes it with its contents.
            var tempDir = Path.Combine(Path.GetTempPath(), $"telvomex-selftest-csv-{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);
            var csvPath = Path.Combine(tempDir, "targets.csv");

            try
            {
                string[] modes = { "ICMP", "TCP:443", "ARP", "UDP:53", "UDP:123" };
                var vm = new DashboardViewModel(loggerFactory.CreateLogger<DashboardViewModel>(), productDns, productAirgap, null, null, null);
                vm.AutoStartOnAdd = false;
                // Supplies the export path through the view model's request delegate, so the
                // command needs no user choice.
                vm.RequestExportFilePath = () => Task.FromResult<string>(csvPath);

                var written = new List<(string Target, string Label, string Group, string ProbeMode)>();
                for (var i = 1; i <= 20; i++)
                {
                    // Example: i=3 gives group "Group, C" because divisibility by 3 is tested
                    // first, and mode modes[3]="UDP:53"; i=6 is also "Group, C", not GroupB; i=5
                    // gives modes[0]="ICMP".
                    var row = (
                        Target: $"192.0.2.{i}",
                        Label: RoundTripLabel(i),
                        Group: i % 3 == 0 ? "Group, C" : i % 2 == 0 ? "GroupB" : "GroupA",
                        ProbeMode: modes[i % modes.Length]);
                    written.Add(row);
                    vm.Targets.Add(new DashboardRowViewModel { Target = row.Target, Label = row.Label, Group = row.Group, ProbeMode = row.ProbeMode });
                }

                // Exports the twenty rows through the same command a user runs; the file and its
                // header are checked before any import.
                await vm.ExportListCommand.ExecuteAsync(null);

                if (!File.Exists(csvPath))
                    return Fail("CSV not created at " + csvPath);

                // The raw bytes are read only to report the file size in the pass message.
                var csvBytes = await File.ReadAllBytesAsync(csvPath);
                // Only the first line is compared, and it must exactly match the four column names
                // the import expects, in that order.
                var header = File.ReadLines(csvPath).FirstOrDefault();
                if (header != "target,label,group,probe_mode")
                    return Fail("the export's header is '" + header + "' — the import reads target,label,group,probe_mode");

                // A second, empty view model imports the file, so every row it holds came from the
                // CSV and not from the exporter's state.
                var vm2 = new DashboardViewModel(loggerFactory.CreateLogger<DashboardViewModel>(), productDns, productAirgap, null, null, null);
                vm2.AutoStartOnAdd = false;
                vm2.RequestImportFilePath = () => Task.FromResult<string>(csvPath);

                await vm2.ImportListCommand.ExecuteAsync(null);

                // On a count mismatch, the import's own error text is added to the message.
                if (vm2.Targets.Count != written.Count)
                    return Fail(
                        $"expected {written.Count} imported targets, got {vm2.Targets.Count}; " +
                        $"import said: {vm2.AddTargetError}");

                // Rows are paired by position, so the import must keep file order. Every field
                // must match exactly, so any escaping or prefix added on export and not removed on
                // import shows up as a mismatch.
                var mismatches = written
                    .Select((w, i) => (Written: w, Read: vm2.Targets[i]))
                    .Where(p => p.Read.Target != p.Written.Target
                                || p.Read.Label != p.Written.Label
                                || p.Read.Group != p.Written.Group
                                || p.Read.ProbeMode != p.Written.ProbeMode)
                    .Select(p =>
                        $"{p.Written.Target}: wrote [{p.Written.Label}|{p.Written.Group}|{p.Written.ProbeMode}] " +
                        $"read [{p.Read.Label}|{p.Read.Group}|{p.Read.ProbeMode}]")
                    .ToList();

                // Only the first three mismatches are listed, with CR and LF written as \r and \n
                // so the message stays on one line.
                if (mismatches.Count > 0)
                    return Fail(
                        $"{mismatches.Count} of {written.Count} rows did not read back as written: " +
                        string.Join("; ", mismatches.Take(3)).Replace("\r", "\\r").Replace("\n", "\\n"));

                return Pass(
                    $"export+import round-trip: {written.Count} targets as target,label,group,probe_mode, " +
                    $"every field read back as written across {modes.Length} probe modes " +
                    $"(a label holding a comma, a quote and a line break, and one shaped as a formula), {csvBytes.Length} bytes");
            }
            finally
            {
                try
                {
                    // The recursive delete runs on pass, fail or exception, and an error here is
                    // ignored so cleanup cannot replace the phase's outcome.
                    Directory.Delete(tempDir, true);
                }
                catch
                {
                }
            }
        }

        // An iperf3 client run with -O against our server: the bytes the server
        // reports must match what the client sent after its omitted seconds; a
        // server that counts the omitted seconds reports about twice as much.
        internal async Task<PhaseOutcome> IperfOmitInterop()
        {
            try
            {
                // Checks for a runnable iperf3: a start failure (Win32Exception), a null process
                // or a non-zero exit from --version makes the phase skip rather than fail.
                var versionInfo = new ProcessStartInfo("iperf3", "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var verProc = Process.Start(versionInfo);
                if (verProc is null)
                    return Skip("iperf3 not found");
                await verProc.WaitForExitAsync();
                if (verProc.ExitCode != 0)
                    return Skip("iperf3 not found");
            }
            catch (Win32Exception)
            {
                return Skip("iperf3 not installed");
            }

            // Starts this program's own iperf server as a separate process and gets its port; a
            // null process ends the phase with the returned error.
            var (serverProc, port, error) = await StartIperfServerProcessAsync(selfInvocation);
            if (serverProc is null)
                return Fail("iPerf server process did not start: " + error);

            try
            {
                // The client runs 2 measured seconds after 2 omitted ones (-O 2) at 50 Mbit/s with
                // JSON output, so the omitted seconds decide whether the server's total is right.
                var clientInfo = new ProcessStartInfo("iperf3", $"-c 127.0.0.1 -p {port} -t 2 -O 2 -b 50000000 -J")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var clientProc = Process.Start(clientInfo);
                if (clientProc is null)
                    return Fail("failed to start iperf3 client");

                // Standard output is read to the end, then standard error, and only then does the
                // phase wait for exit.
                var output = await clientProc.StandardOutput.ReadToEndAsync();
                var stderr = await clientProc.StandardError.ReadToEndAsync();
                await clientProc.WaitForExitAsync();

                if (clientProc.ExitCode != 0)
                    return Fail($"iperf3 client failed (exit={clientProc.ExitCode}): {stderr.Trim()}");

                long sentBytes, receivedBytes;
                double bitsPerSecond;
                try
                {
                    // Reads end.sum_sent for the client's bytes and rate and end.sum_received for
                    // the total the server reported back. A missing property or a wrong value type
                    // fails with the output length instead of throwing.
                    var doc = JsonDocument.Parse(output);
                    var end = doc.RootElement.GetProperty("end");
                    var sumSent = end.GetProperty("sum_sent");
                    bitsPerSecond = sumSent.GetProperty("bits_per_second").GetDouble();
                    sentBytes = sumSent.GetProperty("bytes").GetInt64();
                    receivedBytes = end.GetProperty("sum_received").GetProperty("bytes").GetInt64();
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    return Fail($"iperf3 completed (exit=0) but its JSON could not be read ({ex.GetType().Name}). Output length={output.Length}");
                }

                // Guards the division below against a zero or negative byte count.
                if (sentBytes <= 0)
                    return Fail($"iperf3→TelvoMex: the client's sender line reads {sentBytes} bytes");

                // Example: 12,500,000 bytes sent and 12,600,000 reported gives about 1.008, inside
                // 0.8–1.25; a server that also counted the two omitted seconds would report
                // roughly 25,000,000, a ratio near 2, and fail.
                var ratio = (double)receivedBytes / sentBytes;
                if (ratio < 0.8 || ratio > 1.25)
                    return Fail(
                        $"iperf3 -O 2 → TelvoMex (#1021): the client sent {sentBytes} bytes after its " +
                        $"omitted seconds and our server reported {receivedBytes} ({ratio:P1}), outside {0.8:P0}–{1.25:P0} — a server that counts the omitted " +
                        $"seconds reports about {2d:P0}");

                return Pass(
                    $"iperf3 -O 2→TelvoMex: {bitsPerSecond / 1e6:F0} Mbps, sent {sentBytes} bytes after the " +
                    $"omitted seconds, server reported {receivedBytes} ({ratio:P1})");
            }
            finally
            {
                // The server process is killed on every path once it has started, including
                // failures and exceptions.
                KillServerProcess(serverProc);
            }
        }
    }
}
