using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoMex.Core.Traceroute;

/// <summary>
/// The hop-by-hop trace: one system ICMP echo per probe with a rising TTL, each answered TTL
/// reported as a <see cref="Hop"/> as soon as it is known.
/// </summary>
public partial class TracerouteEngine
{
    /// <summary>IPv4 header (20) plus ICMP header (8): what an echo adds to its payload.</summary>
    private const int Ipv4EchoOverhead = 28;

    /// <summary>IPv6 header (40) plus ICMPv6 header (8).</summary>
    private const int Ipv6EchoOverhead = 48;

    /// <summary>Smallest MTU every IPv4 link must carry (RFC 791); IPv6 requires 1280.</summary>
    private const int MinIpv4Mtu = 68;
    private const int MinIpv6Mtu = 1280;
    private const int EthernetMtu = 1500;

    private readonly TraceOptions? _options;

    /// <summary>
    /// Engine for <see cref="RunAsync(string, IProgress{Hop}?, CancellationToken)"/>, which
    /// probes with the system's ICMP echo and needs no probe executor.
    /// </summary>
    public TracerouteEngine(TraceOptions options, ILogger<TracerouteEngine>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = logger ?? NullLogger<TracerouteEngine>.Instance;
    }

    /// <summary>
    /// AS lookup used when <see cref="TraceOptions.BaseWhoisEnabled"/> is set; null skips it.
    /// </summary>
    public Func<IPAddress, CancellationToken, Task<string?>>? AsnLookup { get; init; }

    /// <summary>
    /// Location lookup used when <see cref="TraceOptions.GeoIpEnabled"/> is set; null skips it.
    /// </summary>
    public Func<IPAddress, CancellationToken, Task<string?>>? GeoLookup { get; init; }

    /// <summary>
    /// Traces towards <paramref name="target"/> (an address or a host name), reporting each TTL
    /// to <paramref name="progress"/> as it completes. Stops at the destination, at
    /// <see cref="TraceOptions.MaxHops"/>, at an unreachable answer, or after
    /// <see cref="MaxConsecutiveTimeoutsBeforeStop"/> silent TTLs past the last responder.
    /// </summary>
    public async Task<IReadOnlyList<Hop>> RunAsync(
        string target,
        IProgress<Hop>? progress,
        CancellationToken ct = default)
    {
        TraceOptions options = _options
            ?? throw new InvalidOperationException("This engine was built without TraceOptions; use RunAsync(ProbeSessionConfig, IProbeExecutor).");
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        IPAddress destination = await ResolveTargetAsync(target, ct).ConfigureAwait(false);
        using var ping = new Ping();
        byte[] payload = new byte[32];
        TimeSpan timeout = TimeSpan.FromMilliseconds(options.HopTimeoutMs);
        var hops = new List<Hop>();
        int consecutiveTimeouts = 0;
        int lastRespondingTtl = 0;

        for (int ttl = 1; ttl <= options.MaxHops; ttl++)
        {
            ct.ThrowIfCancellationRequested();

            IPAddress? responder = null;
            double? bestRtt = null;
            IPStatus lastStatus = IPStatus.TimedOut;
            for (int probe = 0; probe < Math.Max(1, options.ProbesPerHop); probe++)
            {
                var sw = Stopwatch.StartNew();
                PingReply reply = await ping.SendPingAsync(
                    destination, timeout, payload, new PingOptions(ttl, true), ct).ConfigureAwait(false);
                sw.Stop();
                if (reply.Status == IPStatus.TimedOut)
                    continue;

                lastStatus = reply.Status;
                if (reply.Address is { } address && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any))
                    responder = address;
                // The reply's own RoundtripTime is 0 for Time Exceeded on several platforms, so
                // the elapsed time of the send is used for every answer.
                double rtt = reply.Status == IPStatus.Success && reply.RoundtripTime > 0
                    ? reply.RoundtripTime
                    : sw.Elapsed.TotalMilliseconds;
                bestRtt = bestRtt is null ? rtt : Math.Min(bestRtt.Value, rtt);
            }

            bool isTimeout = responder is null;
            bool isDestination = !isTimeout
                && (lastStatus == IPStatus.Success || responder!.Equals(destination));
            Hop hop = isTimeout
                ? new Hop(ttl, null, null, null, null, null, null, true, false)
                : await DescribeHopAsync(ttl, responder!, bestRtt, isDestination, options, ping, ct).ConfigureAwait(false);
            hops.Add(hop);
            progress?.Report(hop);

            if (isTimeout)
            {
                consecutiveTimeouts++;
                if (lastRespondingTtl > 0 && consecutiveTimeouts >= MaxConsecutiveTimeoutsBeforeStop)
                {
                    _logger.LogDebug(
                        "Stopping trace at TTL {Ttl}: {Count} consecutive timeouts past last responder at TTL {LastTtl}",
                        ttl, consecutiveTimeouts, lastRespondingTtl);
                    break;
                }
                continue;
            }

            consecutiveTimeouts = 0;
            lastRespondingTtl = ttl;
            if (isDestination)
            {
                _logger.LogDebug("Destination {Target} reached at TTL {Ttl}", destination, ttl);
                break;
            }
            // Anything but Time Exceeded (an unreachable, a refusal) ends the trace here, the
            // same rule HopCountResolver follows.
            if (lastStatus != IPStatus.TtlExpired)
            {
                _logger.LogDebug("Trace to {Target} ended at TTL {Ttl}: {Status} from {Responder}",
                    destination, ttl, lastStatus, responder);
                break;
            }
        }

