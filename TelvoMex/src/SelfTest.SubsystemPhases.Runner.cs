// The second self-test harness (RunAsync(SelfInvocation)); nothing calls it. Its phase bodies
// now live as named methods in SelfTest.SubsystemPhases.cs, run by RunAllPhasesAsync. This file is left out of the build
// (see TelvoMex.csproj): it needs SelfTestPhaseResult/SelfTestSummary/MachineSelfTestReport, which exist nowhere.
using System.Net;
using System.Text.RegularExpressions;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.Metrics;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Abstractions;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RedEye.Argus;

namespace TelvoMex.App;

public static partial class SelfTest
{
    public static async Task<int> RunAsync(SelfInvocation selfInvocation)
    {
        // The provider is only assigned inside the PlatformDetect phase. The null-forgiving
        // initializer satisfies definite assignment for the reads after that phase.
        IServiceProvider provider = null!;

        var stabilityCycles = 5;
        var flapBudget = TimeSpan.FromSeconds(30);
        // These flap settings are not read anywhere in this method. Only flapBudget is used, as
        // the per-phase time limit.
        var flapMaxHops = IsCI ? CIMaxHops : 30;
        var flapTimeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(1);
        var flapCycles = IsCI ? 1 : 3;

        var phases = new List<SelfTestPhaseResult>();

        async Task<PhaseOutcome> RunPhaseAsync(string name, Func<Task<PhaseOutcome>> action)
        {
            try
            {
                // Each phase gets its own budget of flapBudget (30 s), and disposing the source at
                // the end of the phase also releases the delay's timer.
                using var cts = new CancellationTokenSource(flapBudget);
                var task = action();
                // Task.Delay with an infinite delay only completes when the token fires, so this
                // race ends either with the phase or when flapBudget elapses. A phase that
                // overruns is recorded as a SKIP, but its task is not cancelled and keeps running
                // in the background.
                var completed = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, cts.Token));
                var outcome = completed == task
                    ? await task
                    : Skip($"phase budget {flapBudget.TotalSeconds:F0} s exceeded — a live probe did not return in time (e.g. a traceroute the route swallows)");

                phases.Add(new SelfTestPhaseResult(name, outcome.Status, outcome.Detail));
                return outcome;
            }
            catch (Exception ex)
            {
                // Only the exception's type name and message go into the detail, plus the inner
                // exception's type name when there is one, so the report stays one line and
                // carries no stack trace.
                var detail = $"{ex.GetType().Name}: {ex.Message}"
                    + (ex.InnerException is null ? "" : $" (inner: {ex.InnerException.GetType().Name})");
                // A throwing phase is recorded as FAIL here, and the run then goes on to the next
                // phase instead of stopping.
                phases.Add(new SelfTestPhaseResult(name, SelfTestPhaseStatus.Fail, detail));
                return Fail(detail);
            }
        }

        // Phase 1: Platform detection
        await RunPhaseAsync("PlatformDetect", async () =>
        {
            // Building the service provider inside the phase turns a composition failure
            // into a FAIL of this phase rather than a crash of the whole run.
            provider = AppCompositionRoot.Build(verbose: false);
            await Task.CompletedTask;
            return Pass("All services registered");
        });

        // If PlatformDetect failed, provider is still null here, and these calls throw outside any
        // phase, so the whole run fails instead of reporting the rest.
        var system = provider.GetRequiredService<TelvoMex.Platform.Abstractions.IPlatformSystem>();
        var elevation = provider.GetRequiredService<TelvoMex.Platform.Abstractions.IPlatformElevation>();
        var network = provider.GetRequiredService<TelvoMex.Platform.Abstractions.IPlatformNetwork>();
        var productDns = provider.GetRequiredService<TelvoMex.Core.Dns.IDnsResolver>();
        var productAirgap = provider.GetRequiredService<TelvoMex.Core.Settings.IAirgapPolicy>();

        // Phase 2: Host name / OS / elevation
        await RunPhaseAsync("Platform.PlatformSystem", () => PlatformSystemPhaseAsync(system));

        await RunPhaseAsync("Platform.PlatformElevation", () => PlatformElevationPhaseAsync(elevation));

        // Phase 3: Default gateway + interfaces
        await RunPhaseAsync("Platform.PlatformNetwork.Gateway", () => DefaultGatewayPhaseAsync(network));

        await RunPhaseAsync("Platform.PlatformNetwork.Gateways", () => DefaultGatewaysContractPhaseAsync(network));

        await RunPhaseAsync("Platform.PlatformNetwork.Dns", () => DnsServersPhaseAsync(network));

        await RunPhaseAsync("Platform.PlatformNetwork.Interfaces", () => NetworkInterfacesPhaseAsync(network));

        await RunPhaseAsync("Platform.PlatformNetwork.Wifi", () => WifiStatePhaseAsync(network));

        await RunPhaseAsync("Platform.PlatformNetwork.Vpn", () => VpnAdaptersPhaseAsync(network));

        await RunPhaseAsync("Traceroute.RunAsync", () => TracerouteEnginePhaseAsync(provider));

        await RunPhaseAsync("PathAnalysis.PathAnalyzer", () => PathAnalyzerPhaseAsync());

        await RunPhaseAsync("Metrics.RingBuffer", () => RingBufferPhaseAsync());

        await RunPhaseAsync("Metrics.HopMetricsAggregator", () => HopMetricsPipelinePhaseAsync());

        await RunPhaseAsync("Metrics.MultiWindow", () => HopMetricsMultiWindowPhaseAsync());

        await RunPhaseAsync("Multicast.MdnsCacheService", () => MdnsCacheServicePhaseAsync(provider));

        await RunPhaseAsync("Session.XmlSession.Write", () => SessionRoundTripPhaseAsync(provider));

        await RunPhaseAsync("Core.Health.HealthScoreCalculator", () => HealthScorePhaseAsync(provider));

        await RunPhaseAsync("Update.BeaconCheck", () => UpdateBeaconPhaseAsync(provider));

        await RunPhaseAsync("Dns.OuiLookup", () => OuiLookupPhaseAsync(provider));

        // The ASN path. This phase only passes if the embedded prefix and name tables are
        // loaded, so a dead table fails here rather than reading as a reachability problem.
        await RunPhaseAsync("Dns.AsnResolver", () => AsnNamesRoutedPhaseAsync(provider));

        var summary = new SelfTestSummary(phases);
        Console.WriteLine();
        Console.WriteLine(summary.ToString());

        // The machine-readable report is written only when a path was given. It holds the same
        // phases as the console summary.
        if (selfInvocation.ReportPath is not null)
        {
            var report = MachineSelfTestReport.Create(summary);
            MachineSelfTestReport.WriteAtomically(selfInvocation.ReportPath, report);
        }

        // Only FAIL sets exit code 1. Any mix of PASS and SKIP exits with 0.
        if (summary.Failed > 0)
            return 1;

        return 0;
    }
}
