namespace TelvoMex.Core.GeoIp;

/// <summary>
/// One snapshot row's place: a country (as the snapshot spells it), and optionally a
/// state/region and city; absent parts are empty strings.
/// </summary>
public sealed record GeoIpEmbeddedLocation(string Country, string State, string City)
{
    /// <summary>Whether any part of the place is known.</summary>
    public bool HasAny => Country.Length > 0 || State.Length > 0 || City.Length > 0;

    /// <summary>The known parts, most specific first: <c>City, State, Country</c>.</summary>
    public string ToDisplayString()
        => string.Join(", ", new[] { City, State, Country }.Where(part => part.Length > 0));
}
