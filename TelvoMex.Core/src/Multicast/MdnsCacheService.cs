/*
 * Parses mDNS response packets into a case-insensitive dictionary of records that is guarded by a
 * single lock. ProcessPacket checks the 12-byte DNS header and drops queries. It then skips the
 * question section and walks every answer, authority and additional record in turn. Each record's
 * RDATA becomes a display string through ParseRdata and its TXT/SRV helpers. New keys are inserted
 * and repeated keys only get their timestamps refreshed. CacheUpdated fires after a packet adds
 * entries, after PurgeExpired removes any, and on every Clear.
 */
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Multicast;

/// <summary>
/// Parses mDNS response packets and extracts DNS records into a local cache.
/// Handles PTR, SRV, TXT, A, AAAA record types per RFC 6763.
/// </summary>
public sealed class MdnsCacheService
{
    private readonly ILogger _logger;
    /// <summary>
    /// Two CacheKey values that differ only in letter case address the same entry.
    /// </summary>
    private readonly Dictionary<string, MdnsCacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ProcessPacket, GetAll, PurgeExpired, Clear and Count take this lock around their dictionary
    /// access, so packets can be processed while other threads read or purge.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Fires when entries are added, purged or the cache is cleared.</summary>
    public event EventHandler? CacheUpdated;

