namespace TelvoMex.Core.Models;

/// <summary>
/// A fork point whose branches meet again: a later TTL where only one router answered across
/// all cycles, closing the ECMP diamond.
/// </summary>
/// <param name="ConvergeTtl">First TTL after the fork at which a single router answered.</param>
/// <param name="ConvergeIp">That router's address.</param>
public sealed record ConvergedForkInfo(
    int ForkTtl,
    IReadOnlyList<string> BranchIps,
    IReadOnlyList<StartVertex>? StartVertices,
    int ConvergeTtl,
    string ConvergeIp)
    : ForkPointInfo(ForkTtl, BranchIps, StartVertices);
