using PacketDotNet;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// The exact wire evidence accepted by multicast decoders. Socket receive and
/// raw frame capture carry a different number of provenance fields, but every
/// decoder must interpret one the same way: IP protocol, transport ports,
/// destination group, and datagram bytes.
///
/// Keep this deliberately small. It is not a packet model; it is the boundary
/// that prevents one capture path from silently becoming a different protocol
/// authority than the other.
/// </summary>
public readonly record struct PacketEvidence
{
    public required ProtocolType IpProtocol { get; init; }
    public required int SourcePort { get; init; }
    public required int DestPort { get; init; }
    public required string GroupAddress { get; init; }
    public required byte[] RawData { get; init; }

    /// <summary>
    /// Counts only RawData. On the capture path this differs from MulticastPacket.Length, which is
    /// the full frame.
    /// </summary>
    public int Length => RawData.Length;

    /// <summary>
    /// RawData is the same array as the packet's, not a copy.
    /// </summary>
    public static PacketEvidence From(MulticastPacket packet) => new()
    {
        IpProtocol = packet.IpProtocol,
        SourcePort = packet.SourcePort,
        DestPort = packet.DestPort,
        GroupAddress = packet.GroupAddress,
        RawData = packet.RawData,
    };

    /// <summary>
    /// Lets a MulticastPacket be passed wherever PacketEvidence is expected.
    /// </summary>
    public static implicit operator PacketEvidence(MulticastPacket packet) => From(packet);
}
