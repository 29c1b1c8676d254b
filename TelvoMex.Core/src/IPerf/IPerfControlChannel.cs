using System.Buffers.Binary;
using System.Net.Sockets;

namespace TelvoMex.Core.IPerf;

/// <summary>
/// The test-control channel between an iperf3 client and server: the one-byte
/// test-state values, deadline-bounded reads of the control socket, and the
/// peer's refusals (ACCESS_DENIED and SERVER_ERROR).
/// </summary>
/// <remarks>
/// Wire values come from iperf3's <c>iperf.h</c>. Each wait is bounded by a
/// <see cref="ControlStageDeadline"/>, so a peer that stalls ends in a timeout
/// that names the stage rather than a hang.
/// </remarks>
public static class IPerfControlChannel
{
    /// <summary>The test is starting.</summary>
    public const byte TestStart = 1;

    /// <summary>The data phase begins; streams may now be sent or received.</summary>
    public const byte TestRunning = 2;

    /// <summary>Streams are done; the client waits for the next state.</summary>
    public const byte TestEnd = 4;

    /// <summary>The client's parameters follow (a length-prefixed JSON blob).</summary>
    public const byte ParamExchange = 9;

    /// <summary>The data streams are to be created.</summary>
    public const byte CreateStreams = 10;

    /// <summary>The test ended abnormally on the server.</summary>
    public const byte ServerTerminate = 11;

    /// <summary>The test ended abnormally on the client.</summary>
    public const byte ClientTerminate = 12;

    /// <summary>The peers exchange their completed test's counters (a length-prefixed JSON blob each way).</summary>
    public const byte ExchangeResults = 13;

    /// <summary>All results have been exchanged; the client disconnects.</summary>
    public const byte DisplayResults = 14;

    /// <summary>The client's control socket has closed; the test is over.</summary>
    public const byte IperfDone = 16;

    /// <summary>The server is busy running another test; the connection is refused.</summary>
    public const byte AccessDenied = 255;

    /// <summary>A detail exchange follows: the peer's <c>i_errno</c> and <c>errno</c> as two big-endian 32-bit integers.</summary>
    public const byte ServerError = 254;

    /// <summary>The "unable to start stream listener" refusal: the control peer could not bind a data listener.</summary>
    public const int IperfErrnoStreamListen = 202;

    /// <summary>iperf3's "bogus value for --omit" refusal: the client asked to omit a negative number of seconds.</summary>
    public const int IperfErrnoOmit = 12;

    /// <summary>
    /// iperf3's "the client's requested duration exceeds the server's maximum
    /// permitted limit" refusal (<c>IENDCONDITIONS</c>).
    /// </summary>
    public const int IperfErrnoMaxServerTestDurationExceeded = 37;

    /// <summary>The stage name of the connection's establishment wait.</summary>
    public const string EstablishmentStage = "establishment";

    /// <summary>The stage name of the results exchange wait at the end of a test.</summary>
    public const string ResultsExchangeStage = "results-exchange";

    /// <summary>The establishment deadline, in seconds.</summary>
    public const int EstablishmentTimeoutSeconds = 30;

    /// <summary>
    /// How long a connection may take to establish its test before the wait
    /// expires, so a silent connection cannot hold the server indefinitely.
    /// </summary>
    public static readonly TimeSpan EstablishmentTimeout = TimeSpan.FromSeconds(EstablishmentTimeoutSeconds);

    /// <summary>
    /// The deadline for the results exchange: the test's duration plus three
    /// seconds of room.
    /// </summary>
    public static TimeSpan ResultsExchangeDeadline(int durationSeconds) =>
        TimeSpan.FromSeconds(durationSeconds + 2 + 1);

    /// <summary>
    /// The token a control-channel timeout's message begins with, naming the
    /// stage that expired.
    /// </summary>
    public static string TimeoutToken(string stage) => "control-timeout:" + stage;

