using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Parses OS ARP/neighbour-table output into <see cref="ArpTableEntry"/> rows.
/// </summary>
/// <remarks>
/// <para>The seam stays pure — unit-testable against captured output, no OS state.
/// <c>ip neigh</c> (<c>192.168.1.1 dev wlan0 lladdr aa:bb:cc:dd:ee:ff REACHABLE</c>) captures the
/// neighbour MAC and its state by keyword; BSD / net-tools
/// (<c>? (192.168.1.1) at aa:bb:cc:dd:ee:ff [ether] on wlan0</c>) captures its MAC and flags
/// <c>permanent</c>.</para>
/// <para>Nothing is guessed from a HEADER or a TRAILER: a row is taken only when an address is present,
/// <c>INCOMPLETE</c> records one too (with an empty MAC), and junk yields nothing. An incomplete entry is
/// kept — the table really contains the address — but carries no MAC, so it verifies nothing.</para>
/// </remarks>
public static class ArpTableParser
{
    /// <summary>Parses a full ARP/neighbour-table read into rows, dropping header/trailer/blank lines.</summary>
    public static IReadOnlyList<ArpTableEntry> Parse(string output)
    {
        var entries = new List<ArpTableEntry>();
        // Null, empty or whitespace-only output gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(output))
        {
            return entries;
        }

        // Only '\n' splits; the Trim below removes the '\r' of CRLF output.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // `ip neigh` (Linux iproute2) first, then the BSD / net-tools `arp -a` form. A line matching
            // neither is a header/trailer/blank and produces NO row.
            if (TryParseIpNeighLine(line) is { } neigh)
            {
                // ip neigh is tried first. A BSD line starts with "?", which fails that parser's
                // first-token IP check, so a line never yields two rows.
                entries.Add(neigh);
            }
            else if (TryParseBsdOrNetToolsLine(line) is { } arp)
            {
                entries.Add(arp);
            }
        }

        return entries;
    }

    /// <summary>
    /// Normalizes a raw MAC to <c>AA:BB:CC:DD:EE:FF</c> (upper-case, colon-separated), or "" when it is
    /// not a valid MAC, so the seam only ever publishes a well-formed hardware address.
    /// </summary>
    public static string NormalizeMac(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var value = raw.Trim();
        // ':' wins over '-'. A mixed-separator MAC keeps the other separator inside a group and
        // fails the hex check.
        var sep = value.Contains(':') ? ':' : value.Contains('-') ? '-' : '\0';
        if (sep == '\0')
        {
            return "";
        }

        var groups = value.Split(sep);
        // Dotted forms such as aabb.ccdd.eeff have no ':' or '-' and were already refused above.
        if (groups.Length != 6)
        {
            return "";
        }

        var normalized = new string[6];
        for (var i = 0; i < 6; i++)
        {
            var g = groups[i];
            if (g.Length is < 1 or > 2 || g.Any(static c => !Uri.IsHexDigit(c)))
            {
                return "";
            }

            // Groups of one digit are padded, so a:b:c:d:e:f becomes 0A:0B:0C:0D:0E:0F.
            normalized[i] = g.PadLeft(2, '0').ToUpperInvariant();
        }

        return string.Join(":", normalized);
    }

    // <192.168.1.1> dev <wlan0>(field after "dev") [lladdr <aa:bb:cc:dd:ee:ff>] <REACHABLE|STALE|...>(uppercase last field).
    private static ArpTableEntry? TryParseIpNeighLine(string line)
    {
        // Splits on spaces only.
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than three tokens cannot hold an IP, "dev" and an interface name.
        if (tokens.Length < 3)
        {
            return null;
        }

        // The first token is the IP — the record anchor: blank/header/trailer lines lack one.
        if (!IPAddress.TryParse(tokens[0], out _))
        {
            return null;
        }

        var devIndex = Array.FindIndex(tokens, static t => t.Equals("dev", StringComparison.Ordinal));
        if (devIndex < 0 || devIndex + 1 >= tokens.Length)
        {
            return null;
        }

        var interfaceName = tokens[devIndex + 1];
        var lladdrIndex = Array.FindIndex(tokens, static t => t.Equals("lladdr", StringComparison.Ordinal));
        // A present MAC is validated; a MALFORMED one falls through to the incomplete path (no MAC) — a
        // corrupt neighbour must not be offered as verification evidence.
        var mac = lladdrIndex >= 0 && lladdrIndex + 1 < tokens.Length ? NormalizeMac(tokens[lladdrIndex + 1]) : "";

        // The trailing neighbour STATE is the last fully-uppercase 2+ letter token after the dev clause.
        // An INCOMPLETE record (no lladdr, just a state) still qualifies as a real row: the address is in
        // the table, but with no MAC it verifies nothing.
        var state = "";
        // The scan runs backwards and stops after the "dev" token. Lowercase flags such as
        // "router" are skipped, so "... lladdr aa:bb:cc:dd:ee:ff router STALE" gives "stale".
        for (var i = tokens.Length - 1; i > devIndex; i--)
        {
            if (tokens[i].Length > 1 && tokens[i].All(char.IsAsciiLetterUpper))
            {
                state = tokens[i].ToLowerInvariant();
                break;
            }
        }

        if (state.Length == 0)
        {
            // With no state keyword, a valid MAC counts as dynamic and a missing one as
            // incomplete.
            state = mac.Length > 0 ? "dynamic" : "incomplete";
        }

        return new ArpTableEntry(
            IpAddress: tokens[0],
            MacAddress: mac,
            Type: state,
            InterfaceId: interfaceName,
            InterfaceName: interfaceName);
    }

    // Pattern (BSD & net-tools): (192.168.1.1) at aa:bb:cc:dd:ee:ff [ether] on wlan0 — or "(incomplete)"
    // with no MAC, or a trailing "permanent" flag on a manually-added entry.
    private static ArpTableEntry? TryParseBsdOrNetToolsLine(string line)
    {
        var openParen = line.IndexOf('(');
        // When '(' is absent, openParen + 1 is 0, so this search stays in range before the check
        // below.
        var closeParen = line.IndexOf(')', openParen + 1);
        if (openParen < 0 || closeParen < 0)
        {
            return null;
        }

        // The first parenthesised field is the IP. "(incomplete)" appears later, after "at".
        var ip = line[(openParen + 1)..closeParen];
        if (!IPAddress.TryParse(ip, out _))
        {
            return null;
        }

        var tail = line[(closeParen + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var atIndex = Array.FindIndex(tail, static t => t.Equals("at", StringComparison.Ordinal));
        // "(incomplete)" after "at" has no separator, so it normalizes to "" and the row becomes
        // incomplete.
        var mac = atIndex >= 0 && atIndex + 1 < tail.Length ? NormalizeMac(tail[atIndex + 1]) : "";

        var onIndex = Array.FindIndex(tail, static t => t.Equals("on", StringComparison.Ordinal));
        var interfaceName = onIndex >= 0 && onIndex + 1 < tail.Length ? tail[onIndex + 1] : "";

        // A missing MAC always means incomplete. "permanent" (BSD) or "PERM" (net-tools) marks a
        // permanent entry; anything else is dynamic.
        var state = mac.Length == 0 ? "incomplete" : tail.Any(static t => t.Equals("permanent", StringComparison.OrdinalIgnoreCase) || t.Equals("PERM", StringComparison.Ordinal)) ? "permanent" : "dynamic";

        return new ArpTableEntry(
            IpAddress: ip,
            MacAddress: mac,
            Type: state,
            InterfaceId: interfaceName,
            InterfaceName: interfaceName);
    }
}
