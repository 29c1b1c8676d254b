// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// asks the release server for the newest release of this product and platform.
namespace NordeRix.Argus;

using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// One HTTP GET of <c>{BaseUrl}/v1/releases/latest?product=…&amp;platform=…</c>, whose JSON answer
/// carries <c>version</c> (and optionally <c>url</c>, <c>notes</c>, and the asset maps
/// <c>downloads</c> and <c>sha256</c>: objects from asset name to link and to digest), compared with the running
/// version. The policy is asked first: while it refuses, nothing is sent. A check that reached
/// the server is recorded through the persister.
/// </summary>
public sealed class UpdateCheckClient
{
    private readonly HttpClient _http;
    private readonly UpdateCheckConfig _config;
    private readonly IUpdateCheckPolicy? _policy;
    private readonly ILastCheckPersister? _persister;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public UpdateCheckClient(
        HttpClient http,
        UpdateCheckConfig config,
        IUpdateCheckPolicy? policy = null,
        ILastCheckPersister? persister = null,
        TimeProvider? timeProvider = null,
        ILogger<UpdateCheckClient>? logger = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _policy = policy;
        _persister = persister;
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    /// <summary>Time of the last check that reached the server, from the persister.</summary>
    public DateTimeOffset? LastCheckUtc => _persister?.LoadLastCheck();

    /// <summary>Whether the policy currently allows a check (true when no policy is registered).</summary>
    public bool IsEnabled => _policy?.IsEnabled() ?? true;

    /// <summary>
    /// Asks the server and decides newer/same/older against <paramref name="currentVersion"/>.
    /// Failures come back as <see cref="UpdateCheckStatus.Failed"/>, not as exceptions.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            _logger.LogDebug("Update check refused by policy; no request sent");
            return new UpdateCheckResult(UpdateCheckStatus.Disabled, currentVersion);
        }

        var url = $"{_config.Root}/v1/releases/latest?product={Uri.EscapeDataString(_config.Product)}&platform={Uri.EscapeDataString(_config.Platform)}";
        try
        {
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(UpdateCheckStatus.Failed, currentVersion,
                    Error: $"release server answered {(int)response.StatusCode} {response.ReasonPhrase} for {url}");
            }
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new UpdateCheckResult(UpdateCheckStatus.Failed, currentVersion,
                    Error: "release document is not a JSON object");
            }
            var latest = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : null;
            if (latest is null)
            {
                return new UpdateCheckResult(UpdateCheckStatus.Failed, currentVersion,
                    Error: "release document has no version");
            }
            var newer = SemanticVersion.Compare(latest, currentVersion) > 0;
            _persister?.SaveLastCheck(_time.GetUtcNow());
            return new UpdateCheckResult(
                newer ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate,
                currentVersion,
                latest,
                root.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null,
                root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null,
                Downloads: StringMap(root, "downloads"),
                Sha256: StringMap(root, "sha256"));
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException or FormatException or InvalidOperationException)
                                   && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Update check against {Url} failed", url);
            var reason = ex is TaskCanceledException ? "timed out" : ex.Message;
            return new UpdateCheckResult(UpdateCheckStatus.Failed, currentVersion, Error: $"{url}: {reason}");
        }
    }

    /// <summary>The string members of the object <paramref name="name"/>, or null when there is none.</summary>
    private static IReadOnlyDictionary<string, string>? StringMap(JsonElement root, string name) =>
        root.TryGetProperty(name, out var map) && map.ValueKind == JsonValueKind.Object
            ? map.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(p => p.Name, p => p.Value.GetString()!)
            : null;
}
