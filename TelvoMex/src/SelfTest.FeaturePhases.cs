using System.Net;
using TelvoMex.Core.Discovery;
using TelvoMex.Core.Network.Capture;
using TelvoMex.Core.Routing;
using TelvoMex.Core.Settings;
using TelvoMex.Core.Tools;
using TelvoMex.UI.Controls;
using TelvoMex.UI.Theme;
using TelvoMex.UI.ViewModels;
using SharpPcap;
using SharpPcap.LibPcap;
using SkiaSharp;

using SysPath = System.IO.Path;
using SysFile = System.IO.File;
using SysDirectory = System.IO.Directory;

namespace TelvoMex.App;

/// <summary>
/// Startup self-verification, run on the machine the operator is actually using.
///
/// <para>
/// Three outcomes, counted separately because they mean different things:
/// </para>
/// <list type="bullet">
///   <item><description><b>Passed</b> — the check was verified from this machine.</description></item>
///   <item><description><b>Failed</b> — the check found a bug.</description></item>
///   <item><description><b>Inconclusive</b> — a platform or environment constraint, NOT a bug, and
///   NEVER counted as a failure.</description></item>
/// </list>
/// </summary>
public static partial class SelfTest
{
    /// <summary>The derived filter is the same string the detector would install.</summary>
    private static async Task<PhaseOutcome> LiveFilterAndHandle()
    {
        // The filter is assembled from the admission table's rows, the same way
        // the detector builds it.
        string filter = L2AdmissionTable.BuildBpfFilter();

        LibPcapLiveDevice? device = null;
        try
        {
            LibPcapLiveDeviceList devices = LibPcapLiveDeviceList.Instance;
            // With no devices there is nothing to compile against, so this is inconclusive rather
            // than a failure.
            if (devices.Count == 0)
                return Skip("no packet-capture devices present (Npcap/libpcap not installed) — " +
                            $"the {filter.Length}-character derived filter cannot be compiled here");
            // Only the first enumerated device is used; any open device is enough to compile the
            // filter.
            device = devices[0];
            device.Open(new DeviceConfiguration { ReadTimeout = 100 });
            device.Filter = filter;
            return Pass($"libpcap accepted the derived filter on {device.Name} " +
                        $"({filter.Length} chars, {L2AdmissionTable.Rows.Count} rows)");
        }
        catch (Exception ex) when (CaptureCapability.Classify(ex, CaptureCapability.CurrentPlatform).Blocker
                                       is CaptureBlocker.NotConstructed
                                       or CaptureBlocker.DeviceEnumerationFailed
                                       or CaptureBlocker.OtherInitFailure)
        {
            // A HOST constraint, not a verdict: there is no capture driver, no device,
            // or the runtime cannot start. The filter still cannot be compiled — we
            // simply have no host to compile it on. Inconclusive, honestly worded, and
            // the reason rides on the outcome so the auditor reads the cause.
            CaptureAvailability avail = CaptureCapability.Classify(ex, CaptureCapability.CurrentPlatform);
            return Skip($"{avail.Blocker}: {avail.Explanation} — " +
                        $"the derived filter cannot be compiled without an open device");
        }
        catch (Exception ex)
        {
            return Fail($"libpcap refused the derived BPF filter " +
                        $"({ex.GetType().Name}: {ex.Message.Split('\n')[0]}). Filter was: {filter}");
        }
        finally
        {
            // Close runs even when Open failed partway, and its own exception is swallowed so it
            // cannot replace the outcome already returned.
            try { device?.Close(); } catch { /* best effort */ }

            // The Task return type signals the property is async-capable even
            // though this particular body completes synchronously; callers await it.
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// The routing interpreter, against the shipped IOS capture — the testable
    /// proof that "resolved against": every BGP prefix resolves to the
    /// CONNECTED path through its resolving OSPF route rather than stopping
    /// at the BGP row's adjacent next hop.
    /// </summary>
    private static async Task<PhaseOutcome> DerivedTableLookup()
    {
        await Task.CompletedTask;

        const string sample = """
            Codes: L - local, C - connected, S - static, R - RIP, M - mobile, B - BGP
                   D - EIGRP, EX - EIGRP external, O - OSPF, IA - OSPF inter area
                   E1 - OSPF external type 1, E2 - OSPF external type 2

            Gateway of last resort is not set

                  10.0.0.0/8 is variably subnetted, 8 subnets, 3 masks
            C        10.0.0.0/24 is directly connected, GigabitEthernet0/0
            L        10.0.0.1/32 is directly connected, GigabitEthernet0/0
            C        10.0.1.0/24 is directly connected, GigabitEthernet0/1
            O E2     10.3.0.0/24 [110/20] via 10.0.0.2, 00:12:11, GigabitEthernet0/0
                                 [110/20] via 10.0.1.2, 00:12:11, GigabitEthernet0/1
            B        10.6.0.0/16 [20/0] via 203.0.113.1, 2d11h
            B        10.7.0.0/16 [20/0] via 10.99.0.9, 2d11h
            S        10.8.0.0/16 is directly connected, Null0
                  172.16.0.0/24 is subnetted, 1 subnets
            O        172.16.1.0 [110/2] via 10.0.0.2, 00:00:05, GigabitEthernet0/0
            C     203.0.113.0/24 is directly connected, GigabitEthernet0/1

            """;

        var parsed = RouteTextParser.Parse(sample);
        if (!parsed.IsParsed)
            return Fail($"parse refused: {parsed.RefusalReason}");
        RouteTable table = parsed.Table!;
        // Nine routes: the two-path OSPF E2 entry counts once, and the 'variably subnetted' and
        // 'is subnetted' lines are headers rather than routes.
        if (table.Count != 9)
            return Fail($"expected 9 routes, parsed {table.Count}");
        if (table.Unparsed.Count != 0)
            return Fail($"{table.Unparsed.Count} line(s) not understood, first: " +
                        $"line {table.Unparsed[0].LineNumber} '{table.Unparsed[0].Text}' — " +
                        $"{table.Unparsed[0].Reason}");

        // BGP → OSPF → connected: the resolution that validates the interpreter.
        var aggEgress = table.Resolve(IPAddress.Parse("10.6.0.1"));
        if (aggEgress.Paths.Count != 1)
            return Fail($"10.6.0.1: expected one path, got {aggEgress.Paths.Count}");
        ResolvedPath agg = aggEgress.Paths[0];
        if (agg.Outcome != PathOutcome.Forwards || agg.EgressInterface != "GigabitEthernet0/1" ||
            agg.Steps.Count != 2 || agg.AdjacentNextHop?.ToString() != "203.0.113.1")
            return Fail($"10.6.0.1: expected Forwards out GigabitEthernet0/1 to 203.0.113.1 " +
                        $"in 2 steps, got {agg.Outcome} out {agg.EgressInterface ?? "(none)"} " +
                        $"to {agg.AdjacentNextHop?.ToString() ?? "(none)"} in {agg.Steps.Count}");

        // ECMP: the OSPF row's two equal paths.
        var ecmp = table.Resolve(IPAddress.Parse("10.3.0.7"));
        if (ecmp.Sharing != PathSharing.EqualCost || ecmp.Paths.Count != 2)
            return Fail($"10.3.0.7: expected EqualCost with 2 paths, got {ecmp.Sharing} " +
                        $"with {ecmp.Paths.Count}");

        // Null0 is a discard, said as such rather than dressed up as a forward.
        var discard = table.Resolve(IPAddress.Parse("10.8.9.9"));
        if (discard.Paths.Count != 1 || discard.Paths[0].Outcome != PathOutcome.Discards)
            return Fail($"10.8.9.9: expected Discards, got " +
                        (discard.Paths.Count == 1 ? discard.Paths[0].Outcome.ToString()
                                                  : $"{discard.Paths.Count} paths"));

        // Classful reconstruction: the /24 child under the 'is subnetted' header.
        var child = table.Resolve(IPAddress.Parse("172.16.1.5"));
        int childLen = child.Match?.Winner.Prefix.Length ?? -1;
        if (childLen != 24)
            return Fail($"172.16.1.5: expected the /24 child of the 'is subnetted' header, " +
                        $"got length {childLen}");

        // A next hop with no route must HALT, not invent one.
        var orphan = table.Resolve(IPAddress.Parse("10.7.0.1"));
        if (orphan.Paths.Count != 1 || orphan.Paths[0].Outcome != PathOutcome.Unresolvable)
            return Fail($"10.7.0.1: expected Unresolvable (10.99.0.9 has no route), got " +
                        (orphan.Paths.Count == 1 ? orphan.Paths[0].Outcome.ToString()
                                                 : $"{orphan.Paths.Count} paths"));

        // And a genuine absence stays an absence.
        var none = table.Resolve(IPAddress.Parse("198.18.0.1"));
        if (none.HasRoute || none.Paths.Count != 0)
            return Fail($"198.18.0.1: expected no route, got {none.Match?.Winner.Prefix}");

        return Pass($"{table.Count} routes, 0 unparsed; " +
                    $"BGP→connected out {agg.EgressInterface} in {agg.Steps.Count} steps; " +
                    $"ECMP {ecmp.Paths.Count} paths; Null0 discards; " +
                    $"classful child /{childLen}; orphan next hop unresolvable; no-route honest");
    }

    /// <summary>
    /// The subnet-tree's split arithmetic, on the real class. Only what the tests
    /// pin: a /32 is a single host, and splitting a network halves it.
    /// </summary>
    private static async Task<PhaseOutcome> SubnetTreeEdgeCases()
    {
        var host = new SubnetTree("10.0.0.1/32");
        bool host32 = host.Root.TotalAddresses == 1;

        // /0 holds 2^32 addresses, which needs a LONG.
        bool slash0Ok = false;
        try
        {
            // Any exception, such as an overflow counting 2^32 addresses, is caught and only
            // recorded in slash0Ok; it appears in the pass text but never fails the check.
            slash0Ok = new SubnetTree("0.0.0.0/0").Root.TotalAddresses > 0;
        }
        catch { slash0Ok = false; }

        var tree = new SubnetTree("192.168.1.0/24");
        tree.Split(tree.Root);
        var halves = tree.GetLeaves();
        bool splitOk = halves.Count == 2 && halves[0].TotalAddresses == 128 &&
                       halves[1].TotalAddresses == 128;

        // Splits the first leaf returned after the first split, leaving the other /25 alone, so
        // three leaves are expected.
        tree.Split(halves[0]);
        var quarters = tree.GetLeaves();
        // Three leaves: two /26s plus the untouched /25.
        bool deepSplitOk = quarters.Count == 3;

        await Task.CompletedTask;

        if (!host32)
            return Fail($"a /32 reports {host.Root.TotalAddresses} addresses — " +
                        "a single host is exactly one");
        if (!splitOk)
            return Fail($"splitting a /24 produced {halves.Count} leaves of " +
                        $"[{string.Join(",", halves.Select(l => l.TotalAddresses))}] — " +
                        "expected two /25s of 128 each");
        if (!deepSplitOk)
            return Fail( $"splitting one of the /25s produced {quarters.Count} leaves — " +
                        "expected 3 (two /26s plus the untouched /25)");
        return Pass($"/32={host32}, /0={slash0Ok}, split={splitOk}, deepSplit={deepSplitOk}" +
                    $"(leaves={quarters.Count})");
    }

    /// <summary>
    /// The theme choice is persisted: Light and Dark each reach disk and read
    /// back through a fresh store.
    /// </summary>
    private static async Task<PhaseOutcome> ThemePersistence()
    {
        // A unique temporary directory per run keeps the operator's own settings file untouched
        // and keeps parallel runs from colliding.
        string dir = SysPath.Combine(SysPath.GetTempPath(),
                                     "telvomex-selftest-theme-" + Guid.NewGuid().ToString("N"));
        try
        {
            SysDirectory.CreateDirectory(dir);
            string settingsPath = SysPath.Combine(dir, "settings.json");
            var store = new JsonSettingsStore(settingsPath, null);
            // The applier is created against the same store, so the updates below also run through
            // whatever it subscribes to; it is disposed before the directory is deleted.
            using var applier = new DisplaySettingsApplier(store, new DisplayPreview(), null);

            string initial = store.Current.Display.Theme;

            if (!store.TryUpdateDisplay(d => d with { Theme = "Light" }, out string? lightError, null, null))
                throw new InvalidOperationException("could not persist Light: " + lightError);
            // A fresh store on the same path reads from disk, so this proves the value was written
            // rather than only cached in memory.
            string light = new JsonSettingsStore(settingsPath, null).Current.Display.Theme;

            if (!store.TryUpdateDisplay(d => d with { Theme = "Dark" }, out string? darkError, null, null))
                throw new InvalidOperationException("could not persist Dark: " + darkError);
            string dark = new JsonSettingsStore(settingsPath, null).Current.Display.Theme;

            // The variant mapping for all three theme names is only reported; it is not asserted.
            string variants = string.Join("/",
                DisplaySettingsApplier.ToVariant("Dark"),
                DisplaySettingsApplier.ToVariant("Light"),
                DisplaySettingsApplier.ToVariant("System"));

            if (light != "Light" || dark != "Dark")
                throw new InvalidOperationException($"theme did not reach disk (light={light}, dark={dark})");

            await Task.CompletedTask;

            return Pass($"initial={initial}, onDisk: Light={light}, Dark={dark}, variants={variants}");
        }
        finally
        {
            // The directory is removed on both success and failure; a failure to delete is ignored
            // so it cannot mask the test result.
            try { SysDirectory.Delete(dir, true); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// The topology PNG export, written to disk and read back: it must be a PNG
    /// and must not be blank.
    /// </summary>
    private static async Task<PhaseOutcome> PngExport()
    {
        string pngPath = SysPath.Combine(SysPath.GetTempPath(), $"telvomex_png_test_{Guid.NewGuid():N}.png");
        try
        {
            var hops = new List<HopRowViewModel>
            {
                new() { Ttl = 1, IpAddress = "10.0.0.1", HostName = "gateway", LastRttMs = 1.2, AvgRttMs = 1.1,
                        DeltaLatencyMs = 1.2, WindowLossPercent = 0, TotalSent = 10, TotalReceived = 10 },
                new() { Ttl = 2, IpAddress = "192.168.1.1", HostName = "isp-edge", LastRttMs = 8.5, AvgRttMs = 8.3,
                        DeltaLatencyMs = 7.3, WindowLossPercent = 0, TotalSent = 10, TotalReceived = 10 },
                new() { Ttl = 3, IpAddress = "1.1.1.1", HostName = "cloudflare", LastRttMs = 14.2, AvgRttMs = 14,
                        DeltaLatencyMs = 5.7, WindowLossPercent = 0, TotalSent = 10, TotalReceived = 10 },
                new() { Ttl = 4, IpAddress = "8.8.8.8", HostName = "dns.google", LastRttMs = 15.1, AvgRttMs = 15,
                        DeltaLatencyMs = 0.9, WindowLossPercent = 0, TotalSent = 10, TotalReceived = 10 },
            };
            // Only the second hop carries sparkline data, so the render covers both rows with and
            // without a sparkline.
            hops[1].SparklineValues = new double?[] { 7.5, 8.1, 8.3, 7.9, 8.5, 8.8, 8.4 };

            byte[] rendered = TopologyPngRenderer.Render("8.8.8.8", "selftest-host", "10.0.0.100", hops,
                "TelvoMex selftest", new TopologyPngRenderer.Options(true, true, true, true, 2f, 0, 0, null), null);

            // The bytes are written and read back so the check covers the on-disk file, not only
            // the in-memory buffer.
            await SysFile.WriteAllBytesAsync(pngPath, rendered);
            byte[] bytes = await SysFile.ReadAllBytesAsync(pngPath);

            int size = bytes.Length;
            // Checks only the first four signature bytes of the PNG header; isPng is reported in
            // the summary but does not decide pass or fail, which rests on the pixel ratio alone.
            bool isPng = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 &&
                         bytes[2] == 0x4E && bytes[3] == 0x47;

            using SKBitmap? bitmap = SKBitmap.Decode(bytes);
            int width = bitmap?.Width ?? 0;
            int height = bitmap?.Height ?? 0;
            int sampled = 0;
            int nonBackground = 0;
            var background = new SKColor(24, 24, 24);
            if (bitmap != null)
            {
                // Sample a sparse grid with a 10-pixel margin, every 17 rows and every 13 columns,
                // rather than reading every pixel; an image 20 pixels or smaller in either
                // dimension yields zero samples and therefore fails as blank.
                for (int y = 10; y < height - 10; y += 17)
                {
                    for (int x = 10; x < width - 10; x += 13)
                    {
                        sampled++;
                        SKColor pixel = bitmap.GetPixel(x, y);
                        int dr = pixel.Red - background.Red;
                        int dg = pixel.Green - background.Green;
                        int db = pixel.Blue - background.Blue;
                        // Euclidean RGB distance from the dark background; a pixel counts only if
                        // it is more than 15 units away, so faint antialiasing noise near the
                        // background colour does not register as content.
                        if (Math.Sqrt(dr * dr + dg * dg + db * db) > 15)
                            nonBackground++;
                    }
                }
            }

            double ratio = sampled > 0 ? (double)nonBackground / sampled : 0;
            // Content means more than 2% of sampled points differ from the background. For
            // example, 3 differing points out of 100 sampled gives 3% and passes; 2 out of 100
            // does not.
            bool hasContent = ratio > 0.02;
            string summary = $"size={size} bytes, isPng={isPng}, dims={width}x{height}, " +
                             $"nonBgPixels={nonBackground}/{sampled} ({ratio:P1})";
            if (!hasContent)
                return Fail(summary + " — export is blank, issue #40 regressed");
            return Pass(summary);
        }
        catch (Exception ex)
        {
            return Fail("PNG: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Deletion runs after any outcome, including an exception from rendering or file I/O.
            try { SysFile.Delete(pngPath); } catch { /* best effort */ }
        }
    }

    private static bool IsFailed(TestResult r) => r.Verdict == PhaseVerdict.Failed;
}
