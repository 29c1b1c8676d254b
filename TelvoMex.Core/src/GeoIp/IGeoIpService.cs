namespace TelvoMex.Core.GeoIp;

/// <summary>
/// IP geolocation: the online lookup where airgap allows it, the embedded snapshot otherwise.
/// </summary>
public interface IGeoIpService
{
    /// <summary>
    /// The location of <paramref name="ipAddress"/>, or <see langword="null"/> for an
    /// unparseable, private or reserved address, or one neither source locates.
    /// </summary>
    Task<GeoIpResult?> LookupAsync(string ipAddress, CancellationToken ct = default);
}
