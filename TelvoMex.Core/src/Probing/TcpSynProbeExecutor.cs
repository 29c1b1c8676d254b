using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// Sends a TCP SYN at a chosen TTL through a stream socket and reads a raw ICMP socket for
/// the error that quotes it. The SYN-ACK or RST comes back on the stream socket and the
/// time-exceeded on the ICMP socket, so both halves run at once.
///
/// Asynchronous on purpose: the connect never completes when a middlebox drops the SYN. The
/// loser of the race is cancelled and awaited before leaving, and after a failed connect the
/// ICMP read gets what is left of the timeout, up to a fixed cap.
/// </summary>
public class TcpSynProbeExecutor : ProbeExecutorBase
{
    private readonly ILogger<TcpSynProbeExecutor> _logger;
    private readonly IRawSocketFactory _socketFactory;
    private readonly TimeProvider _time;

    public TcpSynProbeExecutor(
        ILogger<TcpSynProbeExecutor> logger,
        IRawSocketFactory? socketFactory = null,
        TimeProvider? timeProvider = null
    )
    {
        _logger = logger;
        _socketFactory = socketFactory ?? SystemRawSocketFactory.Instance;
        _time = timeProvider ?? TimeProvider.System;
    }

    public override ProbeMode Mode => ProbeMode.TcpSyn;

    public override bool RequiresElevation => true;

    public override bool HonorsDscp => true;

    /// <remarks>
    /// Only IPv4: the sockets below are opened for <see cref="AddressFamily.InterNetwork"/>.
    /// </remarks>
    public override bool SupportsAddressFamily(AddressFamily family) => family == AddressFamily.InterNetwork;

    protected override ILogger RefusalLogger => _logger;

