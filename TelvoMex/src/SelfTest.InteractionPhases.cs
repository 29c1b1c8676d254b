/*
 * Runs interactive self-test phases and turns each into a PhaseOutcome through Pass, Fail or Skip.
 * Each phase builds real serializers, view models, engines and probe executors, mostly from the
 * shared provider. It drives them the way a user would, then reads their state back. Checks run in
 * a fixed order, so the first broken rule decides the failure message. Phases that write to disk
 * use a unique temp path and delete it in a finally block, ignoring deletion errors. Timed phases
 * wait with fixed Task.Delay periods instead of completion signals, so a slow host can change
 * their result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.Lifecycle;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Session;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Tools;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using TelvoMex.UI.Dialogs;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

public static partial class SelfTest
{
    private sealed partial class InteractionPhases
    {
        /// <summary>
        /// Saves a session with one trace session and a dashboard preset of two targets to a temp
        /// file, then loads it back. It checks the preset name, the target count, the first target
        /// and the single trace session. Unlike the other phases it has no catch, so an exception
        /// from Save or Load escapes to the caller once the temp file is removed.
        /// </summary>
        internal async Task<PhaseOutcome> DashboardPresetRoundTrip()
        {
            // Completes at once; the work below is synchronous and the async signature only
            // matches the other phases.
            await Task.CompletedTask;
            var factory = provider.GetRequiredService<ILoggerFactory>();
            var serializer = new XmlSessionSerializer(factory.CreateLogger<XmlSessionSerializer>());
            var original = new SessionDocument
            {
                SavedAt = DateTimeOffset.UtcNow,
                Mode = SessionMode.Dashboard,
                TraceSessions =
                {
                    new TraceSessionData { Target = "8.8.8.8", MaxHops = 30 },
                },
                Dashboard = new DashboardSessionData
                {
                    PresetName = "Overnight Monitor",
                    Targets =
                    {
                        new TargetListEntry { Target = "8.8.8.8", Label = "Google", Group = "DNS", Mode = "trace" },
                        new TargetListEntry { Target = "1.1.1.1", Label = "Cloudflare", Group = "DNS", Mode = "ping" },
                    },
                },
            };
            // A fresh Guid in "N" format (32 hex digits, no hyphens) keeps repeated or parallel
            // runs from sharing one file.
            var tempPath = Path.Combine(Path.GetTempPath(), $"telvomex_dash_test_{Guid.NewGuid():N}.ipv.xml.gz");
            try
            {
                // Save and Load use the same serializer instance, so this checks that the two
                // halves agree with each other, not against a fixed file.
                serializer.Save(original, tempPath);
                var loaded = serializer.Load(tempPath);
                if (loaded == null)
                {
                    return Fail("Load returned null");
                }

                // A missing Dashboard is tested apart from wrong contents, so the message tells
                // whether the whole section vanished or only its values drifted.
                var roundTrippedDashboard = loaded.Dashboard;
                if (roundTrippedDashboard == null)
                {
                    return Fail(
                        "the saved session round-tripped with its Dashboard section missing entirely — the preset and every monitored target are lost on reopen");
                }

                // Only the first entry's Target is compared, so changes to the second entry or to
                // Label, Group and Mode still pass.
                if (roundTrippedDashboard.PresetName != "Overnight Monitor"
                    || roundTrippedDashboard.Targets.Count != 2
                    || roundTrippedDashboard.Targets.FirstOrDefault()?.Target != "8.8.8.8")
                {
                    return Fail(
                        $"the Dashboard section round-tripped wrong: preset='{roundTrippedDashboard.PresetName}' " +
                        $"(expected 'Overnight Monitor'), targets={roundTrippedDashboard.Targets.Count} (expected 2), " +
                        $"first='{roundTrippedDashboard.Targets.FirstOrDefault()?.Target}' (expected 8.8.8.8)");
                }

                // Mode is Dashboard, yet the trace list must round-trip too: one entry in, exactly
                // one out.
                if (loaded.TraceSessions.Count != 1)
                {
                    return Fail(
                        $"the saved session round-tripped {loaded.TraceSessions.Count} trace sessions, expected 1");
                }

                return Pass($"mode={loaded.Mode}, traces={loaded.TraceSessions.Count}, " +
                    "dashboard=present, " +
                    $"preset={roundTrippedDashboard.PresetName}, " +
                    $"targets={roundTrippedDashboard.Targets.Count}, " +
                    $"firstTarget={roundTrippedDashboard.Targets.FirstOrDefault()?.Target}");
            }
            finally
            {
                // Deletion errors are swallowed so cleanup never hides the outcome or an exception
                // thrown by Save or Load.
                try { File.Delete(tempPath); }
                catch { }
            }
        }

        /// <summary>
        /// Builds an SNMP engine and view model aimed at loopback, runs Start, lets discovery run 2
        /// seconds, then runs Stop and waits 200 ms more. It requires IsRunning to be false both
        /// before Start and after Stop. The discovery result count is only reported, never checked.
        /// </summary>
        internal async Task<PhaseOutcome> SnmpViewModelStartStop()
        {
            try
            {
                var factory = provider.GetRequiredService<ILoggerFactory>();
                var mibs = provider.GetRequiredService<MibDictionary>();
                var engine = new SnmpEngine(
                    factory.CreateLogger<SnmpEngine>(),
                    mibs,
                    provider.GetRequiredService<ISnmpTransport>(),
                    productDns);
                var vm = new SnmpViewModel(factory.CreateLogger<SnmpViewModel>(), engine);
                vm.TargetHost = "127.0.0.1";
                vm.Community = "public";

                var isRunningBefore = vm.IsRunning;

                // CanExecute is honoured as the UI would; if Start cannot execute, it is skipped
                // silently and the phase can still pass while IsRunning stays false.
                if (vm.StartCommand.CanExecute(null))
                {
                    vm.StartCommand.Execute(null);
                }

                // The 2000 ms wait lets discovery begin before Stop. The 200 ms after Stop is the
                // whole grace period for IsRunning to drop, so a slower shutdown reads as a
                // failure.
                await Task.Delay(2000);
                if (vm.StopCommand.CanExecute(null))
                {
                    vm.StopCommand.Execute(null);
                }

                await Task.Delay(200);

                var isRunningAfter = vm.IsRunning;
                var resultsCount = vm.DiscoveryResults.Count;

                // Both snapshots were taken before any check, so this check can only fail on the
                // initial value, not on anything Start did.
                if (isRunningBefore)
                {
                    return Fail("a freshly constructed SnmpViewModel reported IsRunning before Start");
                }

                if (isRunningAfter)
                {
                    return Fail(
                        "the Stop command left IsRunning true — discovery carries on scanning the customer's " +
                        "subnet after the user stops it");
                }

                return Pass($"before={isRunningBefore}, afterStop={isRunningAfter}, results={resultsCount}");
            }
            catch (Exception ex)
            {
                // Any exception from construction or the commands becomes a Fail carrying its type
                // name and message, so it does not escape the self-test run.
                return Fail("SNMP VM: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Starts a local iPerf server and points the view model at it with a 2-second test. It
        /// samples IsRunning before Start, 0.5 s after and 4.5 s after. Only the before and after
        /// samples decide the outcome; the middle sample and StatusText appear only in the pass
        /// text.
        /// </summary>
        internal async Task<PhaseOutcome> IPerfViewModelStartStop()
        {
            try
            {
                var factory = provider.GetRequiredService<ILoggerFactory>();
                var vm = new IPerfViewModel(
                    factory.CreateLogger<IPerfViewModel>(),
                    PlatformTcpRetransmitReader.ForCurrentPlatform,
                    productDns);
                var srv = new global::TelvoMex.Core.IPerf.IPerfServer(
                    factory.CreateLogger<global::TelvoMex.Core.IPerf.IPerfServer>(),
                    PlatformTcpRetransmitReader.ForCurrentPlatform);
                using var serverCts = new CancellationTokenSource();
                // Only the port the helper returns is used, so the view model is configured for
                // whatever port the server got, not a fixed one.
                var (_, testPort) = StartIperfServerOnProvenPort(srv, serverCts.Token);
                // The 500 ms head start gives the server time to begin listening before the client
                // connects.
                await Task.Delay(500);
                vm.TargetHost = "127.0.0.1";
                // Port is a string property, so the number is formatted with the invariant culture
                // to avoid locale-specific digits.
                vm.Port = testPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                vm.DurationSeconds = 2;

                var isRunningBefore = vm.IsRunning;

                if (vm.StartTestCommand.CanExecute(null))
                {
                    vm.StartTestCommand.Execute(null);
                }

                await Task.Delay(500);
                var isRunningDuring = vm.IsRunning;

                // Timeline: Start at t=0, a sample at t=0.5 s, and another here at t=4.5 s; with
                // DurationSeconds=2 that leaves 2.5 s after the nominal end for the completion
                // path to clear IsRunning.
                await Task.Delay(4000);

                var isRunningAfter = vm.IsRunning;
                var statusTxt = vm.StatusText;

                // The server is cancelled only after every sample is taken, so it stays up for the
                // whole client run.
                serverCts.Cancel();

                if (isRunningBefore)
                {
                    return Fail("a freshly constructed IPerfViewModel reported IsRunning before StartTest");
                }

                if (isRunningAfter)
                {
                    return Fail(
                        $"the run was still marked running 4.5s after a 2s test (status='{statusTxt}') — " +
                        "the completion path never ran, so the Stop button stays the only way out");
                }

                return Pass($"before={isRunningBefore}, during={isRunningDuring}, after={isRunningAfter}, status={statusTxt}");
            }
            catch (Exception ex)
            {
                return Fail("iPerf VM: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a MainWindowViewModel over a private service provider whose settings store writes
        /// to a temp directory, then fires each of the six View toggle commands once. Every toggled
        /// flag must change, and each must then match what a second store reads from that settings
        /// file. The directory is deleted afterwards, whatever the outcome.
        /// </summary>
        internal async Task<PhaseOutcome> ViewToggleCommands()
        {
            // This walk throws away what it does, so it must never touch the user's real
            // settings.json. The store injected here is the one the whole scope resolves to.
            var toggleDir = Path.Combine(Path.GetTempPath(), "telvomex-selftest-toggles-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The directory must exist before the JSON store is given a file path inside it.
                Directory.CreateDirectory(toggleDir);
                var isolatedStore = new global::TelvoMex.Core.Settings.JsonSettingsStore(
                    Path.Combine(toggleDir, "settings.json"));

                var services = new ServiceCollection();
                AppCompositionRoot.Configure(services, false);
                // Registered after Configure, so for a single-service request the container
                // resolves this last registration, and the isolated store wins over whatever
                // Configure added.
                services.AddSingleton<global::TelvoMex.Core.Settings.ISettingsStore>(isolatedStore);
                // RemoveAll drops every registration of the update-check service type, so the
                // local provider cannot construct it during the walk.
                services.RemoveAll<RedEye.Argus.UpdateCheckService>();
                // Only MainWindowViewModel receives this local provider; the child view models
                // below are built from the shared provider.
                var localProvider = services.BuildServiceProvider();

                var factory = provider.GetRequiredService<ILoggerFactory>();

                var dashVm = new DashboardViewModel(
                    factory.CreateLogger<DashboardViewModel>(), productDns, productAirgap);
                var iperfVm = new IPerfViewModel(
                    factory.CreateLogger<IPerfViewModel>(),
                    PlatformTcpRetransmitReader.ForCurrentPlatform,
                    productDns);
                var ouiVm = new OuiLookupViewModel(
                    factory.CreateLogger<OuiLookupViewModel>(),
                    provider.GetRequiredService<OuiDatabase>());
                var mibs = provider.GetRequiredService<MibDictionary>();
                var engine = new SnmpEngine(
                    factory.CreateLogger<SnmpEngine>(),
                    mibs,
                    provider.GetRequiredService<ISnmpTransport>(),
                    productDns);
                var riVm = new RoutingAnalyzerViewModel(factory.CreateLogger<RoutingAnalyzerViewModel>());
                var snmpVm = new SnmpViewModel(factory.CreateLogger<SnmpViewModel>(), engine);
                var mcVm = new MulticastViewModel(factory.CreateLogger<MulticastViewModel>());
                var cdpVm = new CdpLldpViewModel(factory.CreateLogger<CdpLldpViewModel>());
                // Only sysVm is disposed, by this using at the end of the try; the other view
                // models are simply dropped.
                using var sysVm = new SystemContextViewModel(
                    provider.GetRequiredService<IPlatformNetwork>(), provider.GetRequiredService<IPlatformSystem>(),
                    provider.GetRequiredService<IPlatformElevation>(), provider.GetRequiredService<global::TelvoMex.Core.Dashboard.IDnsServerProber>(), provider.GetRequiredService<global::TelvoMex.Core.Dashboard.IHostPinger>(), provider.GetRequiredService<global::TelvoMex.Core.Privacy.ILocationConsent>(),
                    factory.CreateLogger<SystemContextViewModel>());
                var mainVm = new MainWindowViewModel(
                    localProvider,
                    provider.GetRequiredService<IPlatformElevation>(),
                    dashVm, iperfVm, ouiVm, riVm, snmpVm, mcVm, cdpVm, sysVm,
                    provider.GetRequiredService<IDnsResolver>(),
                    provider.GetRequiredService<IRemoteStateLedger>(),
                    provider.GetRequiredService<IDialogOwner>(),
                    factory.CreateLogger<MainWindowViewModel>());

                // Worked case: if the sidebar starts visible, sidebarBefore=true, the command
                // should flip it, and sidebarAfter=false; equal values mean the command did
                // nothing.
                var sidebarBefore = mainVm.IsSidebarVisible;
                mainVm.ToggleSidebarCommand.Execute(null);
                var sidebarAfter = mainVm.IsSidebarVisible;

                var detailBefore = mainVm.ShowDetailPanel;
                mainVm.ToggleDetailPanelCommand.Execute(null);
                var detailAfter = mainVm.ShowDetailPanel;

                var swimBefore = mainVm.ShowSwimLanes;
                mainVm.ToggleSwimLanesCommand.Execute(null);
                var swimAfter = mainVm.ShowSwimLanes;

                var inactiveBefore = mainVm.ShowInactivePaths;
                mainVm.ToggleInactivePathsCommand.Execute(null);
                var inactiveAfter = mainVm.ShowInactivePaths;

                var sparkBefore = mainVm.ShowSparklines;
                mainVm.ToggleSparklinesCommand.Execute(null);
                var sparkAfter = mainVm.ShowSparklines;

                var deltaBefore = mainVm.ShowDeltaLatency;
                mainVm.ToggleDeltaLatencyCommand.Execute(null);
                var deltaAfter = mainVm.ShowDeltaLatency;

                await Task.CompletedTask;

                // Each toggle read back only after its own command ran.
                var inert = new List<string>();
                // All six comparisons run before failing, so one message lists every inert
                // command, e.g. "2 View toggle command(s) ... ToggleSwimLanes, ToggleSparklines".
                if (sidebarBefore == sidebarAfter) inert.Add("ToggleSidebar");
                if (detailBefore == detailAfter) inert.Add("ToggleDetailPanel");
                if (swimBefore == swimAfter) inert.Add("ToggleSwimLanes");
                if (inactiveBefore == inactiveAfter) inert.Add("ToggleInactivePaths");
                if (sparkBefore == sparkAfter) inert.Add("ToggleSparklines");
                if (deltaBefore == deltaAfter) inert.Add("ToggleDeltaLatency");

                if (inert.Count > 0)
                {
                    return Fail($"{inert.Count} View toggle command(s) did not change the state they own: " +
                        string.Join(", ", inert) +
                        " — the menu item is clickable and inert (#417's shape)");
                }

                // Each command's own field on disk.
                var persisted = new global::TelvoMex.Core.Settings.JsonSettingsStore(isolatedStore.ActiveFilePath).Current.Display;

                // The persisted values come from a second store opened on ActiveFilePath, not from
                // the store the commands wrote through.
                var offDisk = new List<string>();
                // Each field is compared with the flag's value after its command ran, so a setting
                // written with its old value shows up here.
                if (persisted.ShowSidebar != sidebarAfter) offDisk.Add("ShowSidebar");
                if (persisted.ShowDetailPanel != detailAfter) offDisk.Add("ShowDetailPanel");
                if (persisted.ShowSwimLanes != swimAfter) offDisk.Add("ShowSwimLanes");
                if (persisted.ShowInactivePaths != inactiveAfter) offDisk.Add("ShowInactivePaths");
                if (persisted.ShowSparklines != sparkAfter) offDisk.Add("ShowSparklines");
                if (persisted.ShowDeltaLatency != deltaAfter) offDisk.Add("ShowDeltaLatency");

                if (offDisk.Count > 0)
                {
                    return Fail($"{offDisk.Count} View toggle(s) changed the window and not the file: " +
                        string.Join(", ", offDisk) +
                        " — the choice would be forgotten on restart (#469's shape)");
                }

                return Pass(
                    $"sidebar={sidebarBefore}→{sidebarAfter}, detail={detailBefore}→{detailAfter}, " +
                    $"swim={swimBefore}→{swimAfter}, inactive={inactiveBefore}→{inactiveAfter}, " +
                    $"sparklines={sparkBefore}→{sparkAfter}, delta={deltaBefore}→{deltaAfter}; " +
                    $"all six on disk at {isolatedStore.ActiveFilePath}");
            }
            catch (Exception ex)
            {
                return Fail("View toggles: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // The recursive delete removes settings.json and anything else written there;
                // errors are ignored so cleanup cannot replace the phase result.
                try { Directory.Delete(toggleDir, recursive: true); }
                catch { }
            }
        }

        /// <summary>
        /// Sends one probe to the configured silent host, then one to an address whose octets
        /// exceed 255, and requires the second to throw InvalidProbeTargetException. The
        /// invalid-address check runs before the timeout check. So a wrong exception fails the
        /// phase even where the silent host answers, which otherwise gives Skip.
        /// </summary>
        internal async Task<PhaseOutcome> ProbeInvalidTarget()
        {
            var factory = provider.GetRequiredService<ILoggerFactory>();
            var execFactory = provider.GetRequiredService<IProbeExecutorFactory>();

            // Without a configured silent host, the phase is skipped before any executor is
            // created.
            if (SelfTestSilentHost is not { } silentHost) return Skip(SilentHostUnsetReason);
            // The helper returns either an executor or the outcome to use instead, so a null
            // executor ends the phase with that outcome.
            var (executor, earlyOut) = await TryCreateIcmpExecutorAsync(execFactory, silentHost);
            if (executor == null) return earlyOut;

            var config = new ProbeSessionConfig
            {
                Target = silentHost, // stands for RFC 5737 TEST-NET-2 198.51.100.1 (expects timeout)
                ResolvedIp = silentHost,
                MaxHops = 3,
                Timeout = TimeSpan.FromSeconds(1),
                Interval = TimeSpan.FromSeconds(1),
            };

            // The silent-host probe runs first, and its timeout flag is kept only for the final
            // Skip or Pass choice.
            var res = await executor.SendProbeAsync(silentHost, 1, config);
            var isTimeout = res.IsTimeout;

            // A malformed address must be refused once, at ProbeExecutorBase, before the
            // transport — identically on every executor.
            var invalidTypeName = "none";
            try
            {
                // Every octet lies outside 0..255, so the text is not a valid IPv4 address.
                await executor.SendProbeAsync("999.999.999.999", 1, config);
            }
            catch (Exception ex)
            {
                // The exception's type name is recorded; if nothing is thrown it stays "none",
                // which also fails the check below.
                invalidTypeName = ex.GetType().Name;
            }

            // The exact type name is compared, so a subclass or wrapping exception with another
            // name counts as a wrong answer.
            if (invalidTypeName != nameof(InvalidProbeTargetException))
            {
                return Fail($"SendProbeAsync(\"999.999.999.999\") answered with {invalidTypeName}, " +
                    $"expected {nameof(InvalidProbeTargetException)} — a malformed address must be refused once, " +
                    $"at ProbeExecutorBase, identically on every executor and every platform");
            }

            if (!isTimeout) return Skip($"{silentHost} (the silent host) answered a probe on " +
                $"this network, so the unreachable-target path never ran (invalidIp={invalidTypeName})");
            return Pass($"unreachable={isTimeout}, invalidIp={invalidTypeName}");
        }

        /// <summary>
        /// Checks that the trace tab's CanStart rejects empty and whitespace input but accepts a
        /// host name. It checks that UrlParser gets the host from URL, bare IPv4 and bracketed IPv6
        /// forms, and the port from the last. It also checks that a dotted-quad-with-prefix pattern
        /// tells CIDR text from plain text.
        /// </summary>
        internal async Task<PhaseOutcome> EmptyAndMalformedTargets()
        {
            var factory = provider.GetRequiredService<ILoggerFactory>();
            var traceVm = new TraceTabViewModel(
                provider.GetRequiredService<IDnsResolver>(),
                provider.GetRequiredService<global::TelvoMex.Core.Asn.IAsnResolver>(),
                provider.GetRequiredService<global::TelvoMex.Core.GeoIp.IGeoIpService>(),
                provider.GetRequiredService<IProbeExecutorFactory>(),
                provider.GetRequiredService<global::TelvoMex.Core.Traceroute.ITracerouteEngine>(),
                provider.GetRequiredService<IPlatformElevation>(),
                provider.GetRequiredService<HealthScoreCalculator>(),
                factory.CreateLogger<TraceTabViewModel>(),
                provider.GetRequiredService<global::TelvoMex.Core.Scheduling.ITimerResolutionService>(),
                provider.GetRequiredService<global::TelvoMex.Core.Settings.ISettingsStore>(),
                provider.GetRequiredService<global::TelvoMex.Core.Probing.IPathMtuProbeSender>(),
                provider.GetRequiredService<global::TelvoMex.Core.Settings.IAirgapPolicy>());

            // One view model is reused, and each CanStart is read right after its own TargetInput
            // assignment: empty, then whitespace, then valid.
            traceVm.TargetInput = "";
            var emptyCanStart = traceVm.CanStart;

            traceVm.TargetInput = "   ";
            var whitespaceCanStart = traceVm.CanStart;

            traceVm.TargetInput = "valid-host.example.com";
            var validCanStart = traceVm.CanStart;

            // Only the bracketed form keeps its port; the expected result there is the address
            // without brackets and port 443.
            var (host1, _, _) = UrlParser.Parse("https://example.com:8443/path?q=1");
            // The result for the empty string appears only in the pass text, so any host UrlParser
            // returns for "" passes.
            var (host2, _, _) = UrlParser.Parse("");
            var (host3, _, _) = UrlParser.Parse("192.168.1.1");
            var (host4, _, port4) = UrlParser.Parse("[2001:db8::1]:443");

            var cidrMatches = Regex.IsMatch("10.0.0.0/24", @"^\d+\.\d+\.\d+\.\d+/\d+$");
            var notCidrMatches = Regex.IsMatch("not-cidr", @"^\d+\.\d+\.\d+\.\d+/\d+$");

            await Task.CompletedTask;

            // Checks run from input validation to parsing, so the first failing group decides the
            // message.
            if (emptyCanStart || whitespaceCanStart)
            {
                return Fail($"CanStart is true for an unusable target: empty={emptyCanStart}, " +
                    $"whitespace={whitespaceCanStart} — Start would fire a trace at nothing");
            }

            if (!validCanStart)
            {
                return Fail($"CanStart is false for 'valid-host.example.com' — a legitimate target " +
                    $"cannot be started");
            }

            if (!cidrMatches || notCidrMatches)
            {
                return Fail($"CIDR detection is wrong: '10.0.0.0/24'={cidrMatches} (expected true), " +
                    $"'not-cidr'={notCidrMatches} (expected false)");
            }

            if (host1 != "example.com" || host3 != "192.168.1.1" || host4 != "2001:db8::1" || port4 != 443)
            {
                return Fail($"UrlParser mis-parsed: host1='{host1}' (expected example.com), " +
                    $"host3='{host3}' (expected 192.168.1.1), host4='{host4}':{port4} (expected 2001:db8::1:443)");
            }

            return Pass($"empty={emptyCanStart}(expected:false), whitespace={whitespaceCanStart}(expected:false), " +
                $"valid={validCanStart}(expected:true), " +
                $"urlParse={host1}|{host2}|{host3}|{host4}:{port4}, " +
                $"cidr={cidrMatches}/{notCidrMatches}");
        }

        /// <summary>
        /// Assigns edge values to the iPerf view model's inputs and checks that they read back as
        /// given: an empty host, a non-numeric port, a valid port in 1..65535, and a zero duration.
        /// </summary>
        internal async Task<PhaseOutcome> IPerfConfigEdgeCases()
        {
            var factory = provider.GetRequiredService<ILoggerFactory>();
            var vm = new IPerfViewModel(
                factory.CreateLogger<IPerfViewModel>(),
                PlatformTcpRetransmitReader.ForCurrentPlatform,
                productDns);

            vm.TargetHost = "";
            vm.Port = "5201";
            var emptyTarget = string.IsNullOrWhiteSpace(vm.TargetHost);

            vm.Port = "abc";
            // int.TryParse fails on "abc", so invalidPort is true only if the setter kept the text
            // unchanged.
            var invalidPort = !int.TryParse(vm.Port, out _);

            vm.Port = "5201";
            // Example: "5201" parses to 5201, which lies inside 1..65535, so validPort is true.
            var validPort = int.TryParse(vm.Port, out var p) && p > 0 && p <= 65535;

            vm.DurationSeconds = 0;
            var zeroDuration = vm.DurationSeconds == 0;

            // The negative stream count appears only in the pass text; no outcome depends on
            // whether the setter clamps it.
            vm.Streams = -1;
            var negativeStreams = vm.Streams < 1;

            // Streams and duration are set back to 1 and 10 before the checks run.
            vm.Streams = 1;
            vm.DurationSeconds = 10;

            await Task.CompletedTask;

            if (!emptyTarget)
            {
                return Fail("TargetHost was assigned \"\" and did not read back as empty");
            }

            if (!invalidPort || !validPort)
            {
                return Fail($"the Port setter is not keeping what it is given: after \"abc\" " +
                    $"invalidPort={invalidPort} (expected true), after \"5201\" validPort={validPort} (expected true)");
            }

            if (!zeroDuration)
            {
                return Fail("DurationSeconds was assigned 0 and did not read back as 0");
            }

            return Pass($"emptyTarget={emptyTarget}, invalidPort={invalidPort}, validPort={validPort}, " +
                $"zeroDuration={zeroDuration}, negativeStreams={negativeStreams}");
        }
    }
}
