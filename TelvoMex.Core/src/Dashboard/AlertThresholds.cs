namespace TelvoMex.Core.Dashboard
{
    /// <summary>
    /// The alert thresholds for the Dashboard's monitors.
    /// Each metric has BOTH a level and a consecutive count, so a single
    /// odd reading never trips the alert.
    /// Every metric is optional: an unset one is left null.
    /// </summary>
    /// <remarks>
    /// It is a record: the two bools default to true,
    /// init-only set for copies.
    /// </remarks>
    public record AlertThresholds
    {
        /// <summary>Warn when a monitor's latency changes by at least this much in one step, ms.</summary>
        public double? DeltaLatencyMs { get; init; }

        /// <summary>Consecutive steps the latency change must persist before it alerts.</summary>
        public int? DeltaLatencyConsecutive { get; init; }

        /// <summary>Warn when a monitor's round-trip time is at least this, ms.</summary>
        public double? RttMs { get; init; }

        /// <summary>Consecutive steps the RTT must stay high before it alerts.</summary>
        public int? RttConsecutive { get; init; }

        /// <summary>Warn when a monitor's lost-reply percentage is at least this.</summary>
        public double? LinkLossPercent { get; init; }

        /// <summary>Consecutive steps the link-loss percentage must stay at this level before it alerts.</summary>
        public int? LinkLossConsecutive { get; init; }

        /// <summary>Warn when a monitor's jitter is at least this, ms.</summary>
        public double? JitterMs { get; init; }

        /// <summary>Consecutive steps the jitter must stay high before it alerts.</summary>
        public int? JitterConsecutive { get; init; }

        /// <summary>Alert when the connection takes a new path.</summary>
        public bool NotifyNewPath { get; init; } = true;

        /// <summary>Alert on unusual ICMP traffic.</summary>
        public bool NotifyUnusualIcmp { get; init; } = true;
    }
}
