using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// ICMP probe executor using Dgram sockets (IPPROTO_ICMP for IPv4, ICMPv6 for IPv6).
/// Dgram ICMP sockets don't require administrator/root.
///
/// Send: set TTL, send ICMP Echo Request via SendTo()
/// Receive: replies are matched by Echo ID
///          (plus type and the target's embedded ID/sequence), not by the source IP alone.
///
/// This executor requires no elevation.
/// </summary>
public class DgramIcmpProbeExecutor : ProbeExecutorBase
{
    private readonly ILogger<DgramIcmpProbeExecutor> _logger;
    private readonly IPacketRecorder? _recorder;
    private readonly IRawSocketFactory _socketFactory;
    private int _sequenceNumber;
    private readonly TimeProvider _time;

    /// <summary>
    /// Gets the probe mode served by this executor.
    /// </summary>
    public override ProbeMode Mode => ProbeMode.Icmp;

    /// <summary>
    /// Gets a value indicating whether administrator/root privilege is required.
    /// </summary>
    public override bool RequiresElevation => false;

    /// <summary>
    /// Gets a value indicating whether this executor marks its probes with a DSCP value; it never does.
    /// </summary>
    public override bool HonorsDscp => false;

    /// <summary>
    /// Gets whether <paramref name="family"/> is served, where these sockets carry IPv4 (<c>InterNetwork</c>, IPPROTO_ICMP) and IPv6 (<c>InterNetworkV6</c>, ICMPv6).
    /// Availability is established when the socket is opened, so a family the host cannot serve refuses the probe there instead of here.
    /// </summary>
    public override bool SupportsAddressFamily(AddressFamily family) =>
        family == AddressFamily.InterNetwork || family == AddressFamily.InterNetworkV6;

