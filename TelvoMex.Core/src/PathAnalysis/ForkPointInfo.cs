namespace TelvoMex.Core.Models;

/// <summary>
/// One fork point of a combined branch map: the first TTL of a run of TTLs at which more than
/// one router answered across the combined cycles.
/// </summary>
/// <param name="ForkTtl">TTL at which the branches first differ.</param>
/// <param name="BranchIps">Every responder seen at <paramref name="ForkTtl"/>, in first-seen order.</param>
/// <param name="StartVertices">Routers the branches fan out from; null when nothing answered the
/// TTL before the fork (or the fork is at TTL 1, where the start is this host).</param>
public record ForkPointInfo(
    int ForkTtl,
    IReadOnlyList<string> BranchIps,
    IReadOnlyList<StartVertex>? StartVertices);
