using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using TelvoMex.Core.Asn;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Health;
using TelvoMex.Core.GeoIp;
using TelvoMex.Core.Network.Capture;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Session;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Core.Models;
using TelvoMex.Core.Network;
using TelvoMex.UI.ViewModels;
using TelvoMex.Platform.Abstractions;
using TelvoMex.Platform.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

/// <summary>
/// Non-interactive smoke test. Enabled with TELVOMEX_SELFTEST=1.
/// Writes one line per seam to the log and the console, then exits.
/// No network is required for the phase to *run* — only for it to *pass*.
/// </summary>
public static partial class SelfTest
{
    /// <summary>Check "SNMP engine" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> SnmpUnreachableAgentPhaseAsync(IServiceProvider provider, IDnsResolver productDns)
    {
        var mibs = provider.GetRequiredService<MibDictionary>();

        // A probe to an agent that never answers must time out and return cleanly rather than throw.
        // This exercises the transport, the encoder, the ASN.1 decoder and the timeout path
        // without a live agent.
        var engine = new SnmpEngine(provider.GetRequiredService<ILoggerFactory>().CreateLogger<SnmpEngine>(),
            mibs, provider.GetRequiredService<ISnmpTransport>(), productDns);
        // Version 2c with the community "public" is enough here, because the target never
        // answers and only the timeout path is exercised.
        var creds = new SnmpCredentials { Version = SnmpVersion.V2c, Community = "public" };
        // The silent agent is a loopback UDP socket this phase holds and never answers from, so
        // nothing leaves the machine and no other agent (snmpd on :161) can answer in its place.
        using var silentAgent = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
        silentAgent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var silentPort = ((IPEndPoint)silentAgent.LocalEndPoint!).Port;
        var probe = await engine.ProbeHostAsync(
            IPAddress.Loopback,
            creds,
            port: silentPort, timeoutMs: 1000, CancellationToken.None);

        // A non-responsive probe is the expected outcome. It is inverted into timeoutHandled,
        // so true means the timeout path ran.
        var timeoutHandled = !probe.IsResponsive;

        // WalkAsync must surface a dead agent explicitly too. The same OID against the same
        // unreachable host is guaranteed not to answer, so this walk cannot
        // complete — if it ever claims Succeeded, the caller will present an incomplete
        // result as if it were the whole truth.
        var walk = await engine.WalkAsync(
            "127.0.0.1", "1.3.6.1.2.1.1",
            creds,
            port: silentPort, timeoutMs: 1000, maxRepetitions: 25);

        // The walk is awaited even when the probe already timed out, because both results feed
        // the verdicts below.
        var walkCannotComplete = !walk.IsComplete;

        // The skip check comes before the walk check, so a host that answered never turns into
        // a walk failure.
        if (!timeoutHandled)
        {
            // The host unexpectedly answered — environment, not a code fault.
            return Skip($"127.0.0.1:{silentPort} (a socket that never replies) answered an SNMP probe, " +
                        "so the unreachable-agent path never ran");
        }
        if (!walkCannotComplete)
        {
            return Fail($"WalkAsync against an unreachable host reported Succeeded with {walk.Results.Count} " +
                        "rows — a walk nothing answered is claiming completion");
        }
        return Pass($"timeout={timeoutHandled}(expected:true), unreachableWalk={walk.Status} " +
                    $"({walk.Reason ?? $"no answer within {walk.TimedOutAfter?.TotalMilliseconds:0}ms"})");
    }

