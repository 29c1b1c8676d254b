namespace TelvoMex.Core.Routing;

/// <summary>
/// One matched hop of the static resolution, root first: the matched Route and
/// the NextHop it selects.
/// </summary>
public sealed record ResolutionStep(Route Route, NextHop Hop);
