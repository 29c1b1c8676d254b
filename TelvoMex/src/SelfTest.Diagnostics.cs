using TelvoMex.Core.GeoIp;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Reporting;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Traceroute;
using TelvoMex.Core.Tools;
using TelvoMex.Platform.Abstractions;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TelvoMex.Core;

namespace TelvoMex.App;

public static partial class SelfTest
{
    // ------------------------------------------------------------------
    // Phase W — the flap diagnostic.
    //
    // The self-test peer (SelfTestHost) is traced for several cycles back
    // to back, and a path analyzer counts the distinct paths and the path
    // changes it sees per target. A target whose first cycle returns no
    // responder at all is skipped; if every target is silent, the phase
    // skips. High totals are reported as a possible-flapping warning.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> Flap()
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var engine = provider.GetRequiredService<ITracerouteEngine>();
            var factory = provider.GetRequiredService<IProbeExecutorFactory>();

            // The executor is created once against SelfTestHost and reused for every target; when no
            // ICMP executor can be made, the returned skip outcome ends the phase before any trace
            // runs.
            var (executor, skip) = await TryCreateIcmpExecutorAsync(
                factory, SelfTestHost);
            if (executor is null) return skip!;

            // Every trace and inter-cycle delay of this phase shares one token, so flapBudget
            // bounds the whole phase rather than each target; expiry surfaces as
            // OperationCanceledException and is reported by the handler below.
            using var flapCts = new CancellationTokenSource(flapBudget);
            // The one self-test peer stands in for the public names this phase once traced.
            var targets = new[] { SelfTestHost };
            var targetResults =
                new Dictionary<string, (int paths, int changes, int hopRange, string note)>();

            // A cycle that returns no responder at all decides nothing: an
            // analyzer that never sees a path has no identity to compare, and
            // two runs that both come back empty are not "the same path" —
            // they are the same absence of one. Such a cycle counts as
            // SKIPPED, never as a low-change result.
            int silentTargets = 0;

            foreach (var target in targets)
            {
                var addrs = await Dns.GetHostAddressesAsync(target);
                // Only an IPv4 address is used; a target that resolves to IPv6 alone is recorded
                // with zero paths and changes, so it adds nothing to the warning totals and is not
                // counted as silent.
                var ip = addrs
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip is null)
                {
                    targetResults[target] = (0, 0, 0, "no IPv4");
                    continue;
                }

                var ipString = ip.ToString();
                // A fresh analyzer per target keeps path identities from one target out of the
                // other's change count.
                var analyzer = new PathAnalyzer(
                    null,
                    loggerFactory.CreateLogger(
                        $"SelfTest.Flap.{target}"));

                var config = new ProbeSessionConfig
                {
                    Target = target,
                    ResolvedIp = ipString,
                    MaxHops = flapMaxHops,
                    Timeout = flapTimeout,
                    Interval = TimeSpan.FromSeconds(1)
                };

                int pathChanges = 0;
                var hopCounts = new List<int>();

                // Every path change the analyzer reports is counted.
                analyzer.PathChanged += (_, _) => pathChanges++;

                for (int cycle = 0; cycle < flapCycles; cycle++)
                {
                    var result = await engine.RunAsync(
                        config, executor, flapCts.Token);
                    // The hop count is recorded before the silence check, but a silent target
                    // leaves through the stored result below, so its single entry is never read.
                    hopCounts.Add(result.HopCount);
                    analyzer.ProcessResult(result);

                    // The first cycle is the one that measures whether this
                    // network answers at all, so the skip is decided from
                    // that cycle alone.
                    if (cycle == 0
                        && result.Hops.All(h => h.ResponderIp is null))
                    {
                        silentTargets++;
                        targetResults[target] = (0, 0, 0,
                            "no responders — remaining cycles skipped");
                        break;
                    }

                    // Cancelled by the shared token too, so an expiring budget stops the loop here
                    // as well as inside RunAsync.
                    await Task.Delay(100, flapCts.Token);
                }

                // A target already present in the results was either without IPv4 or silent on its
                // first cycle; only targets that ran their cycles reach the Min and Max below.
                if (targetResults.ContainsKey(target)) continue;

