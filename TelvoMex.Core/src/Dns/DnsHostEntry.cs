using System.Net;

namespace TelvoMex.Core.Dns;

/// <summary>
/// A resolver answer that carries its own failure. Resolving never throws for "the name is
/// not there": a missing record is <see cref="DnsLookupStatus.NotFound" />, and a dead or
/// unreachable resolver is <see cref="DnsLookupStatus.Failed" /> — the difference matters,
/// because "no answer" and "couldn't ask" are not the same sentence to show the user.
/// </summary>
public sealed record DnsHostEntry
{
    /// <summary>
    /// Every other reading keys off Status. DescribeFailure returns null only for Resolved with at
    /// least one address. A Resolved answer with zero Addresses still gets a failure sentence, and
    /// HasAddresses is false for it.
    /// </summary>
    public required DnsLookupStatus Status { get; init; }

    /// <summary>The text that was asked — a hostname or an address.</summary>
    public required string Query { get; init; }

    /// <summary>The PTR name a reverse lookup came back with, when the zone has one.</summary>
    public string? CanonicalName { get; init; }

    /// <summary>
    /// Aliases and Addresses default to empty arrays, not null. A NotFound, Failed or
    /// BlockedByAirgap verdict can be counted and enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    /// <summary>The authoritative answer: the A/AAAA set the resolver returned.</summary>
    public IReadOnlyList<IPAddress> Addresses { get; init; } = Array.Empty<IPAddress>();

    /// <summary>The OS resolver's own words.</summary>
    public string? FailureMessage { get; init; }

    /// <summary>Convenience gate: only a successful answer with at least one address.</summary>
    public bool HasAddresses => Status == DnsLookupStatus.Resolved && Addresses.Count > 0;

    /// <summary>
    /// The one place the verdicts are turned into words, so every caller fails the same way.
    /// Airgap sits in its own branch on purpose.
    /// </summary>
    public string? DescribeFailure() => Status switch
    {
        DnsLookupStatus.Resolved when Addresses.Count > 0 => null,
        DnsLookupStatus.Resolved => $"No addresses returned for {Query}.",
        DnsLookupStatus.NotFound => $"Could not resolve {Query} — the resolver returned no record.",
        DnsLookupStatus.BlockedByAirgap =>
            $"No lookup was attempted for {Query}: airgap mode is blocking in-app DNS (Settings ▸ Airgap ▸ " +
            "\"Also block in-app DNS resolution\"). Enter an IP address instead.",
        _ => $"DNS lookup for {Query} failed: {FailureMessage ?? "unknown error"}"
    };

    /// <summary>
    /// The verdict a lookup returns without the resolver ever being called.
    /// </summary>
    public static DnsHostEntry BlockedByAirgap(string query) => new()
    {
        Status = DnsLookupStatus.BlockedByAirgap,
        Query = query,
        FailureMessage = "airgap mode blocks in-app DNS resolution"
    };
}
