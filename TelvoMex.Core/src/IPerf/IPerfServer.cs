/*
 * Serves iPerf-style throughput tests. StartAsync binds a TCP listener and serves one client at a
 * time through HandleClientAsync, which walks the control-channel state bytes: cookie, parameter
 * exchange, stream creation, the running test, then the results exchange, and finally raises
 * TestCompleted with a summary. The client's JSON parameters choose the protocol, direction,
 * stream count, pacing and omitted span. TCP data connections arrive on the same listener, while
 * UDP uses a session socket bound to the listener's address and port. A nested DataPhase holds the
 * byte counters and flags shared by the polling loop, the send pacer and the UDP loops; background
 * tasks add to them with Interlocked while the loop reads them. The end-of-upload and
 * final-interval steps are guarded so they run once, even when the results exchange fails part
 * way.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.IPerf;

public sealed partial class IPerfServer
{
    private readonly ILogger<IPerfServer> _logger;
    /// <summary>
    /// Required collaborator; the constructor throws on null, so a missing reader fails at
    /// construction rather than in the middle of a test.
    /// </summary>
    private readonly ITcpRetransmitReader _retransmitReader;

    /// <summary>Seconds the server's data window runs past the client's own send time.</summary>
    public const int DataPhaseGraceSeconds = 2;

    /// <summary>
    /// Raised once per StartAsync after a successful bind, with the endpoint actually bound, so a
    /// caller that passed port 0 learns the assigned port here.
    /// </summary>
    public event EventHandler<IPEndPoint>? Listening;
    /// <summary>
    /// Carries the client's remote endpoint text, or "unknown" when the socket reports none;
    /// ClientDisconnected is raised with the same text after a normal finish and after a failed
    /// one.
    /// </summary>
    public event EventHandler<string>? ClientConnected;
    public event EventHandler<string>? ClientDisconnected;
    public event EventHandler<IPerfIntervalResult>? IntervalReported;
    public event EventHandler<IPerfSummary>? TestCompleted;
    /// <summary>
    /// Text is "endpoint: detail". It is raised from the accept loop when serving a client throws,
    /// and from the data and exchange steps when a task fails before moving data or the end-of-test
    /// exchange fails.
    /// </summary>
    public event EventHandler<string>? ClientError;
    /// <summary>
    /// Raised for a burst request that cannot be honoured and for messages the retransmit collector
    /// discloses. RaiseNoticeForTest reaches subscribers the same way.
    /// </summary>
    public event EventHandler<string>? Notice;

    /// <summary>Deadline for the establishment stage. Mutable so the deadline is drivable in
    /// tests without a real listen.</summary>
    internal TimeSpan EstablishmentTimeout { get; set; } =
        IPerfControlChannel.EstablishmentTimeout;

    /// <summary>
    /// Fires on a UDP test with the local endpoint of the session socket, right after the bind and
    /// before CREATE_STREAMS is sent.
    /// </summary>
    internal event EventHandler<IPEndPoint>? UdpSessionBound;

    /// <summary>Fires when the data phase begins — every stream handshake done and the data
    /// stopwatch started.</summary>
    internal event EventHandler? DataPhaseStarted;

    /// <summary>
    /// The congestion-retransmit source this serving process was wired with.
    /// </summary>
    internal ITcpRetransmitReader RetransmitReader => _retransmitReader;

    /// <summary>
    /// Publish a <see cref="Notice"/> the same way the serving path does, so a test can assert on
    /// what a subscriber receives.
    /// </summary>
    internal void RaiseNoticeForTest(string message) => Notice?.Invoke(this, message);

    public IPerfServer(ILogger<IPerfServer> logger, ITcpRetransmitReader retransmitReader)
    {
        _logger = logger;
        // The logger is stored as given; only the retransmit reader is checked here.
        _retransmitReader = retransmitReader ?? throw new ArgumentNullException(nameof(retransmitReader));
    }

    /// <summary>
    /// The wildcard the default start path uses.
    /// </summary>
    internal static IPAddress DefaultBindAddress => IPAddress.Any;

    /// <summary>
    /// Binds the IPv4 wildcard, which the test tripwire below then refuses when it is set.
    /// </summary>
    public Task StartAsync(int port, CancellationToken ct)
        => StartAsync(DefaultBindAddress, port, ct);

    /// <summary>
    /// Test tripwire. When set, <see cref="StartAsync(IPAddress, int, CancellationToken)"/>
    /// refuses the wildcard outright instead of listening. Default false in production.
    /// </summary>
    internal static bool RefuseWildcardBind { get; set; } = false;

    /// <summary>Prefix on the refusal, so a log line says which safeguard said no.</summary>
    internal const string WildcardTripwireToken = "wildcard-bind:refused-in-tests";

    /// <summary>
    /// The loop serves clients one after another: the next accept starts only after
    /// HandleClientAsync returns, so a second client waits in the listen backlog. A failure while
    /// serving one client is logged and reported and does not stop the loop. Only cancellation of
    /// ct ends it, and the listener is stopped on every exit path.
    /// </summary>
    public async Task StartAsync(IPAddress bindAddress, int port, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(bindAddress);

        // Both the IPv4 and the IPv6 wildcard are refused, and only while the static flag is set.
        if (RefuseWildcardBind
            && (bindAddress.Equals(IPAddress.Any) || bindAddress.Equals(IPAddress.IPv6Any)))
        {
            throw new InvalidOperationException(
                $"{WildcardTripwireToken}: this process refuses to start an iPerf server on the wildcard {bindAddress}. " +
                "The unit suite binds loopback only, so a test that reaches this bind has found a path " +
                "that falls back to the wildcard.");
        }

        using var listener = new TcpListener(bindAddress, port);
        try
        {
            try
            {
                // A failed bind becomes IPerfPortRefusedException carrying the port and TCP, so
                // the caller sees which port was refused instead of a bare socket error.
                listener.Start();
            }
            catch (SocketException bind)
            {
                // A refused bind is thrown so the caller can name the port that is wrong.
                throw new IPerfPortRefusedException(port, ProtocolType.Tcp, bind);
            }

            // Read back from the listener rather than built from the arguments, so port 0 shows
            // the port the system chose.
            var ep = (IPEndPoint)listener.LocalEndpoint;
            _logger.LogInformation("iPerf server listening on {Endpoint}", ep);
            Listening?.Invoke(this, ep);

            while (!ct.IsCancellationRequested)
            {
                TcpClient? controlClient = null;
                string? remoteEp = null;
                try
                {
                    controlClient = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                    remoteEp = controlClient.Client.RemoteEndPoint?.ToString() ?? "unknown";
                    _logger.LogInformation("Client connected from {RemoteEndpoint}", remoteEp);
                    ClientConnected?.Invoke(this, remoteEp);
                    // The listener is passed in because the client's TCP data connections are
                    // accepted on this same listener while the control connection stays open.
                    await HandleClientAsync(controlClient, listener, remoteEp, ct).ConfigureAwait(false);
                    ClientDisconnected?.Invoke(this, remoteEp);
                    _logger.LogInformation("Client disconnected: {RemoteEndpoint}", remoteEp);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation caused by ct ends serving. Any other
                    // OperationCanceledException falls through to the general handler below and is
                    // reported as a client error.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling client connection from {RemoteEndpoint}", remoteEp ?? "unknown");
                    ClientError?.Invoke(this, $"{remoteEp ?? "unknown"}: {ex.GetType().Name}: {ex.Message}");
                    // When the accept itself failed there is no endpoint, so no disconnect is
                    // raised for a client that never connected.
                    if (remoteEp is not null)
                        ClientDisconnected?.Invoke(this, remoteEp);
                }
                finally
                {
                    // The control connection is disposed whether the client finished, failed or
                    // was cancelled.
                    controlClient?.Dispose();
                }
            }
        }
        finally
        {
            listener.Stop();
            _logger.LogInformation("iPerf server stopped");
        }
    }

    /// <summary>
    /// Drives one whole test on an accepted control connection. The establishment deadline bounds
    /// everything from the cookie through the last data-stream handshake, and a separate results
    /// deadline bounds the end-of-test exchange. Refusals, bind failures and establishment timeouts
    /// are thrown to StartAsync. Once the data phase has begun, a failed results exchange is only
    /// logged and reported, and the summary is still built and published.
    /// </summary>
    private async Task HandleClientAsync(
        TcpClient controlClient,
        TcpListener listener,
        string remoteEp,
        CancellationToken ct)
    {
        using ControlStageDeadline establishment = new(
            "establishment", EstablishmentTimeout, ct);
        using NetworkStream ctrlStream = controlClient.GetStream();

        // Cookie (37 bytes: 36 characters and a terminator)
        byte[] cookieBuf = new byte[37];
        // The 36-character cookie is kept; each TCP data connection must later present the same 36
        // characters to be counted as part of this test.
        await IPerfControlChannel.ReadExactAsync(
            ctrlStream, cookieBuf, establishment, "cookie").ConfigureAwait(false);
        string cookie = Encoding.ASCII.GetString(cookieBuf, 0, 36);
        _logger.LogDebug("Cookie from {Remote}: {Cookie}", remoteEp, cookie);

        // PARAM_EXCHANGE (state byte 9)
        ctrlStream.WriteByte(9);
        // Flushed at once, because the client waits for this byte before it sends its parameters.
        await ctrlStream.FlushAsync(ct).ConfigureAwait(false);

        // Read client's test params
        byte[] paramLenBuf = new byte[4];
        await IPerfControlChannel.ReadExactAsync(
            ctrlStream, paramLenBuf, establishment, "params length").ConfigureAwait(false);
        // Big-endian decode. For example, bytes 00 00 01 2C give 300. A first byte of 0x80 or more
        // gives a negative value, which fails the range check below, so the body is not read and
        // the defaults stand.
        int paramLen = (paramLenBuf[0] << 24) | (paramLenBuf[1] << 16) | (paramLenBuf[2] << 8) | paramLenBuf[3];

        // Defaults used when a key is absent, when the body is not read, or when parsing stops: 10
        // s, one stream, 131072-byte blocks, TCP, client upload only, no DSCP, no rate, no omit,
        // time-bound.
        int clientDuration = 10;
        int parallelStreams = 1;
        int bufSize = 131072; // default
        bool bufSizeFromClient = false;
        bool reverse = false;
        bool bidirectional = false;
        bool tcpProtocol = true;
        bool udpCounters64Bit = false;
        int negotiatedDscp = 0;
        // Negotiated bandwidth (bits/s) and whether the client asked for one at all.
        bool bandwidthPresent = false;
        long? clientBandwidth = null;
        // 0 when the client asked for nothing.
        int omitSeconds = 0;
        // Set when the client bounded the test by a byte or block count instead of by time.
        bool countBound = false;
        long? blockBurst = null;

        // Read the actual params JSON
        if (paramLen > 0 && paramLen < 65536)
        {
            // Only a length of 1 to 65535 is read.
            byte[] paramBodyBuf = new byte[paramLen];
            await IPerfControlChannel.ReadExactAsync(
                ctrlStream, paramBodyBuf, establishment, "params body").ConfigureAwait(false);
            string paramJson = Encoding.UTF8.GetString(paramBodyBuf);
            _logger.LogInformation("Params from {Remote}: {Json}", remoteEp, paramJson);
            try
            {
                // Keys are read in order, so if one key throws (for example "time" holding a
                // string makes GetInt32 throw), the keys read before it keep their parsed values,
                // the rest keep their defaults, and the warning is logged instead of failing the
                // test.
                JsonDocument doc = JsonDocument.Parse(paramJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("time", out var t)) clientDuration = t.GetInt32();
                if (root.TryGetProperty("parallel", out var p)) parallelStreams = p.GetInt32();
                if (root.TryGetProperty("len", out var l))
                {
                    bufSize = l.GetInt32();
                    bufSizeFromClient = true;
                }
                bandwidthPresent = root.TryGetProperty("bandwidth", out var bw);
                // "bandwidth" counts as present even when it is not a whole number that fits in a
                // long; then the rate is null and ResolveServerRate receives "asked, but no usable
                // value".
                clientBandwidth = bandwidthPresent && bw.ValueKind == JsonValueKind.Number && bw.TryGetInt64(out var bwValue)
                    ? bwValue
                    : null;
                if (root.TryGetProperty("reverse", out var r)) reverse = r.GetBoolean();
                if (root.TryGetProperty("bidirectional", out var bidiParam)) bidirectional = bidiParam.GetBoolean();
                if (root.TryGetProperty("tcp", out var tcp)) tcpProtocol = tcp.GetBoolean();
                // "udp" is read after "tcp", so "udp": true wins when both are given.
                if (root.TryGetProperty("udp", out var udp) && udp.ValueKind == JsonValueKind.True)
                    tcpProtocol = false;
                if (root.TryGetProperty("udp_counters_64bit", out var u64))
                    udpCounters64Bit = u64.ValueKind == JsonValueKind.Number ? u64.GetInt32() != 0 : u64.GetBoolean();
                negotiatedDscp = ParseNegotiatedDscp(doc.RootElement);
                // The value is clamped into int range. A negative omit is passed on unchanged and
                // is judged by RefuseTestLength.
                omitSeconds = ReadWholeNumber(doc.RootElement, "omit") is { } omitValue
                    ? (int)Math.Clamp(omitValue, int.MinValue, int.MaxValue)
                    : 0;
                // iperf3 sends the count as "blockcount"; older clients send "num".
                countBound = ReadWholeNumber(doc.RootElement, "num") is > 0L
                    || ReadWholeNumber(doc.RootElement, "blockcount") is > 0L;
                // Kept raw here; it is validated below, and only when the server writes.
                blockBurst = ReadWholeNumber(doc.RootElement, "burst");
            }
            catch (Exception jsonEx)
            {
                _logger.LogWarning(jsonEx, "JSON parse error");
            }
        }

        // The rate the server paces at is decided by the bandwidth policy from the protocol and
        // the client's request, including the case where no rate was asked for.
        long negotiatedBandwidth = IPerfBandwidthPolicy.ResolveServerRate(
            tcpProtocol ? IPerfProtocol.Tcp : IPerfProtocol.Udp, bandwidthPresent, clientBandwidth);
        // The server reads the client's upload unless the test is reverse only, and writes the
        // download on reverse (-R) or bidirectional (--bidir) tests.
        bool serverReads = !reverse || bidirectional;
        // Worked cases: default gives reads only, reverse gives writes only, and bidirectional
        // gives both, whatever reverse says.
        bool serverWrites = reverse || bidirectional;

        // Blocks written back to back per pacing step; 1 unless the client asked for a burst.
        int burstBlocks = 1;
        // A burst matters only when this side sends; a burst of zero or no burst leaves one block
        // per pacing step.
        if (serverWrites && blockBurst is { } burst && burst != 0)
        {
            // The range check comes first. A TCP burst of 5 becomes burstBlocks 5; a UDP burst of
            // 5 gets the datagram notice; a burst of 2000 or -1 gets the range notice. The int
            // cast below is exact because only 1 to 1000 reach it.
            string? burstNotice = burst < 1 || burst > 1000
                ? $"The client asked for a burst of {burst} blocks; iperf3 accepts 1 to 1000, so each block is paced on its own."
                : !tcpProtocol
                    ? $"The client asked for a burst of {burst} datagrams; this server paces UDP one datagram at a time, so the burst is not honoured."
                    : null;
            if (burstNotice is null)
            {
                burstBlocks = (int)burst;
            }
            else
            {
                _logger.LogWarning("{Remote}: {Sentence}", remoteEp, burstNotice);
                Notice?.Invoke(this, burstNotice);
            }
        }

        // Checked on the raw values, before clamping. The SERVER_ERROR write is bounded by the
        // establishment deadline; if it fails, toldPeer is false. Either way the refusal is thrown
        // and StartAsync reports it as a client error.
        if (IPerfParameterClamper.RefuseTestLength(clientDuration, omitSeconds, countBound) is { } refusal)
        {
            bool toldPeer = await IPerfControlChannel.TryWriteServerErrorAsync(
                ctrlStream, refusal.IperfErrno, 0, establishment.Token).ConfigureAwait(false);
            _logger.LogWarning(
                "Test refused for {Remote}: {Reason} (SERVER_ERROR i_errno {IErrno}); peer {Heard}",
                remoteEp, refusal.Reason, refusal.IperfErrno, toldPeer ? "told" : "could not be told");
            throw new IPerfTestRefusedException(refusal, toldPeer);
        }

        // Clamp and validate
        (clientDuration, parallelStreams, bufSize) = IPerfParameterClamper.Clamp(clientDuration, parallelStreams, bufSize);

        // Logs the values after clamping; these are the ones that drive the test.
        _logger.LogDebug(
            "Clamped params: duration={Duration}s, omit={Omit}s, streams={Streams}, bufSize={BufSize}",
            clientDuration,
            omitSeconds,
            parallelStreams,
            bufSize);
        // Seconds the client keeps sending, counting the omitted span: a 10 s test with 2 s
        // omitted sends for 12 s. This drives the data window, the results deadline and the UDP
        // receive budget.
        int clientSendSeconds = clientDuration + omitSeconds;

        // Total data connections the client will open. Bidirectional tests need
        // 2×streams connections.
        int totalConnections = bidirectional ? parallelStreams * 2 : parallelStreams;

        // Accepted TCP data connections are owned by this list and disposed in the final cleanup,
        // whatever path leaves the method.
        List<TcpClient> dataConns = new();
        UdpIperfStream.UdpServerSession? udpSession = null;
        IPEndPoint managementEp = (IPEndPoint)listener.LocalEndpoint;
        // UDP data uses the same port number as the TCP listener, so the client needs only the one
        // port.
        int dataPort = managementEp.Port;
        UdpClient? udpSocket = null;
        if (!tcpProtocol)
        {
            // Bind the UDP session before signalling CREATE_STREAMS, on the listener's own
            // address and port.
            try
            {
                udpSocket = UdpIperfStream.BindSessionSocket(
                    managementEp.Address, dataPort);
            }
            catch (IPerfPortRefusedException refused)
            {
                // The client is sent SERVER_ERROR carrying the native socket error, under the
                // establishment deadline, before the bind failure is rethrown to the accept loop.
                bool toldPeer = await IPerfControlChannel.TryWriteServerErrorAsync(
                    ctrlStream, 202, refused.NativeErrorCode, establishment.Token).ConfigureAwait(false);
                _logger.LogWarning(
                    "UDP session bind {Address}:{Port} refused for {Remote} ({Error}/{Native}); peer {Heard}",
                    managementEp.Address, dataPort, remoteEp,
                    refused.SocketError, refused.NativeErrorCode,
                    toldPeer ? "told via SERVER_ERROR" : "could not be told");
                throw;
            }
            IPEndPoint boundUdp = (IPEndPoint)udpSocket.Client.LocalEndPoint!;
            _logger.LogInformation(
                "UDP session socket bound on {LocalEndPoint} for {Remote}",
                boundUdp, remoteEp);
            // Fired only after the bind succeeded and before CREATE_STREAMS, so a subscriber can
            // reach the socket before the client starts sending.
            UdpSessionBound?.Invoke(this, boundUdp);
        }

        // Apply per-socket DSCP on the UDP session socket now that PARAM_EXCHANGE has
        // negotiated it.
        if (udpSocket is not null && negotiatedDscp > 0)
        {
            // DSCP from the client's TOS is applied only when it is above zero. TCP data
            // connections get the same treatment one by one as they are accepted.
            DscpApplyResult dscpResult = IPerfSocketOptions.TryApplyDscp(
                udpSocket.Client, negotiatedDscp, _logger);
            _logger.LogInformation(
                "DSCP {Dscp} on the UDP session socket for {Remote}: {Result}",
                negotiatedDscp, remoteEp, dscpResult);
        }

        if (udpSocket is not null && serverReads)
        {
            // Sized from the negotiated rate, the client's send seconds and the stream count, and
            // only when this side receives UDP.
            UdpIperfStream.ApplyReceiveBufferBudget(
                udpSocket,
                (int?)null,
                UdpIperfStream.ReceiveBufferBudgetBytes(negotiatedBandwidth, clientSendSeconds, parallelStreams),
                _logger);
        }

        // Declared outside the try so the final cleanup disposes it whether the polling loop or
        // the exchange created it.
        ControlStageDeadline? resultsDeadline = null;
        try
        {
            // Holds the counters and state shared by the polling loop, the send and receive tasks
            // and the end-of-test steps; its lists and stopwatch are filled in below before any
            // task reads them.
            var phase = new DataPhase(this, remoteEp, clientSendSeconds, udpCounters64Bit, ct);

            // CREATE_STREAMS (state byte 10)
            ctrlStream.WriteByte(10);
            await ctrlStream.FlushAsync(ct).ConfigureAwait(false);
            _logger.LogDebug(
                "Sent CREATE_STREAMS, waiting for {Total} data connection(s) (streams={Streams}, reverse={Reverse}, bidi={Bidi})",
                totalConnections, parallelStreams, reverse, bidirectional);

            if (!tcpProtocol)
            {
                try
                {
                    // Waits for every UDP stream to be announced, bounded by the establishment
                    // deadline. Expiry becomes a named timeout; cancellation by ct propagates
                    // unchanged.
                    udpSession = await UdpIperfStream.AcceptSessionAsync(
                        udpSocket!, totalConnections, establishment.Token, _logger);
                }
                catch (OperationCanceledException) when (establishment.Expired)
                {
                    throw establishment.CreateTimeoutException("UDP data handshake");
                }
                // The session owns the socket from here on.
                udpSocket = null;
                _logger.LogDebug(
                    "UDP session accepted with {N} data stream(s)",
                    udpSession.Remotes.Count);
            }
            else
            {
                // A connection with the wrong cookie is closed and n is stepped back, so the slot
                // is tried again. Repeated mismatches keep the loop accepting until the
                // establishment deadline expires.
                for (int n = 0; n < totalConnections; n++)
                {
                    TcpClient dataClient;
                    try
                    {
                        dataClient = await listener.AcceptTcpClientAsync(establishment.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (establishment.Expired)
                    {
                        throw establishment.CreateTimeoutException("data connection");
                    }

                    byte[] dataCookieBuf = new byte[37];
                    try
                    {
                        await IPerfControlChannel.ReadExactAsync(
                            dataClient.GetStream(), dataCookieBuf, establishment, "data connection cookie").ConfigureAwait(false);
                    }
                    catch
                    {
                        // Not yet in dataConns, so it must be disposed here or it would never be.
                        dataClient.Dispose();
                        throw;
                    }
                    string dataCookie = Encoding.ASCII.GetString(dataCookieBuf, 0, 36);
                    // Only the 36 cookie characters are compared; the terminator byte is ignored.
                    if (dataCookie != cookie)
                    {
                        _logger.LogWarning("Data connection cookie mismatch: expected {Expected}, got {Got}", cookie, dataCookie);
                        dataClient.Dispose();
                        n--;
                    }
                    else
                    {
                        if (negotiatedDscp > 0)
                        {
                            DscpApplyResult dscpResult = IPerfSocketOptions.TryApplyDscp(
                                dataClient.Client, negotiatedDscp, _logger);
                            _logger.LogInformation(
                                "DSCP {Dscp} on TCP data connection {N} for {Remote}: {Result}",
                                negotiatedDscp, n, remoteEp, dscpResult);
                        }
                        dataConns.Add(dataClient);
                        _logger.LogDebug("TCP data connection {N} accepted: {Remote}", n, dataClient.Client.RemoteEndPoint);
                    }
                }
            }

            // TEST_START (1) and TEST_RUNNING (2)
            ctrlStream.WriteByte(1);
            // Both state bytes go out in one flush, so the client sees the test start and run
            // together.
            ctrlStream.WriteByte(2);
            await ctrlStream.FlushAsync(ct).ConfigureAwait(false);

            // Bidirectional tests split the connections: the first batch is the client's upload,
            // the second the server's download.
            if (bidirectional)
            {
                // Split by accept order. With 2 streams and bidirectional, connections 0 and 1
                // carry the client's upload and 2 and 3 the server's download.
                phase.readConns = dataConns.Take(parallelStreams).ToList();
                phase.writeConns = dataConns.Skip(parallelStreams).ToList();
            }
            else
            {
                phase.readConns = serverReads ? dataConns : new List<TcpClient>();
                // Outside bidirectional mode, both roles point at the same list when the direction
                // uses it, and an empty list otherwise.
                phase.writeConns = serverWrites ? dataConns : new List<TcpClient>();
            }

            phase.udpReadRemotes = Array.Empty<IPEndPoint>();
            IReadOnlyList<IPEndPoint> writeRemotes = Array.Empty<IPEndPoint>();
            if (udpSession is not null)
            {
                if (bidirectional)
                {
                    // Same split as for TCP, applied to the UDP remotes in the order the session
                    // reported them.
                    phase.udpReadRemotes = udpSession.Remotes.Take(parallelStreams).ToList();
                    writeRemotes = udpSession.Remotes.Skip(parallelStreams).ToList();
                }
                else if (serverReads)
                {
                    phase.udpReadRemotes = udpSession.Remotes;
                }
                else
                {
                    writeRemotes = udpSession.Remotes;
                }
            }

            // Zero for TCP, so the send-buffer floor below is never applied to TCP.
            int datagramSize = !tcpProtocol ? UdpIperfStream.ResolveDatagramSize(bufSizeFromClient, bufSize) : 0;
            if (udpSession is not null && serverWrites && datagramSize > 0)
                UdpIperfStream.ApplySendBufferFloor(udpSession.Socket, datagramSize, _logger);

            _logger.LogInformation(
                "TEST_RUNNING — {Remote}: proto={Proto}, reads={Reads}, writes={Writes}, reverse={Reverse}, bidi={Bidi}, {Duration}s, omit={Omit}s, negotiatedBandwidth={BandwidthBps}bps",
                remoteEp,
                tcpProtocol ? "TCP" : "UDP",
                tcpProtocol ? phase.readConns.Count : phase.udpReadRemotes.Count,
                tcpProtocol ? phase.writeConns.Count : writeRemotes.Count,
                reverse,
                bidirectional,
                clientDuration,
                omitSeconds,
                negotiatedBandwidth);

            phase.allIntervals = new List<IPerfIntervalResult>();
            // The stopwatch starts only after every stream is in place. Intervals, the omit window
            // and the data window are all measured from here, so the omitted span and the data
            // window begin at the same instant.
            phase.sw = Stopwatch.StartNew();
            DataPhaseStarted?.Invoke(this, EventArgs.Empty);
            phase.omit = new IPerfOmitWindow(phase.sw, omitSeconds);
            phase.uploadBytes = 0;
            phase.downloadBytes = 0;
            phase.intervalUploadBytes = 0;
            phase.intervalDownloadBytes = 0;
            phase.omittedUploadBytes = 0;
            phase.omittedDownloadBytes = 0;
            phase.omitIntervalUploadBytes = 0;
            phase.omitIntervalDownloadBytes = 0;
            phase.lastIntervalMs = 0;
            // An omitted interval is open from the start only when the client asked to omit at
            // least one second.
            phase.omittedIntervalOpen = phase.omit.Seconds > 0;
            // Worked case: 10 s plus 2 s omitted plus 2 s grace gives a 14000 ms window for
            // sending and for the polling loop.
            long dataWindowMs = (clientSendSeconds + DataPhaseGraceSeconds) * 1000L;

            using CancellationTokenSource dataPhaseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Cancelled when the data window closes, which stops the send loops. The UDP receive
            // task uses its own upload token, so it keeps counting past the window until
            // EndUploadPhaseAsync cancels it.
            phase.dataPhaseCts = dataPhaseCts;

            // Built over the sockets this side writes on. When one is returned, Anchor is called
            // before any send starts, so the first interval's delta counts only retransmits during
            // the test.
            TcpRetransmitCollector? retransmitCollector = TcpRetransmitCollector.CreateAndDisclose(
                _retransmitReader,
                tcpProtocol ? IPerfProtocol.Tcp : IPerfProtocol.Udp,
                phase.writeConns.Select(c => c.Client).ToList(),
                message => Notice?.Invoke(this, message));
            retransmitCollector?.Anchor();

            Task? tcpSendTask = null;
            List<Task<UdpIperfStream.UdpSendStats>> udpSendTasks = new();
            if (serverWrites)
            {
                if (!tcpProtocol && writeRemotes.Count > 0)
                {
                    UdpClient sessionSocket = udpSession!.Socket;
                    foreach (IPEndPoint remote in writeRemotes)
                    {
                        // One send loop per download remote, all sharing the session socket. Each
                        // counts into the regular or the omitted download counters through the two
                        // callbacks and the omit window.
                        udpSendTasks.Add(UdpIperfStream.StartSendLoop(
                            sessionSocket, datagramSize, negotiatedBandwidth, dataWindowMs, phase.sw,
                            udpCounters64Bit, phase.RecordDownload, dataPhaseCts.Token, _logger,
                            remote, phase.omit, phase.RecordOmittedDownload));
                    }
                }
                else if (phase.writeConns.Count > 0)
                {
                    // One patterned buffer is shared by every stream's writes.
                    byte[] sendBuf = CreateDataBuffer(bufSize);
                    List<TcpClient> writeConns = phase.writeConns;
                    // The pacer runs the write streams against the shared stopwatch until the data
                    // window ends, at the negotiated rate and with burstBlocks writes per step.
                    // Write errors are only logged at debug level; cancellation comes from the
                    // data-phase token.
                    tcpSendTask = TcpSendPacer.RunStreamsAsync(
                        writeConns.Count,
                        sendBuf.Length,
                        phase.sw,
                        TimeSpan.FromMilliseconds(dataWindowMs),
                        negotiatedBandwidth,
                        burstBlocks,
                        (stream, token) => writeConns[stream].GetStream().WriteAsync(sendBuf.AsMemory(), token),
                        phase.CountDownload,
                        ex => _logger.LogDebug("Server write error: {Error}", ex.Message),
                        dataPhaseCts.Token);
                }
            }

            using CancellationTokenSource uploadPhaseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            phase.uploadPhaseCts = uploadPhaseCts;

            phase.udpRecvTask = null;
            if (!tcpProtocol && phase.udpReadRemotes.Count > 0)
            {
                UdpClient sessionSocket = udpSession!.Socket;
                IReadOnlyList<IPEndPoint> readRemotes = phase.udpReadRemotes;
                // Runs on the thread pool and splits incoming datagrams by remote. It stops only
                // when the upload token is cancelled, and returns per-stream receive stats that
                // EndUploadPhaseAsync collects.
                phase.udpRecvTask = Task.Run(() => UdpIperfStream.RecvDemuxLoopAsync(
                    sessionSocket, readRemotes, udpCounters64Bit, phase.RecordUpload,
                    uploadPhaseCts.Token, _logger, phase.omit, phase.RecordOmittedUpload));
            }

            // Shared by the polling loop's reads and by DrainHeldUploadAsync; its size sets the
            // largest single read.
            phase.buf = new byte[bufSize];
            bool readingUpload = phase.readConns.Count > 0;
            TimeSpan? dataWindowClosedAt = null;
            bool testEndSeen = false;
            bool testEndBeforeWindowClosed = false;

            // Each pass checks the data window, polls the control channel for one byte, reads
            // whatever each upload stream already holds, emits any interval that is due, and
            // sleeps 1 ms when nothing was read, so an idle test does not spin.
            while (!ct.IsCancellationRequested)
            {
                if (!dataWindowClosedAt.HasValue && phase.sw.ElapsedMilliseconds >= dataWindowMs)
                {
                    // If the server only sends, the loop ends as the window closes, and TEST_END
                    // is awaited later in the exchange. If it reads, the upload is read on under
                    // the results deadline until TEST_END arrives or that deadline expires.
                    dataWindowClosedAt = phase.CloseDataWindow();
                    if (!readingUpload)
                        break;
                    resultsDeadline = phase.CreateResultsDeadline();
                    _logger.LogDebug("{Remote}: data window closed; reading the upload until TEST_END", remoteEp);
                }

                if (resultsDeadline is not null && resultsDeadline.Token.IsCancellationRequested)
                    break;

                // DataAvailable is checked first so the loop never blocks on the control channel;
                // ReadByte then takes exactly one state byte.
                if (ctrlStream.DataAvailable)
                {
                    int state = ctrlStream.ReadByte();
                    _logger.LogDebug("Control state from client: {State}", state);
                    // Both values end the data phase. If the window was still open, it is closed
                    // at this moment, so the counted duration stops at the client's end rather
                    // than at the deadline.
                    if (state == 4 || state == 12)
                    {
                        testEndSeen = true;
                        if (!dataWindowClosedAt.HasValue)
                        {
                            dataWindowClosedAt = phase.CloseDataWindow();
                            testEndBeforeWindowClosed = true;
                        }
                        if (phase.readConns.Count > 0)
                            await phase.DrainHeldUploadAsync().ConfigureAwait(false);
                        break;
                    }
                    // Bytes other than the end values are read and discarded; they are logged only
                    // once the window has closed.
                    if (dataWindowClosedAt.HasValue)
                    {
                        _logger.LogWarning(
                            "[IPERF-EOT] {Remote}: stray state byte 0x{Byte:X2} before TEST_END — skipped",
                            remoteEp, state);
                    }
                }

                bool readAny = false;
                // At most one read per stream per pass, and only from streams with data waiting. A
                // read that throws ends the pass for the remaining streams, but the stream stays
                // in the list and is tried again next pass.
                foreach (TcpClient readConn in phase.readConns)
                {
                    NetworkStream readStream = readConn.GetStream();
                    if (!readStream.DataAvailable)
                        continue;
                    try
                    {
                        int read = await readStream.ReadAsync(phase.buf, ct).ConfigureAwait(false);
                        if (read > 0)
                        {
                            phase.CountUpload(read);
                            readAny = true;
                        }
                    }
                    catch
                    {
                        break;
                    }
                }

                // The closing omitted report takes priority and is dated at the omit window's end
                // rather than now, so the first counted interval starts exactly where omitting
                // stopped.
                if (phase.omittedIntervalOpen && !phase.omit.IsOmitting)
                {
                    IPerfIntervalResult omittedInterval = phase.TakeOmittedInterval(
                        phase.omit.EndsAtMilliseconds, retransmitCollector?.TakeIntervalDelta());
                    phase.omittedIntervalOpen = false;
                    phase.allIntervals.Add(omittedInterval);
                    IntervalReported?.Invoke(this, omittedInterval);
                    _logger.LogDebug("{Remote}: the client's {Omit} omitted second(s) are over; counting from here", remoteEp, phase.omit.Seconds);
                }
                else if (phase.sw.ElapsedMilliseconds - phase.lastIntervalMs >= 1000)
                {
                    // A report is due once 1000 ms have passed since the last one. While the omit
                    // window is still open, the due report comes from the omitted counters and is
                    // marked omitted; otherwise the interval counters are swapped to zero
                    // atomically, so bytes added by background tasks during the swap fall into the
                    // next interval.
                    long nowMs = phase.sw.ElapsedMilliseconds;
                    IPerfIntervalResult interval = !phase.omittedIntervalOpen
                        ? new IPerfIntervalResult
                        {
                            StreamId = 0,
                            Timestamp = DateTimeOffset.UtcNow,
                            DurationSeconds = (nowMs - phase.lastIntervalMs) / 1000d,
                            UploadBytes = Interlocked.Exchange(ref phase.intervalUploadBytes, 0L),
                            DownloadBytes = Interlocked.Exchange(ref phase.intervalDownloadBytes, 0L),
                            Retransmits = retransmitCollector?.TakeIntervalDelta(),
                        }
                        : phase.TakeOmittedInterval(nowMs, retransmitCollector?.TakeIntervalDelta());
                    phase.lastIntervalMs = nowMs;
                    phase.allIntervals.Add(interval);
                    IntervalReported?.Invoke(this, interval);
                }

                // Sleeps only when no stream yielded data; ct cancellation here throws and leaves
                // the method through the cleanup.
                if (!readAny)
                    await Task.Delay(1, ct).ConfigureAwait(false);
            }

            // When the loop ended with the window still open, for example by ct, the window is
            // closed now and this time is used as the data duration.
            phase.dataPhaseDuration = dataWindowClosedAt ?? phase.CloseDataWindow();
            // Logged when TEST_END came only after the window had closed, with how late it was.
            if (testEndSeen && !testEndBeforeWindowClosed && dataWindowClosedAt.HasValue)
            {
                _logger.LogInformation(
                    "[IPERF-EOT] {Remote}: TEST_END read {Late:F1} s after the data window closed; the upload was counted until it",
                    remoteEp, (phase.sw.Elapsed - phase.dataPhaseDuration).TotalSeconds);
            }
            // Taken after the loop, so retransmits since the last report go into the final
            // interval.
            phase.finalRetransmitDelta = retransmitCollector?.TakeIntervalDelta();

            if (tcpSendTask is not null)
            {
                try
                {
                    // Cancellation is expected here, because closing the window cancelled the send
                    // token.
                    await tcpSendTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Server write task error: {Error}", ex.Message);
                    // A send failure is reported only when no download byte was counted; a failure
                    // after data moved is only logged.
                    if (Volatile.Read(ref phase.downloadBytes) == 0L)
                        ClientError?.Invoke(this, remoteEp + ": the send (download) task failed before any data moved: " + ex.Message);
                }
                // iperf3 closes its data sockets at TEST_END. An iperf3 client reads whole blocks
                // once it has sent TEST_END, so without the end of stream it waits for the rest of
                // a block that never comes and misses EXCHANGE_RESULTS.
                foreach (TcpClient writeConn in phase.writeConns)
                {
                    // Half-closing each write socket gives the client end of stream while the
                    // sockets stay open to drain.
                    try { writeConn.Client.Shutdown(SocketShutdown.Send); }
                    catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
                }
            }

            List<UdpIperfStream.UdpSendStats> udpSendStats = new(udpSendTasks.Count);
            foreach (Task<UdpIperfStream.UdpSendStats> sendTask in udpSendTasks)
            {
                try
                {
                    // A failed or cancelled send loop contributes empty stats, so the list keeps
                    // one entry per send task, in the same order.
                    udpSendStats.Add(await sendTask.ConfigureAwait(false));
                }
                catch (OperationCanceledException)
                {
                    udpSendStats.Add(new UdpIperfStream.UdpSendStats());
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Server write task error: {Error}", ex.Message);
                    udpSendStats.Add(new UdpIperfStream.UdpSendStats());
                }
            }

            // A UDP upload is still being counted by its receive task until TEST_END.
            phase.countingOutlivesTheDataLoop = phase.udpRecvTask is not null;
            phase.omittedLastInterval = null;
            phase.finalInterval = null;
            phase.finalIntervalPublished = false;
            // Without a UDP receive task the counts are final now and the last intervals are
            // sealed and published at once. With one, sealing waits for EndUploadPhaseAsync, after
            // the receive task has stopped counting.
            if (!phase.countingOutlivesTheDataLoop)
            {
                phase.SealFinalIntervals();
                phase.PublishFinalIntervals();
            }
            phase.udpRecvStatsList = Array.Empty<UdpIperfStream.UdpRecvStats>();
            phase.uploadPhaseEnded = false;

            IPerfDirection direction = bidirectional
                ? IPerfDirection.Bidirectional
                : reverse ? IPerfDirection.Download : IPerfDirection.Upload;

            // Send-only tests and loops that ended without creating one get their results deadline
            // now.
            resultsDeadline ??= phase.CreateResultsDeadline();
            ControlStageDeadline exchangeDeadline = resultsDeadline;
            string exchangeStage = "begin";
            string? clientResultsJson = null;
            try
            {
                // If the end byte was not read in the loop, it is awaited here under the results
                // deadline; every other byte is logged and skipped.
                if (!testEndSeen)
                {
                    exchangeStage = "await-TEST_END";
                    while (true)
                    {
                        byte state = await IPerfControlChannel.ReadStateByteAsync(
                            ctrlStream, exchangeDeadline, "TEST_END").ConfigureAwait(false);
                        if (state == 4 || state == 12)
                            break;
                        _logger.LogWarning(
                            "[IPERF-EOT] {Remote}: stray state byte 0x{Byte:X2} before TEST_END — skipped",
                            remoteEp, state);
                    }
                    _logger.LogInformation("[IPERF-EOT] {Remote}: drained late TEST_END", remoteEp);
                }

                // Stops and collects the UDP receive task before EXCHANGE_RESULTS, so the server
                // results below use final receive stats.
                await phase.EndUploadPhaseAsync().ConfigureAwait(false);

                exchangeStage = "send-EXCHANGE_RESULTS";
                ctrlStream.WriteByte(13);
                await ctrlStream.FlushAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("[IPERF-EOT] {Remote}: sent EXCHANGE_RESULTS (13)", remoteEp);

                exchangeStage = "read-client-results-length";
                byte[] resultsLenBuf = new byte[4];
                await IPerfControlChannel.ReadExactAsync(
                    ctrlStream, resultsLenBuf, exchangeDeadline, "client results length").ConfigureAwait(false);
                // Same big-endian decode as the parameter length. Only 1 to 999999 bytes are read;
                // zero means the client sent no body.
                int resultsLen = (resultsLenBuf[0] << 24) | (resultsLenBuf[1] << 16) | (resultsLenBuf[2] << 8) | resultsLenBuf[3];
                _logger.LogInformation("[IPERF-EOT] {Remote}: client results length = {Len} bytes", remoteEp, resultsLen);
                if (resultsLen > 0 && resultsLen < 1000000)
                {
                    exchangeStage = "read-client-results-body";
                    byte[] resultsBody = new byte[resultsLen];
                    await IPerfControlChannel.ReadExactAsync(
                        ctrlStream, resultsBody, exchangeDeadline, "client results body").ConfigureAwait(false);
                    clientResultsJson = Encoding.UTF8.GetString(resultsBody);
                    _logger.LogInformation("[IPERF-EOT] {Remote}: received client results: {Json}", remoteEp, clientResultsJson);
                }
                else if (resultsLen != 0)
                {
                    // The raw four bytes are logged as hex to help diagnose a length out of range.
                    _logger.LogWarning(
                        "[IPERF-EOT] {Remote}: implausible client results length {Len}, rawHex={Hex}",
                        remoteEp, resultsLen, Convert.ToHexString(resultsLenBuf));
                }

                string serverResults;
                if (!tcpProtocol)
                {
                    // UDP results are built from one entry per receive stream and one per send
                    // stream.
                    List<IPerfResultsEnvelope.UdpStreamContribution> received = phase.udpRecvStatsList
                        .Select(IPerfResultsEnvelope.UdpStreamContribution.FromRecv).ToList();
                    List<IPerfResultsEnvelope.UdpStreamContribution> sent = udpSendStats
                        .Select(IPerfResultsEnvelope.UdpStreamContribution.FromSend).ToList();
                    serverResults = IPerfResultsEnvelope.Build(received, sent, phase.CountedDuration().TotalSeconds);
                }
                else
                {
                    // TCP results use totals that already leave out omitted bytes, and at least
                    // one stream.
                    serverResults = IPerfResultsEnvelope.Build(
                        Math.Max(1, parallelStreams),
                        phase.CountedUploadBytes(),
                        phase.CountedDownloadBytes(),
                        direction,
                        phase.CountedDuration().TotalSeconds);
                }

                byte[] resultsBytes = Encoding.UTF8.GetBytes(serverResults);
                byte[] resultsLenPrefix = new byte[4];
                // Big-endian length prefix. A 300-byte JSON is sent as 00 00 01 2C ahead of the
                // body.
                resultsLenPrefix[0] = (byte)(resultsBytes.Length >> 24);
                resultsLenPrefix[1] = (byte)(resultsBytes.Length >> 16);
                resultsLenPrefix[2] = (byte)(resultsBytes.Length >> 8);
                resultsLenPrefix[3] = (byte)resultsBytes.Length;
                await ctrlStream.WriteAsync(resultsLenPrefix.AsMemory(), ct).ConfigureAwait(false);
                await ctrlStream.WriteAsync(resultsBytes.AsMemory(), ct).ConfigureAwait(false);
                await ctrlStream.FlushAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("[IPERF-EOT] {Remote}: sent server results JSON ({Len} bytes)", remoteEp, resultsBytes.Length);

                exchangeStage = "send-DISPLAY_RESULTS";
                ctrlStream.WriteByte(14);
                await ctrlStream.FlushAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("[IPERF-EOT] {Remote}: sent DISPLAY_RESULTS (14)", remoteEp);

                // Read until IPERF_DONE (16), logging every stray byte, so no unread data is left
                // in the socket when it closes.
                exchangeStage = "wait-for-IPERF_DONE";
                // A missing IPERF_DONE, whether by timeout or by the client closing, is logged but
                // still counts as the exchange finishing.
                bool gotDone = false;
                try
                {
                    while (!gotDone)
                    {
                        byte state = await IPerfControlChannel.ReadStateByteAsync(
                            ctrlStream, exchangeDeadline, "IPERF_DONE").ConfigureAwait(false);
                        _logger.LogInformation(
                            "[IPERF-EOT] {Remote}: received final state byte 0x{State:X2} ({StateInt})",
                            remoteEp, state, state);
                        if (state == 16)
                            gotDone = true;
                    }
                }
                catch (IPerfControlTimeoutException timeout)
                {
                    _logger.LogWarning(
                        "[IPERF-EOT] {Remote}: client never sent IPERF_DONE ({Detail}) — may indicate protocol divergence (issue #38)",
                        remoteEp, timeout.Message);
                }
                catch (EndOfStreamException)
                {
                    _logger.LogWarning(
                        "[IPERF-EOT] {Remote}: client closed the control connection without IPERF_DONE — may indicate protocol divergence (issue #38)",
                        remoteEp);
                }
                _logger.LogInformation("[IPERF-EOT] {Remote}: exchange complete (gotDone={Done})", remoteEp, gotDone);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogDebug("[IPERF-EOT] {Remote}: exchange cancelled at stage '{Stage}' (expected during shutdown)", remoteEp, exchangeStage);
            }
            catch (Exception ex)
            {
                // The exchange failing here does not stop the test: the summary below is still
                // built and TestCompleted still fires.
                _logger.LogWarning(ex, "[IPERF-EOT] {Remote}: end-of-test exchange FAILED at stage '{Stage}': {ExType}: {Message}",
                    remoteEp, exchangeStage, ex.GetType().Name, ex.Message);
                ClientError?.Invoke(this, $"{remoteEp}: end-of-test exchange failed at stage '{exchangeStage}': {ex.GetType().Name}: {ex.Message}");
            }

            // A no-op when the exchange already ended the upload phase; otherwise, as after an
            // early failure, it stops the receive task and seals the last intervals. Publishing is
            // guarded the same way.
            await phase.EndUploadPhaseAsync().ConfigureAwait(false);
            phase.PublishFinalIntervals();

            IPerfUdpDirectionStats? downloadUdp = null;
            // The UDP download's loss and jitter are known only to the client, so they come from
            // its results JSON, picking the stream group that matches this side's sends.
            if (!tcpProtocol && serverWrites && clientResultsJson is not null)
            {
                IReadOnlyList<IPerfResultsEnvelope.PeerStreamEntry>? peerStreams =
                    IPerfResultsEnvelope.TryParsePeerStreams(clientResultsJson);
                if (peerStreams is not null)
                {
                    downloadUdp = IPerfResultsEnvelope.TryAdoptGroup(
                        peerStreams,
                        IPerfResultsEnvelope.DownloadGroupFirstCreationIndex(direction, parallelStreams),
                        Math.Max(1, parallelStreams));
                }
            }

            // Once the omitted span has ended, omitted intervals are dropped from the summary and
            // the counted bytes and duration leave that span out.
            bool omitExcluded = phase.OmitExcluded();
            IPerfSummary summary = new IPerfSummary
            {
                Protocol = tcpProtocol ? IPerfProtocol.Tcp : IPerfProtocol.Udp,
                Direction = direction,
                DurationSeconds = phase.CountedDuration().TotalSeconds,
                UploadBytes = phase.CountedUploadBytes(),
                DownloadBytes = phase.CountedDownloadBytes(),
                Intervals = omitExcluded
                    ? phase.allIntervals.Where(i => !i.Omitted).ToList()
                    : phase.allIntervals,
                UploadUdp = IPerfUdpDirectionStats.FromRecvStats(phase.udpRecvStatsList),
                DownloadUdp = downloadUdp,
            };

            if (omitExcluded)
            {
                _logger.LogInformation(
                    "{Remote}: the client's first {Omit} s were omitted, as it asked: {UpOmitted} upload and {DnOmitted} download byte(s) left out",
                    remoteEp,
                    phase.omit.Seconds,
                    Volatile.Read(ref phase.omittedUploadBytes),
                    Volatile.Read(ref phase.omittedDownloadBytes));
            }
            // Megabyte figures use integer division, so values under 1 MiB log as 0.
            _logger.LogInformation(
                "Test complete for {Remote}: {Avg:F1} Mbps, {Total} MB ({UpMB} MB up, {DnMB} MB dn) in {Duration:F1}s",
                remoteEp,
                summary.AverageBitsPerSecond / 1e6,
                summary.TotalBytes / 1024 / 1024,
                summary.UploadBytes / 1024 / 1024,
                summary.DownloadBytes / 1024 / 1024,
                summary.DurationSeconds);
            TestCompleted?.Invoke(this, summary);
        }
        finally
        {
            // Runs on every exit from the data phase, including throws.
            resultsDeadline?.Dispose();
            foreach (TcpClient dataConn in dataConns)
            {
                try { dataConn.Dispose(); } catch { }
            }
            try { udpSession?.Dispose(); } catch { }
            // Non-null only when the UDP session never took over the socket, for example when the
            // handshake timed out.
            try { udpSocket?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Only a numeric TOS from 1 to 255 yields a DSCP; missing, non-numeric, zero or out-of-range
    /// values give 0, meaning leave the socket unmarked.
    /// </summary>
    internal static int ParseNegotiatedDscp(JsonElement root)
    {
        if (root.TryGetProperty("TOS", out var tos)
            && tos.ValueKind == JsonValueKind.Number
            && tos.TryGetInt32(out int tosValue)
            && tosValue > 0
            && tosValue <= 255)
        {
            return IPerfSocketOptions.DscpFromTosWireValue(tosValue);
        }
        return 0;
    }

    /// <summary>
    /// Null when the key is missing, is not a number, or is not a whole number that fits in a long,
    /// for example 1.5 or a string.
    /// </summary>
    internal static long? ReadWholeNumber(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long number))
        {
            return null;
        }
        return number;
    }

    /// <summary>
    /// Repeating bytes 0 to 255: a 300-byte buffer holds 0..255, then 0..43.
    /// </summary>
    private static byte[] CreateDataBuffer(int size)
    {
        byte[] buffer = new byte[size];
        for (int i = 0; i < size; i++)
            buffer[i] = (byte)(i % 256);
        return buffer;
    }

    /// <summary>
    /// Used to decide whether draining should continue. A socket that throws is treated as holding
    /// nothing, so a closed connection cannot keep the drain alive.
    /// </summary>
    private static bool HasBufferedBytes(TcpClient dc)
    {
        try
        {
            return dc.Client.Available > 0;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>The counters and state of one test's data phase.</summary>
    private sealed partial class DataPhase
    {
        public readonly IPerfServer server;
        public readonly string remoteEp;
        public readonly int clientSendSeconds;
        public readonly bool udpCounters64Bit;
        public readonly CancellationToken ct;

        /// <summary>
        /// Totals include omitted bytes. The interval counters are swapped to zero at each regular
        /// report, omittedUploadBytes is subtracted from the totals once omitting is excluded, and
        /// omitIntervalUploadBytes feeds only the omitted reports. The download fields mirror
        /// these.
        /// </summary>
        public long uploadBytes;
        public long intervalUploadBytes;
        public long omittedUploadBytes;
        public long omitIntervalUploadBytes;
        public long downloadBytes;
        public long intervalDownloadBytes;
        public long omittedDownloadBytes;
        public long omitIntervalDownloadBytes;
        /// <summary>
        /// Anchored to the shared stopwatch and assigned just after it starts; CountUpload and
        /// CountDownload read it on every call.
        /// </summary>
        public IPerfOmitWindow omit;
        public List<TcpClient> writeConns = new();
        /// <summary>
        /// The null-forgiving defaults stand until the serving method assigns these just before the
        /// tasks that use them start.
        /// </summary>
        public CancellationTokenSource uploadPhaseCts = null!;
        public long lastIntervalMs;
        public List<TcpClient> readConns = new();
        public byte[] buf = Array.Empty<byte>();
        public CancellationTokenSource dataPhaseCts = null!;
        public Stopwatch sw = null!;
        public bool omittedIntervalOpen;
        public IPerfIntervalResult? omittedLastInterval;
        public IPerfIntervalResult? finalInterval;
        public int? finalRetransmitDelta;
        public bool finalIntervalPublished;
        public List<IPerfIntervalResult> allIntervals = new();
        public bool uploadPhaseEnded;
        public Task<IReadOnlyList<UdpIperfStream.UdpRecvStats>>? udpRecvTask;
        public IReadOnlyList<UdpIperfStream.UdpRecvStats> udpRecvStatsList = Array.Empty<UdpIperfStream.UdpRecvStats>();
        public IReadOnlyList<IPEndPoint> udpReadRemotes = Array.Empty<IPEndPoint>();
        /// <summary>
        /// Set when a UDP receive task keeps counting after the polling loop ends, moving the
        /// sealing of final intervals into EndUploadPhaseAsync.
        /// </summary>
        public bool countingOutlivesTheDataLoop;
        public TimeSpan dataPhaseDuration;

        public DataPhase(IPerfServer server, string remoteEp, int clientSendSeconds, bool udpCounters64Bit, CancellationToken ct)
        {
            this.server = server;
            this.remoteEp = remoteEp;
            this.clientSendSeconds = clientSendSeconds;
            this.udpCounters64Bit = udpCounters64Bit;
            this.ct = ct;
        }

        /// <summary>
        /// The length of the results deadline is derived from the client's send seconds.
        /// </summary>
        public ControlStageDeadline CreateResultsDeadline()
            => new("results-exchange", IPerfControlChannel.ResultsExchangeDeadline(clientSendSeconds), ct);

        /// <summary>
        /// Called from background tasks as well as the polling loop, hence the Interlocked adds.
        /// </summary>
        public void RecordUpload(long bytes)
        {
            Interlocked.Add(ref uploadBytes, bytes);
            Interlocked.Add(ref intervalUploadBytes, bytes);
        }

        /// <summary>
        /// Adds to the total and to both omitted counters, but never to the regular interval
        /// counter, so regular intervals never show omitted bytes.
        /// </summary>
        public void RecordOmittedUpload(long bytes)
        {
            Interlocked.Add(ref uploadBytes, bytes);
            Interlocked.Add(ref omittedUploadBytes, bytes);
            Interlocked.Add(ref omitIntervalUploadBytes, bytes);
        }

        public void RecordDownload(long bytes)
        {
            Interlocked.Add(ref downloadBytes, bytes);
            Interlocked.Add(ref intervalDownloadBytes, bytes);
        }

        public void RecordOmittedDownload(long bytes)
        {
            Interlocked.Add(ref downloadBytes, bytes);
            Interlocked.Add(ref omittedDownloadBytes, bytes);
            Interlocked.Add(ref omitIntervalDownloadBytes, bytes);
        }

        /// <summary>
        /// Chooses by the omit window's state at the moment of the call, so a read that lands just
        /// after the window ends counts normally.
        /// </summary>
        public void CountUpload(long bytes)
        {
            if (omit.IsOmitting)
            {
                RecordOmittedUpload(bytes);
                return;
            }
            RecordUpload(bytes);
        }

        public void CountDownload(long bytes)
        {
            if (omit.IsOmitting)
            {
                RecordOmittedDownload(bytes);
                return;
            }
            RecordDownload(bytes);
        }

        // The omitted span's report, same read the general interval does.
        public IPerfIntervalResult TakeOmittedInterval(long endMs, int? retransmitDelta)
        {
            // Duration has a 1 ms floor, so a report closed at its start still has a positive
            // length. Worked case: lastIntervalMs 0 and endMs 2000 give 2.0 s. The next regular
            // interval is measured from endMs.
            var interval = new IPerfIntervalResult
            {
                StreamId = 0,
                Timestamp = DateTimeOffset.UtcNow,
                DurationSeconds = Math.Max((endMs - lastIntervalMs) / 1000d, 0.001),
                UploadBytes = Interlocked.Exchange(ref omitIntervalUploadBytes, 0L),
                DownloadBytes = Interlocked.Exchange(ref omitIntervalDownloadBytes, 0L),
                Retransmits = retransmitDelta,
                Omitted = true,
            };
            lastIntervalMs = endMs;
            return interval;
        }

        // Counts the upload the client wrote before its TEST_END and that is still held in the
        // receive buffers.
        public async Task DrainHeldUploadAsync()
        {
            long drained = 0;
            Stopwatch budget = Stopwatch.StartNew();
            // Bounded by a time budget. Each pass reads, on every upload connection, up to the
            // bytes reported available at the start of the pass; draining stops once a pass reads
            // nothing and no connection still holds bytes, or on cancellation.
            while (budget.Elapsed < UdpIperfStream.BufferedDrainBudget)
            {
                long readThisPass = 0;
                foreach (TcpClient readConn in readConns)
                {
                    int held;
                    try
                    {
                        // A connection that throws here is skipped for this pass, not removed.
                        held = readConn.Client.Available;
                    }
                    catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                    {
                        continue;
                    }

                    NetworkStream readStream = readConn.GetStream();
                    while (held > 0)
                    {
                        int read;
                        try
                        {
                            // Reads no more than what was reported held, so a read that would
                            // otherwise wait for new data does not hold the drain open.
                            read = await readStream.ReadAsync(buf.AsMemory(0, Math.Min(buf.Length, held)), ct).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
                        {
                            server._logger.LogDebug("{Remote}: reading the upload held at TEST_END stopped: {Error}", remoteEp, ex.Message);
                            break;
                        }
                        if (read <= 0)
                            break;
                        CountUpload(read);
                        readThisPass += read;
                        held -= read;
                    }
                }

                drained += readThisPass;
                if (readThisPass <= 0)
                {
                    try
                    {
                        await Task.Delay(1, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    if (!readConns.Any(HasBufferedBytes))
                        break;
                }
            }

            if (drained > 0)
            {
                server._logger.LogInformation(
                    "[IPERF-EOT] {Remote}: counted {Bytes} upload byte(s) the client wrote before its TEST_END, read after that byte",
                    remoteEp, drained);
            }
        }

        /// <summary>
        /// Cancels the send token and returns the stopwatch time; callers record this as the end of
        /// the data window.
        /// </summary>
        public TimeSpan CloseDataWindow()
        {
            dataPhaseCts.Cancel();
            return sw.Elapsed;
        }

        /// <summary>
        /// Runs at most once. Appends and raises the omitted last interval before the final one,
        /// skipping either if it was never set.
        /// </summary>
        public void PublishFinalIntervals()
        {
            if (finalIntervalPublished)
                return;
            finalIntervalPublished = true;
            foreach (IPerfIntervalResult? interval in new[] { omittedLastInterval, finalInterval })
            {
                if (interval is not null)
                {
                    allIntervals.Add(interval);
                    server.IntervalReported?.Invoke(server, interval);
                }
            }
        }

        /// <summary>
        /// Runs at most once, so the second call after the exchange is harmless. It cancels the
        /// upload token, collects UDP receive stats, and seals the final intervals if that step was
        /// deferred.
        /// </summary>
        public async Task EndUploadPhaseAsync()
        {
            if (uploadPhaseEnded)
                return;
            uploadPhaseEnded = true;
            uploadPhaseCts.Cancel();

            if (udpRecvTask is not null)
            {
                try
                {
                    udpRecvStatsList = await udpRecvTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    server._logger.LogDebug("Server UDP recv task error: {Error}", ex.Message);
                    // A receive failure is reported only when no upload byte was counted.
                    if (Volatile.Read(ref uploadBytes) == 0L)
                        server.ClientError?.Invoke(server, remoteEp + ": the receive (upload) task failed before any data moved: " + ex.Message);
                }
                // When the receive task produced no stats, one empty entry per read remote keeps
                // the results covering every announced stream.
                if (udpRecvStatsList.Count == 0 && udpReadRemotes.Count > 0)
                {
                    udpRecvStatsList = udpReadRemotes
                        .Select(_ => new UdpIperfStream.UdpRecvStats())
                        .ToList();
                }
            }

            if (countingOutlivesTheDataLoop)
                SealFinalIntervals();
        }

        // True when the client asked for an omitted span and it has ended, so its bytes and time
        // are left out of the totals.
        public bool OmitExcluded() => omit.Seconds > 0 && !omittedIntervalOpen;

        /// <summary>
        /// Subtracts the omitted bytes only when they are excluded, matching the intervals kept in
        /// the summary.
        /// </summary>
        public long CountedUploadBytes()
            => Volatile.Read(ref uploadBytes) - (OmitExcluded() ? Volatile.Read(ref omittedUploadBytes) : 0L);

        public long CountedDownloadBytes()
            => Volatile.Read(ref downloadBytes) - (OmitExcluded() ? Volatile.Read(ref omittedDownloadBytes) : 0L);

        public TimeSpan CountedDuration()
        {
            if (!OmitExcluded())
                return dataPhaseDuration;
            // The omit window's span is taken off the data duration, with a 1 ms floor: 12.3 s
            // with 2 s omitted gives 10.3 s, and 1.5 s with 2 s omitted gives 1 ms.
            return TimeSpan.FromTicks(Math.Max((dataPhaseDuration - omit.Span).Ticks, TimeSpan.TicksPerMillisecond));
        }
    }
}
