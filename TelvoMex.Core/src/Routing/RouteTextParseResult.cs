namespace TelvoMex.Core.Routing;

/// <summary>
/// What <see cref="RouteTextParser.Parse"/> made of one paste: a table, or the reason the text was
/// refused as a whole.
/// </summary>
/// <param name="Table">The routes read, with the lines that were not understood; <see langword="null"/> when refused.</param>
/// <param name="RefusalReason">Why no table was built; <see langword="null"/> when <paramref name="Table"/> is set.</param>
public sealed record RouteTextParseResult(RouteTable? Table, string? RefusalReason)
{
    /// <summary>Whether a table was built (it may still carry unparsed lines).</summary>
    public bool IsParsed => Table is not null;
}
