/*
 * Self-test phases that each return a PhaseOutcome through Pass, Fail or Skip, resolving their
 * services from the given provider. The autosave phase runs a SessionAutoSaver in a throwaway temp
 * directory, checks that an empty session writes nothing, and checks that a populated one is
 * saved, listed by SessionLibrary and reloaded with its hop row intact. Two WHOIS phases look up
 * fixed IPv4 and IPv6 addresses and pull organisation and network names from the reply text. The
 * alert phase sets very low thresholds on an AlertEngine, evaluates one high-RTT, lossy hop
 * snapshot five times and passes if any alert event fired.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    private static async Task<PhaseOutcome> PhaseSessionAutoSaveAsync(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var serializer = new Core.Session.XmlSessionSerializer(loggerFactory.CreateLogger<Core.Session.XmlSessionSerializer>());
        // A fresh GUID-named directory keeps parallel or leftover runs from seeing each other's
        // autosave files.
        var tmpDir = Path.Combine(Path.GetTempPath(), $"TelvoMex_autosave_test_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tmpDir);
        try
        {
            // The 500 ms interval here matches the delays below, which are sized as multiples of
            // it.
            var saver = new Core.Session.SessionAutoSaver(tmpDir, serializer,
                loggerFactory.CreateLogger<Core.Session.SessionAutoSaver>(),
                TimeSpan.FromMilliseconds(500), TimeSpan.FromHours(1), 10);
            // Empty document: the saver should skip (no session start, no traffic).
            saver.GetCurrentSession = () => new Core.Session.SessionDocument { Mode = Core.Session.SessionMode.Trace };
            // The delegate is replaced later while the saver keeps running, so the second check
            // relies on the saver calling it again rather than holding the first document.
            saver.Start();
            // 1500 ms gives three 500 ms intervals in which an empty-document save could have
            // appeared.
            await Task.Delay(1500);
            if (Directory.GetFiles(tmpDir, "autosave_*").Length != 0)
                return Fail("AutoSaver wrote a file for an EMPTY session document (#322)");

            // Non-empty document: expect a persisted autosave_* file.
            saver.GetCurrentSession = () => new Core.Session.SessionDocument
            {
                SavedAt = DateTimeOffset.UtcNow,
                Mode = Core.Session.SessionMode.Trace,
                TraceSessions =
                {
                    new Core.Session.TraceSessionData
                    {
                        Target = "8.8.8.8",
                        ResolvedIp = "8.8.8.8",
                        StartedAt = DateTimeOffset.UtcNow,
                        MaxHops = 30,
                        Hops =
                        {
                            new Core.Session.HopSnapshotData
                            {
                                // The hostname and ASN set here are the values compared after
                                // reloading.
                                Ttl = 1, IpAddress = "10.0.0.1", HostName = "gw.local", Asn = 64512, AvgRttMs = 1.25,
                            },
                        },
                    },
                },
            };
            await Task.Delay(2500); // debounce 500 ms + margin
            await saver.StopAsync(); // drains any pending debounced save
            await saver.DisposeAsync();

            // Files are counted only after StopAsync and DisposeAsync, so a save still pending at
            // the delay's end is already on disk.
            var files = Directory.GetFiles(tmpDir, "autosave_*");
            if (files.Length == 0)
                return Fail("AutoSaver wrote 0 files in 1.5s");

            // SessionLibrary picks the file up by scanning the session directory.
            var library = new Core.Session.SessionLibrary(tmpDir, tmpDir, serializer,
                loggerFactory.CreateLogger<Core.Session.SessionLibrary>());
            // The entry count only appears in the pass message and is not asserted.
            var entries = library.GetEntries();

            // The saved document keeps the hop rows inside its TraceSessionData.
            var loaded = serializer.Load(files[0]);
            // If Load returns null or there are no traces, the chain yields a hop count of 0 and
            // the next check fails.
            var firstTrace = loaded?.TraceSessions?.FirstOrDefault();
            var loadedTarget = firstTrace?.Target ?? "?";
            var loadedHops = firstTrace?.Hops.Count ?? 0;
            if (loadedHops == 0)
                return Fail("round-tripped session carries 0 hop rows (#322)");
            // The null-forgiving operator holds because a non-zero hop count implies firstTrace
            // was not null.
            if (firstTrace!.Hops[0].HostName != "gw.local" || firstTrace.Hops[0].Asn != 64512)
                return Fail("hop identity (hostname/ASN) lost in round trip (#322)");

            return Pass(
                $"{files.Length} autosave files, library={entries.Count} entries, " +
                $"loaded target={loadedTarget}, hops={loadedHops} (empty-doc skip verified)");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the phase's real outcome.
            try { Directory.Delete(tmpDir, recursive: true); } catch { }
        }
    }

    private static async Task<PhaseOutcome> PhaseWhoisAsync(IServiceProvider provider)
    {
        try
        {
            var policy = provider.GetRequiredService<Core.Settings.IAirgapPolicy>();
            var client = new WhoisClient(policy, null);
            // After 10 s the token cancels; the resulting exception is not a SocketException, so
            // it lands in the general catch and fails the phase.
            using var cts = new CancellationTokenSource(10000);
            var resp = await client.LookupAsync("8.8.8.8", cts.Token);
            if (string.IsNullOrEmpty(resp))
                return Fail("whois server returned an empty response");
            // Lines keep any trailing carriage return; the Trim calls below remove it from
            // extracted values.
            var lines = resp.Split('\n');
            // The value is the text after the last colon, so "OrgName: Example Corp" yields
            // "Example Corp", while a value containing a colon keeps only its final segment; "?"
            // means no matching line.
            var org = lines.FirstOrDefault(l => l.StartsWith("OrgName:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("org-name:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("Organization:", StringComparison.OrdinalIgnoreCase))?.Split(':').Last().Trim() ?? "?";
            var netName = lines.FirstOrDefault(l => l.StartsWith("NetName:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("netname:", StringComparison.OrdinalIgnoreCase))?.Split(':').Last().Trim() ?? "?";
            return Pass($"{lines.Length} lines, org={org}, net={netName}");
        }
        catch (WhoisAirgapBlockedException)
        {
            // A policy block is reported as Skip, not Fail, since suppressing the lookup is the
            // intended airgap behaviour.
            return Skip("airgap: WHOIS suppressed, no request left the machine");
        }
        catch (SocketException ex)
        {
            // Network unreachability also skips, leaving Fail for a reachable server that answered
            // badly.
            return Skip($"whois/TCP-43 unreachable: {ex.SocketErrorCode}");
        }
        catch (Exception ex) { return Fail($"Whois failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    private static async Task<PhaseOutcome> PhaseWhoisIpv6Async(IServiceProvider provider)
    {
        try
        {
            var policy = provider.GetRequiredService<Core.Settings.IAirgapPolicy>();
            var client = new WhoisClient(policy, null);
            using var cts = new CancellationTokenSource(10000);
            var resp = await client.LookupAsync("2001:4860:4860::8888", cts.Token);
            if (string.IsNullOrEmpty(resp))
                return Fail("whois server returned an empty response");
            var lines = resp.Split('\n');
            // Only the organisation is extracted for IPv6; no network name is read.
            var org = lines.FirstOrDefault(l => l.StartsWith("OrgName:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("org-name:", StringComparison.OrdinalIgnoreCase))?.Split(':').Last().Trim() ?? "?";
            return Pass($"{lines.Length} lines, org={org}");
        }
        catch (WhoisAirgapBlockedException)
        {
            return Skip("airgap: WHOIS suppressed, no request left the machine");
        }
        catch (SocketException ex)
        {
            return Skip($"whois/TCP-43 unreachable: {ex.SocketErrorCode}");
        }
        catch (Exception ex) { return Fail($"IPv6 Whois failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    // ---- P2: Alert chain test ----
    private static async Task<PhaseOutcome> PhaseAlertChainAsync(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        var thresholds = new Core.Dashboard.AlertThresholds
        {
            RttMs = 5, // very low threshold — any real RTT will trigger
            RttConsecutive = 2, // only 2 breaches needed for test speed
            LinkLossPercent = 1, // nearly any loss triggers
            LinkLossConsecutive = 2,
            NotifyNewPath = true,
        };
        var engine = new Core.Alerts.AlertEngine(thresholds, loggerFactory.CreateLogger("SelfTest.AlertChain"));
        var alertsFired = new List<string>();
        // Each raised alert is recorded as severity, rule key and quoted title, and only the
        // list's count is checked.
        engine.AlertRaised += (_, e) => alertsFired.Add($"{e.Severity}:{e.RuleKey}:\"{e.Title}\"");

        // Feed fake, high-RTT metrics.
        var agg = new Core.Metrics.HopMetricsAggregator(1, 100, null);
        var now = DateTimeOffset.UtcNow;
        // Iterations 0, 3, 6 and 9 record losses, 4 of 10 probes, and the rest record RTTs of 60,
        // 70, 90, 100, 120 and 130 ms, stamped from 10 s to 1 s before now.
        for (int i = 0; i < 10; i++)
        {
            var ts = now - TimeSpan.FromSeconds(10 - i);
            if (i % 3 == 0)
            {
                agg.Record(new Core.Probing.ProbeResult
                {
                    Timestamp = ts,
                    Ttl = 1,
                    PayloadSize = 64,
                    // Loss
                }, ts);
            }
            else
            {
                agg.Record(new Core.Probing.ProbeResult
                {
                    Timestamp = ts,
                    Ttl = 1,
                    ResponderIp = "10.0.0.1",
                    RttMs = 50 + (i * 10), // Consistently high RTT
                    PayloadSize = 64,
                }, ts);
            }
        }

        // The snapshot passed to the engine is built by hand: an average of 75 ms against the 5 ms
        // limit and 33.3% loss against 1%, so both rules breach on every evaluation.
        var snap = new Core.PathAnalysis.HopMetricsSnapshot
        {
            Ttl = 1,
            IpAddress = "10.0.0.1",
            AvgRttMs = 75,
            JitterMs = 15,
            LinkLossPercent = 33.3,
            LastRttMs = 100,
            MinRttMs = 50,
            MaxRttMs = 100,
        };

        // Five evaluations exceed the two consecutive breaches each rule needs, so at least one
        // alert is expected once the count is reached.
        for (int cycle = 0; cycle < 5; cycle++)
        {
            engine.Evaluate(Core.Alerts.AlertSubject.ForTarget("10.0.0.1"), snap, null);
        }

        // This keeps the method awaitable to match the other phases, since nothing else in it
        // awaits.
        await Task.CompletedTask;
        // Any fired alert passes; which rule fired is not checked.
        if (alertsFired.Count == 0)
            return Fail("0 alerts fired despite RTT>50ms (threshold=5ms) and ~33% loss (threshold=1%)");
        return Pass($"{alertsFired.Count} alerts fired after 5 evaluations (thresholds: RTT>5ms, loss>1%)");
    }
}
