using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TelvoMex.Core.Routing.Grammars;
using TelvoMex.Core.Tools;

namespace TelvoMex.Core.Routing;

/// <summary>
/// Reads pasted IOS-family route output (<c>show ip route</c>, <c>show ipv6 route</c>) into a
/// <see cref="RouteTable"/>: one <see cref="Route"/> per printed prefix, every next-hop line under it
/// joined to it, and every line that is neither a route, a header, the legend nor noise kept as an
/// <see cref="UnparsedLine"/> so the operator sees what was left out.
/// </summary>
/// <remarks>
/// <para>
/// Classful output is reconstructed the way the device meant it: a child printed without a length
/// under a <c>172.16.0.0/24 is subnetted</c> header takes the header's mask; with no header it takes
/// its address class's natural length.
/// </para>
/// <para>
/// A next hop printed with an address and an interface forwards; one with only an address is
/// recursive and is resolved later by <see cref="RouteResolver"/>; <c>is directly connected</c> is a
/// connected leaf (a receive leaf on an <c>L</c> row), and a discard interface (Null0) discards.
/// </para>
/// </remarks>
public static class RouteTextParser
{
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    /// <summary>The legend block: <c>Codes: L - local, C - connected, …</c> and its indented continuations.</summary>
    private static readonly Regex LegendLine = new(
        @"^\s*(?:Codes:\s*)?[A-Za-z0-9*+%&]{1,3}\s+-\s+[^,]+?(?:,\s*[A-Za-z0-9*+%&]{1,3}\s+-\s+[^,]+?)*,?\s*$",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary><c>172.16.0.0/24 is subnetted, 1 subnets</c> or <c>10.0.0.0/8 is variably subnetted, …</c>.</summary>
    private static readonly Regex SubnettedHeader = new(
        @"^\s*(?<net>[0-9.]+)(?:/(?<len>\d{1,2}))?\s+is\s+(?<variably>variably\s+)?subnetted\b",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>Other table headers: the gateway of last resort and the table title (with its VRF).</summary>
    private static readonly Regex OtherHeader = new(
        @"^\s*(?:Gateway of last resort\b|(?:IPv6\s+)?Routing Table:\s*(?<vrf>\S+)?|IPv6 Routing Table\b|Default gateway is\b)",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>A device prompt, with or without the command typed after it.</summary>
    private static readonly Regex PromptLine = new(
        @"^[A-Za-z0-9._\-()/:]+[#>]\s*(?:sh(?:ow)?\s.*)?$",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// A route row: the source code with its optional subtype and flags, the prefix, and the rest of
    /// the row. The code starts in the first column; every other line of the output is indented.
    /// </summary>
    private static readonly Regex RouteStart = new(
        @"^(?<codes>(?<code>[A-Za-z])(?<star>\*)?(?:\s*(?<sub>E1|E2|IA|N1|N2|EX|L1|L2|ia|su)\b)?(?<flags>(?:\s*[*+%&])*))\s+(?<prefix>[0-9A-Fa-f:.]+(?:/\d{1,3})?)(?<rest>(?:\s.*)?)$",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>An indented next-hop line under a route: <c>[110/20] via 10.0.1.2, 00:12:11, Gi0/1</c>.</summary>
    private static readonly Regex Continuation = new(
        @"^\s+(?:\[(?<ad>\d+)/(?<metric>\d+)\]\s*)?via\s+(?<fields>.+)$",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>The payload after the prefix on a route row.</summary>
    private static readonly Regex RouteRest = new(
        @"^\s*(?:\[(?<ad>\d+)/(?<metric>\d+)\]\s*)?(?:(?<via>via\s+(?<fields>.+))|(?<connected>is directly connected(?:,\s*(?<fields>.+))?)|(?<summary>is a summary(?:,\s*(?<fields>.+))?))?\s*$",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>The printed age: <c>00:13:15</c>, <c>3d02h</c>, <c>2w4d</c>.</summary>
    private static readonly Regex AgeField = new(
        @"^(?:\d+:\d{2}:\d{2}|(?:\d+[ywdhms])+)$",
        RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// Parses <paramref name="text"/>. Refuses the whole paste only when it is empty or holds no
    /// route row at all; otherwise returns a table whose <see cref="RouteTable.Unparsed"/> lists the
    /// lines that were not understood.
    /// </summary>
    public static RouteTextParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(text))
        {
            return new RouteTextParseResult(null, "the route text is empty");
        }

        string[] lines = PasteLines.Split(text);
        List<Route> routes = [];
        List<UnparsedLine> unparsed = [];

        // The classful network a 'is subnetted' header opened, and the mask it gives children
        // printed without one (null under 'variably subnetted', whose children print their own).
        Prefix? majorNetwork = null;
        int? childLength = null;
        string? vrf = null;

        PendingRoute? pending = null;

        void Flush()
        {
            if (pending is null)
            {
                return;
            }

            if (pending.Hops.Count == 0)
            {
                unparsed.Add(new UnparsedLine(pending.LineNumber, pending.Text,
                    "a route row with no next hop — neither on its own line nor on the line after it"));
            }
            else
            {
                routes.Add(new Route
                {
                    Prefix = pending.Prefix,
                    Origin = pending.Origin,
                    NextHops = pending.Hops,
                    Flags = pending.Flags,
                    Vrf = vrf,
                    SourceLine = pending.Wrapped ? 0 : pending.LineNumber,
                });
            }

            pending = null;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            int lineNumber = i + 1;

            switch (Classify(line))
            {
                case RouteLineKind.Noise:
                case RouteLineKind.Legend:
                    continue;

                case RouteLineKind.Header:
                {
                    Flush();
                    Match sub = SubnettedHeader.Match(line);
                    if (sub.Success && Prefix.TryParseAddress(sub.Groups["net"].Value, out IPAddress net)
                        && ClassfulLength(net) is int major)
                    {
                        majorNetwork = new Prefix(net, major);
                        childLength = !sub.Groups["variably"].Success && sub.Groups["len"].Success
                            ? int.Parse(sub.Groups["len"].Value)
                            : null;
                    }
                    else
                    {
                        Match other = OtherHeader.Match(line);
                        if (other.Success && other.Groups["vrf"].Success)
                        {
                            vrf = string.Equals(other.Groups["vrf"].Value, "Default", StringComparison.OrdinalIgnoreCase)
                                ? null
                                : other.Groups["vrf"].Value;
                        }
                    }

                    continue;
                }

                case RouteLineKind.NextHopContinuation:
                {
                    if (pending is null)
                    {
                        unparsed.Add(new UnparsedLine(lineNumber, line, "a next-hop line with no route row above it"));
                        continue;
                    }

                    Match cont = Continuation.Match(line);
                    int? ad = cont.Groups["ad"].Success ? int.Parse(cont.Groups["ad"].Value) : pending.AdminDistance;
                    long? metric = cont.Groups["metric"].Success ? long.Parse(cont.Groups["metric"].Value) : pending.Metric;
                    NextHop? hop = ReadHop(pending.Origin, cont.Groups["fields"].Value, hasTarget: true, connected: false, summary: false, ad, metric);
                    if (hop is null)
                    {
                        unparsed.Add(new UnparsedLine(lineNumber, line, "the next hop names neither an address nor an interface"));
                        continue;
                    }

                    pending.Hops.Add(hop);
                    continue;
                }

                case RouteLineKind.RouteStart:
                case RouteLineKind.WrappedRouteStart:
                {
                    Flush();
                    Match row = RouteStart.Match(line);
                    string prefixText = row.Groups["prefix"].Value;
                    Prefix prefix;
                    if (prefixText.Contains('/'))
                    {
                        if (!Prefix.TryParse(prefixText, out prefix))
                        {
                            unparsed.Add(new UnparsedLine(lineNumber, line, $"'{prefixText}' is not a prefix"));
                            continue;
                        }
                    }
                    else if (!Prefix.TryParseAddress(prefixText, out IPAddress address))
                    {
                        unparsed.Add(new UnparsedLine(lineNumber, line, $"'{prefixText}' is not an address"));
                        continue;
                    }
                    else if (address.AddressFamily == AddressFamily.InterNetwork
                             && majorNetwork is Prefix majorNet && childLength is int length && majorNet.Contains(address))
                    {
                        prefix = new Prefix(address, length);
                    }
                    else if (ClassfulLength(address) is int natural)
                    {
                        prefix = new Prefix(address, natural);
                    }
                    else
                    {
                        unparsed.Add(new UnparsedLine(lineNumber, line,
                            $"'{prefixText}' is printed without a length and no header or address class gives one"));
                        continue;
                    }

                    RouteOrigin origin = ReadOrigin(row);
                    RouteFlags flags = ReadFlags(row.Groups["codes"].Value);
                    Match rest = RouteRest.Match(row.Groups["rest"].Value);
                    int? ad = rest.Groups["ad"].Success ? int.Parse(rest.Groups["ad"].Value) : null;
                    long? metric = rest.Groups["metric"].Success ? long.Parse(rest.Groups["metric"].Value) : null;

                    pending = new PendingRoute(lineNumber, line, prefix, origin, flags, ad, metric);
                    if (rest.Groups["via"].Success || rest.Groups["connected"].Success || rest.Groups["summary"].Success)
                    {
                        NextHop? hop = ReadHop(origin, rest.Groups["fields"].Value,
                            hasTarget: rest.Groups["via"].Success,
                            connected: rest.Groups["connected"].Success,
                            summary: rest.Groups["summary"].Success,
                            ad, metric);
                        if (hop is null)
                        {
                            unparsed.Add(new UnparsedLine(lineNumber, line, "the next hop names neither an address nor an interface"));
                            pending = null;
                            continue;
                        }

                        pending.Hops.Add(hop);
                    }
                    else
                    {
                        // The row stops after the prefix (or its [AD/metric]); its next hops follow on
                        // the indented lines below.
                        pending.Wrapped = true;
                    }

                    continue;
                }

                default:
                    Flush();
                    unparsed.Add(new UnparsedLine(lineNumber, line,
                        "not a route row, next-hop line, header or legend of IOS-family route output"));
                    continue;
            }
        }

        Flush();

        if (routes.Count == 0)
        {
            return new RouteTextParseResult(null,
                $"no IOS-family route row found in {lines.Length} line(s)" +
                (unparsed.Count > 0 ? $"; first not understood: line {unparsed[0].LineNumber} '{unparsed[0].Text.Trim()}'" : ""));
        }

        return new RouteTextParseResult(new RouteTable(routes, unparsed), null);
    }

    /// <summary>
    /// Which kind of line this is: blank lines and device prompts are <see cref="RouteLineKind.Noise"/>;
    /// <see langword="null"/> for a line of none of the known kinds, which becomes an unparsed line.
    /// </summary>
    private static RouteLineKind? Classify(string line)
    {
        if (string.IsNullOrWhiteSpace(line) || PromptLine.IsMatch(line))
        {
            return RouteLineKind.Noise;
        }

        if (SubnettedHeader.IsMatch(line) || OtherHeader.IsMatch(line))
        {
            return RouteLineKind.Header;
        }

        if (Continuation.IsMatch(line))
        {
            return RouteLineKind.NextHopContinuation;
        }

        Match row = RouteStart.Match(line);
        if (row.Success && RouteRest.IsMatch(row.Groups["rest"].Value))
        {
            Match rest = RouteRest.Match(row.Groups["rest"].Value);
            return rest.Groups["via"].Success || rest.Groups["connected"].Success || rest.Groups["summary"].Success
                ? RouteLineKind.RouteStart
                : RouteLineKind.WrappedRouteStart;
        }

        if (LegendLine.IsMatch(line))
        {
            return RouteLineKind.Legend;
        }

        return null;
    }

    /// <summary>
    /// One next hop from the comma-separated fields after <c>via</c> (the first field is the target)
    /// or after <c>is directly connected</c> / <c>is a summary</c> (no target).
    /// </summary>
    private static NextHop? ReadHop(RouteOrigin origin, string fieldsText, bool hasTarget, bool connected, bool summary, int? ad, long? metric)
    {
        List<string> fields = [.. fieldsText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];
        IPAddress? address = null;
        string? iface = null;
        string? age = null;
        bool receive = false;

        if (hasTarget && fields.Count > 0)
        {
            if (Prefix.TryParseAddress(fields[0], out IPAddress target))
            {
                address = target;
            }
            else
            {
                iface = fields[0];
            }

            fields.RemoveAt(0);
        }

        foreach (string field in fields)
        {
            if (AgeField.IsMatch(field))
            {
                age = field;
            }
            else if (field.Equals("directly connected", StringComparison.OrdinalIgnoreCase))
            {
                connected = true;
            }
            else if (field.Equals("receive", StringComparison.OrdinalIgnoreCase))
            {
                receive = true;
            }
            else
            {
                iface ??= field;
            }
        }

        if (address is null && iface is null)
        {
            return null;
        }

        InterfaceKind? kind = iface is not null && InterfaceNameCatalog.TryCanonicalise(iface, out InterfaceNameFamily? family, out _)
            ? family.Kind
            : null;

        NextHopKind hopKind =
            kind == InterfaceKind.Discard ? NextHopKind.Discard
            : receive || (connected && origin.Protocol == RouteProtocol.Local) ? NextHopKind.Receive
            : connected || summary || address is null ? NextHopKind.Connected
            : iface is not null ? NextHopKind.Forwarding
            : NextHopKind.Recursive;

        // A directly connected leaf has no next-hop address, even when the line printed one.
        return new NextHop(hopKind == NextHopKind.Connected ? null : address, iface, kind, ad, metric, age, hopKind);
    }

    /// <summary>The IOS legend's code table: source code and subtype to protocol and subtype.</summary>
    private static RouteOrigin ReadOrigin(Match row)
    {
        string code = row.Groups["code"].Value;
        string sub = row.Groups["sub"].Value;
        RouteProtocol protocol = code switch
        {
            "L" => RouteProtocol.Local,
            "C" => RouteProtocol.Connected,
            "S" or "U" or "P" => RouteProtocol.Static,
            "R" => RouteProtocol.Rip,
            "M" => RouteProtocol.Mobile,
            "B" => RouteProtocol.Bgp,
            "D" => RouteProtocol.Eigrp,
            "O" => RouteProtocol.Ospf,
            "i" => RouteProtocol.IsIs,
            "o" => RouteProtocol.Odr,
            "H" => RouteProtocol.Nhrp,
            "l" => RouteProtocol.Lisp,
            "m" => RouteProtocol.Omp,
            "a" => RouteProtocol.Application,
            _ => RouteProtocol.Other,
        };

        RouteSubType subType = (code, sub) switch
        {
            ("O", "IA") => RouteSubType.OspfInterArea,
            ("O", "E1") => RouteSubType.OspfExternal1,
            ("O", "E2") => RouteSubType.OspfExternal2,
            ("O", "N1") => RouteSubType.OspfNssa1,
            ("O", "N2") => RouteSubType.OspfNssa2,
            ("D", "EX") => RouteSubType.EigrpExternal,
            ("i", "L1") => RouteSubType.IsIsLevel1,
            ("i", "L2") => RouteSubType.IsIsLevel2,
            ("i", "ia") => RouteSubType.IsIsInterArea,
            ("i", "su") => RouteSubType.IsIsSummary,
            ("U", _) => RouteSubType.StaticPerUser,
            ("P", _) => RouteSubType.StaticPeriodicDownload,
            _ => RouteSubType.None,
        };

        return new RouteOrigin(protocol, subType, row.Groups["codes"].Value.Trim());
    }

    /// <summary>The legend's flag characters: <c>*</c> candidate default, <c>+</c>/<c>&amp;</c> replicated, <c>%</c> next-hop override.</summary>
    private static RouteFlags ReadFlags(string codes)
    {
        RouteFlags flags = RouteFlags.None;
        if (codes.Contains('*'))
        {
            flags |= RouteFlags.CandidateDefault;
        }

        if (codes.Contains('+') || codes.Contains('&'))
        {
            flags |= RouteFlags.Replicated;
        }

        if (codes.Contains('%'))
        {
            flags |= RouteFlags.NextHopOverride;
        }

        return flags;
    }

    /// <summary>The natural (classful) length of an IPv4 address: A /8, B /16, C /24; null for D/E and IPv6.</summary>
    private static int? ClassfulLength(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        byte first = address.GetAddressBytes()[0];
        return first switch
        {
            < 128 => 8,
            < 192 => 16,
            < 224 => 24,
            _ => null,
        };
    }

    /// <summary>A route row being assembled while its next-hop lines are read.</summary>
    private sealed class PendingRoute(int lineNumber, string text, Prefix prefix, RouteOrigin origin, RouteFlags flags, int? adminDistance, long? metric)
    {
        public int LineNumber { get; } = lineNumber;
        public string Text { get; } = text;
        public Prefix Prefix { get; } = prefix;
        public RouteOrigin Origin { get; } = origin;
        public RouteFlags Flags { get; } = flags;
        public int? AdminDistance { get; } = adminDistance;
        public long? Metric { get; } = metric;
        public List<NextHop> Hops { get; } = [];
        public bool Wrapped { get; set; }
    }
}
