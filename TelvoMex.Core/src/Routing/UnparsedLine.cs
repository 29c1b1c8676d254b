namespace TelvoMex.Core.Routing;

/// <summary>
/// A line of pasted route text that was not understood, kept so the operator sees what was left out.
/// </summary>
/// <param name="LineNumber">The 1-based line in the source.</param>
/// <param name="Text">The line as it was pasted.</param>
/// <param name="Reason">Why the line was not read as a route, a header or noise.</param>
public sealed record UnparsedLine(int LineNumber, string Text, string Reason);
