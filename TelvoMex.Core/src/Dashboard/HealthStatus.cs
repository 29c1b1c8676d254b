namespace TelvoMex.Core.Health;

/// <summary>
/// The health of one monitored target, as <see cref="TelvoMex.Core.Dashboard.MonitorHealthPolicy"/> folds it.
/// </summary>
public enum HealthStatus
{
    /// <summary>No samples yet.</summary>
    Pending,

    /// <summary>Window score of 90 or more.</summary>
    OK,

    /// <summary>Window score from 70 to below 90.</summary>
    Warning,

    /// <summary>Window score below 70.</summary>
    Critical,

    /// <summary>The newest samples were all lost.</summary>
    Down,
}
