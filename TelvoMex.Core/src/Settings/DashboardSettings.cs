/*
 * Holds immutable dashboard defaults; the target cap reuses TargetManager's constant, so changing
 * that constant changes this default.
 */
using TelvoMex.Core.Dashboard;

namespace TelvoMex.Core.Settings
{
    public sealed record DashboardSettings
    {
        public int MaxTotalTargets { get; init; } = TargetManager.DefaultMaxTotalTargets;

        public LastStateChangeFormat LastStateChangeFormat { get; init; } = LastStateChangeFormat.HoursMinutesSeconds;

        public bool SkipDirectedBroadcastAddresses { get; init; } = true;

        /// <summary>
        /// Defaults to empty text, not null.
        /// </summary>
        public string CustomTcpPorts { get; init; } = string.Empty;
    }
}
