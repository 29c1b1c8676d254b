/*
 * Holds one mDNS resource record as cached, with its first-seen, last-seen and expiry times, plus
 * text forms of its TTL and time left.
 */
namespace TelvoMex.Core.Multicast;

public sealed record MdnsCacheEntry
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public required int TypeCode { get; init; }
    public required string Data { get; init; }
    public required uint Ttl { get; init; }
    public required string Source { get; init; }
    public DateTimeOffset FirstSeen { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Name, Type and Data joined by '|', so records sharing a name and type but carrying different
    /// data get separate keys.
    /// </summary>
    public string CacheKey => $"{Name}|{Type}|{Data}";

    /// <summary>
    /// Integer division truncates, so Ttl 4500 shows "1h" and 119 shows "1m".
    /// </summary>
    public string TtlDisplay => Ttl switch
    {
        < 60 => $"{Ttl}s",
        < 3600 => $"{Ttl / 60}m",
        _ => $"{Ttl / 3600}h",
    };

    public string ExpiryDisplay
    {
        get
        {
            // Measured against the current UTC time on every read; zero or negative time left
            // shows "expired".
            var remaining = ExpiresAt - DateTimeOffset.UtcNow;
            if (remaining.TotalSeconds <= 0) return "expired";
            if (remaining.TotalHours >= 1) return $"{remaining.TotalHours:F0}h {remaining.Minutes}m";
            if (remaining.TotalMinutes >= 1) return $"{remaining.TotalMinutes:F0}m {remaining.Seconds}s";
            return $"{remaining.TotalSeconds:F0}s";
        }
    }
}
