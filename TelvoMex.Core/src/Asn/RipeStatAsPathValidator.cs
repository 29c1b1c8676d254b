/*
 * Compares the autonomous-system path seen in a trace with the BGP path RIPEstat reports for the
 * destination. ValidateAsync collapses hop ASNs into a path and returns no anomalies when fewer
 * than two ASes remain, external enrichment is disallowed or the lookup fails.
 * GetExpectedAsPathAsync reads the first bgp_state route and caches each result, empty ones
 * included, per instance for an hour. Three checks then flag absent ASes, a length gap above three
 * and a differing final AS.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using TelvoMex.Core.Settings;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Asn;

public class AsPathValidator
{
    /// <summary>
    /// Cached entries younger than this are reused; older ones are fetched again.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
    private readonly ILogger<AsPathValidator> _logger;
    private readonly HttpClient _httpClient;
    private readonly IAirgapPolicy _airgapPolicy;
    /// <summary>
    /// Keyed by the destination string as passed in; entries are never removed, only overwritten by
    /// the next fetch.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset FetchedAt, int[]? Path)> _cache = new();

    public AsPathValidator(ILogger<AsPathValidator> logger, IAirgapPolicy airgapPolicy)
    {
        _logger = logger;
        _airgapPolicy = airgapPolicy ?? throw new ArgumentNullException(nameof(airgapPolicy));
        // A timeout throws, which ValidateAsync catches and turns into a result with no anomalies.
        _httpClient = new HttpClient
        {
            BaseAddress = LookupHostOverride.HttpBase(new Uri("https://stat.ripe.net/")),
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    /// <summary>
    /// Validates the observed AS path from a trace against RIPEstat's expected BGP path.
    /// </summary>
    public async Task<AsPathValidationResult> ValidateAsync(
        IReadOnlyList<int?> observedAsns, string destinationIp, CancellationToken ct = default)
    {
        var anomalies = new List<AsPathAnomaly>();
        var observedPath = new List<int>();

        // Remove consecutive duplicates, skip nulls
        int? prev = null;
        // Zero and null ASNs are skipped without resetting prev, so only repeats of the last kept
        // AS collapse: [null, 100, 100, 0, 100, 200, 100] becomes [100, 200, 100].
        foreach (var asn in observedAsns)
        {
            if (asn is > 0 && asn != prev)
            {
                observedPath.Add(asn.Value);
                prev = asn.Value;
            }
        }

        // A single AS leaves nothing to compare.
        if (observedPath.Count < 2)
        {
            return new AsPathValidationResult(false, [], observedPath.ToArray(), null);
        }

        // Query RIPEstat for expected path to destination
        if (!_airgapPolicy.AllowExternalEnrichment)
        {
            _logger.LogTrace("AsPathValidator: airgap enabled, skipping RIPEstat for {Dst}", destinationIp);
            return new AsPathValidationResult(false, [], observedPath.ToArray(), null);
        }

        int[]? expectedPath = null;
        // Any failure, even cancellation through ct, is logged at debug level instead of
        // propagating.
        try
        {
            expectedPath = await GetExpectedAsPathAsync(destinationIp, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "RIPEstat query failed for {Ip} — skipping AS path validation", destinationIp);
            return new AsPathValidationResult(false, [], observedPath.ToArray(), null);
        }

        if (expectedPath is null || expectedPath.Length < 2)
        {
            return new AsPathValidationResult(false, [], observedPath.ToArray(), expectedPath);
        }

        // Compare paths: check for unexpected ASes in path
        var expectedSet = new HashSet<int>(expectedPath);

        // Only membership is tested, not order; HopPosition is the 1-based index into the
        // deduplicated path.
        for (int i = 0; i < observedPath.Count; i++)
        {
            if (!expectedSet.Contains(observedPath[i]))
            {
                anomalies.Add(new AsPathAnomaly(
                    AnomalyType.UnexpectedTransitAsn,
                    HopPosition: i + 1,
                    ObservedAsn: observedPath[i],
                    ExpectedAsn: null,
                    Description: $"AS{observedPath[i]} not expected in path to {destinationIp} (expected: {string.Join(" → ", expectedPath.Select(a => $"AS{a}"))})"));
            }
        }

        // Check if the path lengths differ by more than three ASes
        if (Math.Abs(observedPath.Count - expectedPath.Length) > 3)
        {
            // Observed 3 against expected 6 passes; observed 2 against 6 adds one path-wide
            // anomaly at HopPosition 0.
            anomalies.Add(new AsPathAnomaly(
                AnomalyType.AsPathLengthAnomaly,
                HopPosition: 0,
                ObservedAsn: null,
                ExpectedAsn: null,
                Description: $"Path length mismatch: observed {observedPath.Count} ASes, expected {expectedPath.Length} ASes"));
        }

        // Check if the last observed AS matches the expected origin
        if (expectedPath.Length > 0 && observedPath.Count > 0)
        {
            // Both paths hold at least two ASes here, so the final elements exist.
            var lastObserved = observedPath[^1];
            var lastExpected = expectedPath[^1];
            if (lastObserved != lastExpected)
            {
                anomalies.Add(new AsPathAnomaly(
                    AnomalyType.AsPathTruncated,
                    HopPosition: observedPath.Count,
                    ObservedAsn: observedPath[^1],
                    ExpectedAsn: expectedPath[^1],
                    Description: $"Origin AS mismatch: observed AS{observedPath[^1]}, expected AS{expectedPath[^1]} (possible route leak/hijack)"));
            }
        }

        _logger.LogDebug(
            "AS path validation for {Ip}: {AnomalyCount} anomalies, observed=[{Observed}], expected=[{Expected}]",
            destinationIp, anomalies.Count, string.Join(",", observedPath), string.Join(",", expectedPath));

        return new AsPathValidationResult(anomalies.Count > 0, anomalies, observedPath.ToArray(), expectedPath);
    }

    private async Task<int[]?> GetExpectedAsPathAsync(string ip, CancellationToken ct)
    {
        // Check cache
        if (_cache.TryGetValue(ip, out var cached) && (DateTimeOffset.UtcNow - cached.FetchedAt) < CacheTtl)
        {
            // A cached null counts as a hit, so a destination without BGP state is not queried
            // again within the hour.
            _logger.LogTrace("RIPEstat cache hit for {Ip}: path=[{Path}]", ip, cached.Path is not null ? string.Join(",", cached.Path) : "null");
            return cached.Path;
        }

        _logger.LogDebug("RIPEstat query: fetching BGP state for {Ip}", ip);
        var url = $"data/bgp-state/data.json?resource={ip}";
        // GetFromJsonAsync throws on error status codes and bad JSON, so a failed request leaves
        // the cache untouched.
        var response = await _httpClient.GetFromJsonAsync<RipeStatResponse>(url, ct);

        if (response?.Data?.BgpState is not { Length: > 0 })
        {
            _cache[ip] = (DateTimeOffset.UtcNow, null);
            return null;
        }

        // Use the first BGP state entry's path
        var path = response.Data.BgpState[0]?.Path;
        // Only the first route is used even when RIPEstat returns several.
        if (path is null || path.Length == 0)
        {
            _cache[ip] = (DateTimeOffset.UtcNow, null);
            return null;
        }

        // Convert object[] to int[], filtering invalid entries
        var intPath = path
            .Select(p => int.TryParse(p?.ToString(), out var v) ? v : 0)
            .Where(a => a > 0)
            .ToArray();

        // Entries are parsed from their string form and non-numeric or non-positive ones are
        // dropped: ["3356", 174, "x"] gives [3356, 174]; an empty result is treated like a missing
        // path.
        _cache[ip] = (DateTimeOffset.UtcNow, intPath);
        return intPath;
    }

    // RIPEstat API response types
    private record RipeStatResponse(RipeStatData Data);
    /// <summary>
    /// Data and Path need no attribute because GetFromJsonAsync matches names case-insensitively.
    /// </summary>
    private record RipeStatData([property: System.Text.Json.Serialization.JsonPropertyName("bgp_state")] RipeStatBgpState[] BgpState);
    private record RipeStatBgpState(object?[] Path);
}

/// <summary>
/// ExpectedPath is null when RIPEstat was not consulted or had no path.
/// </summary>
public record AsPathValidationResult(
    bool HasAnomalies,
    IReadOnlyList<AsPathAnomaly> Anomalies,
    int[] ObservedPath,
    int[]? ExpectedPath);

/// <summary>
/// HopPosition 0 marks the path-wide length anomaly; ExpectedAsn is set only for the final-AS
/// mismatch.
/// </summary>
public record AsPathAnomaly(
    AnomalyType Type,
    int HopPosition,
    int? ObservedAsn,
    int? ExpectedAsn,
    string Description);
