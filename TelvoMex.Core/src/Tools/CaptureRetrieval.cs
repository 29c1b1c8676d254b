namespace TelvoMex.Core.Tools;

/// <summary>
/// How a capture was brought back from the device, where it was written, and how much.
/// </summary>
public sealed record CaptureRetrieval(
    RetrievalOutcome Outcome,
    RetrievalMethod Method,
    string? FilePath,
    int? PacketsWritten,
    long BytesWritten,
    TimestampFidelity Timestamps,
    string? Detail)
{
    /// <summary>
    /// NotAttempted records 0 packets rather than null, so PacketsWrittenText shows "0" for it, not
    /// "?".
    /// </summary>
    public static readonly CaptureRetrieval NotAttempted = new(
        RetrievalOutcome.NotAttempted, RetrievalMethod.None,
        null, 0, 0, TimestampFidelity.CaptureStartOnly, null);

    /// <summary>"?" when the count is unknown — never a plausible 0.</summary>
    public string PacketsWrittenText =>
        PacketsWritten?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) ?? "?";
}
