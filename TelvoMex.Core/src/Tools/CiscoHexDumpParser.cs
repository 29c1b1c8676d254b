using System.Globalization;
using System.Text.RegularExpressions;

namespace TelvoMex.Core.Tools;

/// <summary>
/// One Ethernet frame reassembled from a <c>ciscodump</c> hex dump, in file order.
/// <see cref="Ordinal"/> is the zero-based position among the frames that parsed; callers
/// may carry their own counter rather than trusting it to stay aligned with anything else.
/// </summary>
public sealed record ParsedFrame(
    int Ordinal,
    byte[] Bytes,
    bool AmbiguousTail,
    double? SummarySeconds = null);

/// <summary>
/// A file the parser refused, with enough context to put in a diagnostic without having to
/// go back and find the file.
/// </summary>
public sealed record HexDumpFault(int LineNumber, string Line, string Reason);

/// <summary>
/// Incremental parser for the hex-dump text <c>ciscodump</c> attaches to a capture file
/// (DEC-047), as decided by the format audit <c>device/TELVOMEX_ADAPTER_OPEN_INVESTIGATION.md</c>.
///
/// The text is fed one line at a time because the parser has to keep up with a capture
/// that can span megabytes; the reassembly it performs is the same whether the whole file
/// is there or not, and the contract tests are what pin that down.
/// </summary>
public sealed class CiscoHexDumpParser
{
    /// <summary>
    /// A Cisco dump line as generated, <c>0x0000   0007 01aa fd71 …</c>. The offset rides
    /// separately from the group count so a start can be tested against the previous end
    /// without re-reading the prefix.
    /// </summary>
    private static readonly Regex OffsetLine = new(
        @"^\s*(0x)?([0-9A-Fa-f]{4,8}):?[ \t]+(.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// The per-frame summary Cisco prints between packets, <c>375           150.520000
    /// …</c>, carrying the capture timestamp in seconds that the newest-first table sort
    /// needs. Optional and never a frame boundary.
    /// </summary>
    private static readonly Regex SummaryLine = new(
        @"^\s*(\d+)\s+(\d+\.\d+)\s+\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Greatest number of bytes a single hex line can carry. Discovery fixes the writer's
    /// width, so this is the hard ceiling the parser enforces rather than a target it
    /// reaches for; it is also the width used for <see cref="ParsedFrame.AmbiguousTail"/>
    /// detection until a packet's own final line is known.
    /// </summary>
    public const int DefaultLineWidth = 16;

    /// <summary>
    /// Per-packet state: the bytes so far, the packet's base offset, whether its latest line was
    /// short, and the summary seconds pending for the next packet and attached to the open one.
    /// </summary>
    private readonly List<byte> _bytes = new();
    private bool _inPacket;
    private long _base;
    private bool _lastLineShort;
    private bool _ambiguousTail;
    private double? _pendingSummarySeconds;
    private double? _packetSummarySeconds;

    /// <summary>Lines seen so far, so a fault can say where the file went wrong.</summary>
    public int LinesSeen { get; private set; }

    /// <summary>
    /// Also the ordinal of the next frame. Bytes dropped by a fault never count.
    /// </summary>
    public int FramesCompleted { get; private set; }

    public int AmbiguousTails { get; private set; }

    /// <summary>
    /// The width the file was generated with, learned from its own short closing lines the
    /// way discovery recommends. Bytes are never taken on faith: a value here is the
    /// observed width of the file, and the parser still refuses any line longer than it.
    /// </summary>
    public int? LineWidth { get; private set; }

    /// <summary>
    /// Why parsing stopped, if it did, in which case every frame from that point on is
    /// refused rather than guessed at and the text carrying the fault.
    /// </summary>
    public HexDumpFault? Fault { get; private set; }

    public bool Faulted => Fault is not null;

    /// <summary>
    /// Feed one line of dump text.
    ///
    /// Returns the frame that this line closed, in file order, or <c>null</c> when the line
    /// only extended a packet in progress, announced one, or carried nothing the parser
    /// needs. Frames are returned as soon as the boundary is known rather than held for the
    /// whole file, which is what lets the progress screen stream live frames.
    /// </summary>
    public ParsedFrame? Push(string line)
    {
        LinesSeen++;

        // LinesSeen is counted before this check, so fault line numbers are one-based. After a
        // fault every line is ignored but still counted.
        if (Faulted) return null;

        // Summary lines are tested before the offset form because one whose index has four or more
        // digits, such as 1375 150.520000, would also match OffsetLine.
        var summary = SummaryLine.Match(line);
        if (summary.Success)
        {
            // A summary line is the gap a packet's end cannot be located against, so it
            // closes the packet rather than riding along with it.
            var closed = ClosePacket();
            // The regex already guarantees digits around a dot, and the invariant culture keeps
            // that dot a decimal point in any locale. The seconds wait for the next packet Open
            // starts, not the one just closed.
            _pendingSummarySeconds = double.Parse(
                summary.Groups[2].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture);
            return closed;
        }

        var m = OffsetLine.Match(line);
        if (!m.Success)
        {
            // Blank lines, table rows, prompts, and anything else that is not the body of
            // a packet are simply no bytes at all and also end one: the gap between packets
            // is how the offset alone would end up being compared against a fabricated base.
            return ClosePacket();
        }

        // A line is capped at the learned width, or 16 until one is learned; groups past the cap
        // are left unread.
        var (values, stop) = TokenizeHex(m.Groups[3].Value, LineWidth ?? DefaultLineWidth);
        if (values.Count == 0)
        {
            return ClosePacket();
        }

        // Group 2 holds at most eight hex digits and no 0x, so it always fits a long.
        var offset = long.Parse(m.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        ParsedFrame? closedFrame = null;

        if (_inPacket)
        {
            // A continuation means the offset equals base plus bytes held, so base 0x0000 with 16
            // bytes expects 0x0010 next. The first such continuation fixes LineWidth to the first
            // line's byte count, since that line was not short.
            if (offset == _base + _bytes.Count)
            {
                // The common case: a wrapped continuation of the same packet. A short line
                // is padding and may only ever legally close one, so one arriving where
                // bytes are still due means the file is internally inconsistent rather than
                // ambiguous — refusing beats stitching a packet back together wrongly.
                if (_lastLineShort)
                {
                    RecordFault(line, "a hex line shorter than the line width can only be " +
                                      "the last line of a packet, and this line continues it");
                    return null;
                }

                // Learn the width the writer used, but only from a full line, so a short
                // first line of a packet cannot redefine it downwards.
                LineWidth ??= _bytes.Count;
            }
            else
            {
                // Any other offset ends the current packet, and a new one is accepted only if it
                // restarts at the same base. With base 0x0000 and 60 bytes held, 0x0000 opens the
                // next packet while 0x0020 faults.
                var futureBase = _base;
                // The packet is closed before the check, so even when this line faults the
                // finished packet is still returned.
                closedFrame = ClosePacket();

                if (offset != futureBase)
                {
                    RecordFault(line, $"offset 0x{offset:X} is neither the next byte of the current " +
                                      $"packet nor its base 0x{futureBase:X}");
                    return closedFrame;
                }

                Open(offset);
            }
        }
        else
        {
            // Outside a packet, for example after a gap or summary line, any offset opens one. The
            // same-base rule applies only to packets that follow with no gap.
            Open(offset);
        }

        _bytes.AddRange(values);
        // Short is judged against the width in force: at 16, a 14-byte line is short and is legal
        // only as a packet's last line.
        _lastLineShort = values.Count < (LineWidth ?? DefaultLineWidth);

        // This is rewritten for each line, so only a packet's last line decides. A short line that
        // stopped at a double-space gap is a clean end; one that ran to the line's end or hit
        // other text is flagged.
        _ambiguousTail = (stop is StopReason.EndOfLine or StopReason.NonHexToken) && _lastLineShort;

        return closedFrame;
    }

    /// <summary>
    /// Called when the file has ended, to close the last packet.
    ///
    /// Returns <c>null</c> when there is nothing to close or when parsing stopped
    /// <see cref="Faulted"/>. The fault is not handed back from a second place because it is
    /// already on the parser for as long as the caller holds it.
    /// </summary>
    public ParsedFrame? Complete() => Faulted ? null : ClosePacket();

    /// <summary>
    /// Parse an already-loaded file's lines in one go, for the contract tests and the
    /// parser tester. The switch path feeds <see cref="Push"/> instead so frames can
    /// surface as the dump is captured.
    ///
    /// <paramref name="fault"/> is set when the text was refused, and the frames up to the
    /// refusal are still returned: discarding what parsed cleanly beforehand would throw
    /// away a session's worth of data on a single bad line.
    /// </summary>
    public static IReadOnlyList<ParsedFrame> ParseAll(IEnumerable<string> lines, out HexDumpFault? fault)
    {
        var parser = new CiscoHexDumpParser();
        var frames = new List<ParsedFrame>();

        foreach (var line in lines)
        {
            if (parser.Push(line) is { } frame) frames.Add(frame);
        }

        // This closes the last packet, which no boundary line followed. It returns null after a
        // fault, because RecordFault already dropped the partial packet.
        if (parser.Complete() is { } tail) frames.Add(tail);

        fault = parser.Fault;
        return frames;
    }

    /// <summary>
    /// Parse an already-loaded file's lines, discarding any fault. A file whose tail is
    /// damaged therefore yields its leading frames and nothing else; callers that need to
    /// know whether the whole file parsed cleanly should use <see cref="ParseAll"/> or
    /// <see cref="Push"/> and look at <see cref="Faulted"/>.
    /// </summary>
    public static IEnumerable<ParsedFrame> Parse(IEnumerable<string> lines)
        => ParseAll(lines, out _);

    /// <summary>
    /// Why tokenizing stopped, which decides whether a short line can be trusted as the
    /// last line of its packet (see <see cref="ParsedFrame.AmbiguousTail"/>).
    /// </summary>
    private enum StopReason
    {
        /// <summary>Everything through to the end of the line was hex.</summary>
        EndOfLine,

        /// <summary>Two or more blanks where the column separator is <c>" "</c> mid-packet.</summary>
        DoubleSpaceGap,

        /// <summary>Text that is not a hex group, including a second <c>0x</c> mid-line.</summary>
        NonHexToken,

        /// <summary>The line already carried as many bytes as any line is allowed to.</summary>
        WidthReached,
    }

    /// <summary>
    /// Tokenize the hex groups of one line: the separator is <c>" "</c>, so every single
    /// blank between groups is just a separator while two or more blanks after the first
    /// group mean the writer has changed its column width.
    ///
    /// A hex group may be two, four, or eight digits; the groups are read byte by byte
    /// until the line ends, a gap or non-hex token appears, or <paramref name="width"/>
    /// bytes have been read.
    /// </summary>
    private static (List<byte> Bytes, StopReason Stop) TokenizeHex(string rest, int width)
    {
        var values = new List<byte>(DefaultLineWidth);
        var i = 0;

        while (true)
        {
            var gap = 0;
            while (i < rest.Length && rest[i] is ' ' or '\t') { i++; gap++; }

            if (i >= rest.Length) return (values, StopReason.EndOfLine);

            // This is checked only once a byte is read, so leading blanks never stop a line. For
            // example, 0007 01aa followed by two blanks and an ASCII column stops after four
            // bytes.
            if (values.Count > 0 && gap >= 2) return (values, StopReason.DoubleSpaceGap);

            var start = i;
            while (i < rest.Length && rest[i] is not (' ' or '\t')) i++;
            var token = rest.AsSpan(start, i - start);

            // Three-digit groups, six-digit groups and text such as an ASCII column end the line
            // here without a fault.
            if (!IsHexGroup(token)) return (values, StopReason.NonHexToken);

            // A group that would cross the width is refused whole rather than split: at width 16,
            // 14 bytes followed by an eight-digit group stop at 14.
            if (values.Count + token.Length / 2 > width) return (values, StopReason.WidthReached);

            // Group lengths are even, so every two-character slice is one whole byte.
            for (var k = 0; k < token.Length; k += 2)
            {
                values.Add(byte.Parse(token.Slice(k, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }

            if (values.Count >= width) return (values, StopReason.WidthReached);
        }
    }

    /// <summary>A hex group is one byte, a half word, or a word.</summary>
    private static bool IsHexGroup(ReadOnlySpan<char> token)
    {
        return token.Length is 2 or 4 or 8 && AllHex(token);

        static bool AllHex(ReadOnlySpan<char> s)
        {
            foreach (var c in s)
            {
                if (!Uri.IsHexDigit(c)) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Resets all per-packet state and hands the pending summary seconds to this packet, so a
    /// summary line applies to the packet after it.
    /// </summary>
    private void Open(long offset)
    {
        _inPacket = true;
        _base = offset;
        _bytes.Clear();
        _lastLineShort = false;
        _ambiguousTail = false;
        _packetSummarySeconds = _pendingSummarySeconds;
        _pendingSummarySeconds = null;
    }

    private ParsedFrame? ClosePacket()
    {
        if (!_inPacket) return null;

        _inPacket = false;

        if (_bytes.Count == 0)
        {
            // An offset line with nothing after it. Reset so the next packet cannot inherit
            // a base it has no bytes for.
            return null;
        }

        // ToArray copies the bytes, so the Clear below leaves the returned frame intact.
        var frame = new ParsedFrame(FramesCompleted, _bytes.ToArray(), _ambiguousTail, _packetSummarySeconds);
        FramesCompleted++;

        if (_ambiguousTail) AmbiguousTails++;

        _bytes.Clear();
        _packetSummarySeconds = null;
        return frame;
    }

    private void RecordFault(string line, string reason)
    {
        // LinesSeen already includes this line, so the fault names the line that caused it.
        Fault = new HexDumpFault(LinesSeen, line, reason);

        // Nothing the unclosed packet held is trustworthy after a bad line.
        _inPacket = false;
        _bytes.Clear();
    }
}
