using PacketDotNet;
using System;
using System.Linq;
using System.Text;

namespace TelvoMex.Core.Multicast;

public sealed class WsDiscoveryDecoder : IProtocolDecoder
{
    public ProtocolType Transport => ProtocolType.Udp;

    public bool CanDecode(PacketEvidence e) =>
        e.DestPort == 3702 || (e.GroupAddress == "239.255.255.250" && e.DestPort != 1900);

    public void Decode(MulticastPacket p)
    {
        p.Protocol = "WS-Discovery";
        if (p.RawData.Length == 0)
        {
            p.Summary = "WS-Discovery (empty)";
            p.DecodedDetail = "(no data)";
            return;
        }

        var text = Encoding.UTF8.GetString(p.RawData);
        var sb = new StringBuilder();
        sb.AppendLine("WS-Discovery (SOAP/UDP)");

        string action = ExtractXmlValue(text, "Action") ?? "";
        string messageId = ExtractXmlValue(text, "MessageID") ?? "";
        string replyTo = ExtractXmlValue(text, "Address") ?? "";
        string types = ExtractXmlValue(text, "Types") ?? "";
        string xAddrs = ExtractXmlValue(text, "XAddrs") ?? "";
        string to = ExtractXmlValue(text, "To") ?? "";

        // Longer names are tested first because the shorter ones are substrings; an action
        // containing ProbeMatches also contains Probe. An unrecognised action falls back to the
        // text after its last slash.
        string actionType = action.Contains("ProbeMatches") ? "ProbeMatches"
            : action.Contains("Probe") ? "Probe"
            : action.Contains("ResolveMatches") ? "ResolveMatches"
            : action.Contains("Resolve") ? "Resolve"
            : action.Contains("Hello") ? "Hello"
            : action.Contains("Bye") ? "Bye"
            : action.Length > 0 ? action[(action.LastIndexOf('/') + 1)..]
            : "Unknown";

        sb.AppendLine($"  Action:     {actionType}");
        if (!string.IsNullOrEmpty(messageId)) sb.AppendLine($"  MessageID:  {messageId}");
        if (!string.IsNullOrEmpty(to))        sb.AppendLine($"  To:         {to}");
        if (!string.IsNullOrEmpty(replyTo))   sb.AppendLine($"  Endpoint:   {replyTo}");
        if (!string.IsNullOrEmpty(types))     sb.AppendLine($"  Types:      {types}");
        if (!string.IsNullOrEmpty(xAddrs))    sb.AppendLine($"  XAddrs:     {xAddrs}");

        var parts = new System.Collections.Generic.List<string> { $"WS-Discovery {actionType}" };
        if (!string.IsNullOrEmpty(replyTo) && replyTo.StartsWith("urn:uuid:"))
            parts.Add(replyTo[9..Math.Min(45, replyTo.Length)]);
        else if (!string.IsNullOrEmpty(types))
            parts.Add(types.Length > 40 ? types[..40] + "..." : types);

        p.Summary = string.Join(" — ", parts);
        p.DecodedDetail = sb.ToString();
    }

    /// <summary>
    /// Returns null when no matching opening tag is found, the tag never closes, or no '&lt;'
    /// follows it. The value is the trimmed text up to the next '&lt;', so an element with children
    /// yields only the text before its first child.
    /// </summary>
    private static string? ExtractXmlValue(string xml, string localName)
    {
        int start = -1;
        string nsPattern = ":" + localName;
        string plainPattern = "<" + localName + ">";

        // A prefixed tag such as "<d:Types>" or "<d:Types attr=...>" matches ":Types" followed by
        // '>' or whitespace; closing tags such as "</d:Types>" are skipped.
        for (int pos = xml.IndexOf(nsPattern, StringComparison.Ordinal); pos >= 0;
             pos = xml.IndexOf(nsPattern, pos + 1, StringComparison.Ordinal))
        {
            int after = pos + nsPattern.Length;
            int lt = xml.LastIndexOf('<', pos);
            // The prefix between '<' and ':' must contain no whitespace, so a colon inside text or
            // an attribute value is not taken as a tag.
            if (after < xml.Length && (xml[after] == '>' || char.IsWhiteSpace(xml[after]))
                && lt >= 0 && xml[lt + 1] != '/' && !xml[(lt + 1)..pos].Any(char.IsWhiteSpace))
            {
                start = pos;
                break;
            }
        }
        if (start >= 0)
            start = xml.IndexOf('>', start) + 1;
        else
        {
            // Without a prefixed match, only an unprefixed tag with no attributes, such as
            // "<Types>", is found.
            start = xml.IndexOf(plainPattern, StringComparison.Ordinal);
            if (start >= 0)
                start += plainPattern.Length;
        }
        if (start <= 0) return null;

        int end = xml.IndexOf('<', start);
        if (end < 0) return null;

        return xml[start..end].Trim();
    }
}
