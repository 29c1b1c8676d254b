using PacketDotNet;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// One protocol decoder in the <see cref="PacketDecoderEngine"/> chain. The engine offers a
/// packet only to decoders whose <see cref="Transport"/> equals the packet's IP protocol and
/// whose <see cref="CanDecode"/> accepts its evidence; the first one that decodes without
/// throwing claims the packet.
/// </summary>
public interface IProtocolDecoder
{
    /// <summary>The IP protocol (UDP, IGMP, PIM ...) this decoder reads.</summary>
    ProtocolType Transport { get; }

    /// <summary>True when the wire evidence (ports, group, payload) is this decoder's protocol.</summary>
    bool CanDecode(PacketEvidence evidence);

    /// <summary>
    /// Fills in <see cref="MulticastPacket.Protocol"/>, <see cref="MulticastPacket.Summary"/> and
    /// <see cref="MulticastPacket.DecodedDetail"/> from the packet's bytes.
    /// </summary>
    void Decode(MulticastPacket packet);
}
