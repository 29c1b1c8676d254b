using System.Globalization;
using System.Linq;
using TelvoMex.Core.Dashboard;
using TelvoMex.UI.Modes;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App.CommandLine;

/// <summary>
/// Applies validated <see cref="CliOptions"/> to the <b>single main window</b> ViewModel. Every path
/// here is strictly in-process: it reuses the per-tab tracer, the existing <c>StartCommand</c> /
/// <c>StartTestCommand</c> / <c>StartCommand</c> entry points, and the standard mode switch, so a launch
/// intent behaves exactly as if the operator clicked through the UI (including surfacing any gating or
/// validation error in the normal status/error areas).
/// </summary>
internal static class StartupIntentApplier
{
    /// <summary>First problem a processed step wanted to report (T27); surfaced once at the end.</summary>
    private sealed class IntentReport
    {
        public string? FirstProblem { get; private set; }
        public void Note(string problem)
        {
            // Only the first note is kept, and later problems are dropped even if they look more
            // serious.
            if (FirstProblem is null) FirstProblem = problem;
        }
    }

    public static async Task ApplyAsync(MainWindowViewModel vm, CliOptions options, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(options);

        // Returns before logging and before any step runs. Subnet setup is skipped here too, so
        // its use depends on HasGuiIntent covering it.
        if (!options.HasGuiIntent)
        {
            logger.LogDebug("CLI startup intent: nothing to apply");
            return;
        }

        logger.LogInformation(
            "CLI startup intent: mode={Mode} trace=[{Trace}] monitor=[{Monitor}] probe={Probe} port={Port} dscp={Dscp} interval={Interval} paths={Paths} noStart={NoStart} import={Import} preset={Preset}",
            options.EffectiveMode,
            string.Join(" ", options.TraceTargets),
            string.Join(" ", options.MonitorTargets),
            options.ProbeMode ?? "(default)",
            options.Port?.ToString() ?? "(default)",
            options.Dscp ?? "(default)",
            options.IntervalSeconds?.ToString() ?? "(default)",
            options.MaxPaths ?? "(default)",
            options.NoStart,
            options.ImportPath ?? "(none)",
            options.PresetName ?? "(none)");

        var report = new IntentReport();

        // Targets and feature setup first, then the mode switch last so the visible mode matches what
        // was just configured. A failure in one step must not abort the rest; it is logged and the
        // remaining intents still run.
        await TryStep(logger, "trace targets", async () => await ApplyTraceAsync(vm, options, report, logger).ConfigureAwait(true));
        // Each TryStep awaits its step before the next one starts. ConfigureAwait(true) keeps the
        // continuations on the calling context, which these ViewModel writes depend on.
        await TryStep(logger, "monitor targets", async () => await ApplyMonitorAsync(vm, options, report, logger).ConfigureAwait(true));
        await TryStep(logger, "iperf", async () => await ApplyIPerfAsync(vm, options, logger).ConfigureAwait(true));
        await TryStep(logger, "snmp", async () => await ApplySnmpAsync(vm, options, logger).ConfigureAwait(true));
        await TryStep(logger, "multicast", async () => await ApplyMulticastAsync(vm, options, logger).ConfigureAwait(true));
        await TryStep(logger, "oui lookup", async () => await ApplyOuiAsync(vm, options, logger).ConfigureAwait(true));

        // Runs even if earlier steps threw, because TryStep catches the exception and logs it.
        await TryStep(logger, "mode switch", () =>
        {
            vm.SetMode(options.EffectiveMode);
            return Task.CompletedTask;
        });

        // Surface the first runtime problem in the status area instead of failing silently (T27).
        if (report.FirstProblem is { } problem) vm.StatusText = problem;

        // The subnet calculator is a modal dialog; opening it synchronously would block the rest of the
        // startup pipeline (the tray, theme and tips must still come up). Fire it last and detach it.
        if (options.SubnetCidr is { } cidr)
        {
            logger.LogInformation("CLI startup intent: opening subnet calculator for {Cidr}", cidr);
            // Detached by intent (see above): the returned task is deliberately unobserved.
            _ = vm.SubnetCalculatorWithCidrAsync(cidr);
        }
    }

