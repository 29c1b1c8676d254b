namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Platform notification surface.
/// </summary>
public interface IPlatformNotify
{
    /// <summary>Whether this platform can show notifications.</summary>
    bool IsAvailable { get; }

    /// <summary>Post a notification.</summary>
    Task ShowNotificationAsync(
        string title,
        string body,
        NotificationSeverity severity = NotificationSeverity.Info);
}