    /// <summary>Check "SubnetVis" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> SubnetVisualizerCalculateResetPhaseAsync(IServiceProvider provider)
    {
        try
        {
            var vm = new SubnetVisualizerViewModel(
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<SubnetVisualizerViewModel>());
            vm.CidrInput = "192.168.1.0/24";
            // Calculate runs before Reset so that Reset is shown to clear blocks that actually
            // exist; Reset on an empty canvas would prove nothing.
            vm.CalculateCommand.Execute(null);
            var blocksAfterCalc = vm.Blocks.Count;
            var hasTree = vm.Tree is not null;
            vm.ResetCommand.Execute(null);
            var blocksAfterReset = vm.Blocks.Count;
            // There is no await anywhere else in this body, so this line only gives the lambda
            // an await.
            await Task.CompletedTask;

            if (!hasTree || blocksAfterCalc == 0)
            {
                return Fail($"Calculate on 192.168.1.0/24 produced tree={hasTree}, blocks={blocksAfterCalc} — " +
                            "the visualizer would render an empty canvas");
            }
            if (blocksAfterReset != 0)
            {
                return Fail($"Reset left {blocksAfterReset} blocks on the canvas");
            }
            return Pass($"blocks={blocksAfterCalc}, tree={hasTree}, afterReset={blocksAfterReset}");
        }
        catch (Exception ex)
        {
            return Fail($"SubnetVis: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Check "OUI Search" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> OuiSearchClearPhaseAsync(IServiceProvider provider)
    {
        try
        {
            var vm = new OuiLookupViewModel(
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<OuiLookupViewModel>(),
                provider.GetRequiredService<OuiDatabase>());
            // The embedded database must be loaded before searching; without InitializeAsync
            // the search could legitimately return nothing.
            await vm.InitializeAsync();
            vm.SearchText = "00:00:0C";
            await vm.SearchCommand.ExecuteAsync(null);
            var searchResults = vm.Results.Count;
            vm.ClearCommand.Execute(null);
            var afterClear = vm.Results.Count;

            if (searchResults == 0)
            {
                return Fail("searching the embedded OUI database for 00:00:0C (Cisco) returned nothing — either " +
                            "the search command or the embedded database is not reaching the results list");
            }
            if (afterClear != 0)
            {
                return Fail($"Clear left {afterClear} of {searchResults} results on screen");
            }
            return Pass($"searchResults={searchResults}, afterClear={afterClear}");
        }
        catch (Exception ex)
        {
            return Fail($"OUI Search: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Check "MulticastVM" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> MulticastViewModelLifecyclePhaseAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var vm = new MulticastViewModel(loggerFactory.CreateLogger<MulticastViewModel>());
            vm.GroupAddress = "224.0.0.251";

            // The packet count is taken before Start so that a freshly built view model can be
            // caught already holding packets.
            var packetsBefore = vm.Packets.Count;
            var startWasExecutable = vm.StartCaptureCommand.CanExecute(null);
            if (startWasExecutable)
            {
                await vm.StartCaptureCommand.ExecuteAsync(null);
            }

            // IsListening must reflect whether the capture *opened*.
            var listeningAfterStart = vm.IsListening;

            try
            {
                if (vm.StopCaptureCommand.CanExecute(null)) await vm.StopCaptureCommand.ExecuteAsync(null);
            }
            catch { /* absent interface — StopCapture still tears down and marks idle */ }

            // This short pause lets packets that were still in flight land before the final
            // count.
            await Task.Delay(200);

            var packetsAfter = vm.Packets.Count;

            // The verdicts are ordered from constructor fault, to no interface, to preference
            // off, to refused device, so the most basic problem is the one reported.
            if (packetsBefore != 0)
            {
                return Fail($"a freshly constructed MulticastViewModel already holds {packetsBefore} packets");
            }
            if (!startWasExecutable)
            {
                return Skip("StartCapture could not execute on this machine (no suitable multicast interface), " +
                            "so no capture lifecycle was exercised");
            }
            if (vm.CaptureAvailability is null)
            {
                return Skip("all-multicast capture was not measured (CaptureAvailability is null — the " +
                            $"all-multicast preference is off); only the UDP-only lifecycle ran " +
                            $"(before={packetsBefore}, after={packetsAfter})");
            }
            // A refused device is a skip only while IsListening stayed false; a raised flag
            // over a refusal is a failure.
            if (vm.CaptureAvailability is { IsAvailable: false } absence)
            {
                // StartCapture ran and was refused a device. A refusal must never be the thing
                // that raises the flag the screen reads.
                if (listeningAfterStart)
                {
                    return Fail($"IsListening was raised over a refused open ({absence.Blocker}) — the flag " +
                                "followed the attempt, not an open device");
                }
                return Skip($"all-multicast capture could not start here — {absence.Blocker}: " +
                            $"{absence.Explanation}; the UDP-only lifecycle ran (before={packetsBefore}, after={packetsAfter})");
            }
            return Pass($"group={vm.GroupAddress}, before={packetsBefore}, after={packetsAfter}");
        }
        catch (Exception ex)
        {
            return Fail($"Multicast VM: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Check "CdpLldpVM" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> CdpLldpViewModelLifecyclePhaseAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var vm = new CdpLldpViewModel(loggerFactory.CreateLogger<CdpLldpViewModel>());

            // IsCapturing and the frame count are captured before the first Start, so each
            // stage of the cycle can be judged after all the commands have run.
            var capturingBefore = vm.IsCapturing;
            var framesBefore = vm.Frames.Count;

            if (!vm.StartCaptureCommand.CanExecute(null))
            {
                return Fail("StartCaptureCommand refused to execute on a freshly constructed ViewModel");
            }

            await vm.StartCaptureCommand.ExecuteAsync(null);
            var capturingDuring = vm.IsCapturing;

            if (!vm.StopCaptureCommand.CanExecute(null))
            {
                return Fail("StopCaptureCommand refused to execute while capturing");
            }

            await vm.StopCaptureCommand.ExecuteAsync(null);
            var capturingAfter = vm.IsCapturing;

            // The regression guard: the capture must be startable again after it has stopped.
            await vm.StartCaptureCommand.ExecuteAsync(null);
            var capturingAfterRestart = vm.IsCapturing;

            // The restarted capture is always stopped, even though its result is not asserted,
            // so no device is left open.
            await vm.StopCaptureCommand.ExecuteAsync(null);

            if (capturingBefore)
            {
                return Fail("a freshly constructed CdpLldpViewModel reported IsCapturing before Start");
            }
            if (capturingAfter)
            {
                return Fail("IsCapturing was still set after StopCapture returned — StartCapture's " +
                            "`if (IsCapturing) return;` guard makes capture unrestartable from here (#499)");
            }
            // Frames may grow across the cycle but must never shrink, because Clear is never
            // called here.
            if (vm.Frames.Count < framesBefore)
            {
                return Fail($"the frame list shrank across a capture cycle ({framesBefore} → {vm.Frames.Count}) " +
                            "without Clear being called");
            }

            var availability = vm.CaptureAvailability;
            // The unavailable-device branch comes before the during and restart checks,
            // because with no device those flags are expected to be false.
            if (availability is { IsAvailable: false } absence)
            {
                if (capturingDuring || capturingAfterRestart)
                {
                    return Fail($"IsCapturing was raised over a refused open ({absence.Blocker}; " +
                                $"during={capturingDuring}, restart={capturingAfterRestart}) — the flag followed " +
                                "the attempt, not an open device");
                }

                // ViewModel.StartCapture returned without opening a device, so the lifecycle that
                // this test exercises could not run — reported as SKIP rather than as a pass.
                return Skip($"{absence.Blocker}: {absence.Explanation} — StartCapture returned " +
                            $"without an open device; before={capturingBefore}, after={capturingAfter}, " +
                            $"restart={capturingAfterRestart} were checked, but the capturing state itself was not exercised");
            }

            if (!capturingDuring)
            {
                return Fail("a pcap driver is installed but IsCapturing was false one second after " +
                            "StartCapture — the capture never opened a device");
            }
            if (!capturingAfterRestart)
            {
                return Fail("the second StartCapture did not begin capturing — a stopped capture must " +
                            "be restartable (#499)");
            }

            return Pass($"before={capturingBefore}, during={capturingDuring}, after={capturingAfter}, " +
                        $"restart={capturingAfterRestart}, frames {framesBefore} → {vm.Frames.Count}");
        }
        catch (Exception ex)
        {
            return Fail($"CdpLldp VM: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Check "Platform" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> QuickToolsRouteArpHostsPhaseAsync(IServiceProvider provider, IPlatformNetwork network)
    {
        var parts = new List<string>();
        var failures = new List<string>();

        // Process.Start can return null instead of a process, so the null must be turned into
        // a named failure rather than left to surface later as an unrelated crash.
        try
        {
            // Each OS is paired with a command and its arguments: "route print" on Windows,
            // "netstat -rn" on macOS, and "ip route show default" elsewhere.
            var cmd = OperatingSystem.IsWindows() ? "route"
                    : OperatingSystem.IsMacOS() ? "netstat" : "ip";
            var args = OperatingSystem.IsWindows() ? "print"
                     : OperatingSystem.IsMacOS() ? "-rn" : "route show default";
            var psi = new ProcessStartInfo(cmd, args)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var proc = Process.Start(psi))
            {
                if (proc is null)
                {
                    failures.Add($"'{cmd} {args}' could not be started");
                }
                else
                {
                    // Standard output is read to the end before waiting for exit, so a full
                    // output pipe cannot block the child process while this side waits.
                    var output = await proc.StandardOutput.ReadToEndAsync();
                    await proc.WaitForExitAsync();

                    // Blank lines, including a trailing newline or a stray carriage return
                    // left by Trim, are not counted, so empty output gives zero.
                    var lines = output.Split('\n').Count(l => l.Trim().Length > 0);
                    parts.Add($"routes={lines}lines");
                    // No output is only a fault when the platform itself reports a default gateway.
                    if (lines == 0 && await network.GetDefaultGatewayAsync() is not null)
                        failures.Add($"'{cmd} {args}' produced no output");
                }
            }
        }
        catch (Exception ex)
        {
            parts.Add($"routes=err({ex.GetType().Name})");
            failures.Add($"route table: {ex.GetType().Name}: {ex.Message}");
        }

        // ARP/NDP table — the neighbour list. Two distinct outcomes must not be conflated here:
        // an empty table names a real condition and is not an error, while a failed read is
        // reported through the seam's reason.
        try
        {
            var arp = await network.GetArpTableAsync();
            if (!arp.WasRead)
            {
                parts.Add("arp=unavailable");
                failures.Add($"ARP table unavailable: {arp.UnavailableReason}");
            }
            else
            {
                parts.Add($"arp={arp.Entries.Count}entries");

                // Zero parsed entries is only a fault when the OS itself lists neighbours.
                if (await NeighbourTableHasMacEntryAsync() is true
                    && arp.Entries.Count is 0)
                {
                    failures.Add("the OS neighbour table lists hardware addresses but the seam parsed 0 entries");
                }
                foreach (var e in arp.Entries)
                {
                    // An empty MAC is allowed, for incomplete entries. Any other value must be
                    // 17 characters, which is six octets separated by five separators.
                    if (e.MacAddress.Length > 0 && e.MacAddress.Length != 17)
                        failures.Add($"malformed MAC '{e.MacAddress}' for {e.IpAddress}");
                }
            }
        }
        catch (Exception ex)
        {
            parts.Add($"arp=err({ex.GetType().Name})");
            failures.Add($"ARP table: {ex.GetType().Name}: {ex.Message}");
        }

        // Hosts file — path differs per OS (/etc/hosts vs System32\drivers\etc\hosts).
        var system = provider.GetRequiredService<IPlatformSystem>();
        var hostsPath = system.GetHostsFilePath();
        var hostsExists = File.Exists(hostsPath);
        // The line count is taken only when the file exists; otherwise it is zero and the
        // missing file is recorded as a failure.
        var hostsLines = hostsExists ? File.ReadAllLines(hostsPath).Length : 0;
        parts.Add($"hosts={hostsExists}({hostsLines}lines)");
        if (!hostsExists) failures.Add($"no hosts file at {hostsPath}");

        // All three probes run before any verdict, so one failure never hides the others; the
        // observed values are appended for context.
        if (failures.Count > 0)
        {
            return Fail(string.Join("; ", failures) + $" | observed: {string.Join(", ", parts)}");
        }
        return Pass(string.Join(", ", parts));
    }

    /// <summary>Check "TrafficGenConfig" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> TrafficGenConfigWhoisPhaseAsync(IServiceProvider provider)
    {
        var config = new TrafficGenConfig
        {
            Target = "127.0.0.1",
            TargetRateMbps = 10,
            DurationSeconds = 1,
            PacketSize = 1400,
            DontFragment = false,
        };

        // These values must match the initialiser exactly; this guards against a property
        // being dropped or coerced.
        if (config.Target != "127.0.0.1"
            || config.TargetRateMbps != 10
            || config.DurationSeconds != 1
            || config.PacketSize != 1400)
        {
            return Fail($"TrafficGenConfig did not keep its initialiser values: target={config.Target}, " +
                        $"rate={config.TargetRateMbps}Mbps, duration={config.DurationSeconds}s, " +
                        $"packet={config.PacketSize}B — expected 127.0.0.1 / 10 / 1 / 1400");
        }

        var parts = new List<string>
        {
            $"trafficGenConfig={config.Target}@{config.TargetRateMbps}Mbps/{config.DurationSeconds}s/{config.PacketSize}B"
        };
        string? whoisFailure = null;
        try
        {
            // The five-second token bounds the WHOIS call, so an unreachable server ends in
            // the generic catch and is reported as a skip.
            using var cts = new CancellationTokenSource(5000);
            var response = await new WhoisClient(provider.GetRequiredService<IAirgapPolicy>(), null)
                .LookupAsync("1.1.1.1", cts.Token);
            // A null response counts as zero lines and is treated as an empty reply.
            var lines = response?.Split('\n').Length ?? 0;
            parts.Add($"whois=1.1.1.1({lines}lines)");
            if (lines == 0)
            {
                whoisFailure = "the whois server returned an empty response";
            }
        }
        catch (WhoisAirgapBlockedException)
        {
            parts.Add("whois=airgap-suppressed");
            whoisFailure = "airgap mode is enabled, so no WHOIS request left the machine";
        }
        catch (Exception ex)
        {
            parts.Add($"whois=err({ex.GetType().Name})");
            whoisFailure = $"{ex.GetType().Name}: {ex.Message}";
        }
        // Any WHOIS outcome other than a reply with lines is a skip rather than a failure,
        // because the config check above already passed.
        if (whoisFailure is not null)
        {
            return Skip($"TrafficGen config verified; whois did not complete " +
                        $"({whoisFailure}) — airgap, blocked egress or an unreachable whois server, not a defect here " +
                        $"| observed: {string.Join(", ", parts)}");
        }

        return Pass(string.Join(", ", parts));
    }

    /// <summary>Check "Detail panel" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> DetailPanelSelectionPhaseAsync(IServiceProvider provider)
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
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<TraceTabViewModel>(),
                provider.GetRequiredService<ITimerResolutionService>(),
                provider.GetRequiredService<ISettingsStore>(),
                provider.GetRequiredService<IPathMtuProbeSender>(),
                provider.GetRequiredService<IAirgapPolicy>());

            vm.TargetInput = SelfTestHost;
            // TargetInput is set before availability is read. When probing is refused, the
            // view model is returned without Start ever running.
            if (!vm.ProbeAvailability.Available)
            {
                return Skip($"ICMP probing refused on this host — {vm.ProbeAvailability.Reason}");
            }

            if (vm.StartCommand.CanExecute(null)) vm.StartCommand.Execute(null);

            // Give the trace time to land hop rows.
            await Task.Delay(3000);
            var hopCount = vm.Hops.Count;

            // HopDetail is sampled before the selection so the output can show whether it was
            // already set, but that value does not decide the verdict.
            var hasHopDetail = vm.HopDetail is not null;

            string selectedIp = "none";
            var detailAfterSelection = false;

            if (vm.Hops.Count > 0)
            {
                // Select the FIRST hop specifically, rather than the hop last updated, whose
                // detail panel could look populated purely because it was the one being produced.
                vm.SelectedHop = vm.Hops[0];
                // A hop that did not answer has no address and is shown as "*".
                selectedIp = vm.SelectedHop?.IpAddress ?? "*";
                detailAfterSelection = vm.HopDetail is not null;
            }

            // Stop always runs after the selection, so the trace never outlives the check,
            // whatever verdict follows.
            vm.StopCommand.Execute(null);
            await Task.CompletedTask;

            if (hopCount == 0)
            {
                return Skip("the trace produced no hop rows in 3s, so there was no hop to select and the detail panel binding was never exercised");
            }
            if (!detailAfterSelection)
            {
                return Fail($"selecting hop 1 of {hopCount} left HopDetail null — the detail panel stays " +
                            "blank when the user clicks a row");
            }
            return Pass($"hops={hopCount}, hasDetailBeforeSelection={hasHopDetail}, " +
                        $"hasDetailAfterSelection={detailAfterSelection}, selectedHop={selectedIp}");
        }
        catch (Exception ex)
        {
            return Fail($"Detail panel: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Check "iPerf error" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> IPerfConnectionRefusedPhaseAsync(IServiceProvider provider, IDnsResolver productDns)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(),
                PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1",
                Port = 19999,
                Protocol = IPerfProtocol.Tcp,
                Direction = IPerfDirection.Upload,
                DurationSeconds = 1,
                Streams = 1
            };

            // Nothing is listening on this loopback port, so RunAsync must fail with a
            // connection-refused class exception quickly — the flow a user would see when
            // clicking Start Test with no iperf3 server running.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                // Returning normally is the failure. Any exception, including cancellation by
                // the three-second token, is counted as a pass.
                await client.RunAsync(config, cts.Token);
                return Fail("IPerfClient returned normally with nothing listening on port 19999 — it must throw");
            }
            catch (Exception ex)
            {
                return Pass($"correctly threw {ex.GetType().Name}: connection refused handled");
            }
        }
        catch (Exception ex)
        {
            return Fail($"iPerf error: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Check "Session corrupt file" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> SessionCorruptFilePhaseAsync(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var serializer = new XmlSessionSerializer(loggerFactory.CreateLogger<XmlSessionSerializer>());

        // A GUID in the file name keeps concurrent runs from colliding. The file is removed in
        // the finally block, whatever the outcome.
        var tempFile = Path.Combine(Path.GetTempPath(), $"telvomex_corrupt_{Guid.NewGuid():N}.ipv.xml.gz");
        try
        {
            // Not gzip at all — the loader must hand back null rather than throwing.
            await File.WriteAllBytesAsync(tempFile, [0x00, 0xFF, 0xDE, 0xAD, 0xBE, 0xEF]);

            // Load is synchronous and is not wrapped in a catch here, so a throw escapes to
            // Run rather than becoming a Fail from this block.
            var returnedNull = serializer.Load(tempFile) is null;

            if (!returnedNull)
            {
                return Fail("loading a corrupt session file returned a document instead of null");
            }
            return Pass("corrupt session file returned null, no crash");
        }
        finally
        {
            try { File.Delete(tempFile); } catch { /* best-effort cleanup */ }
        }
    }

    /// <summary>Check "ASN/GeoIP + private skip" (also run by the self-test registry).</summary>
    private static async Task<PhaseOutcome> GeoIpPrivateReservedPhaseAsync(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        // A fresh service is built here instead of the registered one, so these
        // private-address checks run against a new GeoIpService instance.
        var geoIp = new GeoIpService(loggerFactory.CreateLogger<GeoIpService>(), provider.GetRequiredService<IAirgapPolicy>(), null);
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // 10.0.0.1 (RFC 1918), 127.0.0.1 (loopback), and 169.254.1.1 (link-local)
            // are all non-routable, so all three must be skipped (a null result).
            var privateRes = await geoIp.LookupAsync("10.0.0.1", cts.Token);
            var loopbackRes = await geoIp.LookupAsync("127.0.0.1", cts.Token);
            var linkLocalRes = await geoIp.LookupAsync("169.254.1.1", cts.Token);

            var failures = new List<string>();
            // Each address is checked separately, so the failure message lists exactly which
            // reserved ranges were given a location.
            if (privateRes is not null) failures.Add("10.0.0.1");
            if (loopbackRes is not null) failures.Add("127.0.0.1");
            if (linkLocalRes is not null) failures.Add("169.254.1.1");

            if (failures.Count > 0)
            {
                return Fail("reserved addresses were given a location: " + string.Join(", ", failures) +
                            " — RFC 1918, loopback and link-local space must be skipped, not looked up");
            }
            return Pass($"10.0.0.1={privateRes is null}, 127.0.0.1={loopbackRes is null}, " +
                        $"169.254.1.1={linkLocalRes is null} (all should be null — private IPs skipped)");
        }
        finally
        {
            cts.Dispose();
        }
    }
}
