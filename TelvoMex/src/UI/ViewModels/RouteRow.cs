namespace TelvoMex.UI.ViewModels;

/// <summary>One route of the parsed table, as the Routing Analyzer lists it.</summary>
/// <param name="Prefix">The route's prefix (a.b.c.d/len).</param>
/// <param name="Code">The source code as the device printed it (C, L, O E2, B …).</param>
/// <param name="Distance">[AD/metric] when printed, else empty.</param>
/// <param name="NextHops">Every next hop, '; '-separated.</param>
/// <param name="SourceLine">The line of the paste the route was read from; 0 for a wrapped row.</param>
public sealed record RouteRow(string Prefix, string Code, string Distance, string NextHops, int SourceLine);
