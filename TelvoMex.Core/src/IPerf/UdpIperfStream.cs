using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// iperf3 UDP data path and framing.
/// </summary>
/// <remarks>
/// <para>
/// Every UDP datagram on the wire opens with the C struct <c>udp_datagram</c>,
/// encoded big-endian: a seconds field and a microseconds field (the send
/// timestamp), then a 32-bit sequence count. When the client negotiates the
/// 64-bit option the counter widens to 64 bits.
/// </para>
/// <para>
/// The payload after the header is filled with the low byte of each
/// position's index. Datagrams go out through <see cref="BuildDatagram"/>.
/// </para>
/// </remarks>
internal static class UdpIperfStream
{
    /// <summary>
    /// Client → server: UDP connection probe. Reads as ASCII <c>9876</c>
    /// when written little-endian.
    /// </summary>
    internal const uint UDP_CONNECT_MSG = 909588537u;

    /// <summary>
    /// Server → client: UDP connection acknowledgment. Reads as ASCII
    /// <c>6789</c> when written little-endian. iperf3 also accepts the legacy
    /// <c>987654321</c> (0x3ADE68B1) from old servers.
    /// </summary>
    internal const uint UDP_CONNECT_REPLY = 959985462u;

    /// <summary>
    /// Legacy <c>UDP_CONNECT_REPLY</c>,
    /// accepted alongside the current value.
    /// </summary>
    internal const uint LEGACY_UDP_CONNECT_REPLY = 987654321u;

    /// <summary>
    /// Datagram size iperf3's client uses when the cookie carries no LEN.
    /// </summary>
    internal const int DefaultUdpBlksize = 1460;

    /// <summary>
    /// Full client handshake attempts before declaring the socket dead. One
    /// is not enough: a single dropped reply would reject a healthy test.
    /// </summary>
    internal const int UdpHandshakeAttempts = 5;

    /// <summary>
    /// How long to wait for CONNECT_REPLY on each attempt before retrying
    /// CONNECT_MSG.
    /// </summary>
    internal const int UdpHandshakeReplyWaitMs = 1000;

    /// <summary>
    /// Grace period before re-sending CONNECT_MSG.
    /// </summary>
    internal const int UdpHandshakeRetryDelayMs = 100;

    /// <summary>
    /// Time one handshake attempt may take: the reply wait plus the retry delay.
    /// </summary>
    internal const int UdpHandshakeAttemptBudgetMs = 1100;

    /// <summary>
    /// iperf3 32-bit UDP datagram header: 12 bytes (sec, usec, 32-bit count).
    /// </summary>
    internal const int HeaderSize32 = 12;

    /// <summary>
    /// iperf3 64-bit UDP datagram header: 16 bytes (sec, usec, 64-bit count).
    /// </summary>
    internal const int HeaderSize64 = 16;

    /// <summary>
    /// Largest payload that fits one UDP datagram (65535 - 20 IP - 8 UDP).
    /// </summary>
    internal const int MaxUdpPayloadBytes = 65507;

    /// <summary>
    /// Cap on a test's receive buffer budget, used when the budget is unpaced
    /// or its computed value falls outside the valid range.
    /// </summary>
    internal const int MaxReceiveBufferBudgetBytes = 4 * 1024 * 1024;

    /// <summary>
    /// iperf3 uses the cookie length as the datagram size (including the
    /// timestamp/sequence header). Oversized cookies clamp to the maximum
    /// UDP payload so replies stay within a single datagram.
    /// </summary>
    internal static int ResolveDatagramSize(bool lenPresent, int negotiatedLen)
    {
        if (!lenPresent) return DefaultUdpBlksize;
        // The lower bound is the 64-bit header size even when 32-bit counters are in use, so any
        // resolved size can carry either header; e.g. 8 becomes 16 and 70000 becomes 65507.
        return Math.Clamp(negotiatedLen, HeaderSize64, MaxUdpPayloadBytes);
    }

