using System.Text.Json;

namespace TelvoMex.App;

/// <summary>
/// Shared derivations for the IPerf3 interop byte-count tests.
/// </summary>
/// <remarks>
/// The only bound applied is derived from the negotiated test: <c>blksize × senderStreams</c>,
/// one in-flight block per sender stream that iperf3's own end-of-test sender-thread
/// cancellation can lose from its sent count. It applies only to the forward, client-sent
/// direction, where the peer's sent count falls short of our received count.
/// </remarks>
internal static class IPerfInteropBounds
{
    /// <summary>
    /// Reads the negotiated block size and stream count off a -J report's
    /// <c>start.test_start</c>, or names why they cannot be read.
    /// </summary>
    /// <remarks>
    /// Returns <c>false</c> with an explanatory <paramref name="error"/> when either field is
    /// missing or unusable, rather than guessing iperf3's defaults.
    /// </remarks>
    internal static bool TryReadPeerBlockShape(
        JsonElement report, out int blockSizeBytes, out int senderStreams, out string? error)
    {
        // Outputs are zeroed first so every false return leaves them at 0 rather than unassigned.
        blockSizeBytes = 0;
        senderStreams = 0;
        if (!report.TryGetProperty("start", out var start)
            || !start.TryGetProperty("test_start", out var testStart))
        {
            error = "this iperf3's JSON has no start.test_start — the negotiated blksize and stream " +
                    "count the byte-consistency allowance is derived from cannot be read; run " +
                    "iperf3 --version and teach IPerfInteropBounds this version's field names";
            return false;
        }
        // A zero or negative block size is refused because the allowance would then be zero or
        // negative.
        if (!testStart.TryGetProperty("blksize", out var blksize)
            || !blksize.TryGetInt32(out var blockSize) || blockSize < 1)
        {
            error = "this iperf3's start.test_start states no usable blksize — the byte-consistency " +
                    "allowance is one block per sender stream and must not be guessed from " +
                    "iperf3's default";
            return false;
        }
        // At least one sender stream is required, matching the guard in
        // PeerSentUndercountAllowance.
        if (!testStart.TryGetProperty("num_streams", out var streams)
            || !streams.TryGetInt32(out var peerSenderStreams) || peerSenderStreams < 1)
        {
            error = "this iperf3's start.test_start states no usable num_streams — the byte-consistency " +
                    "allowance is one block per sender stream and must not be guessed";
            return false;
        }
        blockSizeBytes = blockSize;
        senderStreams = peerSenderStreams;
        error = null;
        return true;
    }

    /// <summary>
    /// The largest sender-side byte undercount attributable to iperf3's own
    /// end-of-test sender-thread cancellation: one in-flight block per sender stream.
    /// </summary>
    internal static long PeerSentUndercountAllowance(int blockSizeBytes, int senderStreams)
    {
        // Both factors must be at least 1; TryReadPeerBlockShape only succeeds with values that
        // pass these checks.
        ArgumentOutOfRangeException.ThrowIfLessThan(blockSizeBytes, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(senderStreams, 1);
        // Widening to long before multiplying avoids int overflow, e.g. 131072 blksize × 20000
        // streams exceeds int.MaxValue.
        return (long)blockSizeBytes * senderStreams;
    }

    /// <summary>
    /// Whether the FORWARD, client-sent byte mismatch stays inside the bound:
    /// peer-sent undercounts our measured receipt by at most <c>blksize × senderStreams</c>
    /// (see <see cref="PeerSentUndercountAllowance"/>).
    /// </summary>
    /// <remarks>
    /// Returns the violation text, or <c>null</c> when the shortfall is within the allowance.
    /// </remarks>
    internal static string? DescribeForwardByteMismatch(
        long peerSentBytes, long weReceivedBytes, int blockSizeBytes, int senderStreams)
    {
        var allowance = PeerSentUndercountAllowance(blockSizeBytes, senderStreams);
        // Positive when we received more than the peer reports sending; negative when the peer
        // reports more, which always passes.
        var shortfall = weReceivedBytes - peerSentBytes;
        // Worked example: blksize 131072 with 4 streams gives a 524288-byte allowance; a shortfall
        // of exactly 524288 still passes.
        if (shortfall <= allowance) return null;
        return "BIDIR INTEROP (#381): forward sum_received=" + weReceivedBytes +
               " exceeds sum_sent=" + peerSentBytes + " by " + shortfall + " bytes, past the " +
               allowance + "-byte allowance (" + blockSizeBytes + " blksize × " + senderStreams +
               " sender stream(s)) that iperf3's own end-of-test sender-thread cancellation " +
               "can lose from its count — our envelope attributed more to the peer's sends " +
               "than one in-flight block per stream can explain (the lump signature)";
    }
}
