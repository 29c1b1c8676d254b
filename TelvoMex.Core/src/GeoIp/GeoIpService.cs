using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using TelvoMex.Core.Settings;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.GeoIp;

/// <summary>
/// IP geolocation service using the ip-api.com JSON API with rate limiting
/// (45 requests/minute), offline fallback to an embedded snapshot,
/// and TTL-bounded negative caching for failed lookups.
/// </summary>
public class GeoIpService : IGeoIpService, IDisposable
{
    private readonly ILogger<GeoIpService> _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Budget of 45 online attempts per minute. Each attempt takes one slot and the request path
    /// never gives it back; only the refill timer restores slots.
    /// </summary>
    private readonly SemaphoreSlim _rateLimiter = new(45, 45);
    private readonly Timer _rateLimiterRefill;
    private readonly ConcurrentDictionary<string, GeoIpResult?> _cache = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _negativeCacheUntil = new();
    private readonly IAirgapPolicy _airgapPolicy;
    private readonly GeoIpEmbeddedReader? _embedded;
    private readonly IpApiCredentials? _credentials;
    private readonly TimeSpan _rateLimitWait;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// One-shot guard for the 401 "your API key is invalid" warning — once the bad key
    /// has been surfaced we want subsequent identical failures at Debug level to avoid
    /// log flooding.
    /// </summary>
    private int _authFailureLogged;

    /// <summary>
    /// Construct a GeoIpService with optional ip-api.com Pro credentials.
    /// When <paramref name="credentials"/> are supplied with a non-empty key, the
    /// client targets <c>pro.ip-api.com</c> with the key as a query parameter.
    /// </summary>
    public GeoIpService(
        ILogger<GeoIpService> logger,
        IAirgapPolicy airgapPolicy,
        IpApiCredentials? credentials = null)
        : this(logger, airgapPolicy, credentials, embeddedFactory: null, httpHandler: null, rateLimitWait: null)
    {
    }

