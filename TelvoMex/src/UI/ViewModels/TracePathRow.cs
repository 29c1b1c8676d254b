namespace TelvoMex.UI.ViewModels;

/// <summary>
/// One route a trace tab has seen to its target, as the Paths list shows it.
/// </summary>
/// <param name="PathId">The path's number within the tab.</param>
/// <param name="Route">The responders in TTL order, "*" for a silent hop.</param>
/// <param name="IsActive">Whether the latest cycle took this path.</param>
/// <param name="Source">"trace" for a path the running trace took, "discovery" for one Path Discovery found.</param>
public sealed record TracePathRow(int PathId, string Route, bool IsActive, string Source)
{
    /// <summary>The line the Paths list shows.</summary>
    public string Display => $"#{PathId}{(IsActive ? " (active)" : "")} [{Source}]: {Route}";
}