    /// <summary>
    /// Keeps the socket send buffer at least one datagram large.
    /// </summary>
    internal static void ApplySendBufferFloor(UdpClient udp, int datagramBytes, ILogger? logger = null)
    {
        // Failure is logged and swallowed: an unchanged send buffer still lets the test run.
        try
        {
            if (udp.Client.SendBufferSize < datagramBytes)
                udp.Client.SendBufferSize = datagramBytes;
        }
        catch (SocketException ex)
        {
            logger?.LogDebug("Send-buffer floor not applied: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// In-flight receive data budget for a test: paced bandwidth-delay product
    /// summed across every stream expected to deliver to this host, capped at
    /// <see cref="MaxReceiveBufferBudgetBytes"/>. Unpaced streams get the cap.
    /// </summary>
    internal static int ReceiveBufferBudgetBytes(long bandwidthBps, int durationSeconds, int sendingStreams)
    {
        if (!IPerfBandwidthPolicy.IsPaced(bandwidthBps)) return MaxReceiveBufferBudgetBytes;

        // Passing 2 as the last argument is the shown input to the per-stream estimate; the result
        // is then multiplied by the number of senders.
        var perStream = IPerfBandwidthPolicy.MaxExpectedPacedBytes(bandwidthBps, durationSeconds, 2);
        // Zero or negative stream counts are treated as one so the budget is never zero because of
        // the count.
        var total = perStream * Math.Max(1, sendingStreams);
        // A product that overflows to zero or below, or exceeds 4 MiB, falls back to the 4 MiB
        // cap; e.g. 3 MiB per stream across two streams yields 4 MiB.
        return total is > 0 and <= MaxReceiveBufferBudgetBytes ? (int)total : MaxReceiveBufferBudgetBytes;
    }

    /// <summary>
    /// Sets a receive socket's kernel buffer: an explicitly configured size
    /// wins; otherwise the buffer is enlarged to the budget when it is smaller.
    /// </summary>
    internal static void ApplyReceiveBufferBudget(UdpClient udp, int? configuredBytes, int budgetBytes, ILogger? logger = null)
    {
        // Socket option failures are logged at debug and the socket keeps its existing size.
        try
        {
            // A configured size is applied even when it is smaller than the current buffer; only
            // the budget path refuses to shrink.
            if (configuredBytes is > 0)
            {
                udp.Client.ReceiveBufferSize = configuredBytes.Value;
                return;
            }
            // The budget only ever grows the buffer, never shrinks a larger OS default.
            if (udp.Client.ReceiveBufferSize < budgetBytes)
                udp.Client.ReceiveBufferSize = budgetBytes;
        }
        catch (SocketException ex)
        {
            logger?.LogDebug("Receive-buffer budget not applied: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Creates a UDP socket of the session's address family, applying the
    /// DSCP value, switching off connection-reset reports on Windows and
    /// honoring the optional source address.
    /// </summary>
    internal static UdpClient CreateDataSocket(
        AddressFamily addressFamily,
        string? sourceAddress,
        int dscpValue,
        ILogger? logger)
    {
        var udp = new UdpClient(addressFamily);
        try
        {
            IPerfSocketOptions.TryApplyDscp(udp.Client, dscpValue, logger);
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // Windows only: ICMP port-unreachable replies would otherwise surface as a
                    // SocketException on the next receive; failure to apply this is ignored
                    // because it only affects error reporting, not data.
                    udp.Client.IOControl(unchecked((int)0x9800000C), [0x0], null);
                }
                catch
                {
                }
            }
            if (!string.IsNullOrEmpty(sourceAddress))
            {
                IPerfClient.BindSource(udp.Client, IPAddress.Parse(sourceAddress));
                logger?.LogDebug("UDP: data socket bound to source {Source}", sourceAddress);
            }
            return udp;
        }
        catch
        {
            udp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Connects a UDP socket to <paramref name="host"/> and performs the
    /// iperf3 datagram handshake — the client announces itself with
    /// <see cref="UDP_CONNECT_MSG"/> and waits for the server's
    /// <see cref="UDP_CONNECT_REPLY"/>. Mirrors iperf3's
    /// <c>iperf_udp_connect</c> / the server's <c>iperf_udp_accept</c>.
    /// </summary>
    internal static async Task<UdpClient> ConnectAsync(
        IPAddress host,
        int port,
        AddressFamily addressFamily,
        string? sourceAddress,
        int receiveBudgetBytes,
        int? configuredReceiveBytes,
        CancellationToken ct,
        ILogger? logger = null,
        int dscpValue = 0)
    {
        var udp = CreateDataSocket(addressFamily, sourceAddress, dscpValue, logger);
        // Connecting fixes the remote so plain SendAsync/ReceiveAsync work and the OS filters
        // datagrams from other sources.
        try { udp.Connect(host, port); }
        catch { udp.Dispose(); throw; }
        // Buffer sizing happens before the handshake so data arriving right after the reply is not
        // dropped by a small default buffer.
        ApplyReceiveBufferBudget(udp, configuredReceiveBytes, receiveBudgetBytes, logger);

        var msgBuf = new byte[4];
        // The probe is written little-endian, unlike the big-endian data header, matching how the
        // constants are defined.
        BinaryPrimitives.WriteUInt32LittleEndian(msgBuf, UDP_CONNECT_MSG);
        try
        {
            var attempt = 0;
            while (attempt < UdpHandshakeAttempts)
            {
                await udp.SendAsync(msgBuf, ct)
                    .ConfigureAwait(false);
                logger?.LogDebug("UDP: sent CONNECT_MSG to {Host}:{Port} (attempt {N})", host, port, attempt + 1);

                // A fresh linked source per attempt bounds each wait to 1000 ms while still
                // honoring the caller's cancellation.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(UdpHandshakeReplyWaitMs);

                try
                {
                    var result = await udp.ReceiveAsync(cts.Token)
                        .ConfigureAwait(false);

                    // Replies shorter than four bytes and unknown values fall through to the next
                    // attempt without the retry delay.
                    if (result.Buffer.Length >= 4)
                    {
                        var val = BinaryPrimitives.ReadUInt32LittleEndian(result.Buffer);
                        if (val == UDP_CONNECT_REPLY || val == LEGACY_UDP_CONNECT_REPLY)
                        {
                            logger?.LogDebug("UDP: received CONNECT_REPLY (0x{Val:X8}) — handshake complete", val);
                            return udp;
                        }
                        logger?.LogWarning("UDP: unexpected reply value: 0x{Val:X8}", val);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    logger?.LogDebug("UDP: no reply on attempt {N}, retrying...", attempt + 1);
                    await Task.Delay(UdpHandshakeRetryDelayMs, ct)
                        .ConfigureAwait(false);
                }

                attempt++;
            }
        }
        catch { udp.Dispose(); throw; }

        // All five attempts failed without an exception, so the socket is released before the
        // failure is reported.
        udp.Dispose();
        throw new IPerfUdpHandshakeException(host.ToString(), port, UdpHandshakeAttempts);
    }

    /// <summary>
    /// Binds the server-side UDP socket that owns the test's data port.
    /// </summary>
    /// <param name="bindAddress">Local address to bind.</param>
    /// <param name="port">Data port to listen on.</param>
    internal static UdpClient BindSessionSocket(IPAddress bindAddress, int port)
    {
        ArgumentNullException.ThrowIfNull(bindAddress);
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(bindAddress, port));
        }
        catch (SocketException ex)
        {
            // Bind failures become a port-refused exception carrying the port and protocol; the
            // inner SocketException is kept.
            throw new IPerfPortRefusedException(port, ProtocolType.Udp, ex);
        }
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Same Windows-only switch as on the client socket: without it one unreachable
                // client could fault the shared server socket for every stream; failure is
                // ignored.
                udp.Client.IOControl(unchecked((int)0x9800000C), [0x0], null);
            }
            catch
            {
            }
        }
        return udp;
    }

    /// <summary>
    /// Server-side half of the datagram handshake: every datagram that
    /// carries <see cref="UDP_CONNECT_MSG"/> is acknowledged with
    /// <see cref="UDP_CONNECT_REPLY"/>, and each new source endpoint is
    /// registered as one data stream until all expected streams have
    /// arrived — all on the shared per-test socket.
    /// </summary>
    /// <remarks>
    /// UDP has no per-stream port: each stream's handshake is a datagram from
    /// the client's separate data socket (its own ephemeral source port),
    /// which is all the server learns a stream by, so the reply goes to the
    /// datagram's source endpoint.
    /// </remarks>
    internal static async Task<UdpServerSession> AcceptSessionAsync(
        UdpClient udp,
        int expectedStreams,
        CancellationToken ct,
        ILogger? logger = null)
    {
        try
        {
            var replyBuf = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(replyBuf, UDP_CONNECT_REPLY);

            var remotes = new List<IPEndPoint>(expectedStreams);
            // Loops until expectedStreams distinct source endpoints have handshaken; with zero
            // expected streams it returns at once, and it never times out on its own, relying on
            // ct.
            while (remotes.Count < expectedStreams)
            {
                var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                // Short or foreign datagrams are ignored rather than failing the session, so stray
                // traffic on the port cannot abort setup.
                if (result.Buffer.Length < 4) continue;
                var val = BinaryPrimitives.ReadUInt32LittleEndian(result.Buffer);
                if (val != UDP_CONNECT_MSG)
                {
                    logger?.LogWarning(
                        "UDP: expected CONNECT_MSG (0x{Expected:X8}), got 0x{Got:X8} from {Remote}",
                        UDP_CONNECT_MSG, val, result.RemoteEndPoint);
                    continue;
                }
                // The reply is sent before the duplicate check so every retransmitted probe is
                // answered.
                await udp.SendAsync(replyBuf, result.RemoteEndPoint, ct).ConfigureAwait(false);
                // A retry from a stream already registered means our reply
                // was lost in flight — re-ack above, but count it once.
                if (!remotes.Contains(result.RemoteEndPoint))
                {
                    remotes.Add(result.RemoteEndPoint);
                    logger?.LogDebug("UDP: stream {N} handshake complete with {Remote}",
                        remotes.Count - 1, result.RemoteEndPoint);
                }
            }

            return new UdpServerSession { Socket = udp, Remotes = remotes };
        }
        catch
        {
            udp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A test's shared UDP session socket plus every data stream's remote
    /// endpoint: iperf3's <c>pcount</c> sequence is per stream, and with N
    /// senders interleaved on one socket a given stream's numbering is
    /// recoverable only by partitioning datagrams by source endpoint.
    /// </summary>
    internal sealed class UdpServerSession : IDisposable
    {
        public required UdpClient Socket { get; init; }

        /// <summary>Every stream's remote, in handshake-completion order.</summary>
        public required IReadOnlyList<IPEndPoint> Remotes { get; init; }

        /// <summary>
        /// Disposing the session closes the socket shared by every stream.
        /// </summary>
        public void Dispose() => Socket.Dispose();
    }

    /// <summary>Optional record of how a <see cref="PreciseWaitUntilAsync"/>
    /// call waited; null callers pay nothing.</summary>
    internal sealed class PreciseWaitDiagnostics
    {
        internal bool UsedCoarseDelay;
        internal int CoarseDelayRequestedMs;
        internal long SpinIterations;
        internal long ReturnedAtTicks;
    }

    /// <summary>
    /// Splits a timestamp into the wire header's seconds and microseconds fields.
    /// </summary>
    internal static (uint Seconds, uint Microseconds) WireTimestamp(DateTimeOffset now)
    {
        // The seconds field is 32 bits on the wire; the cast keeps the low 32 bits of the Unix
        // time.
        var seconds = (uint)now.ToUnixTimeSeconds();
        // Ticks are 100 ns, so the sub-second remainder divided by 10 gives microseconds in
        // 0..999999; e.g. 12345670 ticks gives 1234567 µs.
        var microseconds = (uint)(now.Ticks % TimeSpan.TicksPerSecond / 10);
        return (seconds, microseconds);
    }

    /// <summary>
    /// Builds one datagram of <paramref name="blksize"/> bytes: the big-endian
    /// header (send time and packet count) followed by the fill pattern.
    /// </summary>
    internal static byte[] BuildDatagram(int blksize, ulong packetCount, bool use64BitCounters)
    {
        var headerSize = use64BitCounters ? HeaderSize64 : HeaderSize32;
        if (blksize < headerSize)
        {
            throw new ArgumentOutOfRangeException(nameof(blksize), blksize,
                $"UDP block must be at least {headerSize} bytes to carry the iperf3 framing header.");
        }

        var datagram = new byte[blksize];
        var (seconds, microseconds) = WireTimestamp(DateTimeOffset.UtcNow);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(0), seconds);
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(4), microseconds);
        if (use64BitCounters)
            BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(8), packetCount);
        else
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(8), (uint)packetCount);

        for (var i = headerSize; i < datagram.Length; i++)
            datagram[i] = (byte)(i & 0xFF);
        return datagram;
    }

    /// <summary>
    /// Reads a datagram's sequence number and send timestamp, or null when
    /// the datagram is too short to carry the header.
    /// </summary>
    internal static (ulong Sequence, DateTimeOffset Timestamp)? ParseHeader(ReadOnlySpan<byte> data, bool use64BitCounters)
    {
        var headerSize = use64BitCounters ? HeaderSize64 : HeaderSize32;
        if (data.Length < headerSize) return null;

        var seconds = BinaryPrimitives.ReadUInt32BigEndian(data);
        var microseconds = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4));
        ulong sequence = use64BitCounters
            ? BinaryPrimitives.ReadUInt64BigEndian(data.Slice(8))
            : BinaryPrimitives.ReadUInt32BigEndian(data.Slice(8));
        // Seconds read back as unsigned, so the header timestamp is always at or after the Unix
        // epoch.
        var timestamp = DateTimeOffset.FromUnixTimeSeconds(seconds).AddMicroseconds(microseconds);
        return (sequence, timestamp);
    }

    /// <summary>
    /// Waits until the stopwatch reaches <paramref name="targetTicks"/>: waits
    /// longer than 20 ms first sleep coarsely to about 18 ms before the
    /// target, and the remainder is spun.
    /// </summary>
    internal static async Task PreciseWaitUntilAsync(
        Stopwatch sw,
        long targetTicks,
        CancellationToken ct,
        PreciseWaitDiagnostics? diag = null)
    {
        var remainingTicks = targetTicks - sw.ElapsedTicks;
        if (remainingTicks <= 0)
        {
            if (diag != null) diag.ReturnedAtTicks = sw.ElapsedTicks;
            return;
        }

        // Converts stopwatch ticks to milliseconds using the platform frequency, which is not
        // necessarily 10 MHz.
        var remainingMs = remainingTicks * 1000d / Stopwatch.Frequency;
        if (remainingMs > 20d)
        {
            // Sleeping to about 18 ms before the target leaves room for timer granularity; e.g. 50
            // ms remaining sleeps 32 ms then spins the rest.
            var delayMs = (int)(remainingMs - 18d);
            if (diag != null)
            {
                diag.UsedCoarseDelay = true;
                diag.CoarseDelayRequestedMs = delayMs;
            }
            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the coarse sleep returns quietly instead of throwing; the
                // caller sees the loop condition.
                if (diag != null) diag.ReturnedAtTicks = sw.ElapsedTicks;
                return;
            }
        }

        var spinIterations = 0L;
        // Spinning holds the thread busy; this is why the send loop runs on a dedicated
        // LongRunning thread.
        while (sw.ElapsedTicks < targetTicks && !ct.IsCancellationRequested)
        {
            Thread.SpinWait(64);
            spinIterations++;
        }
        if (diag != null)
        {
            diag.SpinIterations = spinIterations;
            diag.ReturnedAtTicks = sw.ElapsedTicks;
        }
    }

    /// <summary>
    /// Upper bound on the time spent counting datagrams still queued on the
    /// socket once a receive loop ends.
    /// </summary>
    internal static readonly TimeSpan BufferedDrainBudget = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Counts datagrams already queued in the kernel after a receive loop stops, bounded by
    /// BufferedDrainBudget; uses blocking Receive, which only runs while Available reports data.
    /// </summary>
    private static void DrainBufferedDatagrams(UdpClient udp, Action<IPEndPoint, byte[]> count)
    {
        var drainSw = Stopwatch.StartNew();
        try
        {
            IPEndPoint? remote = null;
            // Both checks are needed: Available keeps it from blocking and the time budget keeps a
            // steady inflow from extending it forever.
            while (udp.Client.Available > 0 && drainSw.Elapsed < BufferedDrainBudget)
            {
                var data = udp.Receive(ref remote);
                count(remote!, data);
            }
        }
        catch (SocketException) { /* nothing queued */ }
        catch (ObjectDisposedException) { /* socket already closed */ }
    }

    /// <summary>
    /// Starts the paced datagram send loop on a dedicated background thread
    /// (<see cref="TaskCreationOptions.LongRunning"/>), not a pool task.
    /// </summary>
    internal static Task<UdpSendStats> StartSendLoop(
        UdpClient udp,
        int blksize,
        long bandwidthBps,
        long durationMs,
        Stopwatch sw,
        bool use64BitCounters,
        Action<long> onBytesSent,
        CancellationToken ct,
        ILogger? logger = null,
        IPEndPoint? remote = null,
        IPerfOmitWindow? omit = null,
        Action<long>? onOmittedBytesSent = null)
    {
        return Task.Factory
            .StartNew(
                () => SendLoopAsync(udp, blksize, bandwidthBps, durationMs, sw, use64BitCounters, onBytesSent, ct, logger, remote, omit, onOmittedBytesSent),
                ct,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default)
            .Unwrap();
    }

    /// <summary>
    /// Paces UDP datagram sending to target the requested bandwidth.
    /// Aims for <paramref name="bandwidthBps"/> over
    /// <paramref name="durationMs"/>.
    /// </summary>
    /// <param name="sw">Shared stopwatch the duration is measured against.</param>
    /// <param name="use64BitCounters">When true, datagrams carry
    /// 64-bit packet counts.</param>
    /// <param name="onBytesSent">Reports each datagram's size as it is sent, so
    /// a caller can surface live throughput without waiting for the loop to end.</param>
    /// <param name="remote">When non-null, datagrams are sent to this endpoint
    /// (the server side of a multi-stream UDP session, where every
    /// stream shares one socket). Null sends on the socket's connected remote.</param>
    internal static async Task<UdpSendStats> SendLoopAsync(
        UdpClient udp,
        int blksize,
        long bandwidthBps,
        long durationMs,
        Stopwatch sw,
        bool use64BitCounters,
        Action<long> onBytesSent,
        CancellationToken ct,
        ILogger? logger = null,
        IPEndPoint? remote = null,
        IPerfOmitWindow? omit = null,
        Action<long>? onOmittedBytesSent = null)
    {
        var omitWindow = omit ?? IPerfOmitWindow.None;
        ulong pcount = 0;
        var bytesSent = 0L;
        var stats = new UdpSendStats();
        var omitBoundaryMarked = false;

        // Packets per second = bits / 8 / datagram size; e.g. 10 Mbit/s with 1460-byte datagrams
        // is about 856 pps.
        var pps = IPerfBandwidthPolicy.IsPaced(bandwidthBps)
            ? (double)bandwidthBps / 8.0 / blksize
            : double.MaxValue;
        // Compute send interval; treat very high rates as unpaced.
        var intervalMs = pps < double.MaxValue ? 1000.0 / pps : 0.0;
        // Interval is in stopwatch ticks; an unpaced rate gives zero, and the loop sends back to
        // back with no wait.
        var intervalTicks = intervalMs > 0
            ? (long)(intervalMs * Stopwatch.Frequency / 1000.0)
            : 0L;

        logger?.LogDebug("UDP sender: blksize={Blk}, bandwidth={Bw}bps, pps={PPS:F0}, interval={Int:F3}ms, intervalTicks={Ticks}",
            blksize, bandwidthBps, pps, intervalMs, intervalTicks);

        // Deadlines advance by a fixed interval from the start, not from when each send finished,
        // so a late send is followed by catch-up sends instead of drifting below the target rate.
        var nextSendDeadlineTicks = sw.ElapsedTicks;
        for (; sw.ElapsedMilliseconds < durationMs && !ct.IsCancellationRequested; nextSendDeadlineTicks += intervalTicks)
        {
            if (intervalTicks > 0)
            {
                await PreciseWaitUntilAsync(
                        sw,
                        nextSendDeadlineTicks,
                        ct)
                    .ConfigureAwait(false);
            }

            // Counts on the wire start at 1 while pcount starts at 0; pcount only advances after a
            // successful send, so a failed send never leaves a gap in the numbering.
            var datagram = BuildDatagram(blksize, pcount + 1, use64BitCounters);
            var omitting = omitWindow.IsOmitting;
            // Checked before sending, so the omit boundary records totals from before the first
            // datagram sent outside the omit window.
            boundaryIfDue(omitting);

            try
            {
                if (remote is null)
                {
                    await udp.SendAsync(datagram, ct).ConfigureAwait(false);
                }
                else
                {
                    await udp.SendAsync(datagram, remote, ct).ConfigureAwait(false);
                }
                bytesSent += datagram.Length;
                pcount++;
                if (omitting && onOmittedBytesSent != null) onOmittedBytesSent(datagram.Length);
                else onBytesSent(datagram.Length);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException ex)
            {
                logger?.LogDebug("UDP send error: {Error}", ex.Message);
                break;
            }
        }

        // Marks the boundary at the end too, so a test that never sent after the omit window still
        // gets omitted totals.
        boundaryIfDue(omitWindow.IsOmitting);

        logger?.LogDebug("UDP sender done: {Packets} packets, {Bytes} bytes", pcount, bytesSent);
        stats.TotalBytes = bytesSent;
        stats.TotalPackets = (long)pcount;
        return stats;

        void boundaryIfDue(bool omitting)
        {
            // Runs at most once, and never when no omit window is configured.
            if (omitBoundaryMarked || omitting || omitWindow.Seconds == 0) return;
            stats.OmittedBytes = bytesSent;
            stats.OmittedPackets = (long)pcount;
            omitBoundaryMarked = true;
        }
    }

    /// <summary>One UDP data stream's receiver half.</summary>
    internal static async Task<UdpRecvStats> RecvLoopAsync(UdpClient udp,
        bool use64BitCounters, Action<long> onBytesReceived, CancellationToken ct,
        ILogger? logger = null)
    {
        var stats = new UdpRecvStats();
        var accounting = new UdpReceiveAccounting();
        var minDatagram = use64BitCounters ? HeaderSize64 : HeaderSize32;

        // This blocking-receive timeout does not apply to ReceiveAsync; the loop ends through
        // cancellation.
        udp.Client.ReceiveTimeout = 2000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                count(result.Buffer);
            }
            catch (SocketException) { /* timeout — check for stop */ }
            catch (OperationCanceledException) { break; }
        }

        void count(byte[] data)
        {
            // Datagrams too short for the header are neither counted as bytes nor passed to the
            // accounting.
            if (data.Length < minDatagram) return;
            stats.TotalBytes += data.Length;
            onBytesReceived(data.Length);
            var header = ParseHeader(data, use64BitCounters);
            if (header.HasValue) accounting.Record(header.Value.Sequence, header.Value.Timestamp, DateTimeOffset.UtcNow);
        }

        // Count datagrams still queued when the loop stopped.
        DrainBufferedDatagrams(udp, (_, data) => count(data));

        stats.AdoptAccounting(accounting);
        logger?.LogDebug("UDP receiver done: {Packets} packets, {Bytes} bytes, {Lost} lost, jitter={Jitter:F2}ms",
            stats.TotalPackets, stats.TotalBytes, stats.LostPackets, stats.JitterMs);
        return stats;
    }

    /// <summary>
    /// iperf3 sends each stream's datagrams with its own sequence numbering,
    /// so a loss/reorder/jitter model only means something per stream and is
    /// meaningless over their interleaving. The multi-stream UDP receive loop
    /// partitions datagrams by sender endpoint and keeps one
    /// <see cref="UdpRecvStats"/> per stream.
    ///
    /// Returns one stats record per remote, in <paramref name="remotes"/>
    /// order.
    /// </summary>
    internal static async Task<IReadOnlyList<UdpRecvStats>> RecvDemuxLoopAsync(
        UdpClient udp,
        IReadOnlyList<IPEndPoint> remotes,
        bool use64BitCounters,
        Action<long> onBytesReceived,
        CancellationToken ct,
        ILogger? logger = null,
        IPerfOmitWindow? omit = null,
        Action<long>? onOmittedBytesReceived = null)
    {
        var omitWindow = omit ?? IPerfOmitWindow.None;

        var minDatagram = use64BitCounters ? HeaderSize64 : HeaderSize32;
        var slots = new Dictionary<IPEndPoint, DemuxSlot>();
        foreach (var remote in remotes) slots[remote] = new DemuxSlot();

        void count(IPEndPoint? maybeFrom, byte[] data)
        {
            // Datagrams from endpoints that never handshook, or too short for the header, are
            // dropped uncounted.
            if (maybeFrom is not { } from || !slots.TryGetValue(from, out var slot)
                || data.Length < minDatagram) return;

            var omitting = omitWindow.IsOmitting;
            // The boundary is marked by the first datagram after the omit window, before its bytes
            // are added, so OmittedBytes excludes it.
            if (!omitting) slot.MarkOmitBoundaryIfDue(omitWindow);

            slot.Stats.TotalBytes += data.Length;
            if (omitting && onOmittedBytesReceived != null) onOmittedBytesReceived(data.Length);
            else onBytesReceived(data.Length);
            var header = ParseHeader(data, use64BitCounters);
            if (header.HasValue) slot.Accounting.Record(header.Value.Sequence, header.Value.Timestamp, DateTimeOffset.UtcNow);
        }

        udp.Client.ReceiveTimeout = 2000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                count(result.RemoteEndPoint, result.Buffer);
            }
            catch (SocketException)
            {
                // ICMP unreachable race — pause briefly and keep receiving.
                try
                {
                    await Task.Delay(1, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
            catch (OperationCanceledException) { break; }
        }

        // Count datagrams still queued when the loop stopped.
        DrainBufferedDatagrams(udp, (remote, data) =>
        {
            if (remote != null) count(remote, data);
        });

        var results = new List<UdpRecvStats>(remotes.Count);
        // Read once after receiving stops; if the omit window is still active, no stream gets a
        // boundary.
        var inMeasurementWindow = !omitWindow.IsOmitting;
        foreach (var remote in remotes)
        {
            var slot = slots[remote];
            // A stream that saw no traffic in the measurement window still
            // gets its omit boundary marked.
            if (inMeasurementWindow) slot.MarkOmitBoundaryIfDue(omitWindow);
            slot.Stats.AdoptAccounting(slot.Accounting);
            results.Add(slot.Stats);
        }

        logger?.LogDebug("UDP demux receiver done: {Streams} stream(s), {Bytes} bytes total",
            results.Count, results.Sum(r => r.TotalBytes));
        return results;
    }

    /// <summary>Per-stream receive state for <see cref="RecvDemuxLoopAsync"/>.</summary>
    private sealed class DemuxSlot
    {
        internal UdpRecvStats Stats { get; } = new();
        internal UdpReceiveAccounting Accounting { get; } = new();
        private bool _omitBoundaryMarked;

        internal void MarkOmitBoundaryIfDue(IPerfOmitWindow omit)
        {
            if (_omitBoundaryMarked || omit.Seconds == 0) return;
            _omitBoundaryMarked = true;
            Stats.OmittedBytes = Stats.TotalBytes;
            Accounting.MarkOmitBoundary();
        }
    }

    internal sealed class UdpSendStats
    {
        public long TotalBytes;
        public long TotalPackets;
        public long OmittedBytes;
        public long OmittedPackets;
    }

    internal sealed class UdpRecvStats
    {
        public long TotalBytes;
        public long TotalPackets;
        public long LostPackets;
        public long OutOfOrderPackets;
        public long HighestSequence;
        public double JitterMs;
        /// <summary>
        /// Bytes received before the omit window ended — the companion to
        /// <see cref="TotalBytes"/>.
        /// </summary>
        public long OmittedBytes;
        /// <summary>Packet count taken over from the receive accounting's
        /// omitted packets.</summary>
        public long OmittedPackets;
        /// <summary>
        /// Error count taken over from the receive accounting's omitted errors.
        /// </summary>
        public long OmittedErrors;

        internal void AdoptAccounting(UdpReceiveAccounting accounting)
        {
            TotalPackets = accounting.ReceivedPackets;
            LostPackets = accounting.LostPackets;
            OutOfOrderPackets = accounting.OutOfOrderPackets;
            HighestSequence = accounting.HighestSequence;
            JitterMs = accounting.JitterMs;
            OmittedPackets = accounting.OmittedPackets;
            OmittedErrors = accounting.OmittedErrors;
        }
    }
}

/// <summary>
/// A UDP data stream could not establish its handshake with the server.
/// </summary>
public sealed class IPerfUdpHandshakeException : IOException
{
    internal IPerfUdpHandshakeException(
        string host,
        int port,
        int attempts)
        : base(
            $"udp-handshake:no-reply: no UDP_CONNECT_REPLY from {host}:{port} after {attempts} attempts — " +
            "the server never registered this data stream (it may have failed during stream setup, or a firewall is dropping UDP)")
    { }
}
