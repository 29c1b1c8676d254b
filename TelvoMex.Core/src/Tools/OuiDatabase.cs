using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Tools;

/// <summary>
/// MAC OUI (Organizationally Unique Identifier) lookup backed by an embedded,
/// gzip-compressed copy of the IEEE registry CSV. No filesystem or network
/// dependency.
/// </summary>
public sealed class OuiDatabase
{
    private readonly ILogger<OuiDatabase> _logger;

    // Validates that a separator-stripped MAC consists of hex digits only.
    private static readonly TimeSpan PasteRegexTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The pattern accepts uppercase only, so callers must upper-case first as NormalizeMac does.
    /// It shares the two-second timeout used by every paste regex, and a run past it throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex HexOnlyPattern = new(
        @"^[0-9A-F]+$", RegexOptions.None, PasteRegexTimeout);

    // IP on the line — the first match is the IP for the MAC on that line.
    private static readonly Regex IpPattern = new(
        @"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})", RegexOptions.None, PasteRegexTimeout);
    // VLAN: Cisco-style "Vlan10" / "VLAN 10", or a MAC-table row
    // ("10    00dd.bcff.bf80    DYNAMIC    GigabitEthernet1/0/22") where the VLAN
    // is a bare number leading a MAC-address token, optionally preceded by a
    // '*' or '+' marker ("* 10 0002.b31d.cb04 DYNAMIC ...").
    private static readonly Regex VlanPattern = new(
        @"(?:Vlan|VLAN)\s*(\d+)|^\s*[\*\+]?\s*(\d{1,4})\s+[0-9A-Fa-f]", RegexOptions.IgnoreCase, PasteRegexTimeout);
    // Interface name patterns built from the shared interface name catalog.
    private static readonly Regex InterfacePattern = InterfaceNameCatalog.BuildPattern(PasteRegexTimeout);
    private static readonly Regex TrailingSlotPortPattern = InterfaceNameCatalog.BuildTrailingSlotPortPattern(PasteRegexTimeout);
    // MAC formats: colon-separated, hyphen-separated, Cisco dotted, and bare 12-hex.
    // The lookarounds stop a match from starting or ending inside a longer hex run.
    private static readonly Regex[] MacPatterns = {
        new(@"(?<![0-9A-Fa-f:])([0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2})(?![0-9A-Fa-f:])",
            RegexOptions.None, PasteRegexTimeout),
        new(@"(?<![0-9A-Fa-f-])([0-9A-Fa-f]{2}-[0-9A-Fa-f]{2}-[0-9A-Fa-f]{2}-[0-9A-Fa-f]{2}-[0-9A-Fa-f]{2}-[0-9A-Fa-f]{2})(?![0-9A-Fa-f-])",
            RegexOptions.None, PasteRegexTimeout),
        new(@"(?<![0-9A-Fa-f.])([0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4})(?![0-9A-Fa-f.])",
            RegexOptions.None, PasteRegexTimeout),
        new(@"(?<![0-9A-Fa-f])([0-9A-Fa-f]{12})(?![0-9A-Fa-f])",
            RegexOptions.None, PasteRegexTimeout),
    };

    /// <summary>True if the database has been loaded (at least one entry).</summary>
    public bool IsLoaded => _allEntries.Count > 0;

    /// <summary>Number of vendor entries loaded.</summary>
    public int EntryCount => _allEntries.Count;

    // Fast O(1) prefix → entry lookup (populated during load).
    private readonly Dictionary<string, OuiEntry> _byPrefix = new(StringComparer.OrdinalIgnoreCase);

    // Raw entries cached for vendor search.
    private readonly List<OuiEntry> _allEntries = [];

    /// <summary>
    /// Creates a new OUI database instance.
    /// Call <see cref="LoadAsync"/> to populate the dictionary from the embedded CSV.
    /// </summary>
    /// <param name="logger">Logger for diagnostics.</param>
    public OuiDatabase(ILogger<OuiDatabase> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Load the embedded OUI database into memory. Safe to call multiple times —
    /// returns immediately if already loaded.
    /// </summary>
    /// <param name="ct">Optional cancellation token for the async stream read.</param>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A missing resource or an all-skipped file leaves the list empty, so the next call tries
        // again.
        if (IsLoaded)
        {
            return; // Already loaded — idempotent.
        }

        _logger.LogDebug("Loading embedded OUI database...");
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var assembly = Assembly.GetExecutingAssembly();
        // The name must match the embedded resource's manifest name. If it is absent, every lookup
        // returns null.
        using var stream = assembly.GetManifestResourceStream("TelvoMex.Core.Resources.oui.csv.gz");
        if (stream == null)
        {
            _logger.LogWarning("OUI database resource not found in assembly");
            return;
        }

        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);

        // Header row is logged and skipped.
        var header = await reader.ReadLineAsync(ct).ConfigureAwait(false);
        // The header is not validated. Columns are read by position in ParseCsvLine.
        _logger.LogDebug("OUI CSV header: {Header}", header);

        var lineNum = 0;
        var skipped = 0;
        string? line;
        // A cancelled token either ends the loop quietly or makes ReadLineAsync throw. Entries
        // read before that stay loaded.
        while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Blank lines are not counted as skipped.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            lineNum++;
            var entry = ParseCsvLine(line);
            if (entry is null)
            {
                skipped++;
                continue;
            }

            _allEntries.Add(entry);
            // With a duplicate prefix, the later row wins the dictionary slot, but both rows stay
            // in _allEntries. Vendor search can then show both while Lookup returns only the later
            // one.
            _byPrefix[entry.Prefix] = entry;
        }

        sw.Stop();
        _logger.LogInformation("OUI database loaded: {Count} entries in {Elapsed}ms ({Skipped} skipped)",
            _allEntries.Count, sw.ElapsedMilliseconds, skipped);
    }

    /// <summary>
    /// Fast single-MAC lookup by hash table. Normalizes the input first,
    /// extracts the Block ID (first 6 hex chars), and returns the matching
    /// <see cref="OuiEntry"/> or null.
    /// </summary>
    /// <param name="macAddress">Any common MAC format — colons, hyphens, dots, or bare hex.</param>
    public OuiEntry? Lookup(string macAddress)
    {
        var normalized = NormalizeMac(macAddress);
        if (normalized == null || normalized.Length < 6)
        {
            _logger.LogDebug("Invalid MAC for OUI lookup: {Mac}", macAddress);
            return null;
        }

        // MA-S/IAB (9 hex) and MA-M (7 hex) blocks first: the registry also lists each one's
        // 6-hex parent as an MA-L row for "IEEE Registration Authority", which would hide them.
        if (normalized.Length >= 9 && _byPrefix.TryGetValue(normalized[..9], out var entry))
        {
            return entry;
        }

        if (normalized.Length >= 7 && _byPrefix.TryGetValue(normalized[..7], out entry))
        {
            return entry;
        }

        // For example, "d4-ca-6d-aa-bb-cc" becomes "D4CA6DAABBCC" and the block ID "D4CA6D".
        var blockId = normalized[..6];
        if (_byPrefix.TryGetValue(blockId, out entry))
        {
            _logger.LogDebug("OUI match for {Mac}: {Vendor} ({Prefix})",
                macAddress, entry.VendorName, entry.Prefix);
            return entry;
        }

        _logger.LogDebug("No OUI match for {Mac} (prefix {Prefix})", macAddress, blockId);
        return null;
    }

    /// <summary>
    /// Search vendor names by substring. Returns all matching entries ordered by
    /// vendor name, then prefix.
    /// </summary>
    /// <param name="vendorQuery">Case-insensitive vendor name substring.</param>
    public List<OuiEntry> SearchByVendor(string vendorQuery)
    {
        _logger.LogDebug("Vendor search: {Query}", vendorQuery);

        // An empty query matches every entry, because Contains("") is always true.
        var results = _allEntries
            .Where(e => e.VendorName.Contains(vendorQuery, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.VendorName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Prefix)
            .ToList();

        _logger.LogDebug("Vendor search '{Query}' returned {Count} entries", vendorQuery, results.Count);
        return results;
    }

    /// <summary>Look up a single prefix by Block ID string (XX:XX:XX format).</summary>
    /// <param name="prefix">Colon-separated prefix, e.g. "D4:CA:6D" or "D4CA6D".</param>
    public OuiEntry? SearchByPrefix(string prefix)
    {
        var normalized = NormalizeMac(prefix);
        if (normalized == null || normalized.Length < 6)
        {
            return null;
        }

        // Only the first six hex digits are used. "D4:CA:6D:11" looks up "D4CA6D".
        _byPrefix.TryGetValue(normalized[..6], out var entry);
        return entry;
    }

    /// <summary>Get summary of all vendors in the database, grouped by vendor name.</summary>
    /// <param name="entries">The full entry collection to summarize.</param>
    public List<VendorSummary> GetVendorSummaries(IEnumerable<OuiEntry> entries)
    {
        // Names are grouped case-insensitively. The key keeps the first entry's spelling, and
        // BlockType comes from the first entry even if the group mixes types.
        return entries
            .GroupBy(e => e.VendorName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new VendorSummary
            {
                VendorName = g.Key,
                BlockCount = g.Count(),
                BlockType = g.First().BlockType,
                Prefixes = g.Select(e => FormatPrefix(e.Prefix)).ToList(),
            })
            .OrderByDescending(v => v.BlockCount)
            .ThenBy(v => v.VendorName)
            .ToList();
    }

    /// <summary>
    /// Normalize a MAC address to an uppercase, separator-free hex string:
    /// "AABBCCDDEEFF". Strips ":" "-" "." and spaces; returns null for non-hex input.
    /// </summary>
    /// <param name="input">Any common MAC format — colons, hyphens, dots, or bare hex.</param>
    public static string? NormalizeMac(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // For example, "d4:ca:6d:aa:bb:cc" becomes "D4CA6DAABBCC". Length is not checked, so "ABC"
        // also passes and callers must test the length.
        var normalized = input
            .Replace(":", "")
            .Replace("-", "")
            .Replace(".", "")
            .Replace(" ", "")
            .Trim()
            .ToUpperInvariant();

        // Input made only of separators, such as "::", ends up empty and fails the pattern, so
        // null is returned.
        if (!HexOnlyPattern.IsMatch(normalized))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// Format a 6-char block ID prefix as XX:XX:XX.
    /// </summary>
    public static string FormatPrefix(string normalizedPrefix)
    {
        // The input must be separator-free.
        var clean = normalizedPrefix.ToUpperInvariant();
        if (clean.Length % 2 != 0)
        {
            // An odd length is padded with '0'. "ABCDEFG" becomes "AB:CD:EF:G0".
            clean += "0";
        }

        var octets = new List<string>();
        for (var i = 0; i < clean.Length; i += 2)
        {
            octets.Add(clean.Substring(i, Math.Min(2, clean.Length - i)));
        }

        return string.Join(":", octets);
    }

    /// <summary>
    /// Format a 12-char normalized MAC as XX:XX:XX:XX:XX:XX.
    /// </summary>
    public static string FormatMac(string normalizedMac)
    {
        // Short input is zero-padded and only the first 12 characters are read. "AABBCC" becomes
        // "AA:BB:CC:00:00:00".
        var padded = normalizedMac.ToUpperInvariant().PadRight(12, '0');
        return $"{padded.Substring(0, 2)}:{padded.Substring(2, 2)}:{padded.Substring(4, 2)}:{padded.Substring(6, 2)}:" +
               $"{padded.Substring(8, 2)}:{padded.Substring(10, 2)}";
    }

    /// <summary>
    /// Detect whether a MAC is multicast, locally administered, or broadcast.
    /// </summary>
    /// <param name="normalizedMac">A fully-normalized (no separators, uppercase) MAC.</param>
    public static MacAddressInfo GetMacInfo(string normalizedMac)
    {
        // Too-short input gives all flags false, which reads as "Globally Unique (OUI)".
        if (normalizedMac.Length < 2)
        {
            return new MacAddressInfo();
        }

        // First two hex chars = byte 0. Bit 0 of byte 0 = multicast,
        // bit 1 of byte 0 = locally administered.
        var firstByte = Convert.ToByte(normalizedMac[..2], 16);
        // For example, "01005E000001" has first byte 0x01, so it is multicast, and "02..." is
        // locally administered. Broadcast needs the exact 12-character uppercase string.
        // Convert.ToByte throws on non-hex input, so pass normalized input only.
        return new MacAddressInfo
        {
            IsMulticast = (firstByte & 0x01) != 0,
            IsLocallyAdministered = (firstByte & 0x02) != 0,
            IsBroadcast = normalizedMac == "FFFFFFFFFFFF",
        };
    }

    /// <summary>
    /// A MAC + IP pair found in pasted CLI output, with the VLAN and interface
    /// found on the same line.
    /// </summary>
    public record MacIpPair(string NormalizedMac, string IpAddress, string? Vlan = null, string? Interface = null);

    /// <summary>
    /// Scan free-text pasted CLI output and extract every MAC-like token.
    /// Supports colon, dash, dotted, and unseparated formats.
    /// </summary>
    /// <param name="text">Raw CLI or device-command output.</param>
    public static List<MacIpPair> ExtractMacsFromText(string text)
    {
        var seen = new HashSet<MacIpPair>();
        var results = new List<MacIpPair>();

        // Splitting on '\n' and trimming '\r' handles both LF and CRLF pastes.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');

            // Find every MAC on the line, remembering its span.
            var spans = new List<Match>();
            // Spans are collected pattern by pattern, not by text position. With mixed formats on
            // one line, results follow pattern order. The lookarounds keep the four patterns from
            // matching the same characters.
            foreach (var pattern in MacPatterns)
            {
                foreach (Match m in pattern.Matches(line))
                {
                    spans.Add(m);
                }
            }

            // Lines without a MAC are dropped whole, even if they hold an IP, VLAN or interface.
            if (spans.Count == 0)
            {
                continue;
            }

            // IPs count only where a MAC is present (a bare dotted-quad is not one).
            var ips = IpPattern.Matches(line)
                .Select(m => m.Groups[1].Value)
                .Where(ip => !ip.StartsWith("0.") && ip != "255.255.255.255")
                .ToList();

            string? vlan = null;
            // "Vlan10" or a MAC-table row with a leading VLAN number.
            var vlanMatch = VlanPattern.Match(line);
            if (vlanMatch.Success)
            {
                // Group 1 holds the "Vlan10" form and group 2 the table-row form. For example, "
                // 10    00dd.bcff.bf80 DYNAMIC" gives "10". Only the first VLAN match on a line is
                // used.
                vlan = vlanMatch.Groups[1].Success ? vlanMatch.Groups[1].Value : vlanMatch.Groups[2].Value;
            }

            // One interface per line: blank the matched MAC spans and read the
            // interface from what is left.
            var interfaceName = FindInterface(BlankSpans(line, spans));

            foreach (var span in spans)
            {
                var norm = NormalizeMac(span.Groups[1].Value);
                // The all-zero address is dropped.
                if (norm == null || norm.Length < 6 || norm == "000000000000")
                {
                    continue;
                }

                // Every MAC on the line takes the first IP left after filtering, plus the same
                // VLAN and interface.
                var pair = new MacIpPair(norm, ips.FirstOrDefault(), vlan, interfaceName);
                // Records compare by value, so the same MAC seen with a different IP, VLAN or
                // interface on another line is kept as a separate pair.
                if (seen.Add(pair))
                {
                    results.Add(pair);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// The line's interface name. Tries the catalog's interface pattern first and
    /// falls back to the trailing slot/port pattern; null when neither matches.
    /// </summary>
    private static string? FindInterface(string lineWithoutMacs)
    {
        var m = InterfacePattern.Match(lineWithoutMacs);
        if (m.Success)
        {
            return m.Groups[1].Value;
        }

        var trailing = TrailingSlotPortPattern.Match(lineWithoutMacs);
        return trailing.Success ? trailing.Groups[1].Value : null;
    }

    /// <summary>
    /// Return the line with the given match spans blanked to spaces (same length),
    /// so the interface scan can no longer read a span's contents.
    /// </summary>
    private static string BlankSpans(string line, List<Match> spans)
    {
        // The length is kept so each Match.Index from the original line still points at the same
        // characters.
        var chars = line.ToCharArray();
        foreach (var s in spans)
        {
            for (var i = s.Index; i < s.Index + s.Length; i++)
            {
                chars[i] = ' ';
            }
        }

        return new string(chars);
    }

    private static OuiEntry? ParseCsvLine(string line)
    {
        IReadOnlyList<string> fields;
        try
        {
            // Only FormatException from the field parser is caught here.
            fields = Session.CsvField.ParseLine(line, ',');
        }
        catch (FormatException)
        {
            return null; // unterminated/malformed quote: unparseable, skipped.
        }

        // Expected column order is prefix, vendor, private flag, block type. Short rows count as
        // skipped.
        if (fields.Count < 4)
        {
            return null;
        }

        // This must produce the same form as NormalizeMac, because Lookup uses the stored value as
        // the dictionary key.
        var prefix = fields[0].Replace(":", "").Replace("-", "").Trim().ToUpperInvariant();
        var vendorName = fields[1].Trim();
        var isPrivate = fields[2].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        var blockType = fields[3].Trim();

        if (string.IsNullOrEmpty(prefix) || prefix.Length < 6)
        {
            return null;
        }

        // Private rows with an empty name get a placeholder so vendor search and grouping have a
        // name.
        if (isPrivate && string.IsNullOrEmpty(vendorName))
        {
            vendorName = "(Private)";
        }

        return new OuiEntry
        {
            Prefix = prefix,
            VendorName = vendorName ?? string.Empty,
            IsPrivate = isPrivate,
            BlockType = blockType ?? string.Empty,
        };
    }
}

/// <summary>
/// Minimal metadata for a single OUI database row.
/// </summary>
public sealed record OuiEntry
{
    /// <summary>Normalized uppercase hex Block ID (no separators).</summary>
    public required string Prefix { get; init; }

    /// <summary>Vendor/Organization name from the IEEE registry.</summary>
    public required string VendorName { get; init; }

    /// <summary>True if the registry marks this block as private.</summary>
    public bool IsPrivate { get; init; }

    /// <summary>The registry block type code.</summary>
    public required string BlockType { get; init; }

    /// <summary>Formatted prefix (XX:XX:XX) for display.</summary>
    public string FormattedPrefix => OuiDatabase.FormatPrefix(Prefix);

    /// <summary>Block size description for display.</summary>
    public string BlockSize => BlockType switch
    {
        "MA-L" => "16.7M addresses (2^24)",
        "MA-M" => "1M addresses (2^20)",
        "MA-S" => "4K addresses (2^12)",
        _ => BlockType,
    };
}

/// <summary>Address traits derived from a MAC address.</summary>
public sealed record MacAddressInfo
{
    /// <summary>True if the I/G bit is set (multicast/group address).</summary>
    public bool IsMulticast { get; init; }

    /// <summary>True if the U/L bit is set (locally administered, not from OUI).</summary>
    public bool IsLocallyAdministered { get; init; }

    /// <summary>True if the MAC is the all-ones broadcast address.</summary>
    public bool IsBroadcast { get; init; }

    /// <summary>Human-readable classification.</summary>
    public string TypeDescription
    {
        get
        {
            // Order matters. FF has both low bits set, so broadcast must be tested before
            // multicast. A locally administered multicast address reports "Multicast".
            if (IsBroadcast)
            {
                return "Broadcast";
            }

            if (IsMulticast)
            {
                return "Multicast";
            }

            if (IsLocallyAdministered)
            {
                return "Locally Administered";
            }

            return "Globally Unique (OUI)";
        }
    }
}