    public MdnsCacheService(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Inspects a multicast packet and, if it is an mDNS response, parses and caches the records.
    /// </summary>
    public int ProcessPacket(MulticastPacket packet)
    {
        // Twelve bytes hold the six 16-bit header fields: ID, flags and the four section counts.
        // Anything shorter is ignored and reports zero records added.
        if (packet.RawData.Length < 12)  // minimum DNS header
            return 0;

        int flags = (packet.RawData[2] << 8) | packet.RawData[3];
        // 0x8000 is the QR bit of the big-endian flags word. For example, bytes 0x84 0x00 give
        // 0x8400, so the packet is treated as a response.
        bool isResponse = (flags & 0x8000) != 0;
        if (!isResponse) return 0;  // only cache responses, not queries

        // Each count is a big-endian 16-bit value, so bytes 0x00 0x02 mean two entries.
        int qdCount = (packet.RawData[4] << 8) | packet.RawData[5];
        int anCount = (packet.RawData[6] << 8) | packet.RawData[7];
        int nsCount = (packet.RawData[8] << 8) | packet.RawData[9];
        int arCount = (packet.RawData[10] << 8) | packet.RawData[11];
        int offset = 12;
        int added = 0;

        // Skip questions section
        for (int q = 0; q < qdCount && offset < packet.RawData.Length - 4; q++)
        {
            // Each question is a name followed by 4 fixed bytes. The loop bound stops skipping
            // early on short packets instead of reading past the end.
            MdnsDecoder.ReadDnsName(packet.RawData, ref offset);
            if (offset + 4 <= packet.RawData.Length)
                offset += 4; // QTYPE(2) + QCLASS(2)
        }

        // Parse Answer, Authority, and Additional sections
        int totalRecords = anCount + nsCount + arCount;
        // A record needs at least its name plus 10 fixed bytes, so the walk stops once 10 or fewer
        // bytes remain after offset.
        for (int i = 0; i < totalRecords && offset + 10 < packet.RawData.Length; i++)
        {
            try
            {
                string name = MdnsDecoder.ReadDnsName(packet.RawData, ref offset);
                // Re-checked because reading the name may have consumed the bytes the loop
                // condition counted on.
                if (offset + 10 > packet.RawData.Length) break;

                // Fixed layout after the name: TYPE(2), CLASS(2), TTL(4), RDLENGTH(2). CLASS is
                // not read. A TTL of 00 00 11 94 gives 4500 seconds.
                int rtype = (packet.RawData[offset] << 8) | packet.RawData[offset + 1];
                uint ttl = (uint)(packet.RawData[offset + 4] << 24 | packet.RawData[offset + 5] << 16 |
                                  packet.RawData[offset + 6] << 8 | packet.RawData[offset + 7]);
                int rdlength = (packet.RawData[offset + 8] << 8) | packet.RawData[offset + 9];
                offset += 10;

                int rdStart = offset;
                string data = ParseRdata(packet.RawData, ref offset, rtype, rdlength, rdStart);
                // Name-type parsers move offset through the ref parameter, and other types leave
                // it untouched. Resetting to rdStart + rdlength keeps the walk aligned on the next
                // record either way.
                offset = rdStart + rdlength; // always advance past RDATA

                // An empty string comes back when RDATA would run past the buffer, or from a TXT
                // record with no strings. Such records are skipped without being cached.
                if (string.IsNullOrEmpty(data)) continue;
                if (rtype == (int)MdnsDnsType.OPT) continue; // skip EDNS OPT pseudo-records

                // ExpiresAt is now plus TTL. A TTL of 0 expires at once, and the next PurgeExpired
                // call that runs later removes it.
                var entry = new MdnsCacheEntry
                {
                    Name = name,
                    Type = MdnsDecoder.DnsTypeName(rtype),
                    TypeCode = rtype,
                    Data = data,
                    Ttl = ttl,
                    Source = packet.SourceAddress,
                    FirstSeen = DateTimeOffset.UtcNow,
                    LastSeen = DateTimeOffset.UtcNow,
                    ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(ttl),
                };

                lock (_lock)
                {
                    // For a key already present, only LastSeen and ExpiresAt of the stored entry
                    // change. Such records are not counted in the return value.
                    if (_cache.TryGetValue(entry.CacheKey, out var existing))
                    {
                        existing.LastSeen = DateTimeOffset.UtcNow;
                        existing.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(ttl);
                        _logger.LogTrace("mDNS cache update: {Name} {Type} → {Data} (TTL={Ttl})", name, entry.Type, data, ttl);
                    }
                    else
                    {
                        _cache[entry.CacheKey] = entry;
                        added++;
                        _logger.LogDebug("mDNS cache add: {Name} {Type} → {Data} (TTL={Ttl}, source={Source})",
                            name, entry.Type, data, ttl, packet.SourceAddress);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any decoding exception ends the walk for this packet. Records cached before it
                // stay, and they remain in the count.
                _logger.LogDebug("mDNS cache: parse error at offset {Offset}: {Error}", offset, ex.Message);
                break;
            }
        }

        // Raised at most once per packet, and only when a new key was added. Refreshes alone raise
        // nothing.
        if (added > 0)
            CacheUpdated?.Invoke(this, EventArgs.Empty);

        return added;
    }

    /// <summary>Returns a copy of all cached entries.</summary>
    public IReadOnlyList<MdnsCacheEntry> GetAll()
    {
        // ToList copies the values under the lock, so callers can enumerate the result without
        // holding it.
        lock (_lock)
            return _cache.Values.ToList();
    }

    /// <summary>Remove entries past their TTL expiry. Returns count removed.</summary>
    public int PurgeExpired()
    {
        var now = DateTimeOffset.UtcNow;
        int removed = 0;

        lock (_lock)
        {
            // Keys are gathered first because the dictionary cannot be modified while being
            // enumerated. Because the comparison is strict, an entry whose ExpiresAt equals now
            // survives this pass.
            var expired = _cache.Where(kv => kv.Value.ExpiresAt < now).Select(kv => kv.Key).ToList();
            foreach (var key in expired)
            {
                _cache.Remove(key);
                removed++;
            }
        }

        if (removed > 0)
        {
            _logger.LogDebug("mDNS cache: purged {Count} expired entries, {Remaining} remaining", removed, _cache.Count);
            CacheUpdated?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }

    /// <summary>Clear the entire cache.</summary>
    public void Clear()
    {
        lock (_lock)
            _cache.Clear();
        // Raised even when the cache was already empty.
        CacheUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Number of entries in the cache.</summary>
    public int Count
    {
        get { lock (_lock) return _cache.Count; }
    }

    // ── RDATA parsers ────────────────────────────────────────────────────────

    private static string ParseRdata(byte[] data, ref int offset, int rtype, int rdlength, int rdStart)
    {
        // Returning an empty string makes ProcessPacket skip the record while still advancing past
        // its declared length.
        if (rdStart + rdlength > data.Length)
            return "";

        // A and AAAA decode only at their exact sizes of 4 and 16 bytes, and SRV needs at least 6.
        // Anything else falls to the size summary, so an A record with rdlength 5 becomes "(5
        // bytes)".
        return rtype switch
        {
            (int)MdnsDnsType.A when rdlength == 4
                => new System.Net.IPAddress(data.AsSpan(rdStart, 4)).ToString(),
            (int)MdnsDnsType.AAAA when rdlength == 16
                => new System.Net.IPAddress(data.AsSpan(rdStart, 16)).ToString(),
            (int)MdnsDnsType.PTR or (int)MdnsDnsType.CNAME or (int)MdnsDnsType.NS
                => MdnsDecoder.ReadDnsName(data, ref offset),
            (int)MdnsDnsType.TXT
                => ParseTxtRecord(data, rdStart, rdlength),
            (int)MdnsDnsType.SRV when rdlength >= 6
                => ParseSrvRecord(data, rdStart, rdlength),
            (int)MdnsDnsType.NSEC
                => $"(NSEC {rdlength} bytes)",
            _ => $"({rdlength} bytes)",
        };
    }

    /// <summary>
    /// TXT RDATA is a run of length-prefixed strings. For example, 03 'a' '=' '1' 03 'b' '=' '2'
    /// becomes "a=1; b=2". A string claiming more bytes than the buffer holds ends parsing.
    /// </summary>
    private static string ParseTxtRecord(byte[] data, int offset, int rdlength)
    {
        var parts = new List<string>();
        int pos = offset;
        while (pos < offset + rdlength && pos < data.Length)
        {
            int len = data[pos++];
            if (pos + len > data.Length) break;
            parts.Add(System.Text.Encoding.ASCII.GetString(data, pos, len));
            pos += len;
        }
        return string.Join("; ", parts);
    }

    private static string ParseSrvRecord(byte[] data, int rdStart, int rdlength)
    {
        // Priority(2) + Weight(2) + Port(2) + Target name
        if (rdStart + 6 > data.Length) return "(SRV truncated)";

        // Fields are big-endian, so port bytes 0x14 0xE9 give 5353.
        int priority = (data[rdStart] << 8) | data[rdStart + 1];
        int weight = (data[rdStart + 2] << 8) | data[rdStart + 3];
        int port = (data[rdStart + 4] << 8) | data[rdStart + 5];
        int targetOffset = rdStart + 6;
        // A local copy of the offset is used, so the caller's offset is not moved by reading the
        // target.
        string target = MdnsDecoder.ReadDnsName(data, ref targetOffset);

        return $"priority={priority} weight={weight} port={port} target={target}";
    }
}
