// Stand-in for NordeRix.Argus (the maker's update-check client, not served by any registry):
// reachability probe of the release server's health endpoint.
namespace NordeRix.Argus;

using System.Diagnostics;
using System.Net.Http;

/// <summary>
/// GETs <c>{BaseUrl}/v1/health</c>, the endpoint of the server the update check contacts.
/// </summary>
public static class BeaconCheck
{
    /// <summary>
    /// Returns a one-line detail on a 2xx answer; throws <see cref="HttpRequestException"/> on any
    /// other answer and lets transport errors through. In CI the wait is cut to five seconds.
    /// </summary>
    public static async Task<string> RunSelfTestPhaseAsync(UpdateCheckConfig config, bool ci, string product)
    {
        ArgumentNullException.ThrowIfNull(config);
        var url = $"{config.Root}/v1/health?product={Uri.EscapeDataString(product)}";
        using var http = new HttpClient { Timeout = ci ? TimeSpan.FromSeconds(5) : ServiceCollectionExtensions.RequestTimeout };
        var sw = Stopwatch.StartNew();
        using var response = await http.GetAsync(url).ConfigureAwait(false);
        sw.Stop();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}");
        return $"{url} answered {(int)response.StatusCode} in {sw.ElapsedMilliseconds} ms";
    }
}