                // hopCounts always holds at least one entry here, because flapCycles cycles ran
                // without the silent break. Example: hop counts 12, 14, 13 give hops=12-14 and a
                // hop range of 2.
                int minHops = hopCounts.Min();
                int maxHops = hopCounts.Max();
                targetResults[target] =
                    (analyzer.TotalPathsDiscovered, pathChanges,
                     maxHops - minHops,
                     $"paths={analyzer.TotalPathsDiscovered}, changes={pathChanges}, " +
                     $"hops={minHops}-{maxHops}");
            }

            string summary = string.Join(" | ",
                targetResults.Select(kv => $"{kv.Key}: {kv.Value.note}"));

            // EVERY target silent means no probe reached any router on
            // either address. Two analyzers that each saw an empty path
            // have nothing to compare and cannot differ, so the phase
            // measured nothing and must SKIP instead of passing.
            if (silentTargets == targets.Length)
            {
                return Skip(
                    "no router answered any probe for any target — flap " +
                    "detection cannot be verified on a network that returns " +
                    "nothing (guaranteed on GitHub-hosted runners). " + summary);
            }

            int totalPaths = targetResults.Values.Sum(v => v.paths);
            int totalChanges = targetResults.Values.Sum(v => v.changes);

            // Exceeding either threshold only prefixes a warning; the phase still passes, because
            // flapping on a live network is a finding, not a defect of the detector. Example: two
            // targets with 4 paths each give 8 paths, which is over 6 and triggers the warning.
            if (totalPaths > 6 || totalChanges > 8)
            {
                summary = $"WARNING: possible flapping ({totalPaths} paths, {totalChanges} changes). " + summary;
            }

            return Pass(summary);
        }
        catch (OperationCanceledException)
        {
            // Cancellation along this phase's own deadline is reported as a
            // failure of the phase with its budget named.
            return Fail(
                $"flap diagnostic did not finish within its {flapBudget.TotalSeconds:F0}s bounded " +
                "deadline — the budget clears the all-timeouts worst case of its own config, so " +
                "this is a wedge, not a slow network");
        }
        catch (Exception ex)
        {
            return Fail(
                $"Flap diagnostic failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Phase X — tracing and the CSV export round trip.
    //
    // This traces a real target, maps every hop to a probe record and
    // exports the records through the CSV exporter. The contract is that
    // the file carries a header naming its columns and that its data rows
    // are attributable to the target.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> TraceCompletion()
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var engine = provider.GetRequiredService<ITracerouteEngine>();
        var factory = provider.GetRequiredService<IProbeExecutorFactory>();

        var (executor, skip) = await TryCreateIcmpExecutorAsync(factory, SelfTestHost);
        if (executor is null) return skip!;

        ProbeSessionConfig config = new()
        {
            Target = SelfTestHost,
            ResolvedIp = SelfTestHost,
            MaxHops = 5,
            Timeout = TimeSpan.FromSeconds(2),
            Interval = TimeSpan.FromSeconds(1)
        };

        // No cancellation token is passed here, so this trace is bounded only by the engine's own
        // handling of the 5 hops and the 2-second timeout.
        TracerouteResult result = await engine.RunAsync(config, executor);

        // Each hop becomes one probe record; the exporter consumes nothing
        // else from a hop.
        var records = result.Hops.Select(h => new TelvoMex.Core.Session.ProbeRecordData
        {
            Timestamp = h.Timestamp,
            Ttl = h.Ttl,
            ResponderIp = h.ResponderIp,
            RttMs = h.RttMs,
            IcmpType = h.IcmpType,
            IcmpCode = h.IcmpCode
        }).ToList();

        // The exporter writes to an in-memory writer, so the round trip never touches the file
        // system.
        var exporter = new TelvoMex.Core.Session.CsvExporter(null);
        using var writer = new StringWriter();
        exporter.Export(writer, records, SelfTestHost);

        string csv = writer.ToString();
        // Splitting on '\n' and dropping blank lines tolerates both "\n" and "\r\n" line endings
        // and a trailing newline; Trim removes any leftover '\r' only for the emptiness test, so
        // it stays in the line text.
        string[] lines = csv.Split('\n')
            .Where(l => l.Trim().Length > 0).ToArray();

        // lines[0] assumes the export produced at least one non-blank line; an empty export throws
        // here and, with no catch in this phase, the exception reaches the caller.
        bool headerOk = lines[0].Contains("timestamp") && lines[0].Contains("ttl");
        bool rowTargetOk = lines.Length > 1 && lines[1].Contains(SelfTestHost);
        // Every line after the header is counted as a data row. Example: a header plus 5 hop rows
        // gives 6 lines and dataRows=5.
        int dataRows = lines.Length - 1;

        if (!headerOk)
        {
            return Fail(
                $"exported CSV header is '{lines[0]}' — it must name the timestamp " +
                "and ttl columns that every consumer of this file parses by name");
        }

        // The header is checked before the row count, so a wrong header fails even when there is
        // no data; an empty body on its own only skips the phase.
        if (dataRows == 0)
        {
            return Skip(
                $"the trace produced {result.HopCount} hops and the export has no " +
                "data rows — round-tripping real probe records cannot be verified " +
                "on a network that answers nothing");
        }

        if (!rowTargetOk)
        {
            return Fail(
                $"the first data row does not carry the target: '{lines[1]}' — the " +
                $"exporter was handed \"{SelfTestHost}\" and every row must be attributable to it");
        }

        return Pass(
            $"hops={result.HopCount}, csvLines={lines.Length}, header={headerOk}, " +
            $"targetColumn={rowTargetOk}, dataRows={dataRows}");
    }

    // ------------------------------------------------------------------
    // Phase Y — the Dashboard's add/start lifecycle and Stop All.
    //
    // The contract this asserts: two external adds produce two rows, and
    // StartAll followed by StopAll leaves IsProbing back at false. A row
    // the Dashboard drops or duplicates reports a wrong count; a StopAll
    // that leaves IsProbing true would leave the user unable to see that
    // the run is over.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> DashboardLifecycle()
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            // The null arguments leave optional collaborators unset; the rows come only from
            // external adds, so they need no other dependency.
            var vm = new DashboardViewModel(
                loggerFactory.CreateLogger<DashboardViewModel>(),
                productDns, productAirgap, null, null, null);

            // Two distinct peers on this machine: StartAll really probes them.
            vm.AddTargetFromExternal(SelfTestHost);
            vm.AddTargetFromExternal(SelfTestHostV6 != SelfTestHost ? SelfTestHostV6 : System.Net.IPAddress.Loopback.ToString());
            // Adds may complete asynchronously, so the count is read after a short settle delay
            // rather than straight after the calls.
            await Task.Delay(TimeSpan.FromMilliseconds(500));

            int  targetCount = vm.Targets.Count;
            bool isProbing   = vm.IsProbing;

            // StartAll and StopAll run only when their commands allow it; a command that cannot
            // execute leaves IsProbing as it was, and only the value after StopAll is asserted.
            if (vm.StartAllCommand.CanExecute(null))
                vm.StartAllCommand.Execute(null);

            await Task.Delay(TimeSpan.FromSeconds(1));

            bool isProbingAfterStart = vm.IsProbing;

            if (vm.StopAllCommand.CanExecute(null))
                vm.StopAllCommand.Execute(null);

            // Allow any async dispatch to drain.
            await Task.Delay(TimeSpan.FromMilliseconds(200));
            bool isProbingAfterStop = vm.IsProbing;

            // All state is sampled before any assertion, so the stop sequence always runs even
            // when the row count is already wrong.
            if (targetCount != 2)
            {
                return Fail(
                    $"two external adds produced {targetCount} rows");
            }

            if (isProbingAfterStop)
            {
                return Fail(
                    "StopAll left IsProbing true — #300's shape: the rows stop " +
                    "being shown as running while their probe loops carry on " +
                    "hitting the wire");
            }

            return Pass(
                $"targets={targetCount}, before={isProbing}, " +
                $"afterStart={isProbingAfterStart}, afterStop={isProbingAfterStop}");
        }
        catch (Exception ex)
        {
            return Fail(
                $"Dashboard lifecycle: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Phase Z — the Trace tab's Stop command and its running-state gate.
    //
    // With a valid target set, CanStart must be true. The phase starts a
    // real trace to SelfTestHost, stops it, and asserts IsRunning is false
    // afterwards.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> TraceTabStop()
    {
        try
        {
            var vm = new TraceTabViewModel(
                provider.GetRequiredService<IDnsResolver>(),
                provider.GetRequiredService<IAsnResolver>(),
                provider.GetRequiredService<IGeoIpService>(),
                provider.GetRequiredService<IProbeExecutorFactory>(),
                provider.GetRequiredService<ITracerouteEngine>(),
                provider.GetRequiredService<IPlatformElevation>(),
                provider.GetRequiredService<HealthScoreCalculator>(),
                provider.GetRequiredService<ILoggerFactory>()
                    .CreateLogger<TraceTabViewModel>(),
                provider.GetRequiredService<ITimerResolutionService>(),
                provider.GetRequiredService<ISettingsStore>(),
                provider.GetRequiredService<IPathMtuProbeSender>(),
                provider.GetRequiredService<IAirgapPolicy>());

            vm.TargetInput = SelfTestHost;
            // CanStart is sampled right after setting the target, before availability can skip the
            // phase, yet it is asserted only after the Stop below.
            bool canStartBefore = vm.CanStart;

            // A host that refuses ICMP skips the phase before any trace starts, so no Stop is
            // needed on that path.
            if (!vm.ProbeAvailability.Available)
            {
                return Skip(
                    "ICMP probing refused on this host — " +
                    vm.ProbeAvailability.Reason);
            }

            if (vm.StartCommand.CanExecute(null))
                vm.StartCommand.Execute(null);
            await Task.Delay(TimeSpan.FromSeconds(2));
            bool isRunning = vm.IsRunning;

            if (vm.StopCommand.CanExecute(null))
                vm.StopCommand.Execute(null);
            await Task.Delay(TimeSpan.FromMilliseconds(200));

            bool isRunningAfterStop = vm.IsRunning;

            // Start and Stop have already run by this point; the failure is reported afterwards so
            // a trace is never left running.
            if (!canStartBefore)
            {
                return Fail(
                    $"CanStart was false with TargetInput set to {SelfTestHost} — the Start " +
                    "button would be dead for a perfectly valid target");
            }

            if (isRunningAfterStop)
            {
                return Fail(
                    $"the Stop command left IsRunning true (hops={vm.Hops.Count}) — the " +
                    "tab keeps probing after the user stops it");
            }

            return Pass(
                $"canStart={canStartBefore}, wasRunning={isRunning}, afterStop={isRunningAfterStop}, " +
                $"hops={vm.Hops.Count}, paths={vm.Paths.Count}");
        }
        catch (Exception ex)
        {
            return Fail(
                $"TraceTab Stop: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Phase AA — the HTML single-target report shell.
    //
    // A short real trace is rendered through
    // HtmlReportGenerator.GenerateTraceReport. This asserts the output is
    // an HTML document, carries the target and contains a hop table.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> HtmlReportRender()
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var engine = provider.GetRequiredService<ITracerouteEngine>();
        var factory = provider.GetRequiredService<IProbeExecutorFactory>();

        string target = SelfTestHost;

        var (executor, skip) = await TryCreateIcmpExecutorAsync(factory, target);
        if (executor is null) return skip!;

        ProbeSessionConfig config = new()
        {
            Target = target,
            ResolvedIp = target,
            MaxHops = 5,
            Timeout = TimeSpan.FromSeconds(2),
            Interval = TimeSpan.FromSeconds(1)
        };

        TracerouteResult result = await engine.RunAsync(config, executor);

        var generator = new HtmlReportGenerator(
            loggerFactory.CreateLogger<HtmlReportGenerator>());

        // Duration and HealthScore are fixed literals; only the hop list comes from the trace. A
        // hop with no responder is shown as "*", and a missing RTT is rendered as 0.
        string html = generator.GenerateTraceReport(new TraceReportData
        {
            Target = target,
            ResolvedIp = target,
            Duration = "5 minutes",
            HealthScore = 85,
            Hops = result.Hops
            .Select(h => new HopReportData
            {
                Ttl = h.Ttl,
                IpAddress = h.ResponderIp ?? "*",
                AvgRttMs = h.RttMs.GetValueOrDefault()
            })
            .ToList()
        });

        // These are substring checks, not parsing; either the root element or a doctype satisfies
        // them, and either a table or a row tag counts as a hop table.
        bool wellFormed = html.Contains("<html") || html.Contains("<!DOCTYPE");
        // The target string is also passed as ResolvedIp, so its presence proves that one of the
        // two fields was rendered, not which one.
        bool carriesTarget = html.Contains(target);
        bool hasTable = html.Contains("<table") || html.Contains("<tr");
        int length = html.Length;

        return wellFormed && carriesTarget && hasTable
            ? Pass($"length={length}, html={wellFormed}, target={carriesTarget}, table={hasTable}")
            : Fail(
                $"the generated report is malformed: html={wellFormed}, target={carriesTarget}, " +
                $"table={hasTable}, length={length} — the target was passed as a literal and the " +
                "document shell owes nothing to the trace");
    }

    // ------------------------------------------------------------------
    // Phase AB — the fleet report render.
    // Drives HtmlReportGenerator.GenerateFleetReport with a known
    // FleetReportData payload. Asserts the rendered HTML carries the
    // fleet heading, the preset name and the status counts.
    // ------------------------------------------------------------------

    private static Task<PhaseOutcome> FleetReportRender()
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var generator = new HtmlReportGenerator(
            loggerFactory.CreateLogger<HtmlReportGenerator>());

        // The counts agree with the endpoint list: 4 targets made up of 2 healthy, 1 warning, 0
        // critical and 1 down. Only the heading, the preset name and the Healthy and Down labels
        // are asserted; the numbers themselves are not.
        string html = generator.GenerateFleetReport(new FleetReportData
        {
            PresetName = "Production Servers",
            TotalTargets = 4,
            HealthyCount = 2,
            WarningCount = 1,
            CriticalCount = 0,
            DownCount = 1,
            Endpoints = new[]
            {
                new EndpointReportData { Target = "8.8.8.8", Label = "Google DNS", StatusIcon = "🟢" },
                new EndpointReportData { Target = "1.1.1.1", Label = "Cloudflare", StatusIcon = "🟢" },
                new EndpointReportData { Target = "192.168.1.1", Label = "Gateway", StatusIcon = "🟡" },
                new EndpointReportData { Target = "10.0.0.99", Label = "Dead Server", StatusIcon = "⚫" },
            }
        });

        // Either casing of "fleet" is accepted.
        bool hasFleet = html.Contains("Fleet") || html.Contains("fleet");
        bool hasPreset = html.Contains("Production Servers");
        bool hasCounts = html.Contains("Healthy") && html.Contains("Down");
        int length = html.Length;

        return Task.FromResult(hasFleet && hasPreset && hasCounts
            ? Pass($"length={length}, fleet={hasFleet}, preset={hasPreset}, counts={hasCounts}")
            : Fail(
                $"the fleet report is missing content it was handed: fleet={hasFleet}, " +
                $"preset={hasPreset}, counts={hasCounts}, length={length} — the preset name and the four " +
                "status buckets came from literals in this phase"));
    }

    // ------------------------------------------------------------------
    // Phase AL — DashboardViewModel.RemoveAll.
    //
    // Asserts two facts:
    //  1. Three external rows land after three AddTargetFromExternal calls.
    //  2. RemoveAll leaves no row behind.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> DashboardCollectionClear()
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var vm = new DashboardViewModel(
            loggerFactory.CreateLogger<DashboardViewModel>(),
            productDns, productAirgap, null, null, null);
        // Clearing needs rows, not probes: the three public addresses stay data and are never sent to.
        vm.AutoStartOnAdd = false;

        vm.AddTargetFromExternal("8.8.8.8");
        vm.AddTargetFromExternal("1.1.1.1");
        vm.AddTargetFromExternal("9.9.9.9");
        // External adds may settle asynchronously, so the row count is read after a delay;
        // RemoveAll, by contrast, is read straight after execution and is therefore expected to
        // clear the rows synchronously.
        await Task.Delay(TimeSpan.FromMilliseconds(500));

        int before = vm.Targets.Count;

        // If RemoveAll cannot execute, the rows stay and the phase fails on the non-zero count.
        if (vm.RemoveAllCommand.CanExecute(null))
            vm.RemoveAllCommand.Execute(null);

        int after = vm.Targets.Count;

        await Task.CompletedTask;

        if (before != 3)
        {
            return Fail(
                $"three external adds produced {before} rows — RemoveAll has " +
                "nothing to prove against");
        }

        if (after != 0)
        {
            return Fail(
                $"RemoveAll left {after} of {before} rows — and by #300 every " +
                "surviving row keeps its probe loop on the wire");
        }

        return Pass($"before={before}, after={after}, cleared={after == 0}");
    }

    // ------------------------------------------------------------------
    // Phase AM — TraceTabViewModel Pause/Resume toggle.
    //
    // This asserts:
    //  1. Start the trace; the tab enters IsRunning.
    //  2. Pause: PauseCommand flips IsPaused to true.
    //  3. Pause: a second invocation flips IsPaused back to false —
    //     the same command resumes.
    //  4. Stop.
    // ------------------------------------------------------------------

    private static async Task<PhaseOutcome> TraceTabPauseResume()
    {
        try
        {
            var vm = new TraceTabViewModel(
                provider.GetRequiredService<IDnsResolver>(),
                provider.GetRequiredService<IAsnResolver>(),
                provider.GetRequiredService<IGeoIpService>(),
                provider.GetRequiredService<IProbeExecutorFactory>(),
                provider.GetRequiredService<ITracerouteEngine>(),
                provider.GetRequiredService<IPlatformElevation>(),
                provider.GetRequiredService<HealthScoreCalculator>(),
                provider.GetRequiredService<ILoggerFactory>()
                    .CreateLogger<TraceTabViewModel>(),
                provider.GetRequiredService<ITimerResolutionService>(),
                provider.GetRequiredService<ISettingsStore>(),
                provider.GetRequiredService<IPathMtuProbeSender>(),
                provider.GetRequiredService<IAirgapPolicy>());

            vm.TargetInput = SelfTestHost;
            // Availability is checked before Start, so a refusing host skips the phase without
            // starting anything.
            if (!vm.ProbeAvailability.Available)
            {
                return Skip(
                    "ICMP probing refused on this host — " +
                    vm.ProbeAvailability.Reason);
            }

            if (vm.StartCommand.CanExecute(null))
                vm.StartCommand.Execute(null);
            await Task.Delay(TimeSpan.FromSeconds(2));

            bool runningBefore = vm.IsRunning;
            bool pausedBefore  = vm.IsPaused;

            // Both pauses go through CanExecute; if the command is disabled, IsPaused keeps its
            // previous value and the step-by-step checks below report which step failed.
            if (vm.PauseCommand.CanExecute(null))
                vm.PauseCommand.Execute(null);
            await Task.Delay(TimeSpan.FromMilliseconds(300));

            bool pausedAfter1 = vm.IsPaused;

            if (vm.PauseCommand.CanExecute(null))
                vm.PauseCommand.Execute(null);
            await Task.Delay(TimeSpan.FromMilliseconds(300));

            bool pausedAfter2 = vm.IsPaused;

            // Stop runs before any verdict is returned, so every outcome, including the skip,
            // leaves the tab stopped.
            if (vm.StopCommand.CanExecute(null))
                vm.StopCommand.Execute(null);

            // Not running after 2 s is a skip, not a failure: pausing a trace that never started
            // proves nothing about the toggle.
            if (!runningBefore)
            {
                return Skip(
                    "the tab was not running after 2s, so the Pause/Resume toggle " +
                    $"had nothing to act on — no probe reached {SelfTestHost} from this machine");
            }

            if (pausedBefore)
            {
                return Fail(
                    "the tab reported IsPaused before Pause was ever invoked");
            }

            if (!pausedAfter1)
            {
                return Fail(
                    "the Pause command left IsPaused false — the tab keeps probing " +
                    "while the UI shows it paused");
            }

            if (pausedAfter2)
            {
                return Fail(
                    "the second Pause invocation did not resume — IsPaused is still " +
                    "true, so the toggle is one-way and the tab can never be restarted " +
                    "without a full Stop");
            }

            return Pass(
                $"running={runningBefore}, pausedBefore={pausedBefore}, " +
                $"afterPause={pausedAfter1}, afterResume={pausedAfter2}");
        }
        catch (Exception ex)
        {
            return Fail(
                $"Pause/Resume: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
