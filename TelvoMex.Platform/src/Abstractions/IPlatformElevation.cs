namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Process elevation capability.
/// </summary>
public interface IPlatformElevation
{
    /// <summary>
    /// True if running with elevated privileges.
    /// </summary>
    bool IsElevated { get; }

    /// <summary>
    /// <see cref="IsElevated"/> read as a result: a failed check carries its error rather than throwing.
    /// </summary>
    Task<ElevationCheckResult> IsElevatedAsync()
    {
        try
        {
            return Task.FromResult(ElevationCheckResult.Succeeded(IsElevated));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ElevationCheckResult.Failed($"{ex.GetType().Name}: {ex.Message}"));
        }
    }

    /// <summary>
    /// True if this OS allows requesting elevation programmatically.
    /// </summary>
    bool CanSelfElevate { get; }

    /// <summary>
    /// Request elevation. Launches a new elevated instance with the specified arguments.
    /// </summary>
    /// <param name="reason">Human-readable reason for the request.</param>
    /// <param name="arguments">Command-line arguments to pass to the elevated instance.</param>
    /// <returns>Whether the elevated instance was launched.</returns>
    Task<NewInstanceResult> RequestElevationAsync(string reason, IReadOnlyList<string> arguments);

    /// <summary>
    /// Platform-specific instructions shown when <see cref="IPlatformElevation.CanSelfElevate"/> is
    /// false or after a failed self-elevation.
    /// </summary>
    string ElevationInstructions { get; }

    /// <summary>
    /// Icon name for the elevation action.
    /// </summary>
    string ElevationIcon { get; }
}
