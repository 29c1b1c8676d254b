using System.Net;
using System.Net.Sockets;

using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Executes ICMP traceroute probes using raw sockets (requires elevation).
/// </summary>
/// <param name="logger">Logger instance.</param>
/// <param name="recorder">Optional packet recorder for diagnostic capture.</param>
/// <param name="socketFactory">Raw-socket factory. Defaults to the OS-backed factory; tests inject a fake.</param>
/// <param name="timeProvider">Time source for RTT measurement. Defaults to the system clock; tests inject a fake.</param>
public class RawIcmpProbeExecutor(
    ILogger<RawIcmpProbeExecutor> logger,
    IPacketRecorder? recorder = null,
    IRawSocketFactory? socketFactory = null,
    TimeProvider? timeProvider = null) : ProbeExecutorBase
{
    private readonly ILogger<RawIcmpProbeExecutor> _logger = logger;
    private readonly IPacketRecorder? _recorder = recorder;
    private readonly IRawSocketFactory _socketFactory = socketFactory ?? SystemRawSocketFactory.Instance;
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private int _sequenceNumber = 0;

    /// <inheritdoc/>
    public override ProbeMode Mode => ProbeMode.Icmp;

    /// <inheritdoc/>
    public override bool RequiresElevation => true;

    /// <inheritdoc/>
    /// <remarks>
    /// The socket's Type of Service (RFC 791) and Traffic Class (RFC 2460/8200) expose the
    /// six-bit DSCP in their upper bits, so setting it reaches the operating system.
    /// </remarks>
    public override bool HonorsDscp => true;

    /// <inheritdoc/>
    protected override ILogger RefusalLogger => _logger;

    /// <inheritdoc/>
    public override bool SupportsAddressFamily(AddressFamily family) =>
        family is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6;

    /// <inheritdoc/>
    protected override async Task<ProbeResult> SendProbeCoreAsync(string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct)
    {
        // The wall-clock send time is only the reported timestamp; the RTT comes from the
        // TimeProvider timestamp taken just before the send.
        var sendTime = DateTimeOffset.UtcNow;
        var endPoint = new IPEndPoint(IPAddress.Parse(targetIp), 0);

        // Generate identifier (use a consistent one for socket)
        var identifier = (ushort)(Interlocked.Increment(ref _sequenceNumber) & 0xFFFF);
        // Sequence mirrors the identifier, so a reply must echo both to match this probe.
        var sequence = identifier;

        _logger.LogTrace(
            "RawICMP probe: target={Target}, TTL={Ttl}, seq={Seq}, payloadSize={Size}, DSCP={Dscp}, timeout={Timeout}ms",
            targetIp, ttl, sequence, config.PayloadSize, config.DscpValue, config.Timeout.TotalMilliseconds);

        // Track the step a refusal comes from and whether the probe ever reached the wire,
        // so the catch below can decide between a structured refusal and an unanswered probe.
        PreWireStep preWireStep = PreWireStep.Ttl;
        bool probeLeftTheWire = false;

        try
        {
            // Create raw ICMP socket. The family comes from the target so the socket protocol
            // and the header builder follow it rather than assuming IPv4.
            var targetAddress = IPAddress.Parse(targetIp);
            bool isIPv6 = targetAddress.AddressFamily == AddressFamily.InterNetworkV6;

            // The socket is per probe so each probe carries its own TTL and DSCP.
            using var socket = isIPv6
                ? OpenSocketOrRefuse(_socketFactory, AddressFamily.InterNetworkV6, SocketType.Raw, ProtocolType.IcmpV6, ProbeMode.Icmp, "raw ICMPv6", targetIp)
                : OpenSocketOrRefuse(_socketFactory, AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp, ProbeMode.Icmp, "raw ICMP", targetIp);

            // Prepare the socket for receiving ICMP replies.
            IcmpReceiveBuffer.Request(socket);

            // The TTL (the hop limit on IPv6) is set per probe.
            socket.SetTtl(ttl);
            if (isIPv6)
            {
                _logger.LogTrace("RawICMPv6: hop limit={TTL} for {Target}", ttl, targetIp);
            }

            // Set socket options
            socket.ReceiveTimeout = (int)config.Timeout.TotalMilliseconds;
            socket.SendTimeout = (int)config.Timeout.TotalMilliseconds;

            // Set DSCP/TOS if requested
            if (config.DscpValue > 0)
            {
                // The step is advanced before each option is applied so that, if it throws, the
                // catch reports the step that actually failed.
                preWireStep = PreWireStep.Dscp;
                _logger.LogTrace("RawICMP: setting DSCP={Dscp} (TOS/TCLASS={Tos}) on socket for TTL={Ttl}",
                    config.DscpValue, DscpSocketMarking.TosFromDscp(config.DscpValue), ttl);
                socket.SetDscp(config.DscpValue);
            }

            // Build an echo request at the target's own family.
            var data = IcmpPacketHelper.BuildEchoRequest(
                targetAddress.AddressFamily, identifier, sequence, config.PayloadSize);

            // Taken after socket setup and packet building, so their cost is not counted in the
            // RTT.
            var startTime = _time.GetTimestamp();

            // Send the probe
            preWireStep = PreWireStep.Send;
            await socket.SendToAsync(
                data,
                SocketFlags.None,
                endPoint,
                ct).ConfigureAwait(false);
            // Set only after SendToAsync completes, so a SocketException thrown by the send itself
            // is still treated as a pre-wire failure and can become a refusal.
            probeLeftTheWire = true;

            // Record sent packet (only real probes)
            _recorder?.RecordSent(data, sendTime);

            // Receive response with a fixed buffer
            var receiveBuffer = new byte[1500];
            // The wildcard endpoint must match the socket's family, or the receive call rejects
            // it.
            EndPoint receiveEndPoint = isIPv6
                ? new IPEndPoint(IPAddress.IPv6Any, 0)
                : new IPEndPoint(IPAddress.Any, 0);

            // CancellationTokenSource for receive timeout
            using var receiveTimeoutCts = new CancellationTokenSource(config.Timeout, _time);
            // Linking lets either the caller's token or the receive timeout stop the wait; the
            // catch below tells them apart by checking the caller's token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, receiveTimeoutCts.Token);

            // A datagram is allowed to arrive, but one that does not answer this probe is not
            // returned as though it answered it.
            var discarded = new DiscardTally();
            try
            {
                // The loop re-checks the elapsed time itself because a stream of non-matching
                // datagrams can keep ReceiveFromAsync returning before the linked timeout fires;
                // without this check the probe could spin past its budget.
                while (_time.GetElapsedTime(startTime) < config.Timeout)
                {
                    var receiveResult = await socket.ReceiveFromAsync(
                        receiveBuffer,
                        SocketFlags.None,
                        receiveEndPoint,
                        linkedCts.Token
                    ).ConfigureAwait(false);

                    // Measured right after the receive returns, before matching and parsing, so
                    // their cost stays out of the RTT.
                    var rtt = _time.GetElapsedTime(startTime);
                    var sourceIp = ((IPEndPoint)receiveResult.RemoteEndPoint).Address;

                    // Validate the reply against the probe actually sent rather than accepting
                    // any ICMP datagram that reaches the socket.
                    var replyIdentity = new ProbeIdentity
                    {
                        Destination = targetAddress,
                        Identifier = identifier,
                        Sequence = sequence
                    };
                    // Classify is given the byte count actually received, not the buffer length,
                    // so stale bytes from an earlier, longer datagram in the reused buffer are
                    // never read as part of this reply.
                    var verdict = IcmpReplyMatcher.Classify(
                        receiveBuffer.AsSpan(), receiveResult.ReceivedBytes, sourceIp, in replyIdentity);
                    if (verdict is not IcmpReplyVerdict.Match)
                    {
                        discarded.Count(verdict, sourceIp, receiveBuffer.AsSpan(), receiveResult.ReceivedBytes, isIPv6);
                        // Yield so a datagram still in flight can arrive while the time budget allows.
                        await Task.Yield();
                        continue;
                    }

                    var responderIp = sourceIp.ToString();
                    var (icmpType, icmpCode, responseTtl) = IcmpPacketHelper.ParseReply(receiveBuffer, receiveResult.ReceivedBytes, targetAddress.AddressFamily);
                    // Recording happens only after a match, so discarded datagrams never reach the
                    // recorder.
                    _recorder?.RecordReceived(receiveBuffer.AsSpan(0, receiveResult.ReceivedBytes), DateTimeOffset.UtcNow);
                    // Extract MPLS labels
                    var mplsLabels = IcmpPacketHelper.ExtractMplsLabels(receiveBuffer, receiveResult.ReceivedBytes, targetAddress.AddressFamily);
                    if (mplsLabels is not null && mplsLabels.Count > 0)
                    {
                        _logger.LogDebug("RawICMP MPLS labels found: TTL={Ttl}, responder={Responder}, labels=[{Labels}]",
                            ttl, responderIp, string.Join(", ", mplsLabels.Select(l => $"L:{l.Label} E:{l.Exp} S:{l.BottomOfStack} T:{l.Ttl}")));
                    }

                    _logger.LogTrace(
                        "RawICMP result: TTL={Ttl}, seq={Seq}, responder={Responder}, RTT={Rtt:F2}ms, bytes={Bytes}, type={Type}, code={Code}, respTTL={RespTtl}",
                        ttl, sequence, responderIp, rtt.TotalMilliseconds,
                        receiveResult.ReceivedBytes, icmpType, icmpCode, responseTtl);

                    return new ProbeResult
                    {
                        Timestamp = sendTime,
                        Ttl = ttl,
                        ResponderIp = responderIp,
                        RttMs = rtt.TotalMilliseconds,
                        IcmpType = icmpType,
                        IcmpCode = icmpCode,
                        IcmpTypeFromIcmpReply = icmpType.HasValue,
                        PayloadSize = config.PayloadSize,
                        // The reply's TTL is only reported on the IPv4 path.
                        ResponseTtl = isIPv6 ? null : responseTtl,
                        MplsLabels = mplsLabels
                    };
                }

                _logger.LogTrace(
                    "RawICMP no matching reply within {Timeout}ms: TTL={Ttl}, seq={Seq}, target={Target}",
                    config.Timeout.TotalMilliseconds, ttl, sequence, targetIp);

                // Reached when the time budget ran out between non-matching datagrams; reported
                // the same way as a receive timeout, with no responder.
                return new ProbeResult
                {
                    Timestamp = sendTime,
                    Ttl = ttl,
                    PayloadSize = config.PayloadSize
                };
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Receive timeout
                _logger.LogTrace(
                    "RawICMP timeout: target={Target}, TTL={Ttl}, seq={Seq}, waited {Timeout}ms with no response",
                    targetIp, ttl, sequence, config.Timeout.TotalMilliseconds);

                return new ProbeResult
                {
                    Timestamp = sendTime,
                    Ttl = ttl,
                    PayloadSize = config.PayloadSize
                };
            }
            finally
            {
                // Runs on every exit from the receive loop, including a timeout, so discarded
                // datagrams are still logged when no match arrived.
                if (discarded.Total > 0)
                {
                    _logger.LogTrace(
                        "RawICMP discarded {Discarded} datagram(s) that did not answer this probe ({AnotherProbe} answered another probe, {Unverifiable} could not be attributed: {Breakdown}): TTL={Ttl}, seq={Seq}, target={Target}",
                        discarded.Total, discarded.AnotherProbe, discarded.Unverifiable, discarded.Breakdown(), ttl, sequence, targetIp);
                }
            }
        }
        catch (SocketException ex) when (!ct.IsCancellationRequested)
        {
            // A failure before the probe reached the wire may be a refusal of the probing
            // method itself, which is reported as such rather than as a hop.
            if (!probeLeftTheWire)
            {
                // A null refusal means the failure is not treated as a refusal of the method, and
                // the probe is reported as an unanswered hop instead.
                var refusal = RefusalBeforeTheWire(
                    _socketFactory, preWireStep, "raw ICMP", targetIp, ex, sourcePort: null);
                if (refusal is not null)
                {
                    _logger.LogWarning(ex,
                        "RawICMP probe refused before the wire: target={Target}, TTL={Ttl}, seq={Seq}, step={Step}, error={ErrorCode}: {Message}",
                        targetIp, ttl, sequence, preWireStep, ex.SocketErrorCode, ex.Message);
                    // Thrown rather than returned so the caller learns that the probing method was
                    // refused, not that this hop was silent.
                    throw refusal;
                }
                LogUnansweredBeforeTheWire("RawICMP", targetIp, ttl, ex.SocketErrorCode);
                return new ProbeResult { Timestamp = sendTime, Ttl = ttl, PayloadSize = config.PayloadSize };
            }

            // After the send, a socket error is reported as an unanswered hop rather than a
            // refusal.
            _logger.LogWarning(ex,
                "RawICMP SocketException after the probe left: target={Target}, TTL={Ttl}, seq={Seq}, errorCode={ErrorCode}, message={Message}",
                targetIp, ttl, sequence, ex.SocketErrorCode, ex.Message);

            return new ProbeResult
            {
                Timestamp = sendTime,
                Ttl = ttl,
                PayloadSize = config.PayloadSize
            };
        }
    }
}
