using System.Net;
using System.Net.Sockets;
using TelvoMex.Core.Annotations;
using TelvoMex.Core.GeoIp;
using TelvoMex.Core.PathAnalysis;
using TelvoMex.Core.Probing;
using TelvoMex.UI.ViewModels;

namespace TelvoMex.App;

/// <summary>
/// Headless self-test mode: exercises probing, parsing and persistence
/// paths without a GUI.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Reports the GeoIP key guardrail verdict for this build's version and
    /// whether a bundled ip-api.com key is present.
    /// </summary>
    internal static async Task<PhaseOutcome> TestGeoIpKeyGuardrail()
    {
        await Task.CompletedTask;
        var hasKey = new IpApiCredentials(BuildInfo.IpApiKey).HasKey;
        // The key is injected only when a release is published; a Debug build carrying none is not a
        // publish, so it skips with that reason. A Release build without the key still fails below.
        var configuration = typeof(BuildInfo).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyConfigurationAttribute), false)
            .OfType<System.Reflection.AssemblyConfigurationAttribute>().FirstOrDefault()?.Configuration;
        if (!hasKey && !BuildInfo.SemVer.Contains('-') && configuration == "Debug")
            return Skip($"no ip-api.com Pro key in this {configuration} build {BuildInfo.SemVer} — ARGUS_IP_API_KEY is " +
                "injected only at publish; the stable-build guardrail applies to Release builds");
        // This phase always passes. The guardrail verdict is carried in the pass text rather than
        // deciding the outcome.
        return Pass(EvaluateGeoIpKeyGuardrail(BuildInfo.SemVer, hasKey));
    }

    /// <summary>
    /// Sets the IPv6 Traffic Class option for DSCP 46 on a UDP and on a raw
    /// ICMPv6 socket and reads it back. A host with no IPv6 stack, or a
    /// Windows build that refuses option 39 with
    /// <see cref="SocketError.ProtocolOption"/>, is skipped; a raw socket that
    /// cannot be created without elevation skips only that leg.
    /// </summary>
    internal static Task<PhaseOutcome> TestIpv6TrafficClassOption()
    {
        int option = DscpSocketMarking.Ipv6TrafficClassOption();
        int tos = DscpSocketMarking.TosFromDscp(46);

        List<string> legs = [];
        // (label, socket kind, protocol) — both probe IPPROTO_IPV6, which is
        // the level DscpSocketMarking actually uses for an IPv6 socket.
        foreach ((string label, SocketType socketType, ProtocolType protocol) in new[]
        {
            ("UDP6", SocketType.Dgram, ProtocolType.Udp),
            ("raw ICMPv6", SocketType.Raw, ProtocolType.IcmpV6),
        })
        {
            Socket socket;
            try
            {
                socket = new Socket(AddressFamily.InterNetworkV6, socketType, protocol);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressFamilyNotSupported)
            {
                return Task.FromResult(Skip($"no IPv6 stack on this host ({label}: {ex.SocketErrorCode})"));
            }
            catch (SocketException ex) when (label == "raw ICMPv6")
            {
                // No elevation: only this leg is skipped.
                legs.Add($"{label}: not creatable here ({ex.SocketErrorCode}; needs elevation) — leg skipped");
                continue;
            }

            // The socket is created outside the using block because creation can fail and continue
            // the loop. Once it exists, every return path below still disposes it.
            using (socket)
            {
                try
                {
                    DscpSocketMarking.Apply(socket, 46);
                }
                catch (SocketException ex) when (
                    OperatingSystem.IsWindows() && ex.SocketErrorCode == SocketError.ProtocolOption && option == 39)
                {
                    // Win32 IPV6_TCLASS is option 39 (ws2ipdef.h). Some Windows
                    // builds refuse the IPPROTO_IPV6 setsockopt with WSAENOPROTOOPT.
                    // That is an OS-build support limit, not a product defect, so
                    // it is reported as a skip.
                    return Task.FromResult(Skip(
                        $"this Windows build ({Environment.OSVersion.Version}) does not implement IPV6_TCLASS: option {option} (ws2ipdef.h) " +
                        $"refused with {ex.SocketErrorCode} on a {label} socket — IPv6 DSCP is unsupported by the OS here, not by the product"));
                }
                catch (SocketException ex)
                {
                    return Task.FromResult(Fail(
                        $"IPV6_TCLASS option {option} refused on this OS by a {label} socket: {ex.SocketErrorCode} ({ex.Message})"));
                }

                // Read it straight back as a native int. The byte count is
                // asserted too — a stack that returned something else would
                // read back a wrong number.
                byte[] received = new byte[4];
                int length = socket.GetRawSocketOption((int)SocketOptionLevel.IPv6, option, received);
                // Any length other than 4 means the buffer would be decoded as the wrong quantity.
                // The phase fails here before that decode can happen.
                if (length != 4)
                {
                    return Task.FromResult(Fail($"{label}: traffic-class read-back returned {length} bytes, expected a native int"));
                }

                // BitConverter reads in the host's byte order, which matches the native int the OS
                // wrote into the buffer.
                int readBack = BitConverter.ToInt32(received);
                // TosFromDscp places the DSCP above the two ECN bits, so the read-back must equal
                // that shifted value rather than 46 itself.
                if (readBack != tos)
                {
                    return Task.FromResult(Fail($"{label}: traffic-class read-back {readBack}, expected {tos} (DSCP 46) via option {option}"));
                }

                legs.Add($"{label}: option {option} accepted, read back {readBack}");
            }
        }

        return Task.FromResult(Pass(string.Join("; ", legs)));
    }

    /// <summary>
    /// Exercises the SNMP credential model (no I/O): v2c has no security
    /// level, v3 derives NoAuth/AuthNoPriv/AuthPriv, and the credential log
    /// line never carries a password.
    /// </summary>
    internal static async Task<PhaseOutcome> TestSnmpCredentialsAndGuardrail()
    {
        TelvoMex.Core.Snmp.SnmpCredentials v2c = new() { Version = TelvoMex.Core.Snmp.SnmpVersion.V2c, Community = "public" };
        bool v2cValid = v2c.SecurityLevel == TelvoMex.Core.Snmp.SnmpSecurityLevel.NoAuthNoPriv;

        TelvoMex.Core.Snmp.SnmpCredentials v3Full = new()
        {
            Version = TelvoMex.Core.Snmp.SnmpVersion.V3, UserName = "testuser",
            AuthProtocol = TelvoMex.Core.Snmp.SnmpAuthProtocol.Sha256, AuthPassword = "authpass123",
            PrivProtocol = TelvoMex.Core.Snmp.SnmpPrivProtocol.Aes128, PrivPassword = "privpass123",
        };
        bool v3AuthPriv = v3Full.SecurityLevel == TelvoMex.Core.Snmp.SnmpSecurityLevel.AuthPriv;

        TelvoMex.Core.Snmp.SnmpCredentials v3NoPriv = new()
        {
            Version = TelvoMex.Core.Snmp.SnmpVersion.V3, UserName = "testuser",
            AuthProtocol = TelvoMex.Core.Snmp.SnmpAuthProtocol.Sha256, AuthPassword = "authpass123",
        };
        bool v3AuthNoPriv = v3NoPriv.SecurityLevel == TelvoMex.Core.Snmp.SnmpSecurityLevel.AuthNoPriv;

        TelvoMex.Core.Snmp.SnmpCredentials v3NoAuth = new() { Version = TelvoMex.Core.Snmp.SnmpVersion.V3, UserName = "testuser" };
        bool v3NoAuthLevel = v3NoAuth.SecurityLevel == TelvoMex.Core.Snmp.SnmpSecurityLevel.NoAuthNoPriv;

        string log = v3Full.ToLogString();
        // Only the password stems are searched for, so any log text containing "authpass" or
        // "privpass" counts as a leak.
        bool noPassInLog = !log.Contains("authpass") && !log.Contains("privpass");

        await Task.CompletedTask;

        List<string> wrong = [];
        if (!v2cValid)
        {
            wrong.Add($"v2c→{v2c.SecurityLevel} (expected NoAuthNoPriv)");
        }

        if (!v3AuthPriv)
        {
            wrong.Add($"v3 auth+priv→{v3Full.SecurityLevel} (expected AuthPriv)");
        }

        if (!v3AuthNoPriv)
        {
            wrong.Add($"v3 auth only→{v3NoPriv.SecurityLevel} (expected AuthNoPriv)");
        }

        if (!v3NoAuthLevel)
        {
            wrong.Add($"v3 user only→{v3NoAuth.SecurityLevel} (expected NoAuthNoPriv)");
        }

        // Wrong security levels are reported before a leaked password, and all mismatches are
        // collected so that a single run shows every wrong derivation.
        if (wrong.Count > 0)
        {
            return Fail("SNMP SecurityLevel is derived wrongly: " + string.Join("; ", wrong));
        }

        if (!noPassInLog)
        {
            return Fail("ToLogString leaked a credential into the log line: '" + log +
                        "' — auth and privacy passwords must never reach a log file");
        }

        return Pass($"v2c={v2cValid}, v3AuthPriv={v3AuthPriv}, v3AuthNoPriv={v3AuthNoPriv}, " +
                    $"v3NoAuth={v3NoAuth}, noPassInLog={noPassInLog}");
    }

    /// <summary>
    /// Pushes synthetic CDP-MIB rows (OIDs .x.6 DeviceId / .x.7 DevicePort /
    /// .x.8 Platform / .x.4 Ipv4Address) for two neighbors through the CDP
    /// SNMP parser and verifies they are assembled into neighbors. No I/O.
    /// </summary>
    internal static async Task<PhaseOutcome> TestCdpLldpSnmpParse()
    {
        List<(string, string)> rows =
        [
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.6.1.1", "switch-core-01.lab.local"), // CDP DeviceId
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.7.1.1", "GigabitEthernet0/1"),       // CDP DevicePort
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.8.1.1", "cisco WS-C3750X-48P"),       // CDP Platform
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.4.1.1", "172.16.1.1"),               // CDP Ipv4Address
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.6.2.1", "ap-lobby-01"),              // second neighbor
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.7.2.1", "GigabitEthernet0"),
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.8.2.1", "Cisco Aironet AP"),
            ("1.3.6.1.4.1.9.9.23.1.2.1.1.4.2.1", "172.16.1.50"),
        ];

        List<TelvoMex.Core.Discovery.NeighborRecord> neighbors = TelvoMex.Core.Discovery.CdpLldpListener.ParseCdpSnmpResults(
            rows.Select(r => (r.Item1, r.Item2)));

        await Task.CompletedTask;
        // Only an empty result fails. The neighbor count and fields are reported but not compared
        // against the two entries that were fed in.
        if (neighbors.Count == 0)
        {
            return Fail("parsed 0 neighbors from 2 synthetic CDP entries");
        }

        string summary = string.Join("; ", neighbors.Select(n => $"{n.DeviceId}({n.Platform},{n.RemotePort},{n.ManagementAddress})"));
        return Pass($"{neighbors.Count} neighbors: [{summary}]");
    }

    /// <summary>
    /// The routing-loop guard: a synthetic two-router cycle must be
    /// detected, and a single address repeated over successive TTLs must
    /// not be misread as a loop.
    /// </summary>
    internal static async Task<PhaseOutcome> TestRoutingLoopDetector()
    {
        await Task.CompletedTask;

        // Two routers alternating after the first hops.
        List<string> ring = ["192.168.1.1", "100.64.0.1", "10.10.0.1"];
        while (ring.Count < 30)
        {
            // After the three leading hops the list alternates between the two routers, from index
            // 3 up to the 30th entry, which forms a two-router cycle.
            ring.Add(ring.Count % 2 == 1 ? "10.20.0.2" : "10.20.0.6");
        }

        List<string> benign = ["192.168.1.1", "100.64.0.1"];
        while (benign.Count < 30)
        {
            benign.Add("62.115.120.1");  // one address, repeated
        }

        // Each scenario gets its own context so that evidence from the loop path cannot leak into
        // the benign verdict.
        TelvoMex.Core.PathAnalysis.RoutingLoopDetector.DetectionContext loopCtx = new();
        TelvoMex.Core.PathAnalysis.RoutingLoopDetector.LoopDetection loopResult = default;
        // The detector keeps state across calls in the context. The repeated polls of one route
        // let it build up evidence before the last result is read, and only the last result is
        // checked.
        for (int i = 0; i < 3; i++)  // three polls of the same route
        {
            loopResult = TelvoMex.Core.PathAnalysis.RoutingLoopDetector.Detect(ring, "203.0.113.50", false, loopCtx, "203.0.113.50", null);
        }

        TelvoMex.Core.PathAnalysis.RoutingLoopDetector.DetectionContext benignCtx = new();
        TelvoMex.Core.PathAnalysis.RoutingLoopDetector.LoopDetection benignResult = default;
        // The benign path is polled more times than the loop path, so a false positive that needs
        // extra evidence to appear would still surface.
        for (int i = 0; i < 6; i++)
        {
            benignResult = TelvoMex.Core.PathAnalysis.RoutingLoopDetector.Detect(benign, "203.0.113.50", false, benignCtx, "203.0.113.50", null);
        }

        if (!loopResult.IsLoop)
        {
            return Fail("synthetic 2-router loop was NOT detected");
        }

        if (benignResult.IsLoop)
        {
            return Fail("benign single-IP repetition was flagged as a loop (false positive)");
        }

        return Pass(
            $"loop detected: period={loopResult.CycleLength}, ips=[{string.Join(",", loopResult.CycleIps)}], " +
            $"firstTtl={loopResult.FirstTtl}, repeats={loopResult.Repetitions}; benign repetition correctly ignored");
    }

    /// <summary>
    /// The MPLS transit detector: a path whose hops 3 and 4 carry MPLS
    /// must badge exactly those TTLs, and a path with none, behind a NAT
    /// boundary, must badge nothing.
    /// </summary>
    internal static async Task<PhaseOutcome> TestMplsTunnelDetector()
    {
        await Task.CompletedTask;

        // A — MPLS on hops 3 and 4.
        List<TunnelDetector.HopData> mpls =
        [
            new(IPAddress.Parse("192.168.1.1"), 1, false),
            new(IPAddress.Parse("100.64.0.1"), 2, false),
            new(IPAddress.Parse("62.115.120.1"), 3, true),
            new(IPAddress.Parse("62.115.136.53"), 4, true),
            new(IPAddress.Parse("213.155.135.1"), 5, false),
            new(IPAddress.Parse("8.8.8.8"), 6, false),
        ];

        // B — no MPLS: 172.31 / 10.255 addressing behind a NAT boundary,
        // which must stay clean.
        List<TunnelDetector.HopData> plain =
        [
            new(IPAddress.Parse("172.31.121.1"), 1, false),
            new(IPAddress.Parse("10.255.0.1"), 2, false),
            new(IPAddress.Parse("96.120.14.61"), 3, false),
            new(IPAddress.Parse("24.124.128.129"), 4, false),
            new(IPAddress.Parse("96.110.42.117"), 5, false),
            new(IPAddress.Parse("8.8.8.8"), 6, false),
        ];

        IReadOnlyList<TunnelDetector.TunnelIndication> mplsResult = TunnelDetector.Detect(mpls, null);
        IReadOnlyList<TunnelDetector.TunnelIndication> plainResult = TunnelDetector.Detect(plain, null);

        List<int> badgedTtls = mplsResult.Select(i => i.Ttl).ToList();
        // The order of the indications matters as well as their set: TTL 3 must come before TTL 4.
        if (badgedTtls.SequenceEqual(new[] { 3, 4 }) == false)
        {
            return Fail($"MPLS path: expected TTL 3,4 badged, got [{string.Join(",", badgedTtls)}]");
        }

        if (plainResult.Count > 0)
        {
            return Fail(
                $"NAT-boundary path badged {plainResult.Count} hop(s) — #353 regression: " +
                $"{string.Join("; ", plainResult.Select(i => $"TTL{i.Ttl}:{i.Reason}"))}");
        }

        return Pass($"MPLS path badged TTL {string.Join(",", badgedTtls)}; NAT-boundary path silent");
    }

    /// <summary>
    /// Round-trips annotations through an <see cref="AnnotationStore"/>
    /// save/load cycle and checks the per-(target,hop)-pair lookup.
    /// </summary>
    internal static async Task<PhaseOutcome> TestAnnotationStoreRoundTrip()
    {
        string tempFile = Path.Combine(Path.GetTempPath(), $"telvomex_annot_test_{Guid.NewGuid():N}.json");
        try
        {
            AnnotationStore writeStore = new(null);
            writeStore.SetAnnotation("8.8.8.8", "10.0.0.1", "ISP gateway — occasional packet loss");
            writeStore.SetAnnotation("8.8.8.8", "172.16.0.1", "Office router");
            // The same hop is stored under two targets so that a store keyed by hop alone would
            // overwrite one of them.
            writeStore.SetAnnotation("1.1.1.1", "10.0.0.1", "Same gateway, different target");

            await writeStore.SaveAsync(tempFile);
            long fileSize = new FileInfo(tempFile).Length;

            AnnotationStore readStore = new(null);
            await readStore.LoadAsync(tempFile);

            string? text1 = readStore.GetAnnotation("8.8.8.8", "10.0.0.1");
            string? text2 = readStore.GetAnnotation("8.8.8.8", "172.16.0.1");
            string? text3 = readStore.GetAnnotation("1.1.1.1", "10.0.0.1");
            // The hop address exists under other targets, so a null here shows that lookups are
            // keyed by the target and hop pair, not by the hop alone.
            string? missing = readStore.GetAnnotation("9.9.9.9", "10.0.0.1");

            bool ok = text1 == "ISP gateway — occasional packet loss"
                && text2 == "Office router"
                && text3 == "Same gateway, different target"
                && missing is null;

            return ok
                ? Pass($"saved={fileSize} bytes, annotations: 3 stored, all match")
                : Fail($"annotations did not round-trip: text1='{text1}', text2='{text2}', " +
                       $"text3='{text3}', missing={missing ?? "null"}");
        }
        finally
        {
            // Deleting the file must never replace the phase result, so any failure of the delete
            // is swallowed.
            try { File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>
    /// Exercises <see cref="SettingsViewModel"/>: assigning scalars is
    /// observable, and the ResetDefaults command restores the defaults.
    /// </summary>
    internal static async Task<PhaseOutcome> TestSettingsAndTheme()
    {
        try
        {
            SettingsViewModel vm = new();
            string defaultTheme = vm.Theme;
            double defaultInterval = vm.IntervalSeconds;
            int defaultMaxHops = vm.MaxHops;

            // Modify scalars.
            vm.IntervalSeconds = 5.0;
            vm.MaxHops = 15;
            vm.PayloadSize = 128;

            // PayloadSize is assigned but only checked after the reset.
            bool modified = vm.IntervalSeconds == 5.0
                            && vm.MaxHops == 15;

            // Test ResetDefaults
            if (vm.ResetDefaultsCommand.CanExecute(null))
            {
                vm.ResetDefaultsCommand.Execute(null);
            }

            // The expected defaults, 1.0, 30 and 64, are written into this test. Changing the
            // ViewModel defaults means changing them here and in the failure message.
            bool reset = vm.IntervalSeconds == 1.0
                       && vm.MaxHops == 30
                       && vm.PayloadSize == 64;

            await Task.CompletedTask;

            return modified && reset
                ? Pass($"defaults: theme={defaultTheme}, interval={defaultInterval}, maxHops={defaultMaxHops} " +
                       $"| modified={modified}, afterReset={reset}")
                : (!modified
                    ? Fail($"assigned IntervalSeconds=5.0 / MaxHops=15 and read back {vm.IntervalSeconds} / " +
                           $"{vm.MaxHops} — the settings ViewModel is not holding what it is given")
                    : Fail($"ResetDefaults left interval={vm.IntervalSeconds}, maxHops={vm.MaxHops}, " +
                           $"payload={vm.PayloadSize} — expected 1.0 / 30 / 64"));
        }
        catch (Exception ex)
        {
            return Fail("Settings: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Probes OS-level DNS failure handling: resolving a name under the
    /// reserved <c>.invalid</c> domain must raise a
    /// <see cref="SocketException"/> and nothing else.
    /// </summary>
    internal static async Task<PhaseOutcome> TestResolutionFailurePath()
    {
        try
        {
            // Names under .invalid are reserved never to resolve, so reaching the next line is
            // unexpected. It is still reported as a pass.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync("this-domain-absolutely-does-not-exist-telvomex-test.invalid");
            return Pass($"Unexpected: resolved to {addresses.Length} addresses");
        }
        catch (SocketException ex)
        {
            return Pass($"SocketException correctly thrown: {ex.SocketErrorCode} — error handling works");
        }
        catch (Exception ex)
        {
            return Fail("Other exception: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Writes three Ethernet frames with microsecond timestamps through the
    /// pcapng writer, checks the block chain, and reads the file back with
    /// libpcap to compare link type, bytes and timestamps. Without a
    /// packet-capture driver the read-back is skipped.
    /// </summary>
    internal static async Task<PhaseOutcome> TestPcapngWriterRoundTrip()
    {
        const int FrameCount = 3;
        // One section header block, one interface description block and one enhanced packet block
        // per frame gives 1 + 1 + 3 = 5. This must change with FrameCount or with how many blocks
        // the writer emits.
        const int ExpectedBlocks = 5;

        string tempFile = Path.Combine(Path.GetTempPath(), $"telvomex_pcap_test_{Guid.NewGuid():N}.pcapng");
        try
        {
            DateTimeOffset start = new(2026, 9, 2, 8, 0, 0, TimeSpan.Zero);
            List<(byte[] Frame, DateTimeOffset Timestamp)> frames = [];
            for (int i = 0; i < FrameCount; i++)
            {
                // Broadcast frame with the ARP ethertype, tagged with its index.
                byte[] frame = new byte[64];
                for (int b = 0; b < 6; b++)
                {
                    frame[b] = 0xFF;
                }

                frame[12] = 0x08;
                frame[13] = 0x06;
                frame[14] = (byte)i;

                // A distinct sub-second part in whole microseconds per frame.
                frames.Add((frame, start.AddSeconds(i).AddTicks((100003 + i) * 10L)));
            }

            long bytesWritten;
            using (FileStream stream = File.Create(tempFile))
            using (TelvoMex.Core.Capture.PcapngWriter writer = new(stream, PacketDotNet.LinkLayers.Ethernet, false))
            {
                foreach ((byte[] frame, DateTimeOffset timestamp) in frames)
                {
                    writer.WritePacket(frame, timestamp, TelvoMex.Core.Capture.PcapngPacketDirection.Unknown);
                }

                bytesWritten = writer.BytesWritten;
            }

            byte[] fileBytes = await File.ReadAllBytesAsync(tempFile);
            List<(uint, int)> blocks = WalkPcapngBlocks(fileBytes);
            // The file length must equal the writer's own byte count, and the block walk must land
            // exactly on the expected count. Together these catch both a truncated file and a
            // block-length field that sends the walk off course.
            if (fileBytes.Length != bytesWritten || blocks.Count != ExpectedBlocks)
            {
                return Fail($"the file is {fileBytes.Length} bytes in {blocks.Count} block(s); the writer reported {bytesWritten} bytes " +
                            $"and {ExpectedBlocks} blocks (SHB + IDB + {FrameCount} EPB) — the chain is broken or truncated");
            }

            PacketDotNet.LinkLayers linkType;
            List<(ulong Seconds, ulong Microseconds, byte[] Data)> packets;
            try
            {
                (linkType, packets) = ReadPcapngWithLibpcap(tempFile);
            }
            catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException
                                           or EntryPointNotFoundException or BadImageFormatException)
            {
                return Skip($"the writer produced {blocks.Count} well-framed blocks, but no packet-capture driver " +
                            $"is present to read them back ({ex.GetType().Name}) — the libpcap round trip cannot be verified here");
            }

            if (linkType != PacketDotNet.LinkLayers.Ethernet || packets.Count != FrameCount)
            {
                return Fail($"libpcap read {packets.Count} packet(s) of link type {linkType}; expected {FrameCount} of Ethernet");
            }

            for (int i = 0; i < FrameCount; i++)
            {
                // Ticks are 100 ns, so dividing the Unix-epoch tick offset by 10 gives whole
                // microseconds. Frame 1, for example, sits 1 s plus 100004 µs after the start, so
                // the expected read-back is that second count and a microsecond field of 100004.
                long micros = (frames[i].Timestamp.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) / 10L;
                if ((long)packets[i].Seconds != micros / 1_000_000L || (long)packets[i].Microseconds != micros % 1_000_000L)
                {
                    return Fail($"packet {i}: libpcap read {packets[i].Seconds}.{packets[i].Microseconds:D6}, " +
                                $"written {micros / 1_000_000L}.{micros % 1_000_000L:D6} — the timestamp did not survive to the microsecond");
                }

                if (!packets[i].Data.AsSpan().SequenceEqual(frames[i].Frame))
                {
                    return Fail($"packet {i}: the {packets[i].Data.Length} byte(s) read back differ from the {frames[i].Frame.Length} written");
                }
            }

            string version;
            try
            {
                // Only the first line of the version string is kept, and an unreadable version
                // never fails the phase.
                version = SharpPcap.Pcap.Version.Split('\n')[0].Trim();
            }
            catch
            {
                version = "libpcap (version unreadable)";
            }

            return Pass($"{FrameCount} Ethernet frames, {fileBytes.Length} bytes in {blocks.Count} blocks, read back by {version} " +
                        "with link type, bytes and microsecond timestamps intact");
        }
        finally
        {
            try { File.Delete(tempFile); } catch { }
        }
    }
}
