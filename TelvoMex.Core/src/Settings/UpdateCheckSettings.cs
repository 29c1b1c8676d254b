/*
 * Holds update-check state; the last-check time and dismissed version stay null until set, and the
 * disclosure flag starts false.
 */
namespace TelvoMex.Core.Settings
{
    public sealed record UpdateCheckSettings
    {
        public bool CheckForUpdatesEnabled { get; init; } = true;

        public DateTimeOffset? LastUpdateCheckUtc { get; init; }

        public bool HasSeenUpdateCheckDisclosure { get; init; }

        public string? DismissedUpdateVersion { get; init; }
    }
}
