using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Picks the executor a probe mode runs on here, from what this host lets the process open.
/// ICMP takes the raw socket when it opens and the measured raw-traceroute verdict does not
/// refuse it, else the unprivileged path (the Windows ICMP API, or the datagram ICMP socket
/// elsewhere). Raw ICMP, UDP-with-hops and TCP SYN need a raw socket; a mode this host cannot
/// serve is refused with <see cref="ProbeExecutorUnavailableException"/>, never sent silently.
/// </summary>
public sealed class ProbeExecutorFactory : IProbeExecutorFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IPacketRecorderSource _recorderSource;
    private readonly IIcmpEchoApi _echoApi;
    private readonly IRawSocketFactory _socketFactory;
    private readonly ILogger<ProbeExecutorFactory> _logger;

    /// <summary>One measurement at a time; the verdict is a property of the host, not the target.</summary>
    private readonly SemaphoreSlim _measureGate = new(1, 1);

    /// <param name="loggerFactory">Creates each executor's logger.</param>
    /// <param name="recorderSource">Started only when an executor that records is chosen.</param>
    /// <param name="echoApi">The operating system's own ICMP echo, for the unprivileged ICMP path.</param>
    /// <param name="socketFactory">Opens sockets; defaults to <see cref="SystemRawSocketFactory.Instance"/>.</param>
    public ProbeExecutorFactory(
        ILoggerFactory loggerFactory,
        IPacketRecorderSource recorderSource,
        IIcmpEchoApi echoApi,
        IRawSocketFactory? socketFactory = null)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(recorderSource);
        ArgumentNullException.ThrowIfNull(echoApi);
        _loggerFactory = loggerFactory;
        _recorderSource = recorderSource;
        _echoApi = echoApi;
        _socketFactory = socketFactory ?? SystemRawSocketFactory.Instance;
        _logger = loggerFactory.CreateLogger<ProbeExecutorFactory>();
    }

    /// <inheritdoc/>
    public RawIcmpTracerouteVerdict RawTracerouteVerdict { get; private set; } = RawIcmpTracerouteVerdict.Unmeasured;

    /// <inheritdoc/>
    public async Task<IProbeExecutor> CreateAsync(ProbeMode mode, string targetIp, CancellationToken ct = default)
    {
        var family = IPAddress.TryParse(targetIp, out var parsed) ? parsed.AddressFamily : AddressFamily.InterNetwork;

        switch (mode)
        {
            case ProbeMode.Icmp:
                if (RawIcmpOpens(family))
                {
                    await MeasureRawTracerouteAsync(targetIp, parsed, ct).ConfigureAwait(false);
                    if (RawTracerouteVerdict.Outcome != RawIcmpTracerouteOutcome.Refused)
                        return CreateRaw();
                    _logger.LogInformation("Raw ICMP socket opens but is not given Time Exceeded ({Verdict}); using the unprivileged ICMP path",
                        RawTracerouteVerdict.Headline);
                }
                return CreateUnprivilegedIcmp() ?? throw IcmpRefusal(ProbeMode.Icmp, targetIp);

            case ProbeMode.RawSocket:
                if (!RawIcmpOpens(family)) throw IcmpRefusal(ProbeMode.RawSocket, targetIp);
                return CreateRaw();

            case ProbeMode.Udp:
                if (family != AddressFamily.InterNetwork) throw FamilyRefusal(mode, targetIp);
                return new UdpProbeExecutor(
                    _loggerFactory.CreateLogger<UdpProbeExecutor>(), _recorderSource.BeginRecording(), _socketFactory);

            case ProbeMode.TcpSyn:
                if (family != AddressFamily.InterNetwork) throw FamilyRefusal(mode, targetIp);
                if (!RawIcmpOpens(AddressFamily.InterNetwork)) throw RawReceiveRefusal(mode, targetIp);
                return new TcpSynProbeExecutor(_loggerFactory.CreateLogger<TcpSynProbeExecutor>(), _socketFactory);

            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown probe mode.");
        }
    }

    /// <inheritdoc/>
    public ProbeExecutorAvailability DescribeAvailability(ProbeMode mode)
    {
        bool raw = RawIcmpOpens(AddressFamily.InterNetwork);
        switch (mode)
        {
            case ProbeMode.Icmp:
                if (raw && RawTracerouteVerdict.Outcome != RawIcmpTracerouteOutcome.Refused)
                    return ProbeExecutorAvailability.Ready(mode);
                if (!UnprivilegedIcmpAvailable())
                    return ProbeExecutorAvailability.Refused(IcmpRefusal(mode, null));
                if (OperatingSystem.IsLinux())
                {
                    // A Linux ping socket is never handed ICMP Time Exceeded (it arrives only on the
                    // socket's error queue), so on that path the hops before the destination stay silent.
                    return new ProbeExecutorAvailability(mode, ProbeModeReadiness.Ready, null, null, null,
                        (raw ? $"A raw ICMP socket opens here but {RawTracerouteVerdict.Headline}" : "No raw ICMP socket opens for this process")
                        + ", so TelvoMex is using the unprivileged datagram ICMP socket. Linux does not give that socket "
                        + "ICMP Time Exceeded, so only the destination answers and the hops before it show as silent. "
                        + "Not available on that path: DSCP marking.");
                }
                return ProbeExecutorAvailability.ReadyWithCaveat(
                    mode,
                    raw ? $"A raw ICMP socket opens here but {RawTracerouteVerdict.Headline}" : "No raw ICMP socket opens for this process",
                    OperatingSystem.IsWindows() ? "the Windows ICMP echo API" : "the unprivileged datagram ICMP socket",
                    "DSCP marking");
            case ProbeMode.RawSocket:
                return raw ? ProbeExecutorAvailability.Ready(mode) : ProbeExecutorAvailability.Refused(IcmpRefusal(mode, null));
            case ProbeMode.Udp:
                return raw
                    ? ProbeExecutorAvailability.Ready(mode)
                    : new ProbeExecutorAvailability(mode, ProbeModeReadiness.Ready, null, null, null,
                        "No raw ICMP socket opens for this process, so UDP probes cannot hear ICMP Time Exceeded: "
                        + "only the destination is detected, not the hops before it.");
            case ProbeMode.TcpSyn:
                return raw ? ProbeExecutorAvailability.Ready(mode) : ProbeExecutorAvailability.Refused(RawReceiveRefusal(mode, null));
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown probe mode.");
        }
    }

    /// <inheritdoc/>
    public DscpWireSupport DescribeDscpSupport(ProbeMode mode, int dscpValue)
    {
        if (dscpValue <= 0) return DscpWireSupport.NotRequested;
        if (!DescribeAvailability(mode).Available) return DscpWireSupport.ProbeModeUnavailable;
        bool honors = mode != ProbeMode.Icmp
            || (RawIcmpOpens(AddressFamily.InterNetwork) && RawTracerouteVerdict.Outcome != RawIcmpTracerouteOutcome.Refused);
        return DscpWirePolicy.Classify(dscpValue, honors);
    }

    /// <inheritdoc/>
    public DscpWireSupport DescribeDscpSupportIfRawTracerouteWereUsable(ProbeMode mode, int dscpValue)
    {
        if (mode != ProbeMode.Icmp || !RawIcmpOpens(AddressFamily.InterNetwork))
            return DescribeDscpSupport(mode, dscpValue);
        return dscpValue <= 0 ? DscpWireSupport.NotRequested : DscpWirePolicy.Classify(dscpValue, executorHonorsDscp: true);
    }

    private IProbeExecutor CreateRaw() =>
        new RawIcmpProbeExecutor(_loggerFactory.CreateLogger<RawIcmpProbeExecutor>(), _recorderSource.BeginRecording(), _socketFactory);

    /// <summary>The ICMP path that needs no raw socket, or null where this host offers none.</summary>
    private IProbeExecutor? CreateUnprivilegedIcmp()
    {
        if (OperatingSystem.IsWindows())
            return new IcmpProbeExecutor(_loggerFactory.CreateLogger<IcmpProbeExecutor>(), _echoApi);
        if (DgramIcmpProbeExecutor.IsAvailable())
            return new DgramIcmpProbeExecutor(
                _loggerFactory.CreateLogger<DgramIcmpProbeExecutor>(), _recorderSource.BeginRecording(), _socketFactory);
        return null;
    }

    private static bool UnprivilegedIcmpAvailable() => OperatingSystem.IsWindows() || DgramIcmpProbeExecutor.IsAvailable();

    /// <summary>Whether this process may open a raw ICMP socket of <paramref name="family"/>.</summary>
    private bool RawIcmpOpens(AddressFamily family)
    {
        try
        {
            using var socket = family == AddressFamily.InterNetworkV6
                ? _socketFactory.Create(AddressFamily.InterNetworkV6, SocketType.Raw, ProtocolType.IcmpV6)
                : _socketFactory.Create(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Measures, once per process, whether the raw socket is given ICMP Time Exceeded. Loopback
    /// has no TTL expiry to provoke, so a loopback target leaves the verdict unmeasured.
    /// </summary>
    private async Task MeasureRawTracerouteAsync(string targetIp, IPAddress? target, CancellationToken ct)
    {
        if (RawTracerouteVerdict.Outcome != RawIcmpTracerouteOutcome.Unmeasured) return;
        if (target is null || IPAddress.IsLoopback(target) || target.AddressFamily != AddressFamily.InterNetwork) return;

        await _measureGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (RawTracerouteVerdict.Outcome != RawIcmpTracerouteOutcome.Unmeasured) return;
            var reference = CreateUnprivilegedIcmp();
            RawTracerouteVerdict = await RawIcmpTracerouteVerdict.Probe.MeasureAsync(
                _socketFactory, reference, targetIp, RawIcmpTracerouteVerdict.Probe.DefaultWindow, _logger, ct).ConfigureAwait(false);
            _logger.LogInformation("Raw ICMP traceroute verdict: {Outcome} — {Summary}", RawTracerouteVerdict.Outcome, RawTracerouteVerdict.Summary);
        }
        finally
        {
            _measureGate.Release();
        }
    }

    private static ProbeExecutorUnavailableException IcmpRefusal(ProbeMode mode, string? targetIp)
    {
        var (sudoRemedy, capRemedy) = ProbeExecutorSelection.RemedyForCurrentHost();
        var reason = mode == ProbeMode.RawSocket
            ? "this process may not open a raw ICMP socket (no CAP_NET_RAW or elevation)"
            : "neither a raw ICMP socket nor an unprivileged datagram ICMP socket opens for this process";
        return new ProbeExecutorUnavailableException(mode, reason, sudoRemedy,
            targetIp is null ? capRemedy : $"{capRemedy} No probe to {targetIp} is sent until then.");
    }

    private static ProbeExecutorUnavailableException RawReceiveRefusal(ProbeMode mode, string? targetIp)
    {
        var (sudoRemedy, capRemedy) = ProbeExecutorSelection.RemedyForCurrentHost();
        var label = ProbeExecutorUnavailableException.ModeLabel(mode);
        return new ProbeExecutorUnavailableException(mode,
            $"{label} probes need a raw ICMP socket to hear the hops' answers, and this process may not open one",
            sudoRemedy,
            targetIp is null ? capRemedy : $"{capRemedy} No {label} probe to {targetIp} is sent until then.");
    }

    private static ProbeExecutorUnavailableException FamilyRefusal(ProbeMode mode, string targetIp)
    {
        var label = ProbeExecutorUnavailableException.ModeLabel(mode);
        return new ProbeExecutorUnavailableException(mode,
            $"this {label} probe path carries IPv4 destinations only, not {targetIp}",
            "Choose ICMP mode for this destination.",
            "ICMP mode traces both IPv4 and IPv6.");
    }
}
