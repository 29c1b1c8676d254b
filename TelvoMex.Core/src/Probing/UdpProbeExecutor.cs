/*
 * Traces one hop of a UDP path. It sends a single zero-filled datagram with the given TTL to a
 * destination port derived from that TTL. When a raw ICMP socket can be opened, it listens for an
 * ICMP error that quotes this exact probe and reports the sender and the round-trip time. After
 * the first failure to open a raw socket, the instance stops trying and uses a connected-UDP
 * receive instead, which can only see the destination. Socket errors raised before the datagram
 * leaves go to the base class's refusal helpers, which may throw. Most other failures become a
 * ProbeResult with no responder.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Probing;

/// <summary>
/// UDP-based traceroute executor that sends UDP probes with increasing TTL values
/// and listens on a raw ICMP socket for TTL Exceeded responses.
/// Requires elevated permissions (Windows service / root on Linux).
/// </summary>
public class UdpProbeExecutor : ProbeExecutorBase
{
    private readonly ILogger<UdpProbeExecutor> _logger;
    private readonly IPacketRecorder? _recorder;
    private readonly IRawSocketFactory _socketFactory;
    /// <summary>
    /// The destination port is this base plus the TTL, so TTL 5 targets port 33439. Each hop
    /// therefore gets its own port, and that port is part of the identity an ICMP quote must match.
    /// </summary>
    private const int BaseDestPort = 33434;
    /// <summary>
    /// This flag is per instance and nothing resets it. After one raw-socket failure, every later
    /// probe on this instance goes straight to the connect fallback.
    /// </summary>
    private bool _rawSocketAvailable = true;
    /// <summary>
    /// Keeps the privilege warning to once per instance, even though every later probe also uses
    /// the fallback.
    /// </summary>
    private bool _loggedRawSocketFail = false;
    // Injectable so the no-reply timeout path is testable without sleeping real seconds.
    private readonly TimeProvider _time;

    /// <summary>
    /// The socket factory and time provider fall back to the system ones. A null recorder means
    /// sent and received packets are not recorded.
    /// </summary>
    public UdpProbeExecutor(
        ILogger<UdpProbeExecutor> logger,
        IPacketRecorder? recorder = null,
        IRawSocketFactory? socketFactory = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _recorder = recorder;
        _socketFactory = socketFactory ?? SystemRawSocketFactory.Instance;
        _time = timeProvider ?? TimeProvider.System;
    }

    public override ProbeMode Mode => ProbeMode.Udp;
    public override bool RequiresElevation => true;
    /// <summary>
    /// DscpValue is applied to the send socket before the datagram leaves, whenever it is above
    /// zero.
    /// </summary>
    public override bool HonorsDscp => true;
    /// <summary>
    /// The base class's refusal helpers use this logger.
    /// </summary>
    protected override ILogger RefusalLogger => _logger;

    // UDP/ECMP probe is IPv4-only.
    public override bool SupportsAddressFamily(AddressFamily family) =>
        family == AddressFamily.InterNetwork;

    protected override async Task<ProbeResult> SendProbeCoreAsync(string targetIp, int ttl, ProbeSessionConfig config, CancellationToken ct)
    {
        // This is captured once at entry, and both the sent and received results carry it. The RTT
        // comes separately from the TimeProvider timestamp taken just before the send.
        var timestamp = DateTimeOffset.UtcNow;
        IRawSocket? icmpSocket = null;
        IRawSocket? udpSocket = null;
        // Which pre-wire operation the NEXT socket call is — a socket error is refusal only
        // when it comes from SETUP, not from the probe itself.
        bool reachedTheWire = false;
        // The step advances Ttl, Bind, Dscp, Send as each setup call is reached. If a
        // SocketException occurs, RefusalBeforeTheWire receives the step that failed.
        PreWireStep step = PreWireStep.Ttl;

        try
        {
            if (_rawSocketAvailable)
            {
                // Try to create a raw ICMP socket for receiving TTL Exceeded responses
                try
                {
                    icmpSocket = _socketFactory.Create(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
                    // Converts the config timeout to whole milliseconds, so 2 seconds becomes
                    // 2000. The async receive below also enforces the deadline through a
                    // cancellation token.
                    icmpSocket.ReceiveTimeout = (int)config.Timeout.TotalMilliseconds;
                    // The raw socket binds to every local address so ICMP errors from any hop can
                    // reach it.
                    icmpSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    _logger.LogDebug("TTL {Ttl}: Raw ICMP socket bound to {Endpoint}, timeout={Timeout}ms",
                        ttl, icmpSocket.LocalEndPoint, config.Timeout.TotalMilliseconds);
                }
                catch (SocketException raw)
                {
                    // The flag is cleared before the half-built socket is disposed, so no later
                    // probe repeats the failing creation.
                    _rawSocketAvailable = false;
                    icmpSocket?.Dispose();
                    icmpSocket = null;
                    if (!_loggedRawSocketFail)
                    {
                        _logger.LogWarning(
                            "Raw ICMP socket creation failed (error {Code}: {Message}). " +
                            "UDP/ECMP traceroute requires Administrator privileges for receiving ICMP TTL Exceeded responses. " +
                            "Falling back to UDP connect-based probing (limited: only detects destination, not intermediate hops).",
                            raw.SocketErrorCode, raw.Message);
                        _loggedRawSocketFail = true;
                    }
                    // Fall through to UDP socket without ICMP receiver
                }
            }

            // Create UDP socket for sending probes
            udpSocket = OpenSocketOrRefuse(
                _socketFactory, AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp,
                ProbeMode.Udp, "UDP send", targetIp);
            // This is the first call on the new UDP socket, which is why step starts at Ttl.
            udpSocket.SetTtl(ttl);
            step = PreWireStep.Bind;

            // Bind to a specific source port if requested (ECMP enumeration)
            udpSocket.Bind(new IPEndPoint(IPAddress.Any, config.SourcePort ?? 0));
            // Without a requested port, the bind above uses port 0, and the OS picks an ephemeral
            // one.
            if (config.SourcePort.HasValue)
            {
                _logger.LogDebug("TTL {Ttl}: Bound UDP source port to {Port} for ECMP enumeration",
                    ttl, config.SourcePort.Value);
            }

            // The port is read after binding, so it is the real one even when the OS chose it. The
            // ICMP matcher needs it to recognise its own probe.
            ushort sourcePort = (ushort)((IPEndPoint)udpSocket.LocalEndPoint!).Port; // capture before DSCP
            // A DSCP of 0 skips the call entirely, so step stays at Bind.
            if (config.DscpValue > 0)
            {
                step = PreWireStep.Dscp;
                udpSocket.SetDscp(config.DscpValue);
                _logger.LogDebug("TTL {Ttl}: DSCP set to {Dscp}", ttl, config.DscpValue);
            }

            var destPort = BaseDestPort + ttl;
            // The payload is PayloadSize zero bytes, and only its size varies between probes.
            var payload = new byte[config.PayloadSize];
            // A target that is not an IP literal makes Parse throw. That is not a SocketException,
            // so the outer general catch turns it into an unanswered result.
            var endpoint = new IPEndPoint(IPAddress.Parse(targetIp), destPort);

            _logger.LogDebug("TTL {Ttl}: UDP socket local={Local}, sending to {Remote}:{Port}",
                ttl, udpSocket.LocalEndPoint, targetIp, destPort);

            // Start timing before the send so the fallback receive path has a valid clock.
            // The raw-socket path also uses this start for elapsed/overall-timeout accounting.
            var start = _time.GetTimestamp();

            // Send the probe
            step = PreWireStep.Send;
            // A SocketException here still has reachedTheWire false, so it reaches the refusal
            // check with step Send.
            await udpSocket.SendToAsync(payload, SocketFlags.None, endpoint, ct);
            // From this point on, socket errors are treated as probe outcomes, not as refusals.
            reachedTheWire = true;
            _recorder?.RecordSent(payload, timestamp);
            _logger.LogDebug("TTL {Ttl}: UDP sent {Size} bytes to {Target}:{Port}",
                ttl, config.PayloadSize, targetIp, destPort);

            // If we have a raw ICMP socket, wait for a matching ICMP TTL Exceeded
            if (icmpSocket != null)
            {
                _logger.LogDebug("TTL {Ttl}: Waiting for ICMP response on raw socket (timeout={Timeout}ms)...",
                    ttl, config.Timeout.TotalMilliseconds);
                // The buffer is sized to a typical Ethernet MTU so that a whole ICMP error, with
                // its quoted headers, fits.
                var buffer = new byte[1500];
                // The deadline runs on _time so that a fake provider can expire it in tests. It is
                // linked with the caller's token, and either one cancels the receive.
                using var deadlineCts = new CancellationTokenSource(config.Timeout, _time);
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct, deadlineCts.Token);

                // IcmpReplyVerdict.First proves the ICMP error quotes our own probe
                // rather than the node's unrelated traffic to the same target.
                var identity = new TransportProbeIdentity
                {
                    Destination    = endpoint.Address,
                    Protocol       = ProtocolType.Udp,
                    SourcePort     = sourcePort,
                    DestinationPort = (ushort)destPort,
                };

                // Anything that is not THIS probe's reply is discarded and the same window
                // keeps listening — including a malformed or unclassifiable datagram (Unverifiable),
                // so one stray packet can neither win the hop nor blank a probe that a real reply
                // would still have answered.
                var discards = default(DiscardTally);
                try
                {
                    // Elapsed time is measured from the pre-send start. Discarded datagrams
                    // therefore use up the same overall window instead of restarting it.
                    while (_time.GetElapsedTime(start) < config.Timeout)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        // Cancellation, from the deadline or the caller, throws
                        // OperationCanceledException. The handler below turns that into an
                        // unanswered result rather than rethrowing it.
                        var result = await icmpSocket.ReceiveFromAsync(buffer, SocketFlags.None, remote, timeoutCts.Token);
                        var elapsed = _time.GetElapsedTime(start);

                        // Only the First verdict is accepted. Every other verdict is tallied by
                        // kind and sender, and the loop keeps listening.
                        if (IcmpReplyMatcher.ClassifyTransport(buffer, result.ReceivedBytes, identity) is var verdict
                            && verdict != IcmpReplyVerdict.First)
                        {
                            discards.Count(verdict, ((IPEndPoint)result.RemoteEndPoint).Address, buffer, result.ReceivedBytes);
                            // Yields before the next receive, so a stream of receives that
                            // complete at once does not hold the thread.
                            await Task.Yield();
                            continue;
                        }

                        // The responder is whoever sent the ICMP error, usually the router at this
                        // TTL rather than the target.
                        var responderIp = ((IPEndPoint)result.RemoteEndPoint).Address.ToString();
                        _recorder?.RecordReceived(buffer.AsSpan(0, result.ReceivedBytes), DateTimeOffset.UtcNow);

                        // Type and code are parsed from the same buffer the matcher accepted, and
                        // the third tuple element is ignored.
                        var (icmpType, icmpCode, _) = IcmpPacketHelper.ParseIcmpTypeCode(buffer, result.ReceivedBytes);
                        _logger.LogDebug("TTL {Ttl}: Received {Bytes} bytes from {Ip}: ICMP type={Type} code={Code}",
                            ttl, result.ReceivedBytes, responderIp, icmpType, icmpCode);

                        return new ProbeResult
                        {
                            Timestamp = timestamp,
                            Ttl = ttl,
                            ResponderIp = responderIp,
                            RttMs = elapsed.TotalMilliseconds,
                            IcmpType = icmpType,
                            IcmpCode = icmpCode,
                            IcmpTypeFromIcmpReply = true,
                            PayloadSize = config.PayloadSize
                        };
                    }

                    _logger.LogDebug("TTL {Ttl}: no ICMP error quoting this probe within {Timeout}ms",
                        ttl, config.Timeout.TotalMilliseconds);
                    // Reached only when the elapsed check ends the loop without cancellation.
                    // ResponderIp and RttMs stay unset.
                    return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
                }
                catch (OperationCanceledException)
                {
                    _logger.LogDebug("TTL {Ttl}: No ICMP response received within {Timeout}ms — possible causes: " +
                        "Windows Firewall blocking inbound ICMP, router not sending TTL Exceeded for UDP, " +
                        "or UDP packet not reaching the hop", ttl, config.Timeout.TotalMilliseconds);
                    return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
                }
                finally
                {
                    // This runs on every exit from the receive loop, including a match, so
                    // discards that came before a real reply are still traced.
                    if (discards.Total > 0)
                        _logger.LogTrace(
                            "TTL {Ttl}: discarded {Discarded} ICMP datagram(s) that did not answer this probe " +
                            "({AnotherProbe} answered another probe, {Unverifiable} could not be attributed: " +
                            "{Breakdown}; our ports {Src}->{Dst}, target {Target})",
                            ttl, discards.Total, discards.AnotherProbe, discards.Unverifiable, discards.Breakdown(),
                            sourcePort, destPort, targetIp);
                }
            }

            // No raw socket — rely on connected UDP returning ICMP port unreachable
            _logger.LogDebug("TTL {Ttl}: No raw socket — using UDP connect fallback (can only detect destination hop)", ttl);
            try
            {
                // Connecting the UDP socket lets the OS report an ICMP port-unreachable as
                // ConnectionReset on the next receive. The datagram was already sent by
                // SendToAsync above.
                udpSocket.Connect(endpoint);
                // Only whether something arrives matters, so one byte is enough and the content is
                // never read.
                byte[] responseBuf = new byte[1];
                using var timeoutCts = new CancellationTokenSource(config.Timeout, _time);
                using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

                // Any reply from the target counts as reaching the destination.
                await udpSocket.ReceiveAsync(responseBuf, SocketFlags.None, deadlineCts.Token);
                var elapsed = _time.GetElapsedTime(start);

                // The responder is the target address itself, and no ICMP type is set because the
                // answer was a UDP datagram.
                return new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = targetIp,
                    RttMs = elapsed.TotalMilliseconds,
                    PayloadSize = config.PayloadSize
                };
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset)
            {
                // ICMP port unreachable = destination reached (common for traceroute to destination)
                var elapsed = _time.GetElapsedTime(start);
                _logger.LogDebug("TTL {Ttl}: Port unreachable from destination ({Rtt:F1}ms) — no raw socket, fallback mode",
                    ttl, elapsed.TotalMilliseconds);
                // Type 3 code 3 is filled in from the ConnectionReset, since no ICMP packet was
                // parsed on this path.
                return new ProbeResult
                {
                    Timestamp = timestamp,
                    Ttl = ttl,
                    ResponderIp = targetIp,
                    RttMs = elapsed.TotalMilliseconds,
                    IcmpType = 3, // Destination Unreachable
                    IcmpCode = 3, // Port Unreachable
                    PayloadSize = config.PayloadSize,
                    IcmpTypeFromIcmpReply = true
                };
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("TTL {Ttl}: No ICMP response received within {Timeout}ms — possible causes: " +
                    "Windows Firewall blocking inbound ICMP, router not sending TTL Exceeded for UDP, " +
                    "or UDP packet not reaching the hop", ttl, config.Timeout.TotalMilliseconds);
                return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
            }
            catch (SocketException se)
            {
                // Any other socket error after the send is reported as unanswered, not as a
                // refusal.
                _logger.LogDebug("TTL {Ttl}: UDP fallback socket error: {Error} ({Code})", ttl, se.Message, se.SocketErrorCode);
                return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
            }
        }
        catch (SocketException se) when (!reachedTheWire && !ct.IsCancellationRequested)
        {
            // The helper decides from the failing step and the requested source port whether this
            // counts as a refusal. Null means it is logged as unanswered and an empty result is
            // returned.
            var refusal = RefusalBeforeTheWire(_socketFactory, step, "UDP", targetIp, se, config.SourcePort);
            if (refusal is not null)
            {
                _logger.LogWarning(se,
                    "TTL {Ttl}: UDP/ECMP probe refused before the datagram left: step={Step}, {Code}: {Message}",
                    ttl, step, se.SocketErrorCode, se.Message);
                throw refusal;
            }
            LogUnansweredBeforeTheWire("UDP", targetIp, ttl, se.SocketErrorCode);
            return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
        }
        catch (Exception ex) when (ex is not ProbeExecutorUnavailableException)
        {
            // Every other exception is logged and converted into an unanswered result.
            // ProbeExecutorUnavailableException is the exception that the filter lets propagate.
            _logger.LogWarning(ex, "TTL {Ttl}: UDP/ECMP probe exception: {Type}: {Message}",
                ttl, ex.GetType().Name, ex.Message);
            return new ProbeResult { Timestamp = timestamp, Ttl = ttl, PayloadSize = config.PayloadSize };
        }
        finally
        {
            // Disposal happens on every exit path. Either socket may still be null if creation
            // failed or never happened.
            icmpSocket?.Dispose();
            udpSocket?.Dispose();
        }
    }
}
