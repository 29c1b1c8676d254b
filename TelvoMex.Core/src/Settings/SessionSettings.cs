/*
 * Holds immutable session defaults: the auto-save interval and file cap, retention in days and the
 * ring buffer span in hours.
 */
namespace TelvoMex.Core.Settings
{
    public sealed record SessionSettings
    {
        public int AutoSaveIntervalMinutes { get; init; } = 5;

        public int RetentionDays { get; init; } = 30;

        public int MaxAutoSaveFiles { get; init; } = 10;

        public int RingBufferHours { get; init; } = 24;
    }
}
