using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// ICMP Echo Request executor.
///
/// <para>Uses <see cref="IIcmpEchoApi"/> (the BCL <see cref="Ping"/> wrapper) —
/// not raw sockets — so it needs no elevation. The cost:</para>
///
/// <list type="bullet">
///   <item><b>No DSCP marking</b> — the .NET Ping class doesn't expose the IPv4
///         TOS/DSCP field. <see cref="HonorsDscp"/> stays <c>false</c>.</item>
/// </list>
///
/// <para><b>Reply classification:</b> Ping's <see cref="IPStatus"/> enum already
/// pre-classifies the wire response — no manual ICMP type/code parsing needed.
/// The mapping from IPStatus to the canonical (IcmpType, IcmpCode) pair used by the
/// rest of TelvoMex's diagnosis logic is in <see cref="MapReply"/>.</para>
/// </summary>
public class IcmpProbeExecutor : ProbeExecutorBase
{
    private readonly ILogger<IcmpProbeExecutor> _logger;
    private readonly IIcmpEchoApi _echo;
    /// <summary>
    /// Set once the platform warning has been written, so later probes on this instance skip the
    /// warning.
    /// </summary>
    private bool _platformNotSupportedLogged;

    public IcmpProbeExecutor(ILogger<IcmpProbeExecutor> logger, IIcmpEchoApi echo)
    {
        _logger = logger;
        _echo = echo;
    }

    /// <inheritdoc/>
    public override ProbeMode Mode => ProbeMode.Icmp;

    /// <inheritdoc/>
    public override bool RequiresElevation => false;

    /// <inheritdoc/>
    public override bool HonorsDscp => false;

    /// <inheritdoc/>
    /// <remarks>
    /// ICMP-family addressing — both v4 and v6. Echo Request and the matching Echo
    /// Reply carry no ports, so either family is handled the same way here.
    /// </remarks>
    public override bool SupportsAddressFamily(AddressFamily family) =>
        family == AddressFamily.InterNetwork || family == AddressFamily.InterNetworkV6;

    /// <inheritdoc/>
    protected override ILogger RefusalLogger => _logger;

    /// <summary>
    /// Returns a result for every status Ping reports, with IcmpType left null on a timeout or a
    /// PingException. An unparsable targetIp throws FormatException from IPAddress.Parse before any
    /// send. An unsupported platform throws ProbeExecutorUnavailableException.
    /// </summary>
    protected override async Task<ProbeResult> SendProbeCoreAsync(
        string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct)
    {
        // Captured before the send, so it marks when the probe left, and the error path below
        // reuses it.
        var timestamp = DateTimeOffset.UtcNow;

        // Zero-filled payload of the requested size; Ping sends it verbatim.
        var payload = new byte[config.PayloadSize];

        _logger.LogTrace(
            "ICMP probe send: target={Target}, TTL={Ttl}, payloadSize={Size}, timeout={Timeout}ms, DF=true",
            targetIp, ttl, config.PayloadSize, config.Timeout.TotalMilliseconds);

        try
        {
            // ICMP Echo Request with DF (Don't Fragment) set, so an oversized probe is
            // reported as PacketTooBig instead of being fragmented.
            var reply = await _echo
                .SendEchoAsync(IPAddress.Parse(targetIp), ttl, dontFragment: true, data: payload, timeout: config.Timeout, cancellationToken: ct)
                .ConfigureAwait(false);

            // Logged before mapping, so statuses without an explicit mapping still show their raw
            // responder and RTT here.
            _logger.LogTrace(
                "ICMP probe recv: target={Target}, TTL={Ttl}, status={Status}, responder={Responder}, RTT={Rtt:F2}ms, responseTTL={RespTtl}",
                targetIp, ttl, reply.Status, reply.Responder, reply.RoundTripMs, reply.ReplyTtl);

            // A null Responder becomes a null ResponderIp. The sent TTL and payload size are
            // carried through as given, not as echoed back.
            return MapReply(reply.Status, reply.Responder?.ToString(), reply.RoundTripMs, reply.ReplyTtl, ttl, config.PayloadSize, timestamp, targetIp);
        }
        catch (PingException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only while the token is not cancelled; a PingException raised after
            // cancellation propagates to the caller instead.
            _logger.LogWarning(ex,
                "ICMP probe PingException: target={Target}, TTL={Ttl}, error={Message}",
                targetIp, ttl, ex.Message);
            // Counted like a timeout: no responder, RTT or IcmpType, so it shows up as a lost
            // probe.
            return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
        }
        catch (PlatformNotSupportedException ex)
        {
            // Surface it as a structured error, so the caller can print a uniform remedy
            // rather than this surfacing as a bare platform exception at probe time.
            if (!_platformNotSupportedLogged)
            {
                // Set before logging and never reset, so only the first such failure on this
                // executor writes the warning. The exception below is still thrown every time.
                _platformNotSupportedLogged = true;
                _logger.LogWarning(
                    "ICMP probe PlatformNotSupportedException (will suppress further): {Message}. " +
                    "This means no raw ICMP socket is available — on Linux, run as root or grant the " +
                    "capability via: sudo setcap cap_net_raw+eip <TelvoMex-binary>",
                    ex.Message);
            }
            // Thrown rather than returned as an empty result, so an unusable platform is not
            // tallied as packet loss.
            var (sudoRemedy, capRemedy) = ProbeExecutorSelection.RemedyForCurrentHost();
            throw new ProbeExecutorUnavailableException(
                ProbeMode.Icmp,
                "no raw ICMP socket is available and the .NET Ping fallback shells out to " +
                    $"/bin/ping, which cannot carry TelvoMex's probe payload ({ex.Message})",
                sudoRemedy,
                capRemedy,
                ex);
        }
    }

