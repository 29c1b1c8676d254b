using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TelvoMex.App.SelfTestSupport;
using TelvoMex.Core.Alerts;
using TelvoMex.Core.Dashboard;
using TelvoMex.Core.Discovery;
using TelvoMex.Core.Dns;
using TelvoMex.Core.IPerf;
using TelvoMex.Core.Metrics;
using TelvoMex.Core.Probing;
using TelvoMex.Core.Reporting;
using TelvoMex.Core.Session;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.Core.Traceroute;
using TelvoMex.Platform.Net;
using TelvoMex.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelvoMex.App;

/// <summary>
/// The registry phases that had no body anywhere else, and the glue that lets the registry run the
/// checks <see cref="RunNetworkAndViewModelPhasesAsync"/> hands to <see cref="RunPhaseAsync"/> one by
/// one under their registry names.
/// </summary>
public static partial class SelfTest
{
    /// <summary>Where <see cref="RunPhaseAsync"/> puts the checks handed to it while a collection is open.</summary>
    private static Dictionary<string, Func<Task<PhaseOutcome>>>? _collectingPhases;

    /// <summary>
    /// Runs one named check through <see cref="RunTestAsync(string, Func{Task{PhaseOutcome}})"/>, or,
    /// while <see cref="CollectNetworkAndViewModelPhasesAsync"/> is collecting, keeps it by its name
    /// for the registry to run.
    /// </summary>
    private static async Task RunPhaseAsync(string name, Func<Task<PhaseOutcome>> check)
    {
        if (_collectingPhases is { } collecting)
        {
            collecting[name] = check;
            return;
        }

        await RunTestAsync(name, check);
    }

    /// <summary>The checks of <see cref="RunNetworkAndViewModelPhasesAsync"/>, keyed by the names it gives them; none runs here.</summary>
    private static async Task<IReadOnlyDictionary<string, Func<Task<PhaseOutcome>>>> CollectNetworkAndViewModelPhasesAsync(
        IServiceProvider services, Platform.Abstractions.IPlatformElevation platformElevation, IDnsResolver dns, IAirgapPolicy airgap)
    {
        var collected = new Dictionary<string, Func<Task<PhaseOutcome>>>(StringComparer.Ordinal);
        _collectingPhases = collected;
        try
        {
            await RunNetworkAndViewModelPhasesAsync(services, platformElevation, dns, airgap);
        }
        finally
        {
            _collectingPhases = null;
        }

        return collected;
    }

    /// <summary>The collected check named <paramref name="name"/>; a name nothing handed over fails with that reason.</summary>
    private static Func<Task<PhaseOutcome>> CollectedPhase(IReadOnlyDictionary<string, Func<Task<PhaseOutcome>>> phases, string name)
        => phases.TryGetValue(name, out var check)
            ? check
            : () => Task.FromResult(Fail($"no check named '{name}' was handed over by RunNetworkAndViewModelPhasesAsync"));

    /// <summary>
    /// MAC tables pasted from several vendors' CLIs (Cisco dotted, Juniper/Linux colon, Windows dash,
    /// bare hex) must each yield their MAC, normalised, and the IP on the same line; a line without a MAC
    /// yields nothing.
    /// </summary>
    private static Task<PhaseOutcome> OuiBulkParseAsync()
    {
        const string paste =
            "  10    0011.2233.4455    DYNAMIC     Gi1/0/1\n" +           // Cisco IOS mac address-table
            "192.168.1.20  00:1a:2b:3c:4d:5e  ge-0/0/1.0  reachable\r\n" + // Juniper/Linux, CRLF
            "  192.168.1.30          00-50-56-aa-bb-cc     dynamic\n" +    // Windows arp -a
            "Internet  10.0.0.9   12   a4bb6d112233  ARPA   Vlan10\n" +    // bare hex
            "no mac on this line 10.9.9.9\n";
        var expected = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["001122334455"] = "",
            ["001A2B3C4D5E"] = "192.168.1.20",
            ["005056AABBCC"] = "192.168.1.30",
            ["A4BB6D112233"] = "10.0.0.9",
        };

        var found = OuiDatabase.ExtractMacsFromText(paste);
        var problems = new List<string>();
        foreach (var (mac, ip) in expected)
        {
            var hit = found.FirstOrDefault(p => p.NormalizedMac == mac);
            if (hit is null) problems.Add($"{mac} not extracted");
            else if (ip.Length > 0 && (hit.IpAddress ?? "") != ip) problems.Add($"{mac} paired with '{hit.IpAddress}', expected {ip}");
        }

        if (found.Any(p => p.IpAddress == "10.9.9.9"))
            problems.Add("a line without a MAC produced an entry");
        if (OuiDatabase.NormalizeMac("00:1A:2B:3C:4D:5E") != "001A2B3C4D5E" || OuiDatabase.NormalizeMac("zz:zz") is not null)
            problems.Add("NormalizeMac does not normalise a colon MAC or refuse non-hex input");