    /// <summary>
    /// Test ctor: override the embedded-snapshot loader and inject an
    /// <see cref="HttpMessageHandler"/> so unit tests can drive the
    /// ladder without touching the network or the on-disk snapshot path.
    /// Pass <c>rateLimitWait: TimeSpan.Zero</c> to skip the cool-down sleep.
    /// </summary>
    internal GeoIpService(
        ILogger<GeoIpService> logger,
        IAirgapPolicy airgapPolicy,
        IpApiCredentials? credentials,
        Func<GeoIpEmbeddedReader?>? embeddedFactory,
        HttpMessageHandler? httpHandler,
        TimeSpan? rateLimitWait,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _airgapPolicy = airgapPolicy ?? throw new ArgumentNullException(nameof(airgapPolicy));
        _credentials = credentials;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // A factory that returns null leaves no offline backstop, so a failed online lookup is
        // then negative-cached.
        _embedded = embeddedFactory != null
            ? embeddedFactory()
            : GeoIpEmbeddedReader.LoadEmbedded(logger);
        _rateLimitWait = rateLimitWait ?? TimeSpan.FromSeconds(5);

        // ip-api.com Pro lives on a different subdomain (pro.ip-api.com) and
        // requires the "key" parameter on every request. Select host based on key presence.
        var endpoint = LookupHostOverride.HttpBase(credentials?.HasKey == true
            ? new Uri("https://pro.ip-api.com/")
            : new Uri("http://ip-api.com/"));

        // The 10-second timeout surfaces as TaskCanceledException, which TryOnlineLookupAsync
        // swallows.
        _httpClient = httpHandler != null
            ? new HttpClient(httpHandler) { BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(10) }
            : new HttpClient { BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(10) };

        // Log the effective endpoint once at Information so operators can see which
        // service LookupAsync is about to hit. No key logged; just the host + tier.
        _logger.LogInformation(
            "GeoIpService endpoint: {Endpoint} (Pro key {KeyStatus})",
            endpoint,
            credentials?.HasKey == true ? "supplied" : "absent — free tier");

        // Refill rate limiter every minute
        _rateLimiterRefill = new Timer(_ =>
        {
            var currentCount = _rateLimiter.CurrentCount;
            // Top back up to exactly 45. For example, 12 left means Release(33). The first refill
            // comes one minute after construction.
            if (currentCount < 45)
            {
                _rateLimiter.Release(45 - currentCount);
            }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>JSON response shape from ip-api.com.</summary>
    private record GeoIpApiResponse(
        string? Status,
        string? Country,
        string? CountryCode,
        string? RegionName,
        string? City,
        double? Lat,
        double? Lon);

    internal static readonly TimeSpan NegativeCacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Look up geographic information for an IP address.
    /// Tries the online ip-api.com API first when the airgap policy allows external
    /// enrichment; falls back to the embedded snapshot when the online lookup is
    /// skipped or fails. Failed lookups are negative-cached for 5 minutes so we
    /// don't hammer the API or the log on high-traffic miss paths.
    /// </summary>
    public async Task<GeoIpResult?> LookupAsync(string ipAddress, CancellationToken ct = default)
    {
        // Unparseable input returns null and is never cached.
        if (!IPAddress.TryParse(ipAddress, out var ip))
        {
            return null;
        }

        // Private and reserved addresses never reach the API, the snapshot or either cache.
        if (IsPrivateOrReserved(ip))
        {
            _logger.LogTrace("GeoIP: skipping private/reserved {Ip}", ipAddress);
            return null;
        }

        // The key is the caller's raw string, so different spellings of one address are cached
        // separately. Hits are kept for the service's lifetime.
        if (_cache.TryGetValue(ipAddress, out var cachedResult))
        {
            _logger.LogTrace("GeoIP cache hit: {Ip} → {Result}", ipAddress, cachedResult != null ? $"{cachedResult.City}, {cachedResult.Country}" : "null");
            return cachedResult;
        }

        // Honour negative cache TTL — bail early without touching the API or
        // the embedded snapshot (we already know this address came back empty).
        if (_negativeCacheUntil.TryGetValue(ipAddress, out var until))
        {
            // Strict comparison: at exactly the expiry instant the address is looked up again.
            if (_timeProvider.GetUtcNow() < until)
            {
                _logger.LogTrace("GeoIP negative-cache hit: {Ip} suppressed until {Until:O}", ipAddress, until);
                return null;
            }
            // TTL expired — drop the entry so we re-attempt.
            _negativeCacheUntil.TryRemove(ipAddress, out _);
        }

        // Step 1: try online lookup when the airgap policy allows external enrichment.
        // Policy is re-read on each call so a Settings UI flip takes effect immediately
        // without restarting the GeoIP service.
        var onlineAllowed = _airgapPolicy.AllowExternalEnrichment;
        // The policy is read once per call. The same value also picks the "fallback" or "hit"
        // wording logged below.
        if (onlineAllowed)
        {
            var online = await TryOnlineLookupAsync(ipAddress, ct);
            if (online != null)
            {
                // Only non-null results are stored, so any cache hit returns a real result.
                _cache[ipAddress] = online;
                return online;
            }
        }
        else
        {
            _logger.LogTrace("GeoIP: airgap enabled — offline snapshot only for {Ip}", ipAddress);
        }

        // Step 2: fall through to the embedded snapshot. Tagged as EmbeddedSnapshot whether
        // the online path was skipped or failed.
        if (_embedded is not null && _embedded.TryLookup(ip, out var embeddedLoc) && embeddedLoc!.HasAny)
        {
            // The snapshot gives only a country, so it fills both Country and CountryCode. It has
            // no coordinates.
            var embeddedResult = new GeoIpResult(
                embeddedLoc.City,
                embeddedLoc.Country,
                embeddedLoc.Country,
                State: embeddedLoc.State) { Source = GeoIpSource.EmbeddedSnapshot };
            _cache[ipAddress] = embeddedResult;
            // Clear any stale suppression; the positive cache entry now answers first.
            _negativeCacheUntil.TryRemove(ipAddress, out _);
            _logger.LogTrace(
                "GeoIP embedded {Mode}: {Ip} → {Display}",
                onlineAllowed ? "fallback" : "hit",
                ipAddress,
                embeddedLoc.ToDisplayString());
            return embeddedResult;
        }

        // Step 3: cache miss with no embedded backstop — negative-cache for NegativeCacheTtl.
        if (!_negativeCacheUntil.ContainsKey(ipAddress))
        {
            CacheNegative(ipAddress);
        }
        return null;
    }

    /// <summary>
    /// Thin wrapper around the ip-api.com HTTP call: rate-limits, detects 429, logs 401
    /// once, handles generic status mismatches, and swallows transient failures so the
    /// caller can fall through to the embedded snapshot.
    /// </summary>
    private async Task<GeoIpResult?> TryOnlineLookupAsync(string ipAddress, CancellationToken ct)
    {
        try
        {
            // An empty budget for the whole wait skips the online call and returns null, so the
            // caller falls through to the snapshot. Cancellation here is swallowed by the
            // catch-all below.
            if (!await _rateLimiter.WaitAsync(_rateLimitWait, ct))
            {
                _logger.LogWarning("GeoIP rate limit reached, skipping lookup for {Ip}", ipAddress);
                return null;
            }

            _logger.LogTrace("GeoIP request: {Ip}", ipAddress);
            // Pro endpoint appends &key=… as a query parameter; format insists on fields selector.
            var path = BuildLookupPath(ipAddress, _credentials);
            var response = await _httpClient.GetFromJsonAsync<GeoIpApiResponse>(path, ct);
            _logger.LogTrace("GeoIP response for {Ip}: Status={Status}, Country={Country}, City={City}",
                ipAddress, response?.Status, response?.Country, response?.City);

            if (response?.Status == "success")
            {
                // Missing fields become "Unknown" and a missing region becomes "", so callers
                // never see null strings.
                return new GeoIpResult(
                    response.City ?? "Unknown",
                    response.Country ?? "Unknown",
                    response.CountryCode ?? "Unknown",
                    response.Lat,
                    response.Lon,
                    response.RegionName ?? "");
            }

            // Pro-tier API-key misconfiguration: upstream returns HTTP 401 with
            // {"status":"fail","message":"... invalid API key..."}. Log once at
            // Warning so a typo in the key is discoverable in logs, but dedupe
            // subsequent identical failures so we don't flood.
            if (_httpClient.BaseAddress?.Host == "pro.ip-api.com"
                && response?.Status == "fail"
                && response.Country?.Contains("invalid API key", StringComparison.OrdinalIgnoreCase) == true)
            {
                if (Interlocked.Exchange(ref _authFailureLogged, 1) == 0)
                {
                    _logger.LogWarning(
                        "GeoIP Pro API key rejected by upstream (401 'invalid API key'). " +
                        "Check the TELVOMEX_IPAPI_KEY value — lookups will fall back " +
                        "to the embedded/offline snapshot until the key is corrected.");
                }
                else
                {
                    _logger.LogDebug(
                        "GeoIP Pro API key rejection still active (suppressing further warnings): {Ip}",
                        ipAddress);
                }
            }
            else if (response?.Status != "success")
            {
                _logger.LogDebug("GeoIP API returned non-success for {Ip}: {Status} — falling through", ipAddress, response?.Status);
            }
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogTrace("GeoIP lookup cancelled for {Ip}: {Error}", ipAddress, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            // Upstream 429 flows through HttpRequestException too. Distinguish it from a
            // genuine 401/other failure and surface a clear "rate-limited, falling back"
            // log so operators aren't left guessing why lookups stopped returning values.
            if (ex.StatusCode == HttpStatusCode.TooManyRequests)
            {
                _logger.LogWarning(
                    "GeoIP API rate-limited (HTTP 429) for {Ip} — falling back to embedded snapshot",
                    ipAddress);
            }
            else
            {
                // Non-OK status (e.g. 401 Unauthorized with bad key / 5xx upstream) lands
                // here. Logged at Trace so transient HTTP flaps don't flood;
                // the snapshot backstop is the intended operating mode when the API is down.
                _logger.LogTrace(ex, "GeoIP HTTP error for {Ip} (HTTP {Status}): {Error}",
                    ipAddress, ex.StatusCode, ex.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "GeoIP lookup failed for {Ip}: {Error}", ipAddress, ex.Message);
        }

        return null;
    }

    private void CacheNegative(string ipAddress)
    {
        // For example, a miss at 12:00:00 suppresses the address until 12:05:00.
        _negativeCacheUntil[ipAddress] = _timeProvider.GetUtcNow() + NegativeCacheTtl;
    }

    private static bool IsPrivateOrReserved(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        // IPv6 and IPv4 are judged separately by byte length.
        if (bytes.Length == 16)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || IPAddress.IsLoopback(ip)) return true;
            if (bytes[0] == 0xfc || bytes[0] == 0xfd) return true; // ULA fc00::/7
            if (bytes[0] == 0 && bytes[1] == 0 && bytes[15] <= 1) return true; // ::1 / ::
            return false;
        }
        // Any other address length is treated as reserved and skipped.
        if (bytes.Length != 4) return true;
        return bytes[0] switch
        {
            0 or 10 or 127 => true,
            169 when bytes[1] == 254 => true,
            172 when bytes[1] >= 16 && bytes[1] <= 31 => true,
            192 when bytes[1] == 168 => true,
            _ => false,
        };
    }

    internal static string BuildLookupPath(string ipAddress, IpApiCredentials? credentials)
    {
        // Pro responses require the fields selector; status is also used by the legacy
        // free-tier (`status: "success"` and `message`) and the Pro error payload
        // (`status: "fail"`, `message: "<why>"`). Asking for status guarantees the JSON
        // always exposes it so the deserializer can read it on either tier.
        var basePath = "json/" + ipAddress + "?fields=status,country,countryCode,regionName,city,lat,lon";
        return credentials?.HasKey == true
            ? basePath + "&key=" + Uri.EscapeDataString(credentials.Key!)
            : basePath;
    }

    public void Dispose()
    {
        // Stop the refill timer before disposing the semaphore its callback releases.
        _rateLimiterRefill.Dispose();
        _rateLimiter.Dispose();
        _httpClient.Dispose();
    }
}
