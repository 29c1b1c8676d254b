namespace TelvoMex.Core.Settings;

/// <summary>
/// A non-operator endpoint the running application talks to on its own and which air-gapped mode
/// must therefore suppress.
/// </summary>
public sealed record AirgapSuppressedEndpoint(string Host, string Name, string Purpose, AirgapEndpointReach Reach);

/// <summary>
/// The catalogue of non-operator endpoints a running application contacts on its own.
/// </summary>
public static class AirgapSuppressedEndpoints
{
    /// <summary>The whole set.</summary>
    public static IReadOnlyList<AirgapSuppressedEndpoint> All { get; } =
    [
        new(
            Host: "origin.asn.cymru.com",
            Name: "Cymru ASN",
            Purpose: "DNS TXT fallback for ASN resolution, sent as a raw DNS datagram to 8.8.8.8:53",
            Reach: AirgapEndpointReach.ApplicationWindow),
        new(
            Host: "ip-api.com",
            Name: "ip-api.com",
            Purpose: "IP geolocation lookup: HTTPS in released builds, HTTP without a Pro key",
            Reach: AirgapEndpointReach.ApplicationWindow),
        new(
            Host: "whois.iana.org",
            Name: "Whois",
            Purpose: "Whois lookups, TCP/43, along with the registry WHOIS server IANA refers to",
            Reach: AirgapEndpointReach.ApplicationWindow),
        new(
            Host: "updates.vendor.example",
            Name: "the update check",
            Purpose: "the automatic update check; a manual check reports that checking is disabled",
            Reach: AirgapEndpointReach.ApplicationWindow),
        new(
            Host: "download.vendor.example",
            Name: "Update Now",
            Purpose: "downloading an offered update when Update Now is chosen; the button reports that it is off",
            Reach: AirgapEndpointReach.ApplicationWindow),
        new(
            Host: "stat.ripe.net",
            Name: "RIPEstat",
            Purpose: "BGP AS-path validation",
            Reach: AirgapEndpointReach.SelftestOnly),
    ];

    /// <summary>The subset the running application reaches.</summary>
    public static IReadOnlyList<AirgapSuppressedEndpoint> ReachedFromTheWindow { get; } =
        All.Where(e => e.Reach == AirgapEndpointReach.ApplicationWindow).ToArray();

    /// <summary>The subset only the self-test reaches.</summary>
    public static IReadOnlyList<AirgapSuppressedEndpoint> ReachedOnlyBySelftest { get; } =
        All.Where(e => e.Reach == AirgapEndpointReach.SelftestOnly).ToArray();
}
