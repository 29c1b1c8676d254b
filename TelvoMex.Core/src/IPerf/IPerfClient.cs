using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Dns;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// The iPerf3 client: runs one test against an iperf3 server (Debian's <c>iperf3 -s</c> or this
/// program's own <see cref="IPerfServer"/>) over iperf3's own protocol.
/// </summary>
/// <remarks>
/// <para>
/// The control channel carries the 37-byte cookie, then one-byte test states
/// (<see cref="IPerfControlChannel"/>): on PARAM_EXCHANGE the client sends its parameters as a
/// JSON blob behind a 4-byte big-endian length; on CREATE_STREAMS it opens the data streams —
/// TCP connections that each start with the cookie, or UDP sockets that each do the
/// CONNECT_MSG/CONNECT_REPLY handshake (<see cref="UdpIperfStream.ConnectAsync"/>). In a
/// bidirectional test the client's sending streams are created first, its receiving streams
/// after them, which is the order both iperf3 and <see cref="IPerfServer"/> split them by.
/// </para>
/// <para>
/// On TEST_RUNNING the data moves for the configured duration; the client then sends TEST_END,
/// waits for EXCHANGE_RESULTS, sends its per-stream results and reads the server's
/// (<see cref="IPerfResultsEnvelope"/>), and answers DISPLAY_RESULTS with IPERF_DONE. A refusal
/// (ACCESS_DENIED, SERVER_ERROR) surfaces as <see cref="IPerfPeerRefusedException"/>; a control
/// stage that goes silent past its deadline as <see cref="IPerfControlTimeoutException"/>.
/// </para>
/// </remarks>
public sealed class IPerfClient
{
    /// <summary>iperf3's cookie alphabet: lower-case letters and the digits 2 to 7.</summary>
    private const string CookieAlphabet = "abcdefghijklmnopqrstuvwxyz234567";

    /// <summary>The cookie's length on the wire: 36 characters and a terminating NUL.</summary>
    internal const int CookieSize = 37;

    /// <summary>iperf3's pacing timer, in microseconds, announced in the parameters.</summary>
    private const int PacingTimerMicroseconds = 1000;

    /// <summary>Longest results blob accepted from a server, matching what the server accepts from a client.</summary>
    private const int MaxResultsLength = 1_000_000;

    /// <summary>How long the senders may take to finish their last write once the window is over.</summary>
    private static readonly TimeSpan SenderStopGrace = TimeSpan.FromSeconds(2);

    private readonly ILogger<IPerfClient> _logger;
    private readonly ITcpRetransmitReader _retransmitReader;
    private readonly IDnsResolver _dns;

    /// <summary>
    /// One interval of the running test: the bytes sent (upload) and received (download) since
    /// the previous report, and the senders' TCP retransmits where the platform can read them.
    /// The intervals of a run add up exactly to its summary's byte counts.
    /// </summary>
    public event EventHandler<IPerfIntervalResult>? IntervalReported;

