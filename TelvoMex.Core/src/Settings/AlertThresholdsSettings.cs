/*
 * Holds immutable default alert limits for round-trip time, loss, jitter and health score, each
 * with a warning and a critical level.
 */
namespace TelvoMex.Core.Settings
{
    public sealed record AlertThresholdsSettings
    {
        public double RttWarningMs { get; init; } = 100.0;

        public double RttCriticalMs { get; init; } = 300.0;

        public double LossWarningPercent { get; init; } = 2.0;

        public double LossCriticalPercent { get; init; } = 10.0;

        public double JitterWarningMs { get; init; } = 20.0;

        public double JitterCriticalMs { get; init; } = 50.0;

        /// <summary>
        /// Unlike the RTT, loss and jitter pairs, the health warning default (70) sits above its
        /// critical default (40).
        /// </summary>
        public double HealthWarningThreshold { get; init; } = 70.0;

        public double HealthCriticalThreshold { get; init; } = 40.0;

        public int ConsecutiveBreaches { get; init; } = 3;
    }
}
