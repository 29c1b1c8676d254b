namespace TelvoMex.Core.Discovery;

/// <summary>
/// One captured layer-2 frame.
/// </summary>
public sealed record L2Frame
{
    /// <summary>Capture time.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Source MAC, canonical colon form.</summary>
    public required string SourceMac { get; init; }

    /// <summary>Destination MAC, canonical colon form.</summary>
    public required string DestMac { get; init; }

    /// <summary>What kind of frame this was.</summary>
    public required L2FrameType FrameType { get; init; }

    /// <summary>
    /// The captured bytes, kept so the frame can be re-decoded later.
    /// </summary>
    public required byte[] RawData { get; init; }

    /// <summary>Frame length in bytes.</summary>
    public required int Length { get; init; }

    /// <summary>One-line summary for the list view.</summary>
    public required string Summary { get; init; }

    /// <summary>Multi-line decoded detail for the Details panel.</summary>
    public required string DecodedDetail { get; init; }

    /// <summary>802.1Q VLAN ID, or -1 when the frame was untagged.</summary>
    public int VlanId { get; init; } = -1;

    /// <summary>
    /// For a neighbour-discovery frame, the <see cref="NeighborRecord"/> it carries.
    /// </summary>
    public NeighborRecord? NeighborRecord { get; init; }

    /// <summary>Display-friendly <see cref="FrameType"/> name.</summary>
    public string? ProtocolLabel { get; init; }

    /// <summary>"HH:mm:ss.fff" derived from Timestamp, for the list column.</summary>
    public string TimeDisplay => Timestamp.ToLocalTime().ToString("HH:mm:ss.fff");

    /// <summary>Display string for the frame-type column.</summary>
    public string TypeDisplay => ProtocolLabel ?? FrameType.ToString();

    /// <summary>Empty string for untagged frames, else the decimal VLAN ID.</summary>
    public string VlanDisplay => VlanId < 0 ? string.Empty : VlanId.ToString();
}
