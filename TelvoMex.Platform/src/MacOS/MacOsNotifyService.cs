using TelvoMex.Platform.Abstractions;

namespace TelvoMex.Platform.MacOS;

/// <summary>
/// Network Monitor notifications on macOS.
///
/// Apple's path is the <c>UserNotifications</c> framework, whose reliable form is a
/// native call the front-end owns (under its own notification permission) rather than
/// the Platform layer driving it. Because the Platform layer has no locked way to reach
/// it, this service reports itself unavailable and showing a notification does nothing.
/// </summary>
public class MacOsNotifyService : IPlatformNotify
{
    public bool IsAvailable => false;

    /// <summary>
    /// Returns an already completed task, so callers continue at once; title, body and severity are
    /// ignored.
    /// </summary>
    public Task ShowNotificationAsync(string title, string body, NotificationSeverity severity)
        => Task.CompletedTask;
}
