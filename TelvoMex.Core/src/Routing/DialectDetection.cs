namespace TelvoMex.Core.Routing;

using System.Net.Sockets;

/// <summary>
/// What <see cref="RouteTableParser.DetectDialect"/> could say about a table before full parse:
/// the dialect, how sure it is, and the lines that were inspected to decide.
/// </summary>
/// <remarks>
/// <para>
/// The evidence is carried out rather than dropped because an operator staring at a
/// <see cref="DialectConfidence.Ambiguous"/> table needs to see which lines pulled half the score
/// one way and half the other, and a bare label would hide exactly that.
/// </para>
/// </remarks>
/// <param name="Dialect">The dialect concluded; <see langword="null"/> for <see cref="RouteDialect.Unknown"/> or an inconclusive tie.</param>
/// <param name="Confidence">Whether the conclusion rests on a certain or only a likely signal. <see cref="DialectConfidence.Absent"/> when no dialect — and so not even a candidate — is named.</param>
/// <param name="Candidates">Every dialect with positive evidence, strongest first, so an inconclusive result still lists what it could not separate.</param>
/// <param name="Family">The address family the detection was run under, echoed so a caller holding only this record does not have to remember the argument.</param>
/// <param name="Evidence">The 1-based line numbers inspected, as a printable chain: the one string a tester hands over when the detection picked the wrong table.</param>
public sealed record DialectDetection(
    RouteDialect? Dialect,
    DialectConfidence Confidence,
    IReadOnlyList<RouteDialect> Candidates,
    AddressFamily? Family,
    string Evidence);
