using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// Runs multicast packets through an ordered chain of protocol decoders.
/// Each decoder checks if it recognises the packet and fills in protocol metadata.
/// </summary>
public sealed class PacketDecoderEngine
{
    private readonly ILogger _logger;
    private readonly List<IProtocolDecoder> _decoders;

    public PacketDecoderEngine(ILogger logger)
    {
        _logger = logger;
        // Order decides which decoder claims a packet: the first one that matches and decodes
        // without throwing wins.
        _decoders =
        [
            new IgmpDecoder(),
            new MdnsDecoder(),
            new SsdpDecoder(),
            new LlmnrDecoder(),
            new OspfDecoder(),
            new RipDecoder(),
            new EigrpDecoder(),
            new PimDecoder(),
            new VrrpDecoder(),
            new HsrpDecoder(),
            new SlpDecoder(),
            new AllJoynDecoder(),
            new AutoRpDecoder(),
            new IcmpDecoder(),
            new NetBiosNameDecoder(),
            new WsDiscoveryDecoder(),
            new GenericUdpDecoder(),
        ];
    }

    public void Decode(MulticastPacket packet)
    {
        var evidence = PacketEvidence.From(packet);
        foreach (var decoder in _decoders)
        {
            // Match on transport protocol and the decoder's own check before
            // decoding; a decoder that fails falls through to the next one.
            if (decoder.Transport == evidence.IpProtocol && decoder.CanDecode(evidence))
            {
                try
                {
                    // A decoder that throws may already have set Protocol or Summary; a later
                    // decoder can overwrite them. A Summary left behind also suppresses the
                    // fallback below.
                    decoder.Decode(packet);
                    _logger.LogTrace("Decoded {Protocol}: {Summary}", packet.Protocol, packet.Summary);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Decoder {Type} failed: {Error}", decoder.GetType().Name, ex.Message);
                }
            }
        }

        // Fallback: basic summary, naming the group when it is a known one.
        if (string.IsNullOrEmpty(packet.Summary))
        {
            packet.Protocol = packet.IpProtoDisplay;
            // A null lookup gives the summary without a group name.
            var group = MulticastGroupDatabase.Lookup(packet.GroupAddress);
            packet.Summary = group is null
                ? $"Undecoded {packet.IpProtoDisplay}, {packet.Length} bytes from {packet.SourceAddress}"
                : $"Undecoded {packet.IpProtoDisplay}, {packet.Length} bytes from {packet.SourceAddress} " +
                  $"to {group.Name} ({packet.GroupAddress})";
        }
    }
}
