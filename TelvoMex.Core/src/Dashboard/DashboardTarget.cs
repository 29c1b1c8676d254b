namespace TelvoMex.Core.Dashboard;

/// <summary>
/// One dashboard row: the target text as typed and the mode it is watched in.
/// </summary>
public sealed class DashboardTarget
{
    /// <summary>The host name or address, compared ordinally by <see cref="TargetManager"/>.</summary>
    public required string Target { get; init; }

    /// <summary>Changed in place by <see cref="TargetManager.SwitchMode"/>.</summary>
    public TargetMode Mode { get; set; } = TargetMode.Ping;
}
