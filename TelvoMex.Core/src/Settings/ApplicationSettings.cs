namespace TelvoMex.Core.Settings;

/// <summary>
/// Launch behaviour for when TelvoMex is already running.
/// </summary>
public sealed record ApplicationSettings
{
    /// <summary>
    /// Whether a bare launch of an already-running TelvoMex opens a new window. Defaults to on.
    /// </summary>
    public bool OpenNewWindowOnBareLaunch { get; init; } = true;
}
