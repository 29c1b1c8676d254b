/*
 * Maps an IP address to its origin AS number and holder name, offline first from two
 * gzip-compressed tables embedded in the assembly, else through Cymru DNS TXT queries sent over
 * raw UDP. ResolveAsync rejects unparsable and private addresses, then tries the per-address
 * cache, then the prefix table, then the airgap policy, and only then calls LookupCymruAsync.
 * LookupCymruAsync builds the query name, encodes it with BuildDnsTxtQuery and decodes the answer
 * with ParseDnsTxtResponse. The prefix table, the name table and the cache are shared state.
 * LoadDatabase and LoadAsNames swap either table in at any time, and a holder name always comes
 * from the name table before any network lookup.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TelvoMex.Core.Settings;

namespace TelvoMex.Core.Asn;

/// <summary>Resolves an IP address to its holder: the origin AS, plus the organization name for it where the name table carries one (see AsNameTable).</summary>
public class AsnResolver : IAsnResolver
{
    // Routeviews prefix + AS table, shipped in the assembly as a GZip-compressed manifest
    // resource and decompressed on load.
    const string EmbeddedResourceName = "TelvoMex.Core.Resources.asn-routeviews.tsv.gz";
    /// <summary>
    /// The name table ships as a separate resource, so either table can be missing while the other
    /// still loads.
    /// </summary>
    const string EmbeddedNamesResourceName = "TelvoMex.Core.Resources.asn-names.tsv.gz";

    readonly ILogger<AsnResolver> _logger;
    readonly IAirgapPolicy _airgapPolicy;
    /// <summary>
    /// Null until a table loads; ResolveAsync then skips the local lookup and goes straight to the
    /// airgap check.
    /// </summary>
    PrefixTable? _prefixTable;
    AsNameTable? _asNames;

    /// <summary>
    /// Reflects only the prefix table; a loaded name table alone does not make this true.
    /// </summary>
    public bool IsDatabaseLoaded => _prefixTable is not null;
    public DateTimeOffset? DatabaseDate { get; private set; }
    public int AsNameCount => _asNames?.Count ?? 0;

    /// <summary>
    /// Keyed by the address string exactly as the caller passed it, so two spellings of one IPv6
    /// address are cached separately. It is a concurrent dictionary so overlapping ResolveAsync
    /// calls can read and write it without a lock.
    /// </summary>
    readonly ConcurrentDictionary<string, AsnResult?> _cache = new();

    public AsnResolver(ILogger<AsnResolver> logger, IAirgapPolicy airgapPolicy)
    {
        _logger = logger;
        _airgapPolicy = airgapPolicy ?? throw new ArgumentNullException(nameof(airgapPolicy));
        // Both loads catch their own exceptions, so construction does not fail on a missing or
        // corrupt resource, it only logs.
        TryLoadEmbeddedDatabase();
        TryLoadEmbeddedAsNames();
    }

    /// <summary>
    /// Loads the routeviews prefix table from the compressed resource embedded in this
    /// assembly.
    /// </summary>
    internal void TryLoadEmbeddedDatabase()
    {
        try
        {
            var assembly = typeof(AsnResolver).Assembly;
            using var resourceStream = assembly.GetManifestResourceStream(EmbeddedResourceName);
            if (resourceStream is null)
            {
                _logger.LogWarning("ASN: embedded resource '{Name}' missing; offline ASN lookups unavailable", EmbeddedResourceName);
                return;
            }

            using var gzip = new GZipStream(resourceStream, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            var table = PrefixTable.ParseFromTsv(reader);
            // Assigned only after parsing succeeds, so an exception from the parse leaves any
            // earlier table in place and DatabaseDate unchanged.
            _prefixTable = table;
            DatabaseDate = GetAssemblyBuildDate(assembly);
            _logger.LogInformation("ASN: loaded embedded database ({Count} prefixes)", table.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ASN: failed to load embedded database — falling back to Cymru DNS only");
        }
    }

    /// <summary>
    /// Loads the AS-number → holder-name table from its own compressed resource. Absent or
    /// malformed, the resolver stays usable: every name reads as unknown, never as a wrong name.
    /// </summary>
    internal void TryLoadEmbeddedAsNames()
    {
        try
        {
            var assembly = typeof(AsnResolver).Assembly;
            using var resourceStream = assembly.GetManifestResourceStream(EmbeddedNamesResourceName);
            if (resourceStream is null)
            {
                _logger.LogWarning("ASN: embedded resource '{Name}' missing; AS names unavailable offline", EmbeddedNamesResourceName);
                return;
            }

            using var gzip = new GZipStream(resourceStream, CompressionMode.Decompress);
            // UTF-8 is stated explicitly because holder names may carry non-ASCII characters.
            using var reader = new StreamReader(gzip, System.Text.Encoding.UTF8);
            var table = AsNameTable.ParseFromTsv(reader);
            _asNames = table;
            _logger.LogInformation("ASN: loaded embedded name table ({Count} named ASNs)", table.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ASN: failed to load embedded name table — local answers will carry no name");
        }
    }

    /// <summary>
    /// Derives a build-date-ish timestamp from the assembly's own file mtime.
    /// Location is "" for in-memory/single-file assemblies; that falls back to
    /// DateTimeOffset.UtcNow.
    /// </summary>
    static DateTimeOffset GetAssemblyBuildDate(Assembly asm)
    {
        try
        {
            var path = asm.Location;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
        }
        catch
        {
            // Location/mtime unreadable under this deployment shape; "now" is the fallback.
        }

        return DateTimeOffset.UtcNow;
    }

    public void LoadDatabase(PrefixTable table, DateTimeOffset date)
    {
        // The cache is not cleared here, unlike in LoadAsNames, so addresses already answered,
        // including cached nulls, keep their old results.
        _prefixTable = table;
        DatabaseDate = date;
        _logger.LogInformation("ASN database loaded: {Count} prefixes, dated {Date:yyyy-MM-dd}", table.Count, date);
    }

    public void LoadAsNames(AsNameTable names)
    {
        ArgumentNullException.ThrowIfNull(names);

        _asNames = names;
        // Cached results carry names from the previous table; drop them so names are re-read.
        _cache.Clear();
        _logger.LogInformation("ASN name table loaded: {Count} named ASNs", names.Count);
    }

    /// <summary>
    /// Resolves the origin AS for an IP: the embedded prefix table first, then Cymru DNS fallback
    /// unless external enrichment is disabled. Results are cached per address, except a Cymru
    /// lookup that yields nothing.
    /// </summary>
    public async Task<AsnResult?> ResolveAsync(string ipAddress, CancellationToken ct = default)
    {
        // An unparsable string returns null before the cache is consulted, so it is never cached.
        if (!System.Net.IPAddress.TryParse(ipAddress, out var ip))
        {
            _logger.LogTrace("ASN resolve: invalid IP '{Ip}', skipping", ipAddress);
            return null;
        }

        if (IsPrivateOrReserved(ip))
        {
            _logger.LogTrace("ASN resolve: {Ip} is private/reserved, skipping", ipAddress);
            return null;
        }

        // A cached null is a real hit: an airgapped refusal is not retried until the cache is
        // cleared.
        if (_cache.TryGetValue(ipAddress, out var cached))
        {
            _logger.LogTrace("ASN resolve: cache hit for {Ip} → {Result}", ipAddress, cached is not null ? $"AS{cached.Asn} ({cached.AsName})" : "null");
            return cached;
        }

        // A local hit always wins, even when external enrichment is allowed; the name may still be
        // null if the name table lacks that AS.
        if (_prefixTable is not null)
        {
            var match = _prefixTable.Lookup(ip);
            if (match is not null)
            {
                var localResult = new AsnResult(match.Asn, _asNames?.Lookup(match.Asn));
                _logger.LogTrace("ASN resolve: local DB hit for {Ip} → AS{Asn} ({Name})", ipAddress, localResult.Asn, localResult.AsName ?? "no name");
                _cache[ipAddress] = localResult;
                return localResult;
            }
            _logger.LogTrace("ASN resolve: local DB miss for {Ip}, falling back to Cymru DNS", ipAddress);
        }

        // Reached on a local miss or when no prefix table is loaded.
        if (!_airgapPolicy.AllowExternalEnrichment)
        {
            _logger.LogTrace("ASN resolve: airgap enabled, skipping Cymru DNS for {Ip}", ipAddress);
            _cache[ipAddress] = null;
            return null;
        }

        _logger.LogTrace("ASN resolve: querying Cymru DNS for {Ip}", ipAddress);
        // A null Cymru result is not cached, so a timeout or empty answer is retried on the next
        // call for that address.
        var result = await LookupCymruAsync(ipAddress, ct);
        if (result is not null)
            _cache[ipAddress] = result;
        return result;
    }

    async Task<AsnResult?> LookupCymruAsync(string ipAddress, CancellationToken ct)
    {
        try
        {
            string queryName;
            // The address is parsed again here because this method takes the raw string.
            if (System.Net.IPAddress.TryParse(ipAddress, out var ipParsed) && ipParsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                var bytes = ipParsed.GetAddressBytes();
                var sb = new System.Text.StringBuilder();
                foreach (var b in bytes)
                {
                    sb.Append($"{(b >> 4):x}.");
                    sb.Append($"{(b & 0xF):x}.");
                }
                // Each byte yields two hex nibbles, and the nibble list is reversed for a
                // reverse-style name. For 2001:db8::1 the name starts "1.0.0.0." and ends
                // "8.b.d.0.1.0.0.2".
                var reversed = string.Join(".", System.Linq.Enumerable.Reverse(sb.ToString().TrimEnd('.').Split('.')));
                queryName = reversed + ".origin6.asn.cymru.com";
                _logger.LogTrace("ASN IPv6 query: {Query}", queryName);
            }
            else
            {
                var octets = ipAddress.Split('.');
                if (octets.Length != 4) return null;
                queryName = $"{octets[3]}.{octets[2]}.{octets[1]}.{octets[0]}.origin.asn.cymru.com";
            }

            var dnsQuery = BuildDnsTxtQuery(queryName);
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = 3000;
            await udp.SendAsync(dnsQuery, dnsQuery.Length, CymruFallbackResolver);

            // The async receive is bounded by this linked token, and the same 3-second budget
            // covers both round trips, the origin query and the follow-up name query.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(3000);

            var response = await udp.ReceiveAsync(timeoutCts.Token);
            var txtRecord = ParseDnsTxtResponse(response.Buffer);
            if (string.IsNullOrWhiteSpace(txtRecord)) return null;

            // The origin answer is pipe-separated with the AS number first.
            var fields = txtRecord.Split('|');
            if (fields.Length < 1) return null;

            var asnStr = fields[0].Trim();
            if (!int.TryParse(asnStr, out var asn)) return null;

            // The origin answer carries no name; take it from the name table, or else from the
            // holder's own record. When that follow-up names nothing, the result stands as a pure
            // number. The holder record's fields: AS | CC | Registry | Allocated | AS Name
            string? asName = _asNames?.Lookup(asn);
            if (asName == null)
            {
                try
                {
                    // The follow-up reuses the same socket and timeout token; any failure here
                    // only leaves the name null and keeps the number.
                    var asQuery = $"AS{asn}.asn.cymru.com";
                    var asQueryBytes = BuildDnsTxtQuery(asQuery);
                    await udp.SendAsync(asQueryBytes, asQueryBytes.Length, CymruFallbackResolver);
                    var asResponse = await udp.ReceiveAsync(timeoutCts.Token);
                    var asTxtRecord = ParseDnsTxtResponse(asResponse.Buffer);
                    if (!string.IsNullOrWhiteSpace(asTxtRecord))
                    {
                        var asInfoFields = asTxtRecord.Split('|');
                        if (asInfoFields.Length >= 5 && !string.IsNullOrWhiteSpace(asInfoFields[4]))
                            asName = asInfoFields[4].Trim();
                    }
                }
                catch { /* name enrichment only */ }
            }

            _logger.LogDebug("Cymru resolved {Ip} → AS{Asn} ({Name})", ipAddress, asn, asName ?? "no name");
            return new AsnResult(asn, asName);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Cymru ASN lookup failed for {Ip}", ipAddress);
            return null;
        }
    }

    // TELVOMEX_LOOKUP_HOST sends the TXT queries to the local stand-in's UDP port instead.
    static System.Net.IPEndPoint CymruFallbackResolver => TelvoMex.Core.Settings.LookupHostOverride.DnsServer(CymruPublicResolver);

    static readonly System.Net.IPEndPoint CymruPublicResolver = new(System.Net.IPAddress.Parse("8.8.8.8"), 53);

    static byte[] BuildDnsTxtQuery(string domain)
    {
        var packet = new MemoryStream();
        var transactionId = new byte[2];
        // A random 16-bit transaction ID; the response parser does not check it against the reply.
        System.Security.Cryptography.RandomNumberGenerator.Fill(transactionId);
        packet.Write(transactionId, 0, 2);
        // Header flags 0x0100 set Recursion Desired, then QDCOUNT is 1 and the three remaining
        // counts are zero.
        packet.Write([0x01, 0x00], 0, 2);
        packet.Write([0x00, 0x01], 0, 2);
        packet.Write(new byte[6], 0, 6);
        foreach (var label in domain.Split('.'))
        {
            // Each label is written length-prefixed, so "AS13335.asn.cymru.com" becomes 7
            // "AS13335", 3 "asn", 5 "cymru", 3 "com", then the zero root byte.
            packet.WriteByte((byte)label.Length);
            packet.Write(System.Text.Encoding.ASCII.GetBytes(label), 0, label.Length);
        }
        packet.WriteByte(0);
        // QTYPE 16 is TXT and QCLASS 1 is IN.
        packet.Write([0x00, 0x10], 0, 2);
        packet.Write([0x00, 0x01], 0, 2);
        return packet.ToArray();
    }

    static string? ParseDnsTxtResponse(byte[] response)
    {
        if (response.Length < 12) return null;
        // ANCOUNT is the big-endian word at header bytes 6–7.
        int answerCount = (response[6] << 8) | response[7];
        if (answerCount == 0) return null;
        int pos = 12;
        // Skips the echoed question name label by label; a compression pointer (top two bits set)
        // is two bytes and ends the name.
        while (pos < response.Length && response[pos] != 0)
        {
            if ((response[pos] & 0xC0) == 0xC0) { pos += 2; break; }
            pos += response[pos] + 1;
        }
        if (pos < response.Length && response[pos] == 0) pos++;
        // Skips QTYPE and QCLASS of the question.
        pos += 4;

        for (int i = 0; i < answerCount && pos < response.Length; i++)
        {
            if ((response[pos] & 0xC0) == 0xC0) { pos += 2; }
            else { while (pos < response.Length && response[pos] != 0) pos += response[pos] + 1; pos++; }
            // Each answer's fixed part is 10 bytes, type(2) class(2) TTL(4) RDLENGTH(2), and the
            // code reads type and RDLENGTH from it.
            if (pos + 10 > response.Length) return null;
            int recordType = (response[pos] << 8) | response[pos + 1];
            int rdLength = (response[pos + 8] << 8) | response[pos + 9];
            pos += 10;
            if (recordType == 16 && rdLength > 1 && pos + rdLength <= response.Length)
            {
                // Only the first length-prefixed character string of the first TXT answer is
                // returned; any later strings or records are ignored.
                int txtLen = response[pos];
                if (txtLen > 0 && pos + 1 + txtLen <= response.Length)
                    return System.Text.Encoding.ASCII.GetString(response, pos + 1, txtLen);
            }
            // Non-TXT answers, such as a CNAME ahead of the TXT, are stepped over by their
            // RDLENGTH.
            pos += rdLength;
        }
        return null;
    }

    static bool IsPrivateOrReserved(System.Net.IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        // IPv6 covers link-local, site-local, loopback, fc00::/7 and a narrow all-zero-prefix
        // case.
        if (bytes.Length == 16) // IPv6
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || System.Net.IPAddress.IsLoopback(ip))
                return true;
            
            // Unique Local Address (ULA) fc00::/7
            if (bytes[0] == 0xFC || bytes[0] == 0xFD)
                return true;
                
            // Unspecified ::/128 and ::1/128 already handled by IsLoopback,
            // but also exclude 0000:0000:... 
            if (bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[15] <= 1)
                return true;
                
            // Every other IPv6 address, including IPv4-mapped forms whose last byte is above 1,
            // goes on to lookup.
            return false;
        }

        // Any address that is neither 4 nor 16 bytes is treated as reserved.
        if (bytes.Length != 4) return true;
        return bytes[0] switch
        {
            0 => true,
            10 => true,
            127 => true,
            169 when bytes[1] == 254 => true,
            172 when bytes[1] >= 16 && bytes[1] <= 31 => true,
            192 when bytes[1] == 168 => true,
            _ => false
        };
    }
}