    /// <summary>
    /// Maps a Ping reply status to a <see cref="ProbeResult"/> carrying the canonical
    /// ICMPv4 (IcmpType, IcmpCode) pair.
    /// </summary>
    internal ProbeResult MapReply(
        IPStatus status, string? responderIp, double rttMs, int? responseTtl,
        int ttl, int payloadSize, DateTimeOffset timestamp, string targetIp) => status switch
        {
            IPStatus.Success =>
                // Echo Reply: the probe reached its target.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeEchoReply,
                    IcmpCode = IcmpPacket.CodeEchoReply,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            IPStatus.TtlExpired =>
                // Time Exceeded, TTL expired in transit: an intermediate hop answered.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeTimeExceeded,
                    IcmpCode = IcmpPacket.CodeTtlExceeded,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            IPStatus.TimedOut =>
                // No response within timeout (IcmpType stays null).
                new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = payloadSize },

            IPStatus.DestinationNetworkUnreachable =>
                // No route to the destination network.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeDestinationUnreachable,
                    IcmpCode = IcmpPacket.CodeNetworkUnreachable,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            IPStatus.DestinationHostUnreachable =>
                // Host unreachable.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeDestinationUnreachable,
                    IcmpCode = IcmpPacket.CodeHostUnreachable,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            IPStatus.DestinationPortUnreachable =>
                // Port unreachable.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeDestinationUnreachable,
                    IcmpCode = IcmpPacket.CodePortUnreachable,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            IPStatus.DestinationProhibited =>
                // Communication administratively prohibited.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeDestinationUnreachable,
                    IcmpCode = 13,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            IPStatus.PacketTooBig =>
                // Fragmentation needed and DF set.
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = rttMs,
                    IcmpType = IcmpPacket.TypeDestinationUnreachable,
                    IcmpCode = IcmpPacket.CodeUnreachableFragNeeded,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                    IcmpTypeFromIcmpReply = true,
                },

            _ => LogAndReturn(
                new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = responderIp,
                    RttMs = status == IPStatus.TimedOut ? null : rttMs,
                    PayloadSize = payloadSize,
                    ResponseTtl = responseTtl,
                },
                targetIp,
                status.ToString()),
        };

    /// <summary>
    /// Verbose-trace the diagnostic-suppression case (<see cref="IPStatus"/>
    /// values we don't have an explicit IcmpType mapping for) and return the
    /// result unchanged, so the wire-level reply is observable in trace logs.
    /// </summary>
    private ProbeResult LogAndReturn(ProbeResult result, string target, string status)
    {
        // A null responder logs as "*" and a null RTT as "timeout". The result passes through with
        // IcmpType, IcmpCode and IcmpTypeFromIcmpReply unset.
        _logger.LogTrace(
            "ICMP probe unhandled status: target={Target}, TTL={Ttl}, status={Status}, responder={Responder}, RTT={Rtt}ms",
            target, result.Ttl, status, result.ResponderIp ?? "*", result.RttMs?.ToString("F2") ?? "timeout");
        return result;
    }
}
