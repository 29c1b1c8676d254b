namespace TelvoMex.Core.GeoIp;

/// <summary>
/// Result of a geographic IP lookup.
/// </summary>
public record GeoIpResult(
    string City,
    string Country,
    string CountryCode,
    double? Latitude = null,
    double? Longitude = null,
    string State = "")
{
    /// <summary>
    /// Stays at the enum's default unless set via init; only the embedded path sets it, to
    /// EmbeddedSnapshot.
    /// </summary>
    public GeoIpSource Source { get; init; }
}
