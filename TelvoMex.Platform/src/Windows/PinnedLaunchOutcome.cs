namespace TelvoMex.Platform.Windows;

/// <summary>
/// Outcome of launching a pinned installer image.
/// </summary>
internal enum PinnedLaunchOutcome
{
    /// <summary>
    /// These parallel InstallerLaunchOutcome's Launched, ImageNotVerified and LaunchFailed.
    /// </summary>
    Started,
    ImageNotVerified,
    Failed,
}