    public IPerfClient(ILogger<IPerfClient> logger, ITcpRetransmitReader retransmitReader, IDnsResolver dns)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retransmitReader = retransmitReader ?? throw new ArgumentNullException(nameof(retransmitReader));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
    }

    /// <summary>
    /// Binds <paramref name="socket"/> to the Source NIC address (any local port) before it
    /// connects. A bind the operating system refuses becomes
    /// <see cref="IPerfSourceAddressUnavailableException"/>.
    /// </summary>
    internal static void BindSource(Socket socket, IPAddress sourceAddress)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(sourceAddress);
        try
        {
            socket.Bind(new IPEndPoint(sourceAddress, 0));
        }
        catch (SocketException ex)
        {
            throw new IPerfSourceAddressUnavailableException(sourceAddress, ex);
        }
    }

    /// <summary>Draws a fresh 36-character cookie from iperf3's alphabet.</summary>
    internal static string CreateCookie()
    {
        Span<char> chars = stackalloc char[CookieSize - 1];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = CookieAlphabet[Random.Shared.Next(CookieAlphabet.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Runs one test and returns its summary. <paramref name="maxRunDuration"/>, when given,
    /// bounds the whole run: past it the run ends with
    /// <see cref="IPerfRunDeadlineExceededException"/>, while the caller's own cancellation
    /// still ends it with <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<IPerfSummary> RunAsync(IPerfConfig config, CancellationToken ct, TimeSpan? maxRunDuration = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (maxRunDuration is { } limit && limit <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maxRunDuration), limit, "The maximum run duration must be positive.");
        if (config.DurationSeconds < 1)
            throw new ArgumentOutOfRangeException(nameof(config), config.DurationSeconds,
                "The test duration must be at least one second; this client runs timed tests only.");
        if (string.IsNullOrWhiteSpace(config.Target))
            throw new ArgumentException("No target host was given.", nameof(config));

        using CancellationTokenSource runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (maxRunDuration is { } deadline)
            runCts.CancelAfter(deadline);
        try
        {
            return await RunCoreAsync(config, runCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (maxRunDuration is not null
                                   && runCts.IsCancellationRequested
                                   && !ct.IsCancellationRequested
                                   && ex is not IPerfPeerRefusedException)
        {
            _logger.LogWarning("iPerf run to {Target}:{Port} exceeded its {Deadline}s maximum: {Error}",
                config.Target, config.Port, maxRunDuration.Value.TotalSeconds, ex.Message);
            throw new IPerfRunDeadlineExceededException(maxRunDuration.Value);
        }
    }

    private async Task<IPerfSummary> RunCoreAsync(IPerfConfig config, CancellationToken ct)
    {
        bool udp = config.Protocol == IPerfProtocol.Udp;
        IPerfDirection direction = config.Direction;
        int streams = Math.Clamp(config.Streams, 1, IPerfParameterClamper.MaxStreams);
        int duration = config.DurationSeconds;
        long rate = IPerfBandwidthPolicy.ResolveClientRate(config.Protocol, config.BandwidthBitsPerSec);
        int blockSize = udp
            ? ResolveUdpDatagramSize(config.BufferSize)
            : Math.Clamp(config.BufferSize, IPerfParameterClamper.MinBufferSize, IPerfParameterClamper.MaxBufferSize);
        bool clientSends = direction is IPerfDirection.Upload or IPerfDirection.Bidirectional;
        bool clientReceives = direction is IPerfDirection.Download or IPerfDirection.Bidirectional;

        IPAddress? source = string.IsNullOrWhiteSpace(config.SourceAddress) ? null : IPAddress.Parse(config.SourceAddress);
        IPAddress host = await ResolveTargetAsync(config, source, ct).ConfigureAwait(false);
        string cookie = CreateCookie();
        byte[] cookieBytes = new byte[CookieSize];
        Encoding.ASCII.GetBytes(cookie, cookieBytes);

        _logger.LogInformation(
            "iPerf client: {Proto} {Direction} to {Host}:{Port}, {Duration}s, {Streams} stream(s), block {Block} B, rate {Rate} bps",
            udp ? "UDP" : "TCP", direction, host, config.Port, duration, streams, blockSize, rate);

        var run = new ClientRun(config, udp, streams);
        try
        {
            using ControlStageDeadline establishment = new(
                IPerfControlChannel.EstablishmentStage, IPerfControlChannel.EstablishmentTimeout, ct);

            TcpClient control = await ConnectTcpAsync(host, config.Port, source, null, establishment, "control connection")
                .ConfigureAwait(false);
            run.Control = control;
            control.NoDelay = true;
            NetworkStream ctrl = control.GetStream();
            await ctrl.WriteAsync(cookieBytes, ct).ConfigureAwait(false);
            await ctrl.FlushAsync(ct).ConfigureAwait(false);
            _logger.LogDebug("iPerf client: control connected from {Local}, cookie {Cookie}", control.Client.LocalEndPoint, cookie);

            // Establishment: PARAM_EXCHANGE, CREATE_STREAMS, TEST_START, then TEST_RUNNING.
            bool running = false;
            while (!running)
            {
                byte state = await IPerfControlChannel.ReadStateByteAsync(ctrl, establishment, "the server's next test state")
                    .ConfigureAwait(false);
                switch (state)
                {
                    case IPerfControlChannel.ParamExchange:
                        string parameters = BuildParametersJson(config, udp, streams, blockSize, rate);
                        _logger.LogDebug("iPerf client: sending parameters {Json}", parameters);
                        await WriteJsonAsync(ctrl, parameters, ct).ConfigureAwait(false);
                        break;
                    case IPerfControlChannel.CreateStreams:
                        if (clientSends)
                            await CreateStreamsAsync(run, host, source, cookieBytes, rate, blockSize, sender: true, establishment).ConfigureAwait(false);
                        if (clientReceives)
                            await CreateStreamsAsync(run, host, source, cookieBytes, rate, blockSize, sender: false, establishment).ConfigureAwait(false);
                        break;
                    case IPerfControlChannel.TestStart:
                        break;
                    case IPerfControlChannel.TestRunning:
                        running = true;
                        break;
                    case IPerfControlChannel.ServerTerminate:
                        throw new IOException("iperf-test:server-terminated: the iperf3 server ended the test before it started (SERVER_TERMINATE).");
                    default:
                        throw new IOException($"iperf-test:protocol: unexpected control state {state} from the server while the test was being set up.");
                }
            }

            return await RunDataPhaseAsync(run, ctrl, direction, duration, blockSize, rate, ct).ConfigureAwait(false);
        }
        finally
        {
            run.Dispose();
        }
    }

    /// <summary>The data phase and the end-of-test exchange, from TEST_RUNNING to IPERF_DONE.</summary>
    private async Task<IPerfSummary> RunDataPhaseAsync(
        ClientRun run, NetworkStream ctrl, IPerfDirection direction, int duration, int blockSize, long rate, CancellationToken ct)
    {
        IPerfConfig config = run.Config;
        bool udp = run.Udp;
        Stopwatch sw = Stopwatch.StartNew();
        TimeSpan window = TimeSpan.FromSeconds(duration);

        using CancellationTokenSource sendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using CancellationTokenSource receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using CancellationTokenSource intervalCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One budget from TEST_RUNNING to the end of the exchange: the test itself plus the same
        // room the server gives its results exchange.
        using ControlStageDeadline results = new(
            IPerfControlChannel.ResultsExchangeStage,
            window + IPerfControlChannel.ResultsExchangeDeadline(duration),
            ct);

        TcpRetransmitCollector? retransmits = TcpRetransmitCollector.CreateAndDisclose(
            _retransmitReader,
            config.Protocol,
            run.TcpSenders.Select(c => c.Client).ToList(),
            message => _logger.LogInformation("iPerf client: {Capability}", message));
        retransmits?.Anchor();

        // Senders.
        Task? tcpSendTask = null;
        List<Task<UdpIperfStream.UdpSendStats>> udpSendTasks = new();
        if (run.TcpSenders.Count > 0)
        {
            byte[] sendBuf = CreateDataBuffer(blockSize);
            List<TcpClient> senders = run.TcpSenders;
            long[] sentPerStream = run.TcpSentPerStream;
            tcpSendTask = TcpSendPacer.RunStreamsAsync(
                senders.Count, sendBuf.Length, sw, window, rate, 1,
                async (stream, token) =>
                {
                    await senders[stream].GetStream().WriteAsync(sendBuf.AsMemory(), token).ConfigureAwait(false);
                    Interlocked.Add(ref sentPerStream[stream], sendBuf.Length);
                },
                run.CountUpload,
                ex => _logger.LogDebug("iPerf client: write error: {Error}", ex.Message),
                sendCts.Token);
        }
        foreach (UdpClient sender in run.UdpSenders)
        {
            udpSendTasks.Add(UdpIperfStream.StartSendLoop(
                sender, blockSize, rate, duration * 1000L, sw, config.UdpCounters64Bit,
                run.CountUpload, sendCts.Token, _logger));
        }

        // Receivers.
        List<Task> tcpReceiveTasks = new();
        for (int i = 0; i < run.TcpReceivers.Count; i++)
        {
            int stream = i;
            TcpClient receiver = run.TcpReceivers[i];
            tcpReceiveTasks.Add(Task.Run(() => ReadStreamAsync(receiver, blockSize, stream, run, receiveCts.Token)));
        }
        List<Task<UdpIperfStream.UdpRecvStats>> udpReceiveTasks = new();
        foreach (UdpClient receiver in run.UdpReceivers)
        {
            udpReceiveTasks.Add(Task.Run(() => UdpIperfStream.RecvLoopAsync(
                receiver, config.UdpCounters64Bit, bytes => run.CountDownload(bytes), receiveCts.Token, _logger)));
        }

        Task intervalTask = Task.Run(() => ReportIntervalsAsync(run, sw, retransmits, intervalCts.Token));

        _logger.LogInformation(
            "iPerf client: TEST_RUNNING — {Senders} sending and {Receivers} receiving stream(s)",
            run.TcpSenders.Count + run.UdpSenders.Count, run.TcpReceivers.Count + run.UdpReceivers.Count);

        Task<byte> exchange = AwaitStateAsync(ctrl, results, IPerfControlChannel.ExchangeResults, "EXCHANGE_RESULTS");
        List<UdpIperfStream.UdpSendStats> udpSent = new();
        List<UdpIperfStream.UdpRecvStats> udpReceived = new();
        TimeSpan dataPhaseDuration;
        try
        {
            Task timer = Task.Delay(window, ct);
            Task first = await Task.WhenAny(exchange, timer).ConfigureAwait(false);
            bool serverEndedFirst = first == exchange;
            if (!serverEndedFirst)
                await timer.ConfigureAwait(false); // a cancellation surfaces here

            // The sending window is over. The senders stop by themselves at the window's end; a
            // write still in flight is let finish, so every byte the server reads was counted
            // here as written. Only senders that outstay the grace are cancelled.
            intervalCts.Cancel();
            Task allSenders = Task.WhenAll(udpSendTasks.Cast<Task>().Append(tcpSendTask ?? Task.CompletedTask));
            if (serverEndedFirst
                || await Task.WhenAny(allSenders, Task.Delay(SenderStopGrace, ct)).ConfigureAwait(false) != allSenders)
            {
                sendCts.Cancel();
            }
            if (tcpSendTask is not null)
                await ObserveAsync(tcpSendTask, "TCP send").ConfigureAwait(false);
            foreach (Task<UdpIperfStream.UdpSendStats> sendTask in udpSendTasks)
            {
                try { udpSent.Add(await sendTask.ConfigureAwait(false)); }
                catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    _logger.LogDebug("iPerf client: UDP send loop ended: {Error}", ex.Message);
                    udpSent.Add(new UdpIperfStream.UdpSendStats());
                }
            }
            await ObserveAsync(intervalTask, "interval reporting").ConfigureAwait(false);
            dataPhaseDuration = sw.Elapsed;
            // The measured window ends here. The receivers keep reading until EXCHANGE_RESULTS so
            // the server's last writes can finish, but what arrives from now on is outside the
            // test: counting it would credit bytes of a write the server cancelled at TEST_END
            // and never counted as sent.
            run.CloseCounting();

            if (serverEndedFirst)
            {
                _logger.LogInformation("iPerf client: the server ended the test before TEST_END was sent");
            }
            else
            {
                ctrl.WriteByte(IPerfControlChannel.TestEnd);
                await ctrl.FlushAsync(ct).ConfigureAwait(false);
                _logger.LogDebug("iPerf client: sent TEST_END after {Elapsed:F2}s", dataPhaseDuration.TotalSeconds);
            }

            await exchange.ConfigureAwait(false);
            _logger.LogDebug("iPerf client: received EXCHANGE_RESULTS");
        }
        finally
        {
            sendCts.Cancel();
            intervalCts.Cancel();
            receiveCts.Cancel();
            if (!exchange.IsCompleted)
            {
                // The pending control read ends with the run; its fault is the run's fault already.
                _ = exchange.ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
            }
            foreach (Task receiveTask in tcpReceiveTasks)
                await ObserveAsync(receiveTask, "TCP receive").ConfigureAwait(false);
            foreach (Task<UdpIperfStream.UdpRecvStats> receiveTask in udpReceiveTasks)
            {
                try { udpReceived.Add(await receiveTask.ConfigureAwait(false)); }
                catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    _logger.LogDebug("iPerf client: UDP receive loop ended: {Error}", ex.Message);
                    udpReceived.Add(new UdpIperfStream.UdpRecvStats());
                }
            }
            if (tcpSendTask is not null)
                await ObserveAsync(tcpSendTask, "TCP send").ConfigureAwait(false);
            await ObserveAsync(intervalTask, "interval reporting").ConfigureAwait(false);
        }

        // Every byte is counted now: the trailing interval takes what the counters still hold.
        IPerfIntervalResult? finalInterval = TcpRetransmitCollector.BuildFinalInterval(
            Interlocked.Exchange(ref run.IntervalUploadBytes, 0L),
            Interlocked.Exchange(ref run.IntervalDownloadBytes, 0L),
            Math.Max((dataPhaseDuration.TotalMilliseconds - run.LastIntervalMs) / 1000d, 0.001),
            retransmits?.TakeIntervalDelta());
        if (finalInterval is not null)
            PublishInterval(run, finalInterval);

        // EXCHANGE_RESULTS: ours first, then the server's.
        string clientResults = BuildClientResults(run, udpSent, udpReceived, dataPhaseDuration.TotalSeconds);
        _logger.LogDebug("iPerf client: sending results {Json}", clientResults);
        await WriteJsonAsync(ctrl, clientResults, ct).ConfigureAwait(false);

        byte[] lengthBuf = new byte[4];
        await IPerfControlChannel.ReadExactAsync(ctrl, lengthBuf, results, "server results length").ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32BigEndian(lengthBuf);
        string? serverResults = null;
        if (length > 0 && length < MaxResultsLength)
        {
            byte[] body = new byte[length];
            await IPerfControlChannel.ReadExactAsync(ctrl, body, results, "server results body").ConfigureAwait(false);
            serverResults = Encoding.UTF8.GetString(body);
            _logger.LogDebug("iPerf client: server results {Json}", serverResults);
        }
        else if (length != 0)
        {
            throw new IOException($"iperf-test:protocol: the server announced an implausible results length {length}.");
        }

        await AwaitStateAsync(ctrl, results, IPerfControlChannel.DisplayResults, "DISPLAY_RESULTS").ConfigureAwait(false);
        ctrl.WriteByte(IPerfControlChannel.IperfDone);
        await ctrl.FlushAsync(ct).ConfigureAwait(false);

        IPerfUdpDirectionStats? uploadUdp = null;
        if (udp && run.UdpSenders.Count > 0 && serverResults is not null
            && IPerfResultsEnvelope.TryParsePeerStreams(serverResults) is { } peerStreams)
        {
            // The server received the upload, so loss and jitter for it come from its results.
            uploadUdp = IPerfResultsEnvelope.TryAdoptGroup(peerStreams, 0, run.UdpSenders.Count);
        }
        IPerfUdpDirectionStats? downloadUdp = udp ? IPerfUdpDirectionStats.FromRecvStats(udpReceived) : null;

        IPerfSummary summary = new()
        {
            Protocol = config.Protocol,
            Direction = direction,
            DurationSeconds = dataPhaseDuration.TotalSeconds,
            UploadBytes = Volatile.Read(ref run.UploadBytes),
            DownloadBytes = Volatile.Read(ref run.DownloadBytes),
            Intervals = run.Intervals.ToList(),
            UploadUdp = uploadUdp,
            DownloadUdp = downloadUdp,
        };
        _logger.LogInformation(
            "iPerf client: test complete — {Avg:F1} Mbps, {Up} B up, {Down} B down in {Duration:F2}s",
            summary.AverageBitsPerSecond / 1e6, summary.UploadBytes, summary.DownloadBytes, summary.DurationSeconds);
        return summary;
    }

    /// <summary>
    /// The per-stream results the client hands over on EXCHANGE_RESULTS, in creation order: its
    /// sending streams (bytes sent; on UDP the packets sent) and then its receiving streams (bytes
    /// received; on UDP the highest sequence, loss and jitter).
    /// </summary>
    private static string BuildClientResults(
        ClientRun run,
        IReadOnlyList<UdpIperfStream.UdpSendStats> udpSent,
        IReadOnlyList<UdpIperfStream.UdpRecvStats> udpReceived,
        double elapsedSeconds)
    {
        List<IPerfResultsEnvelope.UdpStreamContribution> sent;
        List<IPerfResultsEnvelope.UdpStreamContribution> received;
        if (run.Udp)
        {
            sent = udpSent.Select(IPerfResultsEnvelope.UdpStreamContribution.FromSend).ToList();
            received = udpReceived.Select(IPerfResultsEnvelope.UdpStreamContribution.FromRecv).ToList();
        }
        else
        {
            sent = run.TcpSentPerStream
                .Select(bytes => new IPerfResultsEnvelope.UdpStreamContribution(bytes, 0, 0, 0)).ToList();
            received = run.TcpReceivedPerStream
                .Select(bytes => new IPerfResultsEnvelope.UdpStreamContribution(bytes, 0, 0, 0)).ToList();
        }
        return IPerfResultsEnvelope.Build(sent, received, elapsedSeconds);
    }

    /// <summary>
    /// iperf3's PARAM_EXCHANGE blob for this test. Keys iperf3 only sends when set (bandwidth,
    /// window, TOS, the 64-bit counter flag, reverse, bidirectional) are left out otherwise.
    /// </summary>
    internal static string BuildParametersJson(IPerfConfig config, bool udp, int streams, int blockSize, long rate)
    {
        using MemoryStream buffer = new();
        using (Utf8JsonWriter json = new(buffer))
        {
            json.WriteStartObject();
            json.WriteBoolean(udp ? "udp" : "tcp", true);
            json.WriteNumber("omit", 0);
            json.WriteNumber("time", config.DurationSeconds);
            json.WriteNumber("num", 0);
            json.WriteNumber("blockcount", 0);
            json.WriteNumber("parallel", streams);
            if (config.Direction == IPerfDirection.Download)
                json.WriteBoolean("reverse", true);
            if (config.Direction == IPerfDirection.Bidirectional)
                json.WriteBoolean("bidirectional", true);
            if (config.SocketBufferSize is > 0)
                json.WriteNumber("window", config.SocketBufferSize.Value);
            json.WriteNumber("len", blockSize);
            if (IPerfBandwidthPolicy.IsPaced(rate))
                json.WriteNumber("bandwidth", rate);
            json.WriteNumber("pacing_timer", PacingTimerMicroseconds);
            if (config.DscpValue > 0)
                json.WriteNumber("TOS", IPerfSocketOptions.TosFromDscp(config.DscpValue));
            if (udp && config.UdpCounters64Bit)
                json.WriteNumber("udp_counters_64bit", 1);
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// The UDP datagram size: iperf3's default when the buffer is left at the TCP default (a
    /// 128 KB block is a TCP figure, not a datagram), otherwise the configured size within the
    /// limits one datagram can carry.
    /// </summary>
    private static int ResolveUdpDatagramSize(int bufferSize) =>
        bufferSize == IPerfParameterClamper.DefaultBufferSize
            ? UdpIperfStream.DefaultUdpBlksize
            : UdpIperfStream.ResolveDatagramSize(true, bufferSize);

    private async Task<IPAddress> ResolveTargetAsync(IPerfConfig config, IPAddress? source, CancellationToken ct)
    {
        AddressFamily family = config.ForceIPv6 ? AddressFamily.InterNetworkV6
            : source?.AddressFamily ?? AddressFamily.Unspecified;
        DnsHostEntry entry = await _dns.ResolveAddressesAsync(config.Target.Trim(), family, ct).ConfigureAwait(false);
        if (!entry.HasAddresses)
            throw new IOException($"iperf-test:resolve: {entry.DescribeFailure() ?? $"'{config.Target}' resolved to no address."}");
        return entry.Addresses[0];
    }

    /// <summary>
    /// Opens the data streams of one role. TCP streams connect one after another and each sends
    /// the cookie, so the server accepts them in creation order; UDP streams each complete their
    /// datagram handshake before the next starts.
    /// </summary>
    private async Task CreateStreamsAsync(
        ClientRun run, IPAddress host, IPAddress? source, byte[] cookie, long rate, int blockSize, bool sender,
        ControlStageDeadline establishment)
    {
        IPerfConfig config = run.Config;
        for (int i = 0; i < run.Streams; i++)
        {
            if (run.Udp)
            {
                UdpClient udp;
                try
                {
                    udp = await UdpIperfStream.ConnectAsync(
                        host, config.Port, host.AddressFamily, config.SourceAddress,
                        UdpIperfStream.ReceiveBufferBudgetBytes(rate, config.DurationSeconds, 1),
                        config.SocketBufferSize, establishment.Token, _logger, config.DscpValue).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (establishment.Expired)
                {
                    throw establishment.CreateTimeoutException("UDP data handshake");
                }
                if (sender)
                {
                    UdpIperfStream.ApplySendBufferFloor(udp, blockSize, _logger);
                    run.UdpSenders.Add(udp);
                }
                else
                {
                    run.UdpReceivers.Add(udp);
                }
                _logger.LogDebug("iPerf client: UDP {Role} stream {N} ready on {Local}",
                    sender ? "sending" : "receiving", i, udp.Client.LocalEndPoint);
            }
            else
            {
                TcpClient data = await ConnectTcpAsync(host, config.Port, source, config.SocketBufferSize, establishment, "data connection")
                    .ConfigureAwait(false);
                (sender ? run.TcpSenders : run.TcpReceivers).Add(data);
                if (config.DscpValue > 0)
                {
                    DscpApplyResult dscp = IPerfSocketOptions.TryApplyDscp(data.Client, config.DscpValue, out string? error, _logger);
                    if (IPerfSocketOptions.DescribeApplication(config.DscpValue, dscp, error) is { } sentence)
                        _logger.LogInformation("iPerf client: {Dscp}", sentence);
                }
                await data.GetStream().WriteAsync(cookie, establishment.Token).ConfigureAwait(false);
                _logger.LogDebug("iPerf client: TCP {Role} stream {N} connected from {Local}",
                    sender ? "sending" : "receiving", i, data.Client.LocalEndPoint);
            }
        }
        if (sender)
            run.TcpSentPerStream = new long[run.TcpSenders.Count];
        else
            run.TcpReceivedPerStream = new long[run.TcpReceivers.Count];
    }

    private static async Task<TcpClient> ConnectTcpAsync(
        IPAddress host, int port, IPAddress? source, int? socketBufferSize, ControlStageDeadline stage, string what)
    {
        TcpClient client = new(host.AddressFamily);
        try
        {
            if (socketBufferSize is > 0)
            {
                client.SendBufferSize = socketBufferSize.Value;
                client.ReceiveBufferSize = socketBufferSize.Value;
            }
            if (source is not null)
                BindSource(client.Client, source);
            try
            {
                await client.ConnectAsync(host, port, stage.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stage.Expired)
            {
                throw stage.CreateTimeoutException(what);
            }
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads control states until <paramref name="expected"/> arrives. SERVER_TERMINATE ends the
    /// run; any other byte is logged and skipped; the refusals are thrown by the read itself.
    /// </summary>
    private async Task<byte> AwaitStateAsync(NetworkStream ctrl, ControlStageDeadline stage, byte expected, string what)
    {
        while (true)
        {
            byte state = await IPerfControlChannel.ReadStateByteAsync(ctrl, stage, what).ConfigureAwait(false);
            if (state == expected)
                return state;
            if (state == IPerfControlChannel.ServerTerminate)
                throw new IOException($"iperf-test:server-terminated: the iperf3 server ended the test (SERVER_TERMINATE) while {what} was awaited.");
            _logger.LogWarning("iPerf client: stray control state {State} while {What} was awaited — skipped", state, what);
        }
    }

    /// <summary>Counts what one TCP receiving stream delivers until it closes or is stopped.</summary>
    private async Task ReadStreamAsync(TcpClient receiver, int blockSize, int stream, ClientRun run, CancellationToken ct)
    {
        byte[] buf = new byte[Math.Max(blockSize, 8192)];
        NetworkStream data = receiver.GetStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await data.ReadAsync(buf, ct).ConfigureAwait(false);
                if (read <= 0)
                    break;
                if (run.CountDownload(read))
                    Interlocked.Add(ref run.TcpReceivedPerStream[stream], read);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
        {
            if (!ct.IsCancellationRequested)
                _logger.LogDebug("iPerf client: receiving stream {N} ended: {Error}", stream, ex.Message);
        }
    }

    /// <summary>
    /// Publishes an interval every <see cref="IPerfConfig.IntervalSeconds"/> of the data phase
    /// until stopped; each takes the bytes counted since the previous one.
    /// </summary>
    private async Task ReportIntervalsAsync(ClientRun run, Stopwatch sw, TcpRetransmitCollector? retransmits, CancellationToken ct)
    {
        long stepMs = Math.Max(1, run.Config.IntervalSeconds) * 1000L;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                long dueMs = run.LastIntervalMs + stepMs;
                long waitMs = dueMs - sw.ElapsedMilliseconds;
                if (waitMs > 0)
                    await Task.Delay(TimeSpan.FromMilliseconds(waitMs), ct).ConfigureAwait(false);
                long nowMs = sw.ElapsedMilliseconds;
                IPerfIntervalResult interval = new()
                {
                    StreamId = 0,
                    Timestamp = DateTimeOffset.UtcNow,
                    DurationSeconds = (nowMs - run.LastIntervalMs) / 1000d,
                    UploadBytes = Interlocked.Exchange(ref run.IntervalUploadBytes, 0L),
                    DownloadBytes = Interlocked.Exchange(ref run.IntervalDownloadBytes, 0L),
                    Retransmits = retransmits?.TakeIntervalDelta(),
                };
                run.LastIntervalMs = nowMs;
                PublishInterval(run, interval);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PublishInterval(ClientRun run, IPerfIntervalResult interval)
    {
        lock (run.Intervals)
            run.Intervals.Add(interval);
        IntervalReported?.Invoke(this, interval);
    }

    private async Task ObserveAsync(Task task, string what)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug("iPerf client: {What} task ended with {Error}", what, ex.Message);
        }
    }

    /// <summary>Writes a JSON blob behind its 4-byte big-endian length, as iperf3's JSON_write does.</summary>
    private static async Task WriteJsonAsync(NetworkStream ctrl, string json, CancellationToken ct)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await ctrl.WriteAsync(frame, ct).ConfigureAwait(false);
        await ctrl.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Bytes 0 to 255 repeating, the same fill the server sends.</summary>
    private static byte[] CreateDataBuffer(int size)
    {
        byte[] buffer = new byte[size];
        for (int i = 0; i < size; i++)
            buffer[i] = (byte)(i % 256);
        return buffer;
    }

    /// <summary>The sockets and counters of one run.</summary>
    private sealed class ClientRun : IDisposable
    {
        public readonly IPerfConfig Config;
        public readonly bool Udp;
        public readonly int Streams;

        public TcpClient? Control;
        public readonly List<TcpClient> TcpSenders = new();
        public readonly List<TcpClient> TcpReceivers = new();
        public readonly List<UdpClient> UdpSenders = new();
        public readonly List<UdpClient> UdpReceivers = new();
        public long[] TcpSentPerStream = Array.Empty<long>();
        public long[] TcpReceivedPerStream = Array.Empty<long>();

        public long UploadBytes;
        public long DownloadBytes;
        public long IntervalUploadBytes;
        public long IntervalDownloadBytes;
        public long LastIntervalMs;
        public readonly List<IPerfIntervalResult> Intervals = new();

        public ClientRun(IPerfConfig config, bool udp, int streams)
        {
            Config = config;
            Udp = udp;
            Streams = streams;
        }

        /// <summary>False once the measured window has closed.</summary>
        private volatile bool _counting = true;

        public void CloseCounting() => _counting = false;

        /// <summary>
        /// Every counted byte goes to the run total and the open interval alike; nothing is
        /// counted once the window has closed.
        /// </summary>
        public void CountUpload(long bytes)
        {
            if (!_counting)
                return;
            Interlocked.Add(ref UploadBytes, bytes);
            Interlocked.Add(ref IntervalUploadBytes, bytes);
        }

        /// <summary>As <see cref="CountUpload"/>; true when the bytes were counted.</summary>
        public bool CountDownload(long bytes)
        {
            if (!_counting)
                return false;
            Interlocked.Add(ref DownloadBytes, bytes);
            Interlocked.Add(ref IntervalDownloadBytes, bytes);
            return true;
        }

        public void Dispose()
        {
            foreach (TcpClient c in TcpSenders.Concat(TcpReceivers))
            {
                try { c.Dispose(); } catch { }
            }
            foreach (UdpClient u in UdpSenders.Concat(UdpReceivers))
            {
                try { u.Dispose(); } catch { }
            }
            try { Control?.Dispose(); } catch { }
        }
    }
}