    /// <summary>
    /// All exceptions are caught, and a failed step is only logged. It is never added to the
    /// report, so it does not show in the status text.
    /// </summary>
    private static async Task TryStep(ILogger logger, string what, Func<Task> step)
    {
        try
        {
            await step().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "CLI startup intent: {Step} failed", what);
        }
    }

    private static async Task ApplyTraceAsync(MainWindowViewModel vm, CliOptions o, IntentReport report, ILogger logger)
    {
        // An existing tab is reused for the first target only if it is pristine. Otherwise every
        // target opens a new tab.
        var seed = vm.ActiveTraceTab ?? vm.TraceTabs.FirstOrDefault();
        var reuseSeed = CanReuseTab(seed);

        // Probe modifiers are applied to the reused tab even with no trace targets, so "--dscp ef"
        // on its own still changes the current tab.
        if (reuseSeed && seed is not null)
            ApplyProbeModifiers(seed, o, logger);

        if (o.TraceTargets.Count == 0) return;

        for (var i = 0; i < o.TraceTargets.Count; i++)
        {
            var target = o.TraceTargets[i];
            var fresh = !(i == 0 && reuseSeed);
            // New tabs are opened with startTrace false, so that the modifiers and title are set
            // before any start.
            var tab = fresh ? vm.OpenNewTabWithTarget(target, startTrace: false) : seed!;
            if (fresh) ApplyProbeModifiers(tab, o, logger);
            tab.TargetInput = target;
            tab.TabTitle = target;

            if (!o.NoStart)
            {
                if (!tab.StartCommand.CanExecute(null))
                {
                    logger.LogWarning("CLI trace target {Target} could not be started (tab is not startable)", target);
                    continue;
                }

                await tab.StartCommand.ExecuteAsync(null).ConfigureAwait(true);
                // The error is read right after the awaited start, which assumes the tab has set
                // ValidationError by then.
                ReportTraceError(report, tab, target, logger);
            }
        }
    }

    /// <summary>
    /// Whether a tab is still pristine enough to carry the first Trace target (T26): not mid-trace and
    /// without typed-but-unsubmitted input. Extracted from the UI-thread flow so it is unit-testable.
    /// </summary>
    internal static bool CanReuseTab(TraceTabViewModel? tab) =>
        tab is not null && !tab.IsRunning && string.IsNullOrWhiteSpace(tab.TargetInput);

    /// <summary>Applies selected Trace controls from <paramref name="o"/> onto <paramref name="tab"/> (no-op when unset). Testable without a UI thread.</summary>
    internal static void ApplyProbeModifiers(TraceTabViewModel tab, CliOptions o, ILogger logger)
    {
        // --probe arp is Monitor-only, so it never changes a Trace tab's probe mode.
        if (o.ProbeMode is not null and not "arp") tab.SelectedProbeMode = ToTraceProbeMode(o.ProbeMode);
        if (o.Dscp is not null) tab.SelectedDscp = o.Dscp;
        if (o.IntervalSeconds is { } interval)
        {
            var label = SnapTraceInterval(interval);
            // Tell the operator when the trace cadence snapped their value (T20).
            if (!string.Equals(label, FormatSeconds(interval) + "s", StringComparison.Ordinal))
                logger.LogInformation("CLI --interval {Requested}s snapped to {Label} (trace supports {Options})",
                    interval, label, string.Join(", ", TraceIntervals.Select(t => t.Label)));
            tab.SelectedInterval = label;
        }
        if (o.MaxPaths is { } paths)
        {
            // Path Discovery's path count is a Multi-Target control (the single-host picker only lists
            // up to 4 and would fail to match 8/16/All).
            if (paths != "1") tab.MultiTargetMode = true;
            tab.SelectedMaxPaths = paths;
        }
    }

    private static void ReportTraceError(IntentReport report, TraceTabViewModel tab, string target, ILogger logger)
    {
        if (string.IsNullOrEmpty(tab.ValidationError)) return;
        report.Note(target + ": " + tab.ValidationError);
        logger.LogWarning("CLI trace target {Target} could not start: {Error}", target, tab.ValidationError);
    }

    private static async Task ApplyMonitorAsync(MainWindowViewModel vm, CliOptions o, IntentReport report, ILogger logger)
    {
        var dash = vm.Dashboard;

        // The interval is applied even without monitor targets. For example, 4 snaps to 3, because
        // the earlier tick wins a tie when 3 and 5 are equally close.
        if (o.IntervalSeconds is { } interval) dash.ProbeIntervalSeconds = SnapMonitorInterval(interval);
        if (o.PresetName is { } preset)
        {
            // If the preset command cannot run, nothing loads, but the info log below still
            // reports the current target count.
            if (dash.LoadPresetCommand.CanExecute(preset)) dash.LoadPresetCommand.Execute(preset);
            logger.LogInformation("CLI --preset {Preset} applied ({Count} targets loaded)", preset, dash.Targets.Count);
        }
        if (o.ImportPath is { } path)
        {
            var imported = await dash.ImportTargetsFromFileAsync(path).ConfigureAwait(true);
            // A negative count signals failure. Zero targets imported is logged as a success.
            if (imported < 0) report.Note(dash.AddTargetError ?? $"Could not import '{path}'");
            else logger.LogInformation("CLI --import {Path} added {Count} target(s)", path, imported);
        }

        // The probe mode and the add are skipped when only a preset or an import was given.
        if (o.MonitorTargets.Count == 0) return;

        if (o.ProbeMode is { } probe)
            dash.NewTargetProbeMode = ToMonitorProbeMode(probe, o.Port);
        else if (o.Port is { } port)
            dash.NewTargetProbeMode = ToMonitorProbeMode("tcp", port); // `--port` alone implies a TCP service check

        // AutoStartOnAdd is set only for this add and restored in finally, even if the command
        // throws.
        var previousAutoStart = dash.AutoStartOnAdd;
        try
        {
            dash.AutoStartOnAdd = !o.NoStart;
            // All targets are joined into one comma-separated input, so a single add handles them
            // all and reports one error.
            dash.NewTargetInput = string.Join(",", o.MonitorTargets);
            await dash.ConfirmAddTargetCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
        finally
        {
            dash.AutoStartOnAdd = previousAutoStart;
        }

        if (!string.IsNullOrEmpty(dash.AddTargetError))
        {
            report.Note(dash.AddTargetError);
            logger.LogWarning("CLI monitor targets failed: {Error}", dash.AddTargetError);
        }
    }

    private static async Task ApplyIPerfAsync(MainWindowViewModel vm, CliOptions o, ILogger logger)
    {
        if (o.IPerfHost is not { } host) return;

        // Server mode is cleared before client mode is set so the two flags never both read true.
        vm.IPerf.IsServerMode = false;
        vm.IPerf.IsClientMode = true;
        vm.IPerf.TargetHost = host;
        if (o.Port is { } port) vm.IPerf.Port = port.ToString();

        if (o.NoStart) return;

        if (vm.IPerf.StartTestCommand.CanExecute(null))
        {
            logger.LogInformation("CLI --iperf starting test against {Host}:{Port}", host, vm.IPerf.Port);
            // Not awaited, so a long test does not hold up the later steps. A fault here is never
            // observed and does not reach TryStep.
            _ = vm.IPerf.StartTestCommand.ExecuteAsync(null);
        }

        await Task.CompletedTask;
    }

    private static async Task ApplySnmpAsync(MainWindowViewModel vm, CliOptions o, ILogger logger)
    {
        if (o.SnmpHost is not { } host) return;

        vm.Snmp.TargetHost = host;
        if (o.Port is { } port) vm.Snmp.Port = port.ToString();

        if (o.NoStart) return;

        logger.LogInformation("CLI --snmp starting discovery against {Host}:{Port}", host, vm.Snmp.Port);
        // CanExecute is not checked here, unlike iperf, so the command itself has to handle a
        // start that is not allowed.
        _ = vm.Snmp.StartCommand.ExecuteAsync(null);

        await Task.CompletedTask;
    }

    private static async Task ApplyMulticastAsync(MainWindowViewModel vm, CliOptions o, ILogger logger)
    {
        if (!o.Multicast) return;

        if (o.MulticastGroup is { } group) vm.Multicast.GroupAddress = group;
        if (o.Port is { } port)
        {
            vm.Multicast.PortAny = false;
            vm.Multicast.Port = port;
        }

        // Without a group the join is skipped, so "--multicast" alone only opens the setup. The
        // port is still applied.
        if (o.NoStart || o.MulticastGroup is null) return;

        logger.LogInformation("CLI --multicast joining {Group}", vm.Multicast.GroupAddress);
        vm.Multicast.JoinGroupCommand.Execute(null);

        await Task.CompletedTask;
    }

    private static async Task ApplyOuiAsync(MainWindowViewModel vm, CliOptions o, ILogger logger)
    {
        if (o.OuiMac is not { } mac) return;

        // Initialized first so the lookup data exists before the search runs.
        await vm.OuiLookup.InitializeAsync().ConfigureAwait(true);
        vm.OuiLookup.IsMacLookupMode = true;
        vm.OuiLookup.SearchText = mac;

        if (o.NoStart) return;

        logger.LogInformation("CLI --oui looking up {Mac}", mac);
        await vm.OuiLookup.SearchCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    /// <summary>Canonical probe spelling → the <c>--trace</c> probe-mode selection label (<c>TraceTabViewModel.SelectedProbeMode</c>).</summary>
    internal static string ToTraceProbeMode(string canonical) => canonical switch
    {
        "udp" => "UDP/ECMP",
        "tcp" => "TCP SYN",
        _ => "ICMP",
    };

    /// <summary>
    /// Canonical probe spelling (+ optional <c>--port</c>) → the <c>--monitor</c> DSL spelling
    /// (<c>RuleBuilder.ParseSyntax</c> input), with the service defaults (UDP 53 DNS, TCP 443) when no
    /// port was given.
    /// </summary>
    internal static string ToMonitorProbeMode(string canonical, int? port) => canonical switch
    {
        "udp" => (MonitorProbeMode.Parse($"UDP:{port ?? 53}").Mode ?? MonitorProbeMode.Icmp).Canonical,
        "tcp" => (MonitorProbeMode.Parse($"TCP:{port ?? 443}").Mode ?? MonitorProbeMode.Icmp).Canonical,
        "arp" => MonitorProbeMode.Arp.Canonical,
        _ => MonitorProbeMode.Icmp.Canonical,
    };

    private static readonly (double Seconds, string Label)[] TraceIntervals =
        [(0.5, "0.5s"), (1, "1s"), (2, "2s"), (5, "5s"), (10, "10s")];

    /// <summary>Nearest supported trace interval label ("1s" not "1.0s").</summary>
    internal static string SnapTraceInterval(double seconds)
    {
        // Values below 0.5 snap to "0.5s" and values above 10 snap to "10s". Because of the strict
        // '<', a tie such as 1.5 keeps the earlier label, "1s".
        var best = TraceIntervals[0];
        foreach (var candidate in TraceIntervals)
            if (Math.Abs(candidate.Seconds - seconds) < Math.Abs(best.Seconds - seconds)) best = candidate;
        return best.Label;
    }

    // Supported Monitor interval ticks, in seconds.
    private static readonly int[] MonitorIntervals = [1, 2, 3, 5, 10, 15, 30, 60];

    /// <summary>Nearest supported Monitor interval tick.</summary>
    internal static int SnapMonitorInterval(double seconds)
    {
        // The same nearest-tick rule applies. For example, 0.2 becomes 1, 3600 becomes 60, and
        // 12.5 ties between 10 and 15 and keeps 10.
        var best = MonitorIntervals[0];
        foreach (var candidate in MonitorIntervals)
            if (Math.Abs(candidate - seconds) < Math.Abs(best - seconds)) best = candidate;
        return best;
    }

    /// <summary>Compact invariant seconds text ("0.5", "1", "2.25") for startup log lines.</summary>
    private static string FormatSeconds(double seconds) => seconds.ToString("0.##", CultureInfo.InvariantCulture);
}