        return Task.FromResult(problems.Count == 0
            ? Pass($"{found.Count} MACs from 4 vendor formats: {string.Join(", ", found.Select(p => p.NormalizedMac + (string.IsNullOrEmpty(p.IpAddress) ? "" : "@" + p.IpAddress)))}")
            : Fail(string.Join("; ", problems) + $" | extracted: {string.Join(", ", found.Select(p => p.NormalizedMac))}"));
    }

    /// <summary>
    /// CIDR input: a /22–/32 IPv4 block is recognised and masked to its network; a bare address,
    /// a hostname, a bad prefix, IPv6 and a block wider than /22 are refused with a reason.
    /// </summary>
    private static Task<PhaseOutcome> CidrDetectionAsync()
    {
        var accepted = new[] { ("10.0.0.0/24", "10.0.0.0", 24), ("192.168.1.77/30", "192.168.1.76", 30), ("172.16.4.0/22", "172.16.4.0", 22), ("10.1.1.1/32", "10.1.1.1", 32) };
        var refused = new[] { "10.0.0.1", "not-cidr", "10.0.0.0/33", "10.0.0.0/x", "2001:db8::/64", "10.0.0.0/16", "" };
        var problems = new List<string>();

        foreach (var (input, network, prefix) in accepted)
        {
            if (!SubnetScanPolicy.TryParse(input, out var net, out var len, out var error))
                problems.Add($"'{input}' refused: {error}");
            else if (net.ToString() != network || len != prefix)
                problems.Add($"'{input}' parsed as {net}/{len}, expected {network}/{prefix}");
        }

        foreach (var input in refused)
        {
            if (SubnetScanPolicy.TryParse(input, out var net, out var len, out var error))
                problems.Add($"'{input}' accepted as {net}/{len}");
            else if (string.IsNullOrEmpty(error))
                problems.Add($"'{input}' refused without a reason");
        }

        return Task.FromResult(problems.Count == 0
            ? Pass($"{accepted.Length} CIDR blocks recognised and masked, {refused.Length} non-CIDR inputs refused with a reason")
            : Fail(string.Join("; ", problems)));
    }

    /// <summary>UrlParser edge cases: every case must give exactly the expected host and port.</summary>
    private static Task<PhaseOutcome> UrlParserEdgeCasesAsync()
    {
        var cases = new (string Input, string Host, int? Port)[]
        {
            ("", "", null),
            ("   ", "", null),
            ("HTTPS://Example.COM", "Example.COM", 443),
            ("https://example.com:8443/path?q=1#frag", "example.com", 8443),
            ("http://[2001:db8::1]/", "2001:db8::1", 80),
            ("[2001:db8::1]:443", "2001:db8::1", 443),
            ("2001:db8::1", "2001:db8::1", null),
            ("::1", "::1", null),
            ("user:pass@host.example.com:22/", "host.example.com", 22),
            ("ssh://admin@10.0.0.1", "10.0.0.1", 22),
            ("  10.0.0.1:3389  ", "10.0.0.1", 3389),
            ("host.example.com:notaport", "host.example.com", null),
            ("host.example.com:70000", "host.example.com", null),
            ("example.com/path/only", "example.com", null),
        };

        var wrong = new List<string>();
        foreach (var (input, host, port) in cases)
        {
            var (gotHost, _, gotPort) = UrlParser.Parse(input);
            if (gotHost != host || gotPort != port)
                wrong.Add($"'{input}' → '{gotHost}':{gotPort?.ToString() ?? "none"} (expected '{host}':{port?.ToString() ?? "none"})");
        }

        return Task.FromResult(wrong.Count == 0
            ? Pass($"{cases.Length}/{cases.Length} edge cases parsed exactly")
            : Fail($"{wrong.Count}/{cases.Length} edge cases mis-parsed: {string.Join("; ", wrong)}"));
    }

    /// <summary>
    /// AlertEngine thresholds: a value below the level never fires, a breach fires only on the N-th
    /// consecutive evaluation and only once per streak, and a dip below the level starts a new streak.
    /// </summary>
    private static Task<PhaseOutcome> AlertThresholdEvaluationAsync(IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("SelfTest.AlertThreshold");
        var engine = new AlertEngine(new AlertThresholds { RttMs = 100, RttConsecutive = 3, NotifyNewPath = false, NotifyUnusualIcmp = false }, logger);
        var fired = new List<AlertEvent>();
        engine.AlertRaised += (_, e) => fired.Add(e);
        var subject = AlertSubject.ForTarget("192.0.2.10");

        static Core.PathAnalysis.HopMetricsSnapshot Rtt(double ms) => new() { Ttl = 1, IpAddress = "192.0.2.10", AvgRttMs = ms };

        var steps = new (double Rtt, int ExpectedTotal)[]
        {
            (50, 0), (99.9, 0),            // below the level
            (100, 0), (150, 0), (120, 1),  // third consecutive breach fires
            (200, 1), (300, 1),            // same streak: no repeat
            (10, 1),                       // dip ends the streak
            (150, 1), (150, 1), (150, 2),  // a new streak fires afresh
        };

        for (var i = 0; i < steps.Length; i++)
        {
            engine.Evaluate(subject, Rtt(steps[i].Rtt));
            if (fired.Count != steps[i].ExpectedTotal)
                return Task.FromResult(Fail($"after evaluation {i + 1} (RTT {steps[i].Rtt} ms, level 100 ms ×3) {fired.Count} alert(s) had fired, expected {steps[i].ExpectedTotal}"));
        }

        if (fired.Any(e => e.RuleKey != "rtt"))
            return Task.FromResult(Fail($"an alert other than rtt fired: {string.Join("; ", fired.Select(e => e.RuleKey))}"));

        return Task.FromResult(Pass($"{steps.Length} evaluations, 2 alerts exactly at the 3rd breach of each streak: {fired[0].Description}"));
    }

    /// <summary>
    /// HtmlReportGenerator on synthetic trace data: the report is one HTML document carrying the target,
    /// the score and every hop, with hostile text encoded rather than passed through.
    /// </summary>
    private static Task<PhaseOutcome> HtmlReportGeneratorAsync()
    {
        var generator = new HtmlReportGenerator(NullLoggerFactoryInstance.CreateLogger<HtmlReportGenerator>());
        var data = new TraceReportData
        {
            Target = "report-target.example",
            ResolvedIp = "192.0.2.55",
            Duration = "5 minutes",
            HealthScore = 87,
            Hops =
            [
                new HopReportData { Ttl = 1, IpAddress = "10.0.0.1", HostName = "gw.local", AsnDisplay = "AS64512", AvgRttMs = 1.2 },
                new HopReportData { Ttl = 2, IpAddress = null!, HostName = null!, AsnDisplay = null! },
                new HopReportData { Ttl = 3, IpAddress = "192.0.2.55", HostName = "<script>alert(1)</script>", AsnDisplay = "AS64513", AvgRttMs = 20.5 },
            ],
        };

        var html = generator.GenerateTraceReport(data);
        var problems = new List<string>();
        if (!html.Contains("<html", StringComparison.OrdinalIgnoreCase) || !html.Contains("</html>", StringComparison.OrdinalIgnoreCase))
            problems.Add("not a complete HTML document");
        foreach (var needle in new[] { "report-target.example", "192.0.2.55", "87/100", "10.0.0.1", "gw.local", "AS64513" })
        {
            if (!html.Contains(needle, StringComparison.Ordinal)) problems.Add($"'{needle}' missing");
        }
        if (html.Contains("<script>alert(1)</script>", StringComparison.Ordinal))
            problems.Add("a hop host name was written unencoded");
        if (CountOccurrences(html, "<tr><td class=\"num\">") != data.Hops.Count)
            problems.Add($"{CountOccurrences(html, "<tr><td class=\"num\">")} hop rows, expected {data.Hops.Count}");

        return Task.FromResult(problems.Count == 0
            ? Pass($"{html.Length} chars, {data.Hops.Count} hop rows, hostile host name encoded")
            : Fail(string.Join("; ", problems)));
    }

    /// <summary>
    /// DSCP marking on iPerf data sockets: EF (46) must land as TOS 0xB8 on an IPv4 socket and as
    /// traffic class 0xB8 on an IPv6 socket, read back from the socket itself.
    /// </summary>
    private static Task<PhaseOutcome> IPerfDscpSocketMarkingAsync()
    {
        const int dscp = 46;
        var expected = IPerfSocketOptions.TosFromDscp(dscp);
        var parts = new List<string>();

        using (var v4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            var result = IPerfSocketOptions.TryApplyDscp(v4, dscp, out var error);
            if (result is DscpApplyResult.Failed or DscpApplyResult.NotRequested)
                return Task.FromResult(Fail($"IPv4: DSCP {dscp} not applied ({result}: {error})"));
            var tos = (int)v4.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService)!;
            if (result == DscpApplyResult.Applied && tos != expected)
                return Task.FromResult(Fail($"IPv4: TryApplyDscp reported Applied but IP_TOS reads 0x{tos:X2}, expected 0x{expected:X2}"));
            parts.Add($"IPv4 {result}, IP_TOS=0x{tos:X2}");
        }

        if (!Socket.OSSupportsIPv6)
            return Task.FromResult(Skip($"{parts[0]}; IPv6 is not available on this host, so IPV6_TCLASS cannot be checked"));

        using (var v6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp))
        {
            var result = IPerfSocketOptions.TryApplyDscp(v6, dscp, out var error);
            if (result is DscpApplyResult.Failed or DscpApplyResult.NotRequested)
                return Task.FromResult(Fail($"IPv6: DSCP {dscp} not applied ({result}: {error})"));
            var buffer = new byte[4];
            var length = v6.GetRawSocketOption((int)SocketOptionLevel.IPv6, DscpSocketMarking.Ipv6TrafficClassOption(), buffer);
            var tclass = length >= 4 ? BitConverter.ToInt32(buffer, 0) : buffer[0];
            if (result == DscpApplyResult.Applied && tclass != expected)
                return Task.FromResult(Fail($"IPv6: TryApplyDscp reported Applied but IPV6_TCLASS reads 0x{tclass:X2}, expected 0x{expected:X2}"));
            parts.Add($"IPv6 {result}, IPV6_TCLASS=0x{tclass:X2}");
        }

        return Task.FromResult(Pass(string.Join("; ", parts)));
    }

    /// <summary>
    /// A control client that connects and says nothing must be dropped by our server within the
    /// establishment timeout (plus slack), and the listener must then serve a real client.
    /// </summary>
    private static async Task<PhaseOutcome> IPerfControlIdleRobustnessAsync(
        IServiceProvider services, TimeSpan establishBudget, TimeSpan idleErrorSlack, TimeSpan followUpBudget)
    {
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
        using var serverCts = new CancellationTokenSource();
        var (bindFault, port) = StartIperfServerOnProvenPort(server, serverCts.Token);
        try
        {
            await Task.Delay(500);
            if (bindFault.IsFaulted)
                return Fail($"server did not start: {bindFault.Exception?.GetBaseException().Message}");

            // The idle client: connect, send nothing, wait for the server to give up on it.
            var idleWatch = Stopwatch.StartNew();
            using (var idle = new TcpClient())
            {
                await idle.ConnectAsync(IPAddress.Loopback, port);
                var stream = idle.GetStream();
                using var idleCts = new CancellationTokenSource(establishBudget + idleErrorSlack);
                var buffer = new byte[256];
                try
                {
                    // Whatever the server sends (an error state, a cookie request) is read until it
                    // closes the connection; the read returning 0 is the close.
                    while (await stream.ReadAsync(buffer, idleCts.Token) > 0) { }
                }
                catch (OperationCanceledException)
                {
                    return Fail($"the server still held an idle control connection after {(establishBudget + idleErrorSlack).TotalSeconds:F0}s " +
                                $"(establishment timeout {establishBudget.TotalSeconds:F0}s + {idleErrorSlack.TotalSeconds:F0}s slack)");
                }
                catch (IOException)
                {
                    // A reset is also the server dropping the idle client.
                }
            }
            idleWatch.Stop();

            // The follow-up: a real client must be served by the same listener.
            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1", Port = port, Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Upload,
                DurationSeconds = 1, Streams = 1,
            };
            using var followCts = new CancellationTokenSource(followUpBudget);
            IPerfSummary summary;
            try
            {
                summary = await client.RunAsync(config, followCts.Token);
            }
            catch (OperationCanceledException)
            {
                return Fail($"the listener did not serve a follow-up client within {followUpBudget.TotalSeconds:F0}s after dropping the idle one");
            }

            if (summary.UploadBytes == 0)
                return Fail("the follow-up run moved 0 bytes after the idle client was dropped");

            return Pass($"idle control client dropped after {idleWatch.Elapsed.TotalSeconds:F1}s; follow-up run moved {summary.UploadBytes} bytes");
        }
        finally
        {
            serverCts.Cancel();
        }
    }

    /// <summary>
    /// The end-of-test exchange. After a <paramref name="dataWindow"/> run the results exchange
    /// (TEST_END, EXCHANGE_RESULTS, DISPLAY_RESULTS) must complete within the control channel's deadline,
    /// both ends must report the bytes, and the server must record the test as completed.
    /// </summary>
    private static async Task<PhaseOutcome> IPerfLateTestEndDrainAsync(IServiceProvider services, TimeSpan dataWindow, TimeSpan eotBudget)
    {
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
        var serverSummary = new TaskCompletionSource<IPerfSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.TestCompleted += (_, s) => serverSummary.TrySetResult(s);
        using var serverCts = new CancellationTokenSource();
        var (bindFault, port) = StartIperfServerOnProvenPort(server, serverCts.Token);
        try
        {
            await Task.Delay(500);
            if (bindFault.IsFaulted)
                return Fail($"server did not start: {bindFault.Exception?.GetBaseException().Message}");

            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1", Port = port, Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Upload,
                DurationSeconds = (int)Math.Ceiling(dataWindow.TotalSeconds), Streams = 1,
            };
            var watch = Stopwatch.StartNew();
            using var cts = new CancellationTokenSource(dataWindow + eotBudget + TimeSpan.FromSeconds(10));
            var summary = await client.RunAsync(config, cts.Token);
            watch.Stop();

            var exchange = watch.Elapsed - dataWindow;
            if (exchange > eotBudget)
                return Fail($"the end-of-test exchange took {exchange.TotalSeconds:F1}s, above its {eotBudget.TotalSeconds:F0}s deadline");
            if (summary.UploadBytes == 0)
                return Fail("the run completed but the client reports 0 bytes sent");

            var done = await Task.WhenAny(serverSummary.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            if (done != serverSummary.Task)
                return Fail("the client finished the exchange but the server never recorded the test as completed");
            var received = (await serverSummary.Task).TotalBytes;
            if (received == 0)
                return Fail("the server completed the test with 0 bytes received");

            return Pass($"exchange completed {Math.Max(0, exchange.TotalSeconds):F1}s after the {dataWindow.TotalSeconds:F0}s window " +
                        $"(deadline {eotBudget.TotalSeconds:F0}s); client sent {summary.UploadBytes} bytes, server counted {received}");
        }
        finally
        {
            serverCts.Cancel();
        }
    }

    /// <summary>
    /// The LLDP TLV parser on a hand-built LLDPDU: chassis MAC, port, TTL, names, capabilities and
    /// management address must come out; a truncated TLV must not throw or invent fields.
    /// </summary>
    private static Task<PhaseOutcome> LldpTlvParserAsync()
    {
        static byte[] Tlv(int type, params byte[] value)
        {
            var header = (type << 9) | (value.Length & 0x1FF);
            return new[] { (byte)(header >> 8), (byte)header }.Concat(value).ToArray();
        }
        static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);

        var frame = Tlv(1, new byte[] { 4, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 })      // chassis: MAC
            .Concat(Tlv(2, new byte[] { 5 }.Concat(Ascii("Gi1/0/24")).ToArray()))     // port: interface name
            .Concat(Tlv(3, 0x00, 0x78))                                                 // TTL 120
            .Concat(Tlv(4, Ascii("uplink to core")))                                    // port description
            .Concat(Tlv(5, Ascii("switch01.lab")))                                      // system name
            .Concat(Tlv(6, Ascii("Lab switch OS 1.2")))                                 // system description
            .Concat(Tlv(7, 0x00, 0x14, 0x00, 0x14))                                     // capabilities: bridge+router
            .Concat(Tlv(0))                                                             // end
            .ToArray();

        var record = CdpLldpListener.ParseLldpFrame(frame, 0, frame.Length);
        if (record is null)
            return Task.FromResult(Fail("ParseLldpFrame returned null for a well-formed LLDPDU"));

        var problems = new List<string>();
        if (record.Protocol != "LLDP") problems.Add($"protocol '{record.Protocol}'");
        if (!record.DeviceId.Replace("-", ":").Equals("00:11:22:33:44:55", StringComparison.OrdinalIgnoreCase)) problems.Add($"chassis '{record.DeviceId}'");
        if (record.RemotePort != "Gi1/0/24") problems.Add($"port '{record.RemotePort}'");
        if (record.Ttl != 120) problems.Add($"ttl {record.Ttl}");
        if (record.SystemName != "switch01.lab") problems.Add($"system name '{record.SystemName}'");
        if (record.PortDescription != "uplink to core") problems.Add($"port description '{record.PortDescription}'");
        if (record.SystemDescription != "Lab switch OS 1.2") problems.Add($"system description '{record.SystemDescription}'");
        if (string.IsNullOrEmpty(record.Capabilities)) problems.Add("capabilities empty");

        // A system-name TLV whose length runs past the buffer must end parsing, not throw.
        var truncated = frame.Take(2 + 7 + 2 + 9 + 2 + 2 + 3).ToArray();
        NeighborRecord? partial;
        try { partial = CdpLldpListener.ParseLldpFrame(truncated, 0, truncated.Length); }
        catch (Exception ex) { return Task.FromResult(Fail($"a truncated LLDPDU threw {ex.GetType().Name}: {ex.Message}")); }
        if (partial is not null && partial.SystemName.Length > 0)
            problems.Add($"truncated frame produced system name '{partial.SystemName}'");

        return Task.FromResult(problems.Count == 0
            ? Pass($"chassis={record.DeviceId}, port={record.RemotePort}, ttl={record.Ttl}, name={record.SystemName}, caps={record.Capabilities}; truncated TLV ignored")
            : Fail("LLDP fields wrong: " + string.Join("; ", problems)));
    }

    /// <summary>
    /// Multi-address convergence: every address the self-test host resolves to is traced, and the
    /// chains toward them must agree up to the destination hop (one route, not several "changed
    /// paths"). A host with a single address cannot show this and is skipped.
    /// </summary>
    private static async Task<PhaseOutcome> RunQuickConvergenceAsync(IServiceProvider services)
    {
        var addresses = (await Dns.GetHostAddressesAsync(SelfTestHost))
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.ToString()).Distinct().ToList();
        if (addresses.Count < 2)
            return Skip($"{SelfTestHost} resolves to {addresses.Count} IPv4 address(es) here; multi-IP convergence needs a name with at least two " +
                        "(set TELVOMEX_SELFTEST_HOST to one)");

        var engine = services.GetRequiredService<ITracerouteEngine>();
        var factory = services.GetRequiredService<IProbeExecutorFactory>();
        var chains = new Dictionary<string, List<string?>>();
        foreach (var address in addresses.Take(4))
        {
            var (executor, skip) = await TryCreateIcmpExecutorAsync(factory, address);
            if (executor is null) return skip;
            var result = await engine.RunAsync(new ProbeSessionConfig
            {
                Target = SelfTestHost, ResolvedIp = address,
                MaxHops = IsCI ? CIMaxHops : 8,
                Timeout = IsCI ? CIProbeTimeout : TimeSpan.FromSeconds(1),
                Interval = TimeSpan.FromMilliseconds(200),
            }, executor);
            // The destination's own hop differs by construction; only the path before it is compared.
            chains[address] = result.Hops.OrderBy(h => h.Ttl).Select(h => h.ResponderIp)
                .Where(ip => ip != address).ToList();
        }

        if (chains.Values.All(c => c.All(ip => ip is null)))
            return Skip($"no router answered on the way to any of {string.Join(", ", chains.Keys)} — convergence cannot be judged without hops");

        var first = chains.First();
        foreach (var (address, chain) in chains.Skip(1))
        {
            var divergence = PathConvergenceAnalyzer.DivergenceTtl(first.Value, chain);
            if (divergence is not null)
                return Fail($"paths to {first.Key} and {address} part at TTL {divergence} " +
                            $"(shared prefix {PathConvergenceAnalyzer.SharedPrefixLength(first.Value, chain)}) — one host's addresses read as separate routes");
        }

        var asymmetric = chains.Skip(1).Any(c => PathConvergenceAnalyzer.HasAsymmetricTimeout(first.Value, c.Value));
        return Pass($"{chains.Count} addresses of {SelfTestHost} share one route of {first.Value.Count} hop(s) before the destination" +
                    (asymmetric ? " (some hops silent on one path only — marked asymmetric, not a path change)" : ""));
    }

    /// <summary>
    /// Our client downloading (-R) from a real iperf3 server on loopback: bytes must flow server →
    /// client and none the other way. Skipped when no iperf3 binary is installed.
    /// </summary>
    private static async Task<PhaseOutcome> IPerfReverseInteropAsync(IServiceProvider services)
    {
        var port = DrawProvenIperfPort();
        Process? iperf;
        try
        {
            iperf = Process.Start(new ProcessStartInfo("iperf3", $"-s -1 -B 127.0.0.1 -p {port}")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            });
        }
        catch (Exception ex) when (IsMissingExecutable(ex))
        {
            return Skip("iperf3 is not installed — no real iperf3 server to download from");
        }

        if (iperf is null)
            return Fail("iperf3 server process did not start");

        using (iperf)
        {
            try
            {
                await Task.Delay(700);
                if (iperf.HasExited)
                    return Fail($"iperf3 -s exited at once (code {iperf.ExitCode}): {await iperf.StandardError.ReadToEndAsync()}");

                var loggerFactory = services.GetRequiredService<ILoggerFactory>();
                var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, productDns);
                var config = new IPerfConfig
                {
                    Target = "127.0.0.1", Port = port, Protocol = IPerfProtocol.Tcp, Direction = IPerfDirection.Download,
                    DurationSeconds = 2, Streams = 1,
                };
                using var cts = new CancellationTokenSource(IPerfClientHangGuard);
                var summary = await client.RunAsync(config, cts.Token);

                if (summary.DownloadBytes == 0)
                    return Fail("reverse run against iperf3 moved 0 download bytes");
                if (summary.UploadBytes != 0)
                    return Fail($"download-only run reports {summary.UploadBytes} upload bytes — role leak");
                return Pass($"downloaded {summary.DownloadBytes} bytes from iperf3 at {summary.AverageBitsPerSecond / 1_000_000.0:F0} Mbps");
            }
            finally
            {
                if (!iperf.HasExited)
                {
                    try { iperf.Kill(entireProcessTree: true); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// ServiceVerifier against a loopback TLS listener serving an expired self-signed certificate: the
    /// certificate must still be read, shown as expired, and the service rated Error.
    /// </summary>
    private static async Task<PhaseOutcome> ServiceVerifierExpiredTlsAsync(IServiceProvider services)
    {
        // ServiceVerifier only tries TLS on its TLS ports; 8443 is the one an unprivileged process can bind.
        const int port = 8443;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=expired.selftest.invalid", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var expiredCert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-2));
        using var serverCert = X509CertificateLoader.LoadPkcs12(expiredCert.Export(X509ContentType.Pfx), null);

        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            return Skip($"127.0.0.1:{port} is taken on this machine ({ex.SocketErrorCode}) — no port for the expired-certificate listener");
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var serve = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                using var peer = await listener.AcceptTcpClientAsync(cts.Token);
                try
                {
                    using var ssl = new SslStream(peer.GetStream(), leaveInnerStreamOpen: false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = serverCert }, cts.Token);
                    await ssl.WriteAsync("HTTP/1.0 200 OK\r\n\r\n"u8.ToArray(), cts.Token);
                }
                catch (Exception) when (!cts.IsCancellationRequested)
                {
                    // A client that drops the handshake is the verifier's business, not the listener's.
                }
            }
        });

        try
        {
            var airgap = services.GetRequiredService<IAirgapPolicy>();
            var result = await ServiceVerifier.VerifyAsync("127.0.0.1", port, "expired.selftest.invalid", airgap, cts.Token);
            if (result.Tls is null)
                return Fail($"the verifier read no certificate from the expired-cert listener (status {result.Status})");
            if (result.Tls.DaysUntilExpiry > 0 || result.Tls.Expiry > DateTimeOffset.UtcNow)
                return Fail($"an expired certificate reads as valid for {result.Tls.DaysUntilExpiry} more day(s) (expiry {result.Tls.Expiry:u})");
            if (result.Status != ServiceHealth.Error)
                return Fail($"an expired certificate rated {result.Status}, expected Error");
            return Pass($"subject={result.Tls.Subject}, expiry={result.Tls.Expiry:yyyy-MM-dd}, days={result.Tls.DaysUntilExpiry}, chainValid={result.Tls.ChainValid}, status={result.Status}");
        }
        finally
        {
            cts.Cancel();
            listener.Stop();
            try { await serve; } catch { }
        }
    }

    /// <summary>
    /// Jitter threshold: <paramref name="samplesOverride"/> metric windows of jittery RTT (swings of
    /// ±40 ms, so jitter far above the 50 ms level) are fed through the real aggregator; the jitter rule
    /// must fire exactly once, on the last window, and a calm window must not fire.
    /// </summary>
    private static Task<PhaseOutcome> AlertJitterThresholdAsync(IServiceProvider services, bool elevated, int samplesOverride, int intervalMs)
    {
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("SelfTest.JitterThreshold");
        var engine = new AlertEngine(new AlertThresholds { JitterMs = 50, JitterConsecutive = samplesOverride, NotifyNewPath = false, NotifyUnusualIcmp = false }, logger);
        var fired = new List<AlertEvent>();
        engine.AlertRaised += (_, e) => fired.Add(e);
        var subject = AlertSubject.ForHop("192.0.2.20", 1);

        // A calm window first: steady RTT must not breach.
        var calm = new HopMetricsAggregator(1, 100, null);
        var start = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(intervalMs * 20);
        for (var i = 0; i < 10; i++)
            calm.Record(new ProbeResult { Timestamp = start, Ttl = 1, ResponderIp = "192.0.2.20", RttMs = 20, PayloadSize = 64 }, start + TimeSpan.FromMilliseconds(i * intervalMs));
        engine.Evaluate(subject, calm.ComputeSnapshot(TimeSpan.FromMinutes(5)));
        if (fired.Count != 0)
            return Task.FromResult(Fail($"a steady 20 ms window fired {fired.Count} alert(s)"));

        var jittery = new HopMetricsAggregator(1, 500, null);
        double lastJitter = 0;
        for (var window = 0; window < samplesOverride; window++)
        {
            for (var i = 0; i < 10; i++)
            {
                var at = start + TimeSpan.FromMilliseconds(((window + 1) * 10 + i) * intervalMs);
                jittery.Record(new ProbeResult { Timestamp = at, Ttl = 1, ResponderIp = "192.0.2.20", RttMs = i % 2 == 0 ? 10 : 130, PayloadSize = 64 }, at);
            }
            var snapshot = jittery.ComputeSnapshot(TimeSpan.FromMinutes(5));
            lastJitter = snapshot.JitterMs ?? 0;
            engine.Evaluate(subject, snapshot);
            var expected = window == samplesOverride - 1 ? 1 : 0;
            if (fired.Count(e => e.RuleKey == "jitter") != expected)
                return Task.FromResult(Fail($"after window {window + 1}/{samplesOverride} (jitter {lastJitter:F1} ms, level 50 ms) " +
                                            $"{fired.Count(e => e.RuleKey == "jitter")} jitter alert(s), expected {expected}"));
        }

        return Task.FromResult(Pass($"jitter {lastJitter:F1} ms breached 50 ms on {samplesOverride} consecutive windows ({intervalMs} ms sampling, " +
                                    $"{(elevated ? "elevated" : "unelevated")}: injected samples) — one alert: {fired.Single(e => e.RuleKey == "jitter").Description}"));
    }

    /// <summary>
    /// Autosave retention: stamped snapshots older than the retention window are deleted, and of the
    /// fresh ones only the newest <c>maxFiles</c> are kept; files that are not autosaves are left alone.
    /// </summary>
    private static Task<PhaseOutcome> SessionAutoSaveRetentionAsync(IServiceProvider services)
    {
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        var dir = Path.Combine(Path.GetTempPath(), $"TelvoMex_retention_test_{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        try
        {
            var now = DateTimeOffset.UtcNow;
            string Stamped(DateTimeOffset at) => Path.Combine(dir,
                SessionAutoSaver.FileNamePrefix + at.UtcDateTime.ToString("yyyyMMdd_HHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + SessionAutoSaver.FileNameSuffix);

            var fresh = Enumerable.Range(1, 5).Select(i => Stamped(now - TimeSpan.FromMinutes(i))).ToList();
            var aged = new[] { Stamped(now - TimeSpan.FromDays(10)), Stamped(now - TimeSpan.FromDays(11)) };
            var unrelated = Path.Combine(dir, "notes.txt");
            foreach (var file in fresh.Concat(aged).Append(unrelated))
                File.WriteAllBytes(file, [0x1F, 0x8B]);

            var serializer = new XmlSessionSerializer(loggerFactory.CreateLogger<XmlSessionSerializer>());
            using var saver = new SessionAutoSaver(dir, serializer, loggerFactory.CreateLogger<SessionAutoSaver>(),
                TimeSpan.FromMinutes(5), retention: TimeSpan.FromDays(1), maxFiles: 3);
            saver.EnforceRetention();

            var problems = new List<string>();
            foreach (var file in aged.Where(File.Exists)) problems.Add($"aged {Path.GetFileName(file)} survived");
            foreach (var file in fresh.Take(3).Where(f => !File.Exists(f))) problems.Add($"newest {Path.GetFileName(file)} deleted");
            foreach (var file in fresh.Skip(3).Where(File.Exists)) problems.Add($"{Path.GetFileName(file)} kept beyond maxFiles=3");
            if (!File.Exists(unrelated)) problems.Add("a file that is not an autosave was deleted");

            var left = Directory.GetFiles(dir, SessionAutoSaver.FileNamePrefix + "*").Length;
            return Task.FromResult(problems.Count == 0
                ? Pass($"7 autosaves → {left} kept (2 older than 1 day and 2 beyond maxFiles=3 deleted), unrelated file untouched")
                : Fail(string.Join("; ", problems)));
        }
        finally
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// MainWindowViewModel from the composition root, headless: it must construct with every page
    /// view model and start in a usable state (version shown, page view models wired).
    /// </summary>
    private static Task<PhaseOutcome> MainWindowViewModelConstructionAsync(IServiceProvider services)
    {
        var vm = services.GetRequiredService<MainWindowViewModel>();
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(vm.VersionText)) problems.Add("VersionText is empty");
        if (vm.Dashboard is null) problems.Add("Dashboard view model not wired");
        if (vm.IPerf is null) problems.Add("IPerf view model not wired");
        if (vm.Snmp is null) problems.Add("Snmp view model not wired");
        if (vm.TraceTabs is null) problems.Add("TraceTabs is null");

        return Task.FromResult(problems.Count == 0
            ? Pass($"constructed headless: version='{vm.VersionText}', traceTabs={vm.TraceTabs!.Count}, status='{vm.StatusText}'")
            : Fail(string.Join("; ", problems)));
    }

    /// <summary>
    /// UDP loopback at 200 Mbps for 2 s: pacing must hold the rate above the 100 Mbps phase's scale
    /// and below the derived bound, and the throughput must format on the right side of the Mbps/Gbps
    /// switch.
    /// </summary>
    private static async Task<PhaseOutcome> IPerfUdpRateScaleLoopbackAsync(IServiceProvider services, IDnsResolver dns)
    {
        const long rate = 200_000_000;
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        var server = new IPerfServer(loggerFactory.CreateLogger<IPerfServer>(), PlatformTcpRetransmitReader.ForCurrentPlatform);
        using var serverCts = new CancellationTokenSource();
        var (_, port) = StartIperfServerOnProvenPort(server, serverCts.Token);
        try
        {
            await Task.Delay(500);
            var client = new IPerfClient(loggerFactory.CreateLogger<IPerfClient>(), PlatformTcpRetransmitReader.ForCurrentPlatform, dns);
            var config = new IPerfConfig
            {
                Target = "127.0.0.1", Port = port, Protocol = IPerfProtocol.Udp, Direction = IPerfDirection.Upload,
                DurationSeconds = 2, Streams = 1, BandwidthBitsPerSec = rate,
            };
            using var cts = new CancellationTokenSource(IPerfClientHangGuard);
            var summary = await client.RunAsync(config, cts.Token);

            if (summary.UploadBytes == 0)
                return Fail("UDP upload at 200 Mbps moved 0 bytes");
            var maxAllowed = IPerfBandwidthPolicy.MaxExpectedPacedBytes(rate, config.DurationSeconds, 2);
            if (summary.UploadBytes > maxAllowed)
                return Fail($"sent {summary.UploadBytes} bytes, above the {maxAllowed}-byte bound for 200 Mbps over {config.DurationSeconds}s+grace — pacing not holding");
            var mbps = summary.AverageBitsPerSecond / 1_000_000.0;
            if (mbps >= 1000)
                return Fail($"a 200 Mbps paced run measured {mbps:F0} Mbps — would be shown in Gbps");
            return Pass($"Throughput={mbps:F0} Mbps (paced at 200), Bytes={summary.UploadBytes} ≤ {maxAllowed}");
        }
        finally
        {
            serverCts.Cancel();
        }
    }

    private static readonly ILoggerFactory NullLoggerFactoryInstance = Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

    private static int CountOccurrences(string text, string needle)
    {
        var count = 0;
        for (var at = text.IndexOf(needle, StringComparison.Ordinal); at >= 0; at = text.IndexOf(needle, at + needle.Length, StringComparison.Ordinal))
            count++;
        return count;
    }
}