    protected override async Task<ProbeResult> SendProbeCoreAsync(
        string targetIp,
        int ttl,
        ProbeSessionConfig config,
        CancellationToken ct
    )
    {
        // The wall-clock timestamp only labels the row. RTTs come from the injected TimeProvider
        // timestamps.
        var timestamp = DateTimeOffset.UtcNow;
        var port = config.EffectiveTcpPort;

        _logger.LogTrace(
            "TCP SYN probe: target={Target}:{Port}, TTL={Ttl}, DSCP={Dscp}, timeout={Timeout}ms",
            targetIp,
            port,
            ttl,
            config.DscpValue,
            config.Timeout.TotalMilliseconds
        );

        IRawSocket? icmpSocket = null;
        IRawSocket? synSocket = null;
        CancellationTokenSource? connectDeadline = null;
        CancellationTokenSource? readDeadline = null;
        // Linked from the caller rather than standing alone, so cancelling the trace cancels
        // the pair instead of leaving the connect to resolve slowly in the background.
        CancellationTokenSource? connectStop = null;
        CancellationTokenSource? readStop = null;

        Task<ConnectOutcome>? connectTask = null;
        Task<OwnedIcmpError?>? icmpTask = null;

        // Set once both halves are started; a SocketException before that is a refusal
        // before the SYN reached the wire.
        var settled = false;
        // Which step the setup had reached when a socket call refused: Bind, Ttl or Dscp.
        var setupStep = PreWireStep.Bind;
        try
        {
            try
            {
                icmpSocket = OpenSocketOrRefuse(_socketFactory, AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw,
                    ProtocolType.Icmp, ProbeMode.TcpSyn, "raw ICMP receive", targetIp);
                // The receive timeout is in whole milliseconds; a fractional timeout is truncated
                // by the cast.
                icmpSocket.ReceiveTimeout = (int)config.Timeout.TotalMilliseconds;
                icmpSocket.Bind(new IPEndPoint(IPAddress.Any, 0));

                _logger.LogTrace(
                    "TCP SYN: ICMP recv socket bound to {Endpoint}",
                    icmpSocket.LocalEndPoint
                );

                synSocket = OpenSocketOrRefuse(_socketFactory, AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream,
                    ProtocolType.Tcp, ProbeMode.TcpSyn, "TCP", targetIp);

                // TTL before the connect, so the SYN leaves with it.
                setupStep = PreWireStep.Ttl;
                synSocket.SetTtl(ttl);

                if (config.DscpValue > 0)
                {
                    _logger.LogTrace(
                        "TCP SYN: setting DSCP={Dscp} (TOS={Tos})",
                        config.DscpValue,
                        DscpSocketMarking.TosFromDscp(config.DscpValue)
                    );
                    setupStep = PreWireStep.Dscp;
                    synSocket.SetDscp(config.DscpValue);
                }

                // Non-blocking, so the connect is driven asynchronously and can be raced against
                // the ICMP read.
                synSocket.Blocking = false;
                // Bind before the handshake, so the source port is known for matching the
                // quote in an ICMP error.
                setupStep = PreWireStep.Bind;
                synSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
                var destination = IPAddress.Parse(targetIp);
                var identity = new TransportProbeIdentity
                {
                    Destination = destination,
                    Protocol = ProtocolType.Tcp,
                    SourcePort = (ushort)((IPEndPoint)synSocket.LocalEndPoint!).Port,
                    DestinationPort = (ushort)port
                };
                var connectEnd = new IPEndPoint(destination, port);

                var start = _time.GetTimestamp();

                // Both deadlines run on the injected TimeProvider, so a substitute clock drives
                // them as well as the RTTs.
                connectDeadline = new CancellationTokenSource(config.Timeout, _time);
                readDeadline = new CancellationTokenSource(config.Timeout, _time);
                connectStop = CancellationTokenSource.CreateLinkedTokenSource(ct, connectDeadline.Token);
                readStop = CancellationTokenSource.CreateLinkedTokenSource(ct, readDeadline.Token);

                // A deadline per half, so the ICMP read can be given its own window once the
                // connect has ended.
                settled = true;
                // The settled flag is set just before this line, so a SocketException thrown
                // synchronously while the halves start no longer counts as a pre-wire refusal.
                connectTask = ConnectAsync(synSocket, connectEnd, start, connectStop.Token, ct);
                // The ICMP read gets the SYN's identity, built from the socket after Bind, so it
                // can match the quoted source port, destination port and destination.
                icmpTask = ReadOwnedIcmpErrorAsync(icmpSocket, identity, start, config.Timeout, ttl, readStop.Token);

                // An ICMP error quoting this SYN settles the probe without waiting for the connect.
                var settledTask = await Task.WhenAny(connectTask, icmpTask);
                // WhenAny can return the ICMP task with a null result when its reads ended without
                // a match. Only a non-null owned error skips the connect; otherwise control falls
                // through to await the connect.
                if (ReferenceEquals(settledTask, icmpTask)
                    && icmpTask.IsCompletedSuccessfully
                    && icmpTask.Result is { } quickIcmp)
                {
                    _logger.LogTrace(
                        "TCP SYN: ICMP {Type}/{Code} from {Responder} answered this SYN at {Rtt:F2}ms with the connect pending — abandoning the connect",
                        quickIcmp.Type, quickIcmp.Code, quickIcmp.Responder, quickIcmp.ReceivedAt.TotalMilliseconds);
                    return IcmpErrorResult(quickIcmp, timestamp, ttl, config);
                }

                // If the ICMP task won the race, the connect is still running here and ends on its
                // own deadline, on a SYN-ACK or on an RST.
                var outcome = await connectTask;
                switch (outcome.Ending)
                {
                    case ConnectEnding.Accepted:
                        _logger.LogTrace(
                            "TCP SYN: SYN-ACK received from {Target}:{Port}, TTL={Ttl}, RTT={Rtt:F2}ms — connection succeeded",
                            targetIp, port, ttl, outcome.Elapsed.TotalMilliseconds
                        );
                        // The kernel completed the handshake, which only the destination sends
                        return new ProbeResult
                        {
                            Timestamp = timestamp,
                            Ttl = ttl,
                            ResponderIp = targetIp,
                            RttMs = outcome.Elapsed.TotalMilliseconds,
                            IcmpType = 0,
                            IcmpCode = 0,
                            PayloadSize = config.PayloadSize
                        };

                    case ConnectEnding.Refused:
                        _logger.LogTrace(
                            "TCP SYN: RST received from {Target}:{Port}, TTL={Ttl}, RTT={Rtt:F2}ms — port closed",
                            targetIp, port, ttl, outcome.Elapsed.TotalMilliseconds
                        );
                        // RST means Destination Unreachable 3/3
                        return new ProbeResult
                        {
                            Timestamp = timestamp,
                            Ttl = ttl,
                            ResponderIp = targetIp,
                            RttMs = outcome.Elapsed.TotalMilliseconds,
                            IcmpType = 3,
                            IcmpCode = 3,
                            PayloadSize = config.PayloadSize
                        };

                    case ConnectEnding.Failed:
                        if (outcome.Failure is { } failure
                            && (ProbeExecutorSelection.IsRoutingFailure(failure.SocketErrorCode)
                                || ProbeExecutorSelection.IsLocalConnectRefusal(failure.SocketErrorCode)))
                        {
                            // Handed back to the ladder so the next executor runs and
                            // the probe does not have to wait for the caller's timeout.
                            if (RefusalBeforeTheWire(_socketFactory, PreWireStep.Connect, "TCP SYN",
                                    targetIp, failure) is { } refused)
                            {
                                _logger.LogWarning(
                                    "TCP SYN: connect to {Target}:{Port} TTL={Ttl} failed with {Error} before a SYN reached the wire — {Remedy}",
                                    targetIp, port, ttl, failure.SocketErrorCode, refused.Remedy);
                                throw refused;
                            }
                        }

                        // The connect failed, but an ICMP error quoting the SYN may still be on
                        // its way: give the read what is left of the probe timeout, up to a
                        // fixed cap.
                        var remainder = config.Timeout - _time.GetElapsedTime(start);
                        // Worked example: with a 2000 ms timeout and 300 ms elapsed, the remainder
                        // is 1700 ms, which is capped to 500 ms. With 2100 ms elapsed the
                        // remainder is -100 ms, and the read is cancelled at once below.
                        if (remainder > IcmpWindowAfterConnectFailure)
                        {
                            remainder = IcmpWindowAfterConnectFailure;
                        }
                        _logger.LogTrace(
                            "TCP SYN: connect failed with {Error} for {Target}:{Port} TTL={Ttl} after {Elapsed:F2}ms — reading the ICMP socket for up to {Window:F0}ms more",
                            outcome.Error,
                            targetIp, port, ttl, outcome.Elapsed.TotalMilliseconds,
                            Math.Max(0, remainder.TotalMilliseconds)
                        );
                        if (remainder > TimeSpan.Zero)
                        {
                            // CancelAfter replaces the read deadline's original full-timeout
                            // timer, so the read now ends within the capped remainder.
                            readDeadline.CancelAfter(remainder);
                        }
                        else
                        {
                            readDeadline.Cancel();
                        }
                        break;

                    // NoAnswer lands here. The connect deadline and the read deadline were both
                    // set to the full timeout, so the read is also near its end and is awaited as
                    // is.
                    default:
                        _logger.LogTrace(
                            "TCP SYN: no SYN-ACK or RST from {Target}:{Port} TTL={Ttl} within {Timeout}ms",
                            targetIp, port, ttl, config.Timeout.TotalMilliseconds
                        );
                        break;
                }

                // Every path that breaks out of the switch waits here. A null result means no
                // owned ICMP error arrived, so the row reports no responder.
                var icmp = await icmpTask;
                if (icmp is { } reply)
                {
                    return IcmpErrorResult(reply, timestamp, ttl, config);
                }

                _logger.LogTrace(
                    "TCP SYN: no ICMP error quoting this SYN for {Target}:{Port} TTL={Ttl}",
                    targetIp, port, ttl
                );
                // No responder and no RTT marks the hop as unanswered within the timeout.
                return new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    PayloadSize = config.PayloadSize
                };
            }
            catch (SocketException setupException) when (!settled && !ct.IsCancellationRequested)
            {
                // Before the SYN could have left: the system refused the socket, the TTL, the
                // DSCP or the bind.
                _logger.LogWarning(
                    setupException,
                    "TCP SYN probe refused before the SYN existed: target={Target}:{Port}, TTL={Ttl}, step={Step}, error={Code}: {Message}",
                    targetIp, port, ttl, setupStep,
                    setupException.SocketErrorCode, setupException.Message);
                if (RefusalBeforeTheWire(_socketFactory, setupStep, "TCP SYN", targetIp, setupException) is { } refused)
                {
                    throw refused;
                }
                // No refusal was derived, so this is recorded as an unanswered row for this TTL.
                return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is not ProbeExecutorUnavailableException)
            {
                _logger.LogWarning(
                    ex,
                    "TCP SYN probe exception: target={Target}:{Port}, TTL={Ttl}, error={Error}",
                    targetIp, port, ttl, ex.Message
                );
                return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
            }
        }
        finally
        {
            // Cancel both halves before awaiting them, so a half still pending, such as a connect
            // to a silent host, ends now instead of at its deadline.
            connectStop?.Cancel();
            readStop?.Cancel();
            // Awaiting both tasks observes their exceptions and makes sure neither is still using
            // a socket when the sockets are disposed below.
            await ObserveAsync(connectTask, "connect", targetIp, ttl);
            await ObserveAsync(icmpTask, "ICMP read", targetIp, ttl);

            connectStop?.Dispose();
            readStop?.Dispose();
            connectDeadline?.Dispose();
            readDeadline?.Dispose();
            // Sockets are disposed last, after both tasks have finished.
            icmpSocket?.Dispose();
            synSocket?.Dispose();
        }
    }

    /// <summary>
    /// How long an ICMP error may still be waited for once the connect has failed, as a fixed cap.
    /// </summary>
    /// <remarks>
    /// 500 ms is a generous allowance that still keeps the post-connect window tight relative
    /// to the full probe timeout, so a failed connect does not hold the row for the caller's in
    /// full.
    /// </remarks>
    private static readonly TimeSpan IcmpWindowAfterConnectFailure = TimeSpan.FromMilliseconds(500);

    /// <summary>How the connect half ended, and after how long.</summary>
    private readonly record struct ConnectOutcome(ConnectEnding Ending, TimeSpan Elapsed, SocketException? Failure)
    {
        /// <summary>
        /// Null when the outcome carries no socket exception, as with Accepted and NoAnswer.
        /// </summary>
        public SocketError? Error => Failure?.SocketErrorCode;
    }

    /// <summary>An ICMP error that quotes this probe's SYN.</summary>
    private readonly record struct OwnedIcmpError(string Responder, byte Type, byte Code, TimeSpan ReceivedAt);

    private enum ConnectEnding
    {
        Accepted,
        Refused,

        /// <summary>The connect's deadline fired without a SYN-ACK or RST.</summary>
        NoAnswer,

        Failed
    }

    /// <summary>
    /// Runs the connect and turns its ending into an outcome; the caller's cancellation still
    /// propagates.
    /// </summary>
    private async Task<ConnectOutcome> ConnectAsync(
        IRawSocket socket,
        EndPoint destination,
        long start,
        CancellationToken token,
        CancellationToken callerToken
    )
    {
        try
        {
            await socket.ConnectAsync(destination, token);
            return new ConnectOutcome(ConnectEnding.Accepted, _time.GetElapsedTime(start), null);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return new ConnectOutcome(ConnectEnding.Refused, _time.GetElapsedTime(start), ex);
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            return new ConnectOutcome(ConnectEnding.NoAnswer, _time.GetElapsedTime(start), null);
        }
        catch (SocketException ex) when (!callerToken.IsCancellationRequested)
        {
            return new ConnectOutcome(ConnectEnding.Failed, _time.GetElapsedTime(start), ex);
        }
    }

    /// <summary>
    /// Reads the ICMP socket until an error arrives that this SYN produced, or the timeout or
    /// the token ends the reads.
    /// </summary>
    /// <remarks>
    /// <c>null</c> when no owned ICMP error arrived before the reads ended.
    /// </remarks>
    private async Task<OwnedIcmpError?> ReadOwnedIcmpErrorAsync(
        IRawSocket icmpSocket,
        TransportProbeIdentity identity,
        long start,
        TimeSpan timeout,
        int ttl,
        CancellationToken token
    )
    {
        // 1500 bytes covers a typical Ethernet MTU. The buffer is reused for every datagram in
        // this read.
        var buffer = new byte[1500];
        // Datagrams that did not answer this SYN, logged once when the read ends.
        var discards = default(DiscardTally);

        try
        {
            // Both the elapsed time on the injected clock and the token bound the loop. The token
            // also aborts a pending receive.
            while (_time.GetElapsedTime(start) < timeout && !token.IsCancellationRequested)
            {
                // A fresh endpoint is made for each receive, so the remote address always comes
                // from that datagram.
                var sender = new IPEndPoint(IPAddress.Any, 0);
                var icmp = await icmpSocket.ReceiveFromAsync(
                    buffer,
                    SocketFlags.None,
                    sender,
                    token
                );
                // The receive time is taken before classifying, so parsing cost is kept out of the
                // RTT, which is measured from the same start as the connect.
                var received = _time.GetElapsedTime(start);
                // Only the first icmp.ReceivedBytes bytes of the reused buffer belong to this
                // datagram. Earlier contents past that length are ignored by passing the count.
                var verdict = IcmpReplyMatcher.ClassifyTransport(buffer, icmp.ReceivedBytes, identity);
                if (verdict != IcmpReplyVerdict.Owned)
                {
                    discards.Count(verdict, ((IPEndPoint)icmp.RemoteEndPoint).Address, buffer, icmp.ReceivedBytes);
                    // Yield so the timeout and cancellation stay observable per iteration.
                    await Task.Yield();
                    continue;
                }

                var responder = ((IPEndPoint)icmp.RemoteEndPoint).Address.ToString();
                var (receivedType, receivedCode, _) = IcmpPacketHelper.ParseIcmpTypeCode(buffer, icmp.ReceivedBytes);

                // ReceivedAt is relative to start, so it can serve directly as the RTT in the
                // result.
                return new OwnedIcmpError(responder, receivedType, receivedCode, received);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Settlement: the caller's deadline or cancellation stopped this read. No ICMP row.
        }
        finally
        {
            if (discards.Total > 0)
            {
                _logger.LogTrace(
                    "TCP SYN: discarded {Discarded} ICMP datagram(s) that did not answer this SYN ({AnotherProbe} answered another probe, {Unverifiable} could not be attributed: {Breakdown}; our ports {Src}->{Dst}, target {Target}, TTL {Ttl})",
                    discards.Total, discards.AnotherProbe, discards.Unverifiable, discards.Breakdown(),
                    identity.SourcePort, identity.DestinationPort, identity.Destination, ttl);
            }
        }

        // Reached on settlement, or when the loop condition fails before a match.
        return null;
    }

    /// <summary>
    /// IcmpTypeFromIcmpReply marks type and code as read from a real ICMP packet, unlike the
    /// SYN-ACK and RST rows.
    /// </summary>
    private ProbeResult IcmpErrorResult(OwnedIcmpError reply, DateTimeOffset timestamp, int ttl, ProbeSessionConfig config)
    {
        _logger.LogTrace(
            "TCP SYN: ICMP response from {Responder}, TTL={Ttl}, type={Type}, code={Code}, RTT={Rtt:F2}ms",
            reply.Responder, ttl, reply.Type, reply.Code, reply.ReceivedAt.TotalMilliseconds);
        return new ProbeResult
        {
            Timestamp = timestamp,
            Ttl = ttl,
            ResponderIp = reply.Responder,
            RttMs = reply.ReceivedAt.TotalMilliseconds,
            IcmpType = reply.Type,
            IcmpCode = reply.Code,
            IcmpTypeFromIcmpReply = true,
            PayloadSize = config.PayloadSize
        };
    }

    private async Task ObserveAsync(Task? task, string half, string targetIp, int ttl)
    {
        // Null when setup threw before this half was started.
        if (task is null) return;
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            _logger.LogTrace(
                "TCP SYN: {Half} for {Target} TTL={Ttl} ended with {Type} after the probe was settled",
                half, targetIp, ttl, ex.GetType().Name);
        }
    }
}
