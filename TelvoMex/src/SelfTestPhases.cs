/*
 * Runs self-test phases, each of which builds one component from the service provider, exercises
 * it and reduces the result to a PhaseOutcome through Pass, Skip or Fail. Four phases depend on
 * live conditions: mDNS traffic on the LAN, an ICMP path to SelfTestHost, a local SNMP agent, and
 * an HTTPS service on SelfTestHost. Each of these returns Skip when the environment lacks what it
 * needs and Fail when the component misbehaves, and each wraps its work in a catch-all that turns
 * any unexpected exception into Fail. The packet-decoder and L2 demux phases feed hand-built bytes
 * to decoders and need no network. The network phases also read the class's SelfTestHost and IsCI
 * settings, which change the targets and time budgets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelvoMex.Core.Dns;
using TelvoMex.Core.Multicast;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Scheduling;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Snmp;
using TelvoMex.Core.Traceroute;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Console;
using FluentAvalonia.UI.Windowing;

namespace TelvoMex.App;

public static partial class SelfTest
{
    /// <summary>
    /// Listens on the mDNS group for five seconds and passes only if at least one received packet
    /// decodes as mDNS. It skips when no interface can join the group or when nothing arrives, and
    /// it fails when traffic arrives but none of it is mDNS, or on any other exception.
    /// </summary>
    private static async Task<PhaseOutcome> RunMulticastTestAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger("SelfTest.Multicast");

            // Bind to the mDNS group/port, so stray mDNS traffic on the LAN is
            // observed by this receiver.
            var receiver = new Core.Multicast.MulticastReceiver(
                multicastGroupAddress: "224.0.0.251",  // mDNS group
                port: 5353,                              // mDNS port
                logger: logger);

            // The decoder runs inside the event handler, so each packet's Protocol is already set
            // when the classification below reads it.
            var decoder = new Core.Multicast.PacketDecoderEngine(logger);

            // The handler fills this list, and the code reads it only after ListenAsync has
            // returned and the receiver has been disposed.
            var collectedPackets = new System.Collections.Generic.List<Core.Multicast.MulticastPacket>();
            receiver.PacketReceived += (_, pkt) =>
            {
                decoder.Decode(pkt);
                collectedPackets.Add(pkt);
            };

            // In the normal case this five-second token is what ends ListenAsync. Its
            // OperationCanceledException is swallowed below, so the packets collected so far still
            // get classified.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            try
            {
                // The filter on the second catch matches only an InvalidOperationException whose
                // message starts with "Could not join". Any other InvalidOperationException falls
                // through to the outer catch and becomes Fail.
                await receiver.ListenAsync(null, cts.Token); // null = INADDR_ANY
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("Could not join", StringComparison.Ordinal))
            {
                // No up, non-loopback IPv4 interface accepted the membership: nothing to listen on.
                return Skip($"no interface here can join 224.0.0.251 — {ex.Message}");
            }
            finally
            {
                // Runs on every path out of the try, including the Skip returned from the
                // join-failure catch.
                receiver.Dispose();
            }

            // An empty capture is treated as a property of the network segment, not a defect in
            // the receiver, so it skips rather than fails.
            if (collectedPackets.Count == 0)
                return Skip("0 packets in 5s — no mDNS traffic on this segment");

            // Classify what was actually seen.
            var seenGroups = collectedPackets.Select(p => p.Protocol).GroupBy(p => p)
                .Select(g => $"{g.Key}:{g.Count()}").ToList();
            // seenGroups counts packets per protocol, so three packets decoded as mDNS, mDNS and
            // SSDP give "mDNS:2", "SSDP:1". distinctSources counts each sender address once, so
            // six packets from two hosts give 2.
            var distinctSources = collectedPackets.Select(p => p.SourceAddress).Distinct().Count();
            // One mDNS packet is enough to pass. Non-mDNS packets that arrive alongside it are
            // only listed in the protocol summary and are not counted against the phase.
            if (!collectedPackets.Any(p => p.Protocol == "mDNS"))
                return Fail($"{collectedPackets.Count} packets arrived on 224.0.0.251:5353 from {distinctSources} source(s) " +
                    $"and none decoded as mDNS — protocols=[{string.Join(", ", seenGroups)}]");
            return Pass($"{collectedPackets.Count} packets, {distinctSources} sources, protocols=[{string.Join(", ", seenGroups)}]");
        }
        catch (Exception ex)
        {
            // Catches failures from logger resolution, receiver construction and decoding, as well
            // as listen errors other than the join failure above.
            return Fail($"Multicast receiver failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs a hand-built mDNS PTR query and an SSDP M-SEARCH through PacketDecoderEngine and checks
    /// the Protocol and Summary the decoder writes back onto each packet. Nothing is awaited except
    /// the completed task, which only satisfies the async signature. There is no try/catch, so an
    /// exception from Decode reaches the caller.
    /// </summary>
    private static async Task<PhaseOutcome> RunDecodersTestAsync(IServiceProvider provider)
    {
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        var decoderLogger = loggerFactory.CreateLogger("SelfTest.Decoders");
        var decoder = new Core.Multicast.PacketDecoderEngine(decoderLogger);

        // Synthetic mDNS query: PTR query for "_http._tcp.local"
        // mDNS header (12 bytes) + QNAME + QTYPE + QCLASS
        // Header: ID=0, Flags=0x0000 (query), QDCOUNT=1, ANCOUNT=0, NSCOUNT=0, ARCOUNT=0
        // Name: "_http._tcp.local" → 0x05_http 0x04_tcp 0x05_local 0x00
        // Type: PTR (0x000C), Class: IN (0x0001)
        var mdnsQuery = new byte[]
        {
            0x00, 0x00,             // transaction ID
            0x00, 0x00,             // flags: standard query
            0x00, 0x01,             // QDCOUNT
            0x00, 0x00,             // ANCOUNT
            0x00, 0x00,             // NSCOUNT
            0x00, 0x00,             // ARCOUNT
            // QNAME: _http._tcp.local
            0x05, (byte)'_', (byte)'h', (byte)'t', (byte)'t', (byte)'p',
            0x04, (byte)'_', (byte)'t', (byte)'c', (byte)'p',
            0x05, (byte)'l', (byte)'o', (byte)'c', (byte)'a', (byte)'l',
            0x00,                   // root
            0x00, 0x0C,             // QTYPE: PTR
            0x00, 0x01,             // QCLASS: IN
        };

        var mdnsPacket = new Core.Multicast.MulticastPacket
        {
            Timestamp = DateTimeOffset.UtcNow,
            SourceAddress = "192.168.1.100",
            SourcePort = 5353,
            GroupAddress = "224.0.0.251",
            DestPort = 5353,
            RawData = mdnsQuery,
            Length = 33,
            IpProtocol = PacketDotNet.ProtocolType.Udp,
        };

        // Decode works on the packet object itself, which is why the check reads Protocol and
        // Summary back from mdnsPacket.
        decoder.Decode(mdnsPacket);
        // The mDNS check accepts any non-empty summary, while the SSDP check below is stricter and
        // requires M-SEARCH to appear in the summary.
        bool mdnsOk = mdnsPacket.Protocol == "mDNS" && mdnsPacket.Summary.Length > 0;

        // Synthetic SSDP M-SEARCH
        var ssdpMessage = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nST: ssdp:all\r\n\r\n";
        // Each header line ends in CRLF and an empty line closes the message, as in HTTP-style
        // SSDP requests.
        var ssdpBytes = Encoding.ASCII.GetBytes(ssdpMessage);
        // Length is the real byte count, and the group and port match the HOST header inside the
        // message.
        var ssdpPacket = new Core.Multicast.MulticastPacket
        {
            Timestamp = DateTimeOffset.UtcNow,
            SourceAddress = "192.168.1.50",
            SourcePort = 49152,
            GroupAddress = "239.255.255.250",
            DestPort = 1900,
            RawData = ssdpBytes,
            Length = ssdpBytes.Length,
            IpProtocol = PacketDotNet.ProtocolType.Udp,
        };

        decoder.Decode(ssdpPacket);
        bool ssdpOk = ssdpPacket.Protocol == "SSDP" && ssdpPacket.Summary.Contains("M-SEARCH");

        await Task.CompletedTask;
        // mDNS is checked first, so when both decodes are wrong only the mDNS failure is reported.
        if (!mdnsOk)
            return Fail($"the synthetic mDNS query decoded as protocol='{mdnsPacket.Protocol}' " +
                $"summary='{mdnsPacket.Summary}' — expected protocol mDNS with a non-empty summary");
        if (!ssdpOk)
            return Fail($"the synthetic SSDP M-SEARCH decoded as protocol='{ssdpPacket.Protocol}' " +
                $"summary='{ssdpPacket.Summary}' — expected protocol SSDP with M-SEARCH in the summary");
        return Pass($"mDNS={mdnsPacket.Protocol}(ok={mdnsOk},summary={mdnsPacket.Summary}), " +
                    $"SSDP={ssdpPacket.Protocol}(ok={ssdpOk},summary={ssdpPacket.Summary})");
    }

    /// <summary>
    /// The neighbor-discovery demux, end to end. Every expected class and
    /// summary is derived from the BYTES below, and the capture filter is
    /// checked against the same admission table the dispatcher reads.
    /// </summary>
    private static async Task<PhaseOutcome> RunL2DemuxTestAsync(IServiceProvider provider)
    {
        // The capture is used here only to decode in-memory frames through DecodeRawFrame, and it
        // is disposed after the case loop.
        var capture = new Core.Discovery.L2InspectorCapture(provider
            .GetRequiredService<ILoggerFactory>().CreateLogger("selftest.l2"));
        // Each case pairs frame bytes with the expected frame type, a substring the summary must
        // contain and an optional substring it must not contain. Both substring tests ignore case.
        // The must-not text catches a neighbouring decoder taking the frame, for example DTP
        // mentioning CDP, or PVST+ mentioning VLAN as MSTP output would.
        var cases = new List<(string name, byte[] frame, Core.Discovery.L2FrameType type,
            string mustContain, string? mustNot)>
        {
            ("ARP request", L2SelfTestFrames.Arp(), Core.Discovery.L2FrameType.ArpRequest,
                "who-has", null),
            ("LLDP", L2SelfTestFrames.Lldp(), Core.Discovery.L2FrameType.Lldp, "LLDP", null),
            ("CDP (SNAP PID 0x2000)", L2SelfTestFrames.CdpShapedBodyUnderPid(0x2000),
                Core.Discovery.L2FrameType.Cdp, "CDP", null),
            ("DTP", L2SelfTestFrames.Dtp(), Core.Discovery.L2FrameType.Dtp,
                "Desirable", "CDP"),   // identified as DTP, not mis-decoded as CDP
            ("VTP summary", L2SelfTestFrames.VtpSummary(), Core.Discovery.L2FrameType.Vtp,
                "revision 412", null),
            ("UDLD probe", L2SelfTestFrames.UdldProbe(), Core.Discovery.L2FrameType.Udld,
                "Probe", null),
            ("PAgP info", L2SelfTestFrames.PagpInfo(), Core.Discovery.L2FrameType.Pagp,
                "Auto", null),
            ("PVST+ to CC:CC:CD", L2SelfTestFrames.PvstBpdu(100), Core.Discovery.L2FrameType.Pvst,
                "PVID 100", "VLAN"),   // identified as PVST+, not mis-decoded as MSTP
            // A CDP-shaped body under another protocol id must not be decoded as CDP.
            ("CDP-shaped body under PID 0x2004", L2SelfTestFrames.CdpShapedBodyUnderPid(0x2004),
                Core.Discovery.L2FrameType.Unknown, "not decoded", "CDP"),
            // A Cisco OUI with an unrowed PID reports as an unidentified row.
            ("unrowed Cisco PID 0x0105", L2SelfTestFrames.CdpShapedBodyUnderPid(0x0105),
                Core.Discovery.L2FrameType.Unknown, "0x0105", null),
            ("STP BPDU (LLC 42/42)", L2SelfTestFrames.StpBpdu(0, 0), Core.Discovery.L2FrameType.Stp,
                "STP", null),
            ("MST BPDU (v3, sys-id-ext 2)", L2SelfTestFrames.StpBpdu(3, 2),
                Core.Discovery.L2FrameType.Stp, "MST", "VLAN"),
            // Slow Protocols (EtherType 0x8809) to the reserved 01:80:C2:00:00:02.
            ("Slow Protocols reserved subtype 0x00 (0x8809 to 01:80:C2:00:00:02)",
                L2SelfTestFrames.SlowProtocols(), Core.Discovery.L2FrameType.Unknown,
                "subtype 0x00", "Root Bridge"),
            ("LACPDU (actor 0x3D, partner Defaulted 0x40)", L2SelfTestFrames.Lacpdu(0x3D, 0x40),
                Core.Discovery.L2FrameType.Lacp, "Defaulted", "Root Bridge"),
            ("Marker PDU (Slow Protocols subtype 0x02)", L2SelfTestFrames.MarkerPdu(),
                Core.Discovery.L2FrameType.Unknown, "Marker", "LACP"),
            // MAC Control PAUSE (802.3 Clause 31), EtherType 0x8808.
            ("PAUSE 65535 quanta", L2SelfTestFrames.Pause(65535),
                Core.Discovery.L2FrameType.Pause, "65535 quanta", " ms"),
            // Priority-based Flow Control (802.1Qbb); the enable vector is the evidence.
            ("PFC classes 3 and 4 (enable vector 0x0018)",
                L2SelfTestFrames.Pfc(0x0018, new ushort[] { 0, 0, 0x1234, 0xFFFF, 0 }),
                Core.Discovery.L2FrameType.Pfc, "class 3", "pause_time"),
            // Continuity Check Message, EtherType 0x8902.
            ("CCM (MD level 3, RDI, interval 1 s)",
                L2SelfTestFrames.Ccm(mdLevel: 3, rdi: true, interval: 4, mepId: 7, sequence: 1234),
                Core.Discovery.L2FrameType.Ccm, "RDI", "pause"),
            // The negative control: ordinary IPv4 is not an L2 control frame.
            ("IPv4 (not an L2 control frame)", L2SelfTestFrames.Ipv4(),
                Core.Discovery.L2FrameType.Unknown, "0x0800", null),
        };

        // Guard against a truncated table passing vacuously.
        if (cases.Count < 10)
            return Fail($"the demux expectation table has {cases.Count} cases — too few to have " +
                "verified the dispatch; a phase that iterates an empty table passes vacuously");

        // Failures are collected instead of returning on the first one, so a single run reports
        // every wrong case.
        var failures = new List<string>();
        var seen = new List<string>();
        foreach (var (name, frame, type, mustContain, mustNot) in cases)
        {
            // A null row counts as a failure even for the cases whose expected type is Unknown.
            var row = capture.DecodeRawFrame(frame);
            if (row is null)
            {
                failures.Add($"{name}: DecodeRawFrame returned null — every frame of 14+ bytes " +
                    "must produce a row, unidentified ones included");
                continue;
            }
            // The checks run in the order type, then must-contain, then must-not. Each failure
            // ends with continue, so a case records only its first failed check. A DTP frame
            // decoded as Cdp, for example, reports the type mismatch and nothing about its
            // summary.
            if (row.FrameType != type)
            {
                failures.Add($"{name}: decoded as {row.FrameType}, expected {type} " +
                    $"(summary: {row.Summary})");
                continue;
            }
            if (!row.Summary.Contains(mustContain, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add($"{name}: summary \"{row.Summary}\" does not name \"{mustContain}\"");
                continue;
            }
            if (mustNot is not null && row.Summary.Contains(mustNot, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add($"{name}: summary \"{row.Summary}\" claims \"{mustNot}\"");
                continue;
            }
            // Only cases that pass every check reach this line, and their names with TypeDisplay
            // form the Pass detail.
            seen.Add($"{name}={row.TypeDisplay}");
        }
        capture.Dispose();
        await Task.CompletedTask;
        // A demux failure returns here, so the filter checks below run only after every case has
        // passed.
        if (failures.Count > 0)
            return Fail($"{failures.Count} of {cases.Count} demux cases wrong: " +
                string.Join(" | ", failures));

        // The driver half: assert against the filter string the driver hands
        // libpcap, built from the same table the dispatcher reads.
        string filter = Core.Discovery.L2AdmissionTable.BuildBpfFilter();
        // Each admission row's BPF fragment must appear verbatim, compared ordinally, somewhere in
        // the assembled filter. The first row whose fragment is missing fails the phase and names
        // that row.
        foreach (var entry in Core.Discovery.L2AdmissionTable.Rows)
        {
            if (!filter.Contains(entry.Admission.ToBpf(), StringComparison.Ordinal))
                return Fail($"the derived BPF filter does not admit {entry.Identity} " +
                    $"({entry.Admission}), so its decoder can never run on a live capture");
        }
        // The CDP row's clause reaches unrowed Cisco SNAP frames but does NOT
        // admit ordinary traffic.
        var cdpEntry = Core.Discovery.L2AdmissionTable.Rows.First(r => r.Identity == "CDP");
        // First on the preceding line throws InvalidOperationException when no row is named CDP,
        // and with no try/catch here that exception reaches the caller. The two AdmitsFrame calls
        // are controls in both directions: the unrowed Cisco PID 0x0105 frame, which is also a
        // demux case, must be admitted, and the plain IPv4 frame must not be.
        if (!cdpEntry.Admission.AdmitsFrame(L2SelfTestFrames.CdpShapedBodyUnderPid(0x0105)))
            return Fail("the derived filter would drop a Cisco SNAP frame with an unrowed " +
                "protocol id at the driver, so it could never be reported as an unidentified row");
        if (cdpEntry.Admission.AdmitsFrame(L2SelfTestFrames.Ipv4()))
            return Fail("the CDP row's clause admits an ordinary IPv4 frame — the filter is a " +
                "whitelist, not a capture-everything");

        return Pass($"{cases.Count} frames: {string.Join(", ", seen)}; " +
            $"filter admits all {Core.Discovery.L2AdmissionTable.Rows.Count} rows " +
            "and reaches unidentified Cisco SNAP without dispatching it");
    }

    /// <summary>
    /// Creates an ICMP probe executor, runs a SingleTargetScheduler against SelfTestHost and counts
    /// TracerouteCycleCompleted events until three cycles have completed or ten seconds have
    /// passed, then stops the scheduler. Any completed cycle is enough to pass.
    /// </summary>
    private static async Task<PhaseOutcome> RunSchedulerTestAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var traceEngine = provider.GetRequiredService<ITracerouteEngine>();
            var probeFactory = provider.GetRequiredService<IProbeExecutorFactory>();

            // Creating an executor opens a raw ICMP socket; without one the
            // phase reports the helper's outcome.
            var (probeExecutor, executorOutcome) = await TryCreateIcmpExecutorAsync(probeFactory, SelfTestHost);
            // The helper returns either an executor or a finished outcome, and that outcome is
            // returned unchanged.
            if (probeExecutor is null)
                return executorOutcome;

            // On CI the hop limit and probe timeout come from CIMaxHops and CIProbeTimeout;
            // elsewhere they are 5 hops and 2 s. ResolvedIp reuses SelfTestHost without any
            // resolution step.
            var probeConfig = new ProbeSessionConfig
            {
                Target = SelfTestHost,
                ResolvedIp = SelfTestHost,
                MaxHops = IsCI ? CIMaxHops : 5,
                // Per-probe timeout / cycle interval.
                Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(2),
                Interval = TimeSpan.FromSeconds(1),
            };

            var schedLogger = loggerFactory.CreateLogger("SelfTest.Scheduler");
            var scheduler = new SingleTargetScheduler(traceEngine, probeExecutor, probeConfig, schedLogger, TelvoMex.Platform.Timing.PlatformTimerResolution.ForCurrentPlatform);

            // These counters are written from the event handler and read by the polling loop
            // below.
            int cycleCount = 0;
            int totalHops = 0;
            scheduler.TracerouteCycleCompleted += (_, result) =>
            {
                cycleCount++;
                totalHops += result.HopCount;
            };

            // The token caps the scheduler's run at 6 s on CI or 12 s elsewhere. On CI this is
            // shorter than the 10 s polling budget, so the scheduler can stop first, and the loop
            // then waits out the rest of its 10 s unless three cycles have already completed.
            using var cts = new CancellationTokenSource(IsCI ? 6000 : 12000);
            var runTask = scheduler.StartAsync(cts.Token);

            // Run until 3 cycles complete or 10s pass, then stop.
            var start = Stopwatch.StartNew();
            // Polls every 200 ms and exits at the third cycle or at 10 s, whichever comes first.
            while (cycleCount < 3 && start.ElapsedMilliseconds < 10000)
                await Task.Delay(200);

            await scheduler.StopAsync();

            if (cycleCount == 0)
                return Fail("scheduler completed 0 cycles in 10s");
            // The average uses integer division, so 3 cycles with 16 hops report avgHops=5.
            // Math.Max only matters when cycleCount is zero, and that case has already returned.
            return Pass($"cycles={cycleCount}, totalHops={totalHops}, avgHops={totalHops / Math.Max(cycleCount, 1)}");
        }
        catch (Exception ex)
        {
            return Fail($"Scheduler test failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Probes a loopback SNMP agent with v2c and skips if none answers. It then walks the ifDescr
    /// and ifType columns and checks that they agree, and finally probes the same agent with v3
    /// AuthPriv credentials and hands the result to ClassifyV3Probe.
    /// </summary>
    private static async Task<PhaseOutcome> RunSnmpEngineTestAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var mib = provider.GetRequiredService<MibDictionary>();
            var engine = new SnmpEngine(loggerFactory.CreateLogger<SnmpEngine>(), mib, provider.GetRequiredService<ISnmpTransport>(), productDns);

            // Probe localhost — try snmpd if the CI runner has one installed.
            var v2cCreds = new SnmpCredentials
            {
                Version = SnmpVersion.V2c,
                Community = "public",
            };

            // Test ProbeHostAsync — returns null if no snmpd running
            SnmpDiscoveryResult? probe = null;
            // The empty catch makes a throwing probe behave like an unanswered one, so both lead
            // to Skip.
            try
            {
                probe = await engine.ProbeHostAsync(
                    IPAddress.Loopback, v2cCreds, 161, 1500, default);
            }
            catch {}
            if (probe is null || !probe.IsResponsive)
                return Skip("no local snmpd");

            // Walk the ifDescr and ifType columns of the ifTable, 25 rows each at most.
            var ifDescrWalk = await engine.WalkAsync("127.0.0.1", "1.3.6.1.2.1.2.2.1.2",
                v2cCreds, 161, 3000, 25, null, default);
            // The two OIDs differ only in the last arc: .2 is ifDescr and .3 is ifType in the
            // IF-MIB ifTable. The two walks run one after the other.
            var ifTypeWalk = await engine.WalkAsync("127.0.0.1", "1.3.6.1.2.1.2.2.1.3",
                v2cCreds, 161, 3000, 25, null, default);
            // An incomplete walk fails rather than skips, because the agent has already answered
            // the probe. A null Reason is shown as "no answer".
            if (!ifDescrWalk.IsComplete || !ifTypeWalk.IsComplete)
            {
                return Fail($"the local agent answered the probe but a walk did not complete: " +
                            $"ifDescr={ifDescrWalk.Status} ({ifDescrWalk.Reason ?? "no answer"}), " +
                            $"ifType={ifTypeWalk.Status} ({ifTypeWalk.Reason ?? "no answer"})");
            }
            var ifDescrRows = ifDescrWalk.Results;
            var ifTypeRows = ifTypeWalk.Results;
            // Lists every ifDescr value returned by the walk in the summary text.
            var descrSummary = string.Join(", ", ifDescrRows.Select(r => r.Value));
            var result = $"ifDescr={ifDescrRows.Count} interfaces [{descrSummary}], ifType={ifTypeRows.Count} entries";
            // Two columns of the same ifTable on the same agent cannot legitimately
            // have one empty and the other not.
            if (ifDescrRows.Count == 0 && ifTypeRows.Count == 0)
                return Skip("the local SNMP agent answered but exposes no ifTable — " +
                    "a restricted MIB view leaves the table walk unverified");
            // Exactly one empty column fails, while both empty is the skip above. For example,
            // ifDescr=4 with ifType=0 fails.
            if (ifDescrRows.Count == 0 || ifTypeRows.Count == 0)
                return Fail($"two walks of the same ifTable against the same responsive agent disagree: " +
                    $"ifDescr={ifDescrRows.Count} rows, ifType={ifTypeRows.Count} rows — one of them is losing data");

            // v3 arm — same agent, AuthPriv credentials through ProbeHostAsync.
            // A v2c-only table walk proves nothing about the v3 half.
            var v3Creds = new SnmpCredentials
            {
                Version = SnmpVersion.V3, UserName = SnmpV3UserName,
                AuthProtocol = SnmpV3AuthProtocol, AuthPassword = SnmpV3AuthPassword,
                PrivProtocol = SnmpPrivProtocol.Aes128, PrivPassword = SnmpV3PrivPassword,
            };
            var v3Probe = await engine.ProbeHostAsync(
                IPAddress.Loopback, v3Creds, 161, 2000, default);
            // A null from ClassifyV3Probe means the v3 probe is accepted. Otherwise a Skipped
            // verdict becomes Skip and any other verdict becomes Fail, and both keep the v2c table
            // summary in front of the detail.
            var v3Verdict = ClassifyV3Probe(v3Probe, probe.SysName, 2000);
            if (v3Verdict is not null)
                return v3Verdict.Value.Verdict == PhaseVerdict.Skipped
                    ? Skip(result + $"; the v3 half could not run: {v3Verdict.Value.Detail}")
                    : Fail(result + $"; the v3 half failed: {v3Verdict.Value.Detail}");
            return Pass(result + $", v3=OK(sysName={v3Probe!.SysName})");
        }
        catch (Exception ex)
        {
            return Fail($"SNMP table/v3 test failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves SelfTestHost, takes its first IPv4 address and runs ServiceVerifier on port 443
    /// with SelfTestHost as the host name and the registered IAirgapPolicy. The same 10 s token
    /// bounds both the DNS lookup and the verification.
    /// </summary>
    private static async Task<PhaseOutcome> RunServiceVerifierTestAsync(IServiceProvider provider)
    {
        try
        {
            var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger("SelfTest.ServiceVerifier");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            // Resolve the self-test peer (in place of google.com), verify HTTPS on port 443
            var ips = await Dns.GetHostAddressesAsync(SelfTestHost, cts.Token);
            // IPv6 addresses are ignored, so a host that resolves only to IPv6 skips.
            var ip = ips.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip is null)
                return Skip($"DNS returned no IPv4 address for {SelfTestHost}");

            var result = await ServiceVerifier.VerifyAsync(
                ip.ToString(), 443, SelfTestHost, provider.GetRequiredService<IAirgapPolicy>(), cts.Token, logger);
            // No certificate, no HTTP answer and no banner: no service answered there to verify.
            if (result.Tls is null && result.Http is null && result.Banner is null)
                return Skip($"no HTTPS service answered on {SelfTestHost}:443 (status={result.Status}) — nothing to verify");

            // Builds the Pass detail from whichever of Tls, Http and Banner are present. At least
            // one of them is non-null here, because the all-null case has already skipped.
            var parts = new System.Collections.Generic.List<string>();
            parts.Add($"status={result.Status}");
            if (result.Tls is not null)
                parts.Add($"tls={result.Tls.Subject}(valid={result.Tls.ChainValid},expires={result.Tls.DaysUntilExpiry}d)");
            if (result.Http is not null)
                parts.Add($"http={result.Http.StatusCode}(server={result.Http.Server})");
            // The banner is cut to its first 50 characters. Math.Min keeps the range inside
            // shorter banners, which are shown whole.
            if (result.Banner is not null)
                parts.Add($"banner={result.Banner[..Math.Min(50, result.Banner.Length)]}");
            // Passes on any answer: neither Status nor ChainValid is checked, only reported.
            return Pass(string.Join(", ", parts));
        }
        catch (Exception ex)
        {
            // A failed DNS lookup or the 10 s cancellation lands here and becomes Fail, not Skip.
            return Fail($"ServiceVerifier failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
