namespace TelvoMex.Core.Discovery;

/// <summary>
/// One row of <see cref="L2AdmissionTable"/>: the admission term that selects a protocol's
/// frames, the name it is shown under, and the decoder that reads what the term admits.
/// </summary>
public sealed record L2ProtocolEntry
{
    /// <summary>Short protocol name shown on decoded rows, e.g. "LLDP", "PVST+".</summary>
    public required string Identity { get; init; }

    /// <summary>The protocol's full name and standard.</summary>
    public required string Description { get; init; }

    /// <summary>The term that admits the row's frames — the row's key.</summary>
    public required L2AdmissionTerm Admission { get; init; }

    /// <summary>The frame type this row's frames are.</summary>
    public required L2FrameType FrameType { get; init; }

    /// <summary>
    /// Reads a frame the term admitted. Null for a row declared without a decoder: its frames
    /// are still shown, marked as not decoded.
    /// </summary>
    public Func<L2DecodeContext, L2Frame>? Decoder { get; init; }
}
