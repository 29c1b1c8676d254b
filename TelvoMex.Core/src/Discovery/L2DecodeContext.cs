using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Discovery;

/// <summary>
/// What a row's decoder is handed for one frame: the whole frame, the body after the
/// discriminator, both addresses, the capture time, and the row and discriminator that admitted it.
/// </summary>
public sealed class L2DecodeContext
{
    /// <summary>The whole captured frame, from the destination MAC on.</summary>
    public required byte[] RawFrame { get; init; }

    /// <summary>
    /// The body after the discriminator (<see cref="L2Discriminator.PayloadOffset"/>): past the
    /// EtherType, the LLC header or the SNAP header. Empty when the frame ends there.
    /// </summary>
    public required byte[] Payload { get; init; }

    /// <summary>Source MAC, canonical colon form.</summary>
    public required string SourceMac { get; init; }

    /// <summary>Destination MAC, canonical colon form.</summary>
    public required string DestMac { get; init; }

    /// <summary>Capture time.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>What the frame's own header fields asked for.</summary>
    public required L2Discriminator Discriminator { get; init; }

    /// <summary>The intake-table row whose term admitted the frame.</summary>
    public required L2ProtocolEntry Entry { get; init; }

    public required ILogger Logger { get; init; }

    /// <summary>
    /// The row for a frame its decoder declines: admitted by <see cref="Entry"/>, shown under the
    /// row's name, but typed <see cref="L2FrameType.Unknown"/> and saying why nothing was read,
    /// rather than a guessed reading of a body that is not the layout.
    /// </summary>
    public L2Frame NotDecoded(string reason)
    {
        Logger.LogDebug("{Identity} frame from {Src} not decoded: {Reason}", Entry.Identity, SourceMac, reason);
        return new L2Frame
        {
            Timestamp = Timestamp,
            SourceMac = SourceMac,
            DestMac = DestMac,
            FrameType = L2FrameType.Unknown,
            ProtocolLabel = Entry.Identity,
            RawData = RawFrame,
            Length = RawFrame.Length,
            Summary = $"{Entry.Identity}: not decoded — {reason}",
            DecodedDetail =
                $"{Entry.Identity} ({Entry.Description}) — not decoded\n" +
                $"  Reason:   {reason}\n" +
                $"  Observed: {Discriminator.Describe()}\n" +
                $"  Dst MAC:  {DestMac}\n" +
                $"  Src MAC:  {SourceMac}\n" +
                $"  Length:   {RawFrame.Length} bytes ({Payload.Length} after the header)\n",
        };
    }
}