        return hops;
    }

    private static async Task<IPAddress> ResolveTargetAsync(string target, CancellationToken ct)
    {
        if (IPAddress.TryParse(target, out IPAddress? literal))
            return literal;
        IPAddress[] addresses = await System.Net.Dns.GetHostAddressesAsync(target, ct).ConfigureAwait(false);
        // IPv4 first: it is what most paths answer Time Exceeded on.
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault()
            ?? throw new InvalidOperationException($"'{target}' resolved to no address.");
    }

    /// <summary>Runs the lookups the options ask for on one responding hop.</summary>
    private async Task<Hop> DescribeHopAsync(
        int ttl, IPAddress responder, double? rttMs, bool isDestination,
        TraceOptions options, Ping ping, CancellationToken ct)
    {
        string hostname = responder.ToString();
        if (options.DnsEnabled)
        {
            try
            {
                IPHostEntry entry = await System.Net.Dns.GetHostEntryAsync(responder.ToString(), ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(entry.HostName))
                    hostname = entry.HostName;
            }
            catch (SocketException ex)
            {
                // No PTR record is the common case; the address text stands in for the name.
                _logger.LogTrace("Reverse lookup of {Ip} failed: {Error}", responder, ex.SocketErrorCode);
            }
        }

        string? asn = options.BaseWhoisEnabled && AsnLookup is not null
            ? await AsnLookup(responder, ct).ConfigureAwait(false)
            : null;
        string? geo = options.GeoIpEnabled && GeoLookup is not null
            ? await GeoLookup(responder, ct).ConfigureAwait(false)
            : null;
        int? pathMtu = options.PathMtuEnabled && isDestination
            ? await MeasurePathMtuAsync(ping, responder, TimeSpan.FromMilliseconds(options.HopTimeoutMs), ct).ConfigureAwait(false)
            : null;

        return new Hop(ttl, responder, hostname, asn, geo, pathMtu, rttMs, false, isDestination);
    }

    /// <summary>
    /// Binary search for the largest packet that reaches <paramref name="address"/> with
    /// don't-fragment set; a refusal or a silent drop counts as too big. Null when not even the
    /// family's minimum MTU gets through.
    /// </summary>
    private static async Task<int?> MeasurePathMtuAsync(
        Ping ping, IPAddress address, TimeSpan timeout, CancellationToken ct)
    {
        bool v6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        int overhead = v6 ? Ipv6EchoOverhead : Ipv4EchoOverhead;
        int low = v6 ? MinIpv6Mtu : MinIpv4Mtu;
        int high = EthernetMtu;

        async Task<bool> FitsAsync(int mtu)
        {
            PingReply reply = await ping.SendPingAsync(
                address, timeout, new byte[mtu - overhead], new PingOptions(64, true), ct).ConfigureAwait(false);
            return reply.Status == IPStatus.Success;
        }

        if (!await FitsAsync(low).ConfigureAwait(false))
            return null;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (await FitsAsync(mid).ConfigureAwait(false)) low = mid; else high = mid - 1;
        }
        return low;
    }
}
