// The third self-test harness (RunAsync(IServiceProvider)); nothing calls it. The checks the
// registry needs are named methods in SelfTest.SmokePhases.cs, run by RunAllPhasesAsync. This file is left out of
// the build (see TelvoMex.csproj): its remaining checks (DNS, ICMP engine, DNS discovery, ASN/GeoIP) use
// IIcmpEchoClient, DnsAutoDiscovery, EleventhLayerChecks, ValidationFloor, DnsBootstrapValidation,
// DnsRecordType and resolver members that exist nowhere.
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

public static partial class SelfTest
{
    /// <summary>
    /// Runs every check in a fixed order through Run and always returns 0, so the process exit code
    /// never reflects a failed or skipped check; the verdicts exist only in the log and console
    /// lines.
    /// </summary>
    /// <summary>
    /// Runs one check of this pass through the harness runner; a check the platform states it
    /// cannot support is recorded as a skip with that reason instead of being run.
    /// </summary>
    private static Task<TestResult> Run(string name, Func<Task<PhaseOutcome>> check, string? unsupportedReason = null)
        => unsupportedReason is null
            ? RunTestAsync(name, check)
            : RunTestAsync(name, () => Task.FromResult(Skip(unsupportedReason)));

    public static async Task<int> RunAsync(IServiceProvider provider)
    {
        var logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("SelfTest");
        var network = provider.GetRequiredService<IPlatformNetwork>();
        var productDns = provider.GetRequiredService<IDnsResolver>();

        Console.WriteLine();
        Console.WriteLine("================ TELVOMEX SELF-TEST ================");

        // Phase 1: DNS (A/AAAA + PTR + CNAME + NS, HTTPS/SVCB/SPF/DMARC)
        await Run("DNS", async () =>
        {
            var a = await productDns.ResolvePublicAsync("one.one.one.one", DnsRecordType.A);
            var lo = await productDns.ResolveAsync("localhost", DnsRecordType.A);
            var https = await productDns.ResolveAsync("cloudflare.com", DnsRecordType.HTTPS);
            var spf = await productDns.ResolveAsync("google.com", DnsRecordType.TXT);
            var cname = await productDns.ResolveAsync("www.microsoft.com", DnsRecordType.CNAME);
            var ns = await productDns.ResolveAsync("cloudflare.com", DnsRecordType.NS);
            var ptr = await productDns.ReverseLookupAsync(IPAddress.Parse("8.8.8.8"));
            // Only the public A lookup decides the verdict. The localhost, HTTPS, TXT, CNAME, NS
            // and PTR counts are reported but may be zero without failing the check.
            var ok = a.Records.Length > 0;
            var explain = $"one.one.one.one={a.Records.Length}, localhost={lo.Records.Length}, " +
                          $"https(cloudflare)={https.Records.Length}, spf(google)={spf.Records.Length}, " +
                          $"cname(www.microsoft.com)={cname.Records.Length}, ns(cloudflare.com)={ns.Records.Length}, " +
                          $"ptr(8.8.8.8)={(string.IsNullOrEmpty(ptr) ? "none" : ptr)}";
            if (!ok)
            {
                return Fail("one.one.one.one resolved to 0 A records — DoH is wrong, broken, or blocked on this network. " +
                            "The other lookups may still work because they have a system-DNS fallback. " +
                            $"({explain})");
            }
            return Pass(explain);
        });

        // Phase 1b: ICMP raw socket (kernel) — gates traceroute
        await Run("ICMP", async () =>
        {
            // This uses the framework's own Ping, not the product's ICMP client, so a failure here
            // points at the operating system rather than at the engine checked in the next phase.
            var ping = await new Ping().SendPingAsync(IPAddress.Parse("127.0.0.1"), timeout: 1000);
            if (ping.Status != System.Net.NetworkInformation.IPStatus.Success)
            {
                // 127.0.0.1 is always answered locally. A failure here is a kernel raw-socket problem.
                return Fail($"loopback ping returned {ping.Status}, not Success — raw ICMP sockets are " +
                            "unavailable, so traceroute and every IP-up/down sensor are broken (#558)");
            }
            return Pass($"loopback: {ping.RoundtripTime} ms");
        });

        // Phase 1c: ICMP echo leg of the diagnostic engine (IP-up/down sensor path)
        await Run("ICMP engine", async () =>
        {
            var icmp = provider.GetRequiredService<IIcmpEchoClient>();
            // Availability is read before the ping so the reported mechanism is the one that was
            // in effect for this reply.
            var availability = icmp.Availability;
            var reply = await icmp.PingAsync(IPAddress.Parse("127.0.0.1"), TimeSpan.FromSeconds(2));
            if (reply.Status != IcmpReplyStatus.Success)
            {
                return Fail($"IcmpEchoClient.PingAsync(127.0.0.1) returned {reply.Status} — the ICMP " +
                            "echo path the IP-up/down sensor uses is broken (#558)");
            }
            return Pass($"loopback via {availability.Mechanism}: {reply.RoundtripTime.TotalMilliseconds:F1} ms");
        });

        // Phase 2: self-interface
        await Run("Interfaces", async () =>
        {
            var nics = await network.GetNetworkInterfacesAsync();
            // Loopback and down adapters are excluded, so zero active NICs is still reported as a
            // pass; first is null when the list is empty.
            var up = nics.Where(n => n.IsUp && !n.IsLoopback).ToList();
            var first = up.FirstOrDefault()?.IpAddress;
            return Pass($"{up.Count} active NIC(s), first address {first}");
        }, network.UnsupportedReason);

        // Phase 3: SNMP engine + MIB dictionary
        await Run("SNMP engine", () => SnmpUnreachableAgentPhaseAsync(provider, productDns));

        // Phase 5: DNS server auto-discovery. An empty resolver address is the documented way to
        // get "the OS configuration" rather than a hard-coded Cloudflare endpoint, and the FQDN
        // leg must trace back to the same addresses DoH resolved rather than falling to bootstrap.
        await Run("DNS discovery", async () =>
        {
            var fqdns = DnsAutoDiscovery.DiscoverServerFqdns();
            var ips = DnsAutoDiscovery.DiscoverServerIps();
            var osServers = EleventhLayerChecks.SystemDns();

            // With no OS resolvers there is nothing to compare against, so this returns a pass
            // before any of the comparisons below run.
            if (osServers.Length == 0)
            {
                return Pass($"no resolvers configured locally; fqdns={fqdns.Count}, ips={ips.Count} — " +
                            "nothing to compare the FQDN leg against");
            }

            // The FQDN leg asks the OS to resolve each configured resolver's own name, then tests
            // each answer. It succeeds when the canonical bootstrap names agree with the OS
            // configuration: those two names are the entire static fallback, so every endpoint
            // else the OS itself handed over. See DnsAutoDiscovery.DiscoverServerFqdns.
            var osGaveUsCleanIps = osServers.Any(TelvoMex.Core.ValidationFloor.IsClean);
            var fqdnLegAuthoritative = fqdns.Count >= osServers.Count(TelvoMex.Core.ValidationFloor.IsClean);

            // The zero-name failure is tested first, so a non-empty OS list with an empty FQDN
            // list never reaches the clean-address comparison.
            if (fqdns.Count == 0)
            {
                return Fail($"the OS reports {osServers.Length} resolver(s) ({string.Join(", ", osServers)}) " +
                            "but the FQDN leg produced zero names — discovery returned nothing, not a " +
                            "static default");
            }
            if (osGaveUsCleanIps && !fqdnLegAuthoritative)
            {
                return Fail($"the OS reports {string.Join(", ", osServers)} and the FQDN leg produced only " +
                            $"{string.Join(", ", fqdns)} — the configured resolvers were never examined");
            }

            var ambiguous = DnsAutoDiscovery.DiscoverAmbiguousServerFqdns();
            var loopback = ips.Where(DnsAutoDiscovery.IsLoopbackResolver).ToList();

            // Addresses resolved while the OS gave no clean resolver are accepted only when at
            // least one of them is a loopback resolver.
            if (fqdnLegAuthoritative && !osGaveUsCleanIps && loopback.Count == 0)
            {
                return Fail($"the FQDN leg resolved {string.Join(", ", fqdns)} and trace-testing produced " +
                            $"{ips.Count} address(es) ({string.Join(", ", ips)}) although the OS reports no " +
                            $"resolver addresses at all — an address invented from a hostname. A loopback " +
                            $"result is the one legitimate exception (#559).");
            }

            return Pass($"OS resolvers=[{string.Join(", ", osServers)}], " +
                        $"trace-tested fqdns=[{string.Join(", ", fqdns)}] (OS-derived), " +
                        $"resolved addresses=[{string.Join(", ", ips)}], " +
                        $"ambiguous placeholders=[{string.Join(", ", ambiguous)}], " +
                        $"canonical test names=[{string.Join(", ", DnsBootstrapValidation.CanonicalTestNames)}]");
        });

        // Phase 4: ASN + geo resolvers
        await Run("ASN/GeoIP", async () =>
        {
            var asn = provider.GetRequiredService<IAsnResolver>();
            var geo = provider.GetRequiredService<IGeoIpService>();
            // Both lookups run before the null check, so a single unreachable resolver is enough
            // to skip the whole check.
            var cn = await asn.LookupAsync(IPAddress.Parse("8.8.8.8"));
            var geoRes = await geo.LookupAsync("8.8.8.8");
            if (cn is null || geoRes is null) return Skip("no remote resolver reachable");
            return Pass($"8.8.8.8 -> as{cn.Number} {cn.Name}, country={geoRes.CountryCode}");
        });

        // Subnet visualizer: Calculate must build a tree with blocks, Reset must clear them.
        await Run("SubnetVis", () => SubnetVisualizerCalculateResetPhaseAsync(provider));

        // OUI lookup: a search of the embedded database must reach the results list, Clear must empty it.
        await Run("OUI Search", () => OuiSearchClearPhaseAsync(provider));

        // Phase 6: multicast capture
        await Run("MulticastVM", () => MulticastViewModelLifecyclePhaseAsync(provider));

        // CDP/LLDP capture lifecycle: a capture can be started, reports IsCapturing, can be stopped,
        // and — the regression guard — can be started again afterwards.
        await Run("CdpLldpVM", () => CdpLldpViewModelLifecyclePhaseAsync(provider));

        // Route table + ARP/NDP table + hosts file
        await Run("Platform", () => QuickToolsRouteArpHostsPhaseAsync(provider, network));

        // Phase: Traffic Generator settings. The model must carry Target, TargetRateMbps,
        // DurationSeconds and PacketSize; a WHOIS lookup then proves the Tools inputs reach the wire.
        await Run("TrafficGenConfig", () => TrafficGenConfigWhoisPhaseAsync(provider));

        // Phase: Trace-tab detail panel. Selecting a completed hop row must populate the
        // detail panel, not only the hop currently being produced.
        await Run("Detail panel", () => DetailPanelSelectionPhaseAsync(provider));

        // Phase: iPerf3 error path — with no iperf3 server running, RunAsync must throw
        // rather than return normally.
        await Run("iPerf error", () => IPerfConnectionRefusedPhaseAsync(provider, productDns));

        // Phase 8: a corrupt session file must load as null rather than crash.
        await Run("Session corrupt file", () => SessionCorruptFilePhaseAsync(provider));

        // Phase 7: GeoIP — a private/loopback/link-local address must be skipped (null),
        // so the globe never gets a bogus location for it.
        await Run("ASN/GeoIP + private skip", () => GeoIpPrivateReservedPhaseAsync(provider));

        return 0;
    }

}
