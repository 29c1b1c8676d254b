/*
 * Labels UDP traffic to port 9522 as AllJoyn by reading the payload as ASCII text. A SEARCH or
 * IS-AT keyword picks the summary, and up to 500 characters of the text become the detail.
 */
using PacketDotNet;
using System;

namespace TelvoMex.Core.Multicast;

public sealed class AllJoynDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) => e.DestPort == 9522;

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "AllJoyn";
        var text = System.Text.Encoding.ASCII.GetString(p.RawData);
        // SEARCH is tested first, so a payload containing both keywords is summarised as SEARCH.
        if (text.Contains("SEARCH", StringComparison.OrdinalIgnoreCase))
            p.Summary = "AllJoyn Name Service SEARCH";
        else if (text.Contains("IS-AT", StringComparison.OrdinalIgnoreCase))
            p.Summary = "AllJoyn Name Service IS-AT (advertisement)";
        else
            p.Summary = $"AllJoyn ({p.Length} bytes)";
        p.DecodedDetail = $"AllJoyn Name Service\n{text[..Math.Min(500, text.Length)]}";
    }
}