    /// <summary>
    /// Initializes a new instance of the <see cref="DgramIcmpProbeExecutor"/> class.
    /// </summary>
    /// <param name="logger">The logger from which probe-related diagnostics are emitted.</param>
    /// <param name="recorder">The optional packet recorder that captures send/receive activity.</param>
    /// <param name="socketFactory">The factory used to create ICMP sockets. Defaults to <see cref="SystemRawSocketFactory.Instance"/>.</param>
    /// <param name="timeProvider">The time source for timestamps and timeouts. Defaults to <see cref="TimeProvider.System"/>.</param>
    public DgramIcmpProbeExecutor(
        ILogger<DgramIcmpProbeExecutor> logger,
        IPacketRecorder? recorder = null,
        IRawSocketFactory? socketFactory = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _recorder = recorder;
        _socketFactory = socketFactory ?? SystemRawSocketFactory.Instance;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Gets the logger the base uses to report refusals.
    /// </summary>
    protected override ILogger RefusalLogger => _logger;

    /// <summary>
    /// Sends a single Echo Request using a Dgram ICMP socket with the specified TTL.
    /// The destination <see cref="IPAddress"/> carries the family: IPv4 sends ICMP, IPv6 sends ICMPv6 with the same Echo ID/Sequence fields.
    /// </summary>
    protected override async Task<ProbeResult> SendProbeCoreAsync(
        string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct)
    {
        // Wall-clock time stamps the result; RTT is measured separately from the monotonic
        // TimeProvider timestamp, so clock adjustments do not skew it.
        var timestamp = DateTimeOffset.UtcNow;
        // Interlocked.Increment makes concurrent probes draw distinct values; masking to 16 bits
        // wraps the counter into the ICMP identifier field, so after 65536 probes identifiers
        // repeat (65537 becomes 1). The same value serves as both Echo ID and sequence.
        var echoId = (ushort)(Interlocked.Increment(ref _sequenceNumber) & 0xFFFF);

        _logger.LogTrace("DgramICMP probe: target={Target}, TTL={Ttl}, seq={Seq}, timeout={Timeout}ms",
            targetIp, ttl, echoId, config.Timeout.TotalMilliseconds);

        IRawSocket? socket = null;
        var sent = false;
        // Tracks which pre-wire step was running, so a SocketException can be reported as a
        // refusal of that step rather than a lost echo.
        var step = PreWireStep.Ttl;
        // Set before parsing so the catch block can name the right socket family even when the
        // failure comes early.
        var icmpV6 = false;

        try
        {
            var targetAddress = IPAddress.Parse(targetIp);
            var family = targetAddress.AddressFamily;
            icmpV6 = family == AddressFamily.InterNetworkV6;

            // One socket per probe: the TTL is socket state, so a concurrent probe at another TTL would clobber it on a shared socket.
            socket = icmpV6
                ? OpenSocketOrRefuse(_socketFactory,
                    AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.IcmpV6,
                    ProbeMode.Icmp, "datagram ICMPv6", targetIp)
                : OpenSocketOrRefuse(_socketFactory,
                    AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Icmp,
                    ProbeMode.Icmp, "datagram ICMP", targetIp);

            // Receive-buffer setup comes before the TTL and before sending, so the socket is ready
            // before any reply can arrive.
            IcmpReceiveBuffer.Request(socket);
            socket.SetTtl(ttl);
            // Casting truncates fractional milliseconds; a timeout under 1 ms becomes 0, which
            // .NET reads as no timeout, leaving the deadline loop and the cancellation source to
            // bound the wait.
            socket.ReceiveTimeout = (int)config.Timeout.TotalMilliseconds;
            socket.SendTimeout = (int)config.Timeout.TotalMilliseconds;

            // Build a fresh ICMP Echo Request for this probe, family-aware.
            var packetData = IcmpPacketHelper.BuildEchoRequest(family, echoId, echoId, config.PayloadSize);

            var endPoint = new IPEndPoint(targetAddress, 0);

            // Record send-time for RTT calculation and the receive deadline
            var sendTimestamp = _time.GetTimestamp();

            // From here a SocketException is a send failure, not a TTL refusal.
            step = PreWireStep.Send;
            await socket.SendToAsync(packetData, SocketFlags.None, endPoint, ct);
            // Only set once SendToAsync completes, so the catch block treats any earlier failure
            // as pre-wire.
            sent = true;

            // A Linux ping socket writes its own port into the echo Identifier, so replies (and
            // the request a Time Exceeded quotes) carry that value, not echoId.
            var wireId = OperatingSystem.IsLinux() && socket.LocalEndPoint is IPEndPoint { Port: > 0 } local
                ? (ushort)local.Port
                : echoId;

            _recorder?.RecordSent(packetData, timestamp);

            // Wait for a reply addressed to this probe.
            var receiveBuffer = new byte[1500];

            // Seed from the family the socket was given, so an IPv6 socket is not waited on like IPv4.
            var anyAddress = icmpV6 ? IPAddress.IPv6Any : IPAddress.Any;
            var receiveEndPoint = new IPEndPoint(anyAddress, 0);

            // The deadline runs on the injected TimeProvider, so tests with a fake clock control
            // both this cancellation and the loop condition.
            using var remainingTimeoutCts = new CancellationTokenSource(config.Timeout, _time);
            // Linking lets either caller cancellation or the timeout stop a pending receive; the
            // catch below tells them apart by checking ct.
            using var receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct, remainingTimeoutCts.Token);
            var discardedDatagrams = default(DiscardTally);

            try
            {
                // Loop until we get a response from our target, or until the timeout is reached.
                while (_time.GetElapsedTime(sendTimestamp) < config.Timeout)
                {
                    // The same buffer and endpoint are reused each pass; a non-matching datagram
                    // is tallied before the next receive overwrites it.
                    var result = await socket.ReceiveFromAsync(receiveBuffer, SocketFlags.None, receiveEndPoint, receiveCts.Token);

                    // RTT is taken right after receipt, before classification and parsing, so that
                    // work does not inflate it.
                    var rtt = _time.GetElapsedTime(sendTimestamp);

                    // The source address alone never decides a match; it is passed to the matcher
                    // and used for grouping discards.
                    var responderIp = ((IPEndPoint)result.RemoteEndPoint).Address;

                    // A reply answers this probe only when its identity decodes and is ours (see IcmpReplyMatcher).
                    var verdict = IcmpReplyMatcher.Classify(receiveBuffer, result.ReceivedBytes, responderIp,
                        new ProbeIdentity { Destination = targetAddress, Identifier = wireId, Sequence = echoId });
                    if (verdict == IcmpReplyVerdict.Match)
                    {
                        var responderIpStr = responderIp.ToString();
                        // Family-aware type/code and TTL.
                        var (icmpType, icmpCode, responseTtl) = IcmpPacketHelper.ParseReply(receiveBuffer, result.ReceivedBytes, family);

                        _recorder?.RecordReceived(
                            receiveBuffer.AsSpan(0, result.ReceivedBytes),
                            DateTimeOffset.UtcNow);

                        var mplsLabels = IcmpPacketHelper.ExtractMplsLabels(
                            receiveBuffer, result.ReceivedBytes, family);

                        _logger.LogTrace(
                            "DgramICMP result: TTL={Ttl}, seq={Seq}, responder={Responder}, RTT={Rtt:F2}ms, bytes={Bytes}, type={Type}, code={Code}",
                            ttl, echoId, responderIpStr, rtt.TotalMilliseconds, result.ReceivedBytes, icmpType, icmpCode);

                        return new ProbeResult
                        {
                            Timestamp = timestamp,
                            Ttl = ttl,
                            ResponderIp = responderIpStr,
                            RttMs = rtt.TotalMilliseconds,
                            IcmpType = icmpType,
                            IcmpCode = icmpCode,
                            IcmpTypeFromIcmpReply = icmpType is not null,
                            PayloadSize = config.PayloadSize,
                            // IPv6 hop limit is not available on this socket.
                            ResponseTtl = icmpV6 ? null : responseTtl,
                            MplsLabels = mplsLabels
                        };
                    }

                    // A datagram that is not a reply to this probe is tallied rather than logged one by one; the tally is logged once when the probe ends.
                    discardedDatagrams.Count(verdict, responderIp, receiveBuffer, result.ReceivedBytes, icmpV6);

                    // Yield between receive loops so a stream of non-matching datagrams does not spin on one thread.
                    await Task.Yield();
                }

                // Reached only when the elapsed-time check ends the loop between datagrams, rather
                // than a cancelled receive.
                _logger.LogTrace("DgramICMP no matching reply within {Timeout}ms: TTL={Ttl}, seq={Seq}, target={Target}",
                    config.Timeout.TotalMilliseconds, ttl, echoId, targetIp);

                return new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    PayloadSize = config.PayloadSize
                };
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout → no reply for this TTL
                return new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    PayloadSize = config.PayloadSize
                };
            }
            finally
            {
                // Runs on match, timeout and cancellation alike, so discards are logged once
                // however the probe ends.
                if (discardedDatagrams.Total > 0)
                {
                    _logger.LogTrace(
                        "DgramICMP discarded {Discarded} datagram(s) that did not answer this probe ({AnotherProbe} answered another probe, {Unverifiable} could not be attributed: {Breakdown}): TTL={Ttl}, seq={Seq}, target={Target}",
                        discardedDatagrams.Total, discardedDatagrams.AnotherProbe, discardedDatagrams.Unverifiable,
                        discardedDatagrams.Breakdown(), ttl, echoId, targetIp);
                }
            }
        }
        catch (SocketException ex) when (!ct.IsCancellationRequested)
        {
            // Filtered on !ct so a caller cancellation propagates instead of reading as a network
            // error.
            _logger.LogDebug(
                "DgramICMP SocketException: target={Target}, TTL={Ttl}, step={Step}, error={Error}, reachedTheWire={Sent}",
                targetIp,
                ttl,
                step,
                ex.SocketErrorCode,
                sent);

            // Before the datagram reached the wire the socket refused the probe itself; surface that rather than read it as a lost echo.
            if (!sent)
            {
                // A null refusal means the base chose not to fail the probe; it is logged and the
                // probe returns unanswered.
                var refusal = RefusalBeforeTheWire(
                    _socketFactory,
                    step,
                    icmpV6 ? "datagram ICMPv6" : "datagram ICMP",
                    targetIp,
                    ex);
                if (refusal is not null)
                {
                    throw refusal;
                }

                LogUnansweredBeforeTheWire("DgramICMP", targetIp, ttl, ex.SocketErrorCode);
            }

            // Network/socket error → return empty result
            return new ProbeResult
            {
                Timestamp = timestamp,
                Ttl = ttl,
                PayloadSize = config.PayloadSize
            };
        }
        finally
        {
            // The socket is per-probe: nothing outlives this method.
            socket?.Dispose();
        }
    }

    /// <summary>
    /// Checks whether an IPv4 Dgram ICMP socket can be opened and given a TTL on this platform.
    /// </summary>
    public static bool IsAvailable()
    {
        // Probes only IPv4; a host without datagram ICMPv6 can still report true here.
        try
        {
            using var testSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Icmp);
            // Setting a TTL is tested too, since the executor needs it per probe and some
            // platforms open the socket but reject the option.
            testSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, 1);
            testSocket.Close();
            return true;
        }
        catch
        {
            // Any failure, including a platform without this socket type, is read as unavailable.
            return false;
        }
    }
}
