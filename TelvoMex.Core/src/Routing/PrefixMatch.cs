namespace TelvoMex.Core.Routing;

/// <summary>
/// Which route a device's longest-prefix match picked for one address, <b>and the routes it beat</b>.
/// </summary>
/// <param name="Winner">The route the match picked.</param>
/// <param name="Covering">Other routes that also cover the address.</param>
/// <param name="SamePrefix">Other routes for the same prefix as <paramref name="Winner"/>.</param>
public sealed record PrefixMatch(Route Winner, IReadOnlyList<Route> Covering, IReadOnlyList<Route> SamePrefix);