    /// <summary>
    /// Reads exactly the buffer's length inside a control stage's deadline. On
    /// expiry the waiter throws what the deadline names; a caller's own
    /// cancellation stays a cancellation, so a shutdown never reads as a timeout.
    /// </summary>
    internal static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, ControlStageDeadline stage, string what)
    {
        // Bytes read so far; the loop ends only when the whole buffer is filled, since one
        // ReadAsync may return fewer bytes than asked.
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read;
            try
            {
                // The stage token carries both the caller's cancellation and the stage budget, so
                // one wait covers both.
                read = await stream.ReadAsync(buffer.AsMemory(offset), stage.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stage.Expired)
            {
                // Only a fired budget becomes a timeout; when the caller's own token was cancelled
                // the filter fails and the OperationCanceledException passes through unchanged.
                throw stage.CreateTimeoutException(what);
            }
            // Zero bytes means the peer closed the connection; without this check the loop would
            // spin forever on a closed socket.
            if (read == 0)
                throw new EndOfStreamException($"Connection closed while reading {what}.");
            offset += read;
        }
    }

    /// <summary>
    /// Reads the next state byte. The refusals iperf3 signals by sending a byte
    /// rather than its own state are thrown: <c>ACCESS_DENIED</c> (255) means the
    /// server is busy running another test, <c>SERVER_ERROR</c> (254) means it
    /// could not set the test up and follows with the detail as two big-endian
    /// 32-bit integers.
    /// </summary>
    internal static async Task<byte> ReadStateByteAsync(NetworkStream stream, ControlStageDeadline stage, string what)
    {
        // The state is a single byte; ReadExactAsync still guards against an early close.
        byte[] buf = new byte[1];
        await ReadExactAsync(stream, buf, stage, what).ConfigureAwait(false);
        // The busy refusal carries no detail bytes, so it is thrown at once; busy is true
        // because the peer is running another test.
        if (buf[0] == AccessDenied)
            throw new IPerfPeerRefusedException(
                "The iperf3 server is busy running another test (ACCESS_DENIED) — try again later.",
                busy: true, iErrno: null, errno: null, iperfText: null);
        if (buf[0] == ServerError)
        {
            // SERVER_ERROR is followed by exactly eight bytes: i_errno, then errno, each a
            // big-endian Int32.
            byte[] errBuf = new byte[8];
            // The detail read shares the stage deadline, so a peer that sends 254 and then stalls
            // still times out.
            await ReadExactAsync(stream, errBuf, stage, "SERVER_ERROR details").ConfigureAwait(false);
            int iErrno = BinaryPrimitives.ReadInt32BigEndian(errBuf);
            int errno = BinaryPrimitives.ReadInt32BigEndian(errBuf.AsSpan(4));
            // Null for codes this program does not name; the message then shows the bare number.
            string? reason = DescribeIperfErrno(iErrno);
            throw new IPerfPeerRefusedException(
                $"The iperf3 peer reported SERVER_ERROR while {what} was awaited " +
                $"(i_errno={iErrno}{(reason is null ? "" : ", \"" + reason + "\"")}, errno={errno}) — " +
                "the peer's own console names the failure.",
                false, iErrno, errno, reason);
        }
        // Any other byte is returned as is, including values with no constant here; the caller
        // judges them.
        return buf[0];
    }

    /// <summary>
    /// Writes iperf3's <c>SERVER_ERROR</c> block — the state byte followed by the
    /// two detail integers. Returns false when the connection could not take it.
    /// </summary>
    internal static async Task<bool> TryWriteServerErrorAsync(NetworkStream stream, int iErrno, int errno, CancellationToken ct)
    {
        // Nine bytes: the 254 state byte at offset 0, i_errno at 1..4, errno at 5..8, matching
        // what ReadStateByteAsync expects.
        byte[] buf = new byte[9];
        buf[0] = ServerError;
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(1, 4), iErrno);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(5, 4), errno);
        try
        {
            // Written as one buffer so the peer never sees the state byte without its detail.
            await stream.WriteAsync(buf, ct).ConfigureAwait(false);
            // The flush makes the refusal go out before the caller closes the connection.
            await stream.FlushAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception exc) when (exc is IOException or ObjectDisposedException or OperationCanceledException or SocketException)
        {
            // A peer that has already gone away is the expected case here, so these faults become
            // false instead of propagating.
            return false;
        }
    }

    /// <summary>
    /// The names iperf3's console gives the <c>i_errno</c> values this program
    /// itself uses; null for any other value.
    /// </summary>
    internal static string? DescribeIperfErrno(int iErrno) => iErrno switch
    {
        IperfErrnoOmit => "bogus value for --omit",
        IperfErrnoMaxServerTestDurationExceeded => "client's requested duration exceeds the server's maximum permitted limit",
        IperfErrnoStreamListen => "unable to start stream listener",
        _ => null,
    };
}

/// <summary>
/// One stage of the control exchange with its own deadline: a child of the
/// caller's cancellation that cancels itself after its budget. The caller's own
/// cancellation still reads as a cancellation; a fired budget becomes whatever
/// the waiter passes to <see cref="CreateTimeoutException"/>.
/// </summary>
internal sealed class ControlStageDeadline : IDisposable
{
    /// <summary>
    /// Linked to the owner token and also cancelled by the budget timer.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Kept apart so Expired can tell a fired budget from the caller's own cancellation.
    /// </summary>
    private readonly CancellationToken _owner;

    internal ControlStageDeadline(string stage, TimeSpan budget, CancellationToken owner)
    {
        Stage = stage;
        Budget = budget;
        _owner = owner;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(owner);
        // The timer starts at construction, so the budget runs from the moment the stage is
        // created, not from the first read.
        _cts.CancelAfter(budget);
    }

    internal string Stage { get; }
    internal TimeSpan Budget { get; }
    internal CancellationToken Token => _cts.Token;

    /// <summary>
    /// True only when the budget fired on its own; if the owner was also cancelled, the owner wins
    /// and the wait is a cancellation.
    /// </summary>
    internal bool Expired => _cts.IsCancellationRequested && !_owner.IsCancellationRequested;

    internal IPerfControlTimeoutException CreateTimeoutException(string what) =>
        new(Stage, what, Budget);

    /// <summary>
    /// Disposing also stops the budget timer and unlinks from the owner token.
    /// </summary>
    public void Dispose() => _cts.Dispose();
}

/// <summary>
/// The control port saying nothing inside a stage's budget — an IOException, so
/// every caller that treats a dropped control connection as the end of its
/// connection already handles it; the message starts with the stage's timeout token.
/// </summary>
public sealed class IPerfControlTimeoutException : IOException
{
    /// <summary>
    /// The message starts with the stage's timeout token, for example
    /// "control-timeout:establishment: timed out waiting for X after 30s".
    /// </summary>
    internal IPerfControlTimeoutException(string stage, string what, TimeSpan budget)
        : base($"{IPerfControlChannel.TimeoutToken(stage)}: timed out waiting for {what} after {budget.TotalSeconds:F0}s") { }
}
