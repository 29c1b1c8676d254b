namespace TelvoMex.Core.GeoIp;

/// <summary>
/// Wraps an optional ip-api.com Pro API key. When non-null and non-empty, GeoIpService
/// targets the Pro endpoint (pro.ip-api.com) with &amp;key=&lt;key&gt;.
/// </summary>
public sealed record IpApiCredentials(string? Key)
{
    /// <summary>
    /// A whitespace-only key counts as absent, which selects the free-tier endpoint.
    /// </summary>
    public bool HasKey => !string.IsNullOrWhiteSpace(Key);
}
