using System.Collections.Generic;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Platform system services — host identity, OS information, directories, and external launches.
/// </summary>
public interface IPlatformSystem
{
    /// <summary>
    /// Get this machine's canonical hostname.
    /// </summary>
    string GetHostName();

    /// <summary>The same host name as <see cref="GetHostName"/>.</summary>
    string GetHostname() => GetHostName();

    /// <summary>The same OS description as <see cref="GetOsDescription"/>.</summary>
    string GetPlatform() => GetOsDescription();

    /// <summary>
    /// Get the OS description (e.g., "Windows 11 Pro", "Ubuntu 25.10", "macOS Sonoma").
    /// </summary>
    string GetOsDescription();

    /// <summary>True when running on Windows.</summary>
    bool IsWindows { get; }

    /// <summary>True when running on macOS.</summary>
    bool IsMacOS { get; }

    /// <summary>
    /// Get the directory for application settings during normal operation.
    /// </summary>
    string GetSettingsDirectoryPath();

    /// <summary>
    /// Get the directory for auto-save files.
    /// </summary>
    string GetAutoSaveDirectoryPath();

    /// <summary>
    /// Full path to this machine's DNS hosts file.
    /// </summary>
    string GetHostsFilePath();

    /// <summary>
    /// Shell-open a URL on the default browser.
    /// </summary>
    /// <remarks>
    /// The URL goes through <see cref="ExternalUrlPolicy"/> before it is handed to the OS shell;
    /// a refused URL is reported rather than opened.
    /// </remarks>
    System.Threading.Tasks.Task<ExternalUrlOutcome> OpenUrlAsync(string? url);

    /// <summary>
    /// Open an existing local file or folder with whatever the OS has registered for that
    /// thing's type — the same role as <see cref="OpenUrlAsync"/>, for this machine's own files.
    /// Returns once the handler has been asked, not once it is open.
    /// </summary>
    /// <remarks>
    /// Silent when <paramref name="filePath"/> is empty, or names neither a file nor a folder.
    /// </remarks>
    Task OpenFileAsync(string filePath);

    /// <summary>
    /// Launch a separate OS process running this application with additional arguments.
    /// </summary>
    /// <returns>Whether the process was started, plus a reason when it was not.</returns>
    Task<NewInstanceResult> LaunchNewInstanceAsync(IReadOnlyList<string> arguments);
}
