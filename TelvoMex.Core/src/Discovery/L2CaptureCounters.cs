namespace TelvoMex.Core.Discovery;

/// <summary>
/// What a capture SAW, as opposed to what survived it — the measure that exposes waiting as
/// data loss under saturation.
/// </summary>
/// <remarks>
/// A sibling of <see cref="L2FrameProjection"/>, not one of its fields: what a capture saw is
/// what its HANDLER received, and reporting that inside a record that is a pure selection
/// would have manufactured an impurity to carry it.
/// Two questions: was a frame seen at all, and was a frame dropped UNDECODED rather than a
/// decoded one withheld? A head saying "N matching" does not say of how many seen, and the
/// detail window needs the unmatched remainder somewhere that is not a dead end.
/// 
/// Unidentified counts only VALID frames that the table did not decode — a discardable frame
/// was never answerable, and folding them in would make the counter grow wherever the ambient
/// traffic is greatest.
/// </remarks>
/// <param name="Discarded">SharpPcap could not read the columns; a field-valued outcome, not a capacity one.</param>
public readonly record struct L2CaptureCounters(long Seen, long Identified, long Unidentified, long Discarded);
