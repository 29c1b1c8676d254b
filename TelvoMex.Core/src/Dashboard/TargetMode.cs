namespace TelvoMex.Core.Dashboard;

/// <summary>
/// How the dashboard watches one target: a plain ping, or a full trace of its path.
/// </summary>
public enum TargetMode
{
    Ping,
    Trace,
}
