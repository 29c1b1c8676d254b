using System.Globalization;

namespace TelvoMex.Core.IPerf;

/// <summary>The limits of iperf3's PARAM_EXCHANGE parameters that this program accepts.</summary>
public static class IPerfParameterClamper
{
    /// <summary>The longest test the receive side accepts from a peer, in seconds.</summary>
    public const int MaxDurationSeconds = 300;

    /// <summary>The most parallel streams the receive side accepts from a peer, matching iperf3's MAX_PARALLEL_STREAMS default of 128.</summary>
    public const int MaxStreams = 128;

    /// <summary>The largest send buffer the receive side accepts from a peer, matching iperf3's MAX_BLOCKSIZE.</summary>
    public const int MaxBufferSize = 131072;

    /// <summary>The smallest send buffer the receive side accepts (it must hold at least a packet header).</summary>
    public const int MinBufferSize = 64;

    /// <summary>iperf3's default send buffer: 131072, exactly MaxBufferSize.</summary>
    public const int DefaultBufferSize = 131072;

    /// <summary>The smallest value the Buffer box accepts, in KB.</summary>
    public const int MinBufferKB = 1;

    /// <summary>The largest value the Buffer box accepts, in KB: the full <see cref="MaxBufferSize"/>.</summary>
    public const int MaxBufferKB = MaxBufferSize / 1024;

    /// <summary>
    /// The instruction naming the Buffer box's accepted range, in one place so the
    /// hint beside the box and the refusal of out-of-range text cannot drift apart.
    /// </summary>
    public static string BufferRangeSentence =>
        $"Buffer must be a whole number of KB between {MinBufferKB} and {MaxBufferKB} KB.";

    /// <summary>
    /// Reads the Buffer box's text as whole KB. Empty text means the default
    /// buffer. False on a non-integer (negative numbers included) or one outside
    /// <see cref="MinBufferKB"/>..<see cref="MaxBufferKB"/>.
    /// </summary>
    public static bool TryParseBufferKBText(string? text, out int bufferBytes)
    {
        // Set first so the out value is defined on every path, including a false return.
        bufferBytes = DefaultBufferSize;
        // Blank or whitespace text keeps the default of 131072 bytes.
        if (string.IsNullOrWhiteSpace(text))
            return true;
        // NumberStyles.None accepts digits only, so signs, separators and inner spaces fail; Trim
        // removes only the outer whitespace.
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int kb) ||
            kb < MinBufferKB || kb > MaxBufferKB)
            return false;
        // For example, 64 KB gives 65536 bytes; the upper limit of 128 KB gives exactly
        // MaxBufferSize, so the product cannot overflow.
        bufferBytes = kb * 1024;
        return true;
    }

    /// <summary>
    /// Refuses a test length this server will not run: a count-ended test (-n or
    /// -k), a test without a positive duration, or one that exceeds the maximum
    /// with its omitted seconds are answered IENDCONDITIONS (37); a negative omit
    /// is answered with the omit refusal (12). Null when the test is acceptable.
    /// </summary>
    internal static IPerfTestLengthRefusal? RefuseTestLength(
        int durationSeconds, int omitSeconds, bool endsByCount)
    {
        // Checked first: a count-ended test is refused whatever its duration.
        if (endsByCount)
            return new IPerfTestLengthRefusal(
                IPerfControlChannel.IperfErrnoMaxServerTestDurationExceeded,
                "the client asked for a test that ends after a byte or block count (-n/-k); " +
                "this server runs timed tests only");
        if (durationSeconds <= 0)
            return new IPerfTestLengthRefusal(
                IPerfControlChannel.IperfErrnoMaxServerTestDurationExceeded,
                $"the client asked for a test with no time limit (time {durationSeconds}); " +
                $"this server runs tests of 1 to {MaxDurationSeconds} seconds");
        // The omit check comes after the duration checks, so a test that has both faults gets the
        // duration refusal.
        if (omitSeconds < 0)
            return new IPerfTestLengthRefusal(
                IPerfControlChannel.IperfErrnoOmit,
                $"the client asked to omit {omitSeconds} seconds");
        // The sum is widened to long so a huge omit cannot overflow and slip under the limit; for
        // example 290 s plus 20 s omitted is 310, which is refused.
        if ((long)durationSeconds + omitSeconds > MaxDurationSeconds)
            return new IPerfTestLengthRefusal(
                IPerfControlChannel.IperfErrnoMaxServerTestDurationExceeded,
                $"the client asked for {durationSeconds} s plus {omitSeconds} s omitted, " +
                $"longer than this server's {MaxDurationSeconds} s maximum");
        // Acceptable only when 1 ≤ duration and duration + omit ≤ 300.
        return null;
    }

    /// <summary>The clamped (duration, streams, buffer size), each within the limits above.</summary>
    public static (int DurationSeconds, int Streams, int BufferSize) Clamp(
        int durationSeconds, int streams, int bufferSize) =>
        (
            Math.Clamp(durationSeconds, 1, MaxDurationSeconds),
            Math.Clamp(streams, 1, MaxStreams),
            Math.Clamp(bufferSize, MinBufferSize, MaxBufferSize)
        );
}

/// <summary>A refused test length: the <c>i_errno</c> the server refuses with, and the sentence that says why.</summary>
internal sealed record IPerfTestLengthRefusal(int IperfErrno, string Reason);
