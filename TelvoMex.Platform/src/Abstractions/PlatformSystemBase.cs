using System.Threading.Tasks;

namespace TelvoMex.Platform.Abstractions;

/// <summary>
/// Shared behaviour for platform system services (URL and file launch helpers).
/// </summary>
public abstract class PlatformSystemBase : IPlatformSystem
{
    /// <summary>
    /// OS hook for a URL that already passed <see cref="ExternalUrlPolicy.Evaluate"/>:
    /// returns whether the platform shell <i>accepted</i> it (not whether a page finished loading).
    /// </summary>
    protected abstract Task<bool> OpenAcceptedUrlAsync(Uri url);

    /// <summary>
    /// OS hook for an existing file or folder: hand the path to the handler registered for that
    /// type.
    /// </summary>
    protected abstract Task OpenExistingPathAsync(string path);

    public abstract string GetHostName();

    public abstract string GetOsDescription();

    public abstract bool IsWindows { get; }

    public abstract bool IsMacOS { get; }

    public abstract string GetSettingsDirectoryPath();

    public abstract string GetAutoSaveDirectoryPath();

    /// <summary>Full path to this machine's DNS hosts file.</summary>
    public abstract string GetHostsFilePath();

    /// <inheritdoc />
    public async Task<ExternalUrlOutcome> OpenUrlAsync(string? url)
    {
        // Evaluate returns None only with uri set, which the null-forgiving uses below rely on.
        var refusal = ExternalUrlPolicy.Evaluate(url, out var uri);
        if (refusal != ExternalUrlRefusal.None)
            return ExternalUrlOutcome.Refused(refusal, HostIfParsed(url));

        var host = ExternalUrlPolicy.NormalizedHost(uri!);
        var accepted = await OpenAcceptedUrlAsync(uri!).ConfigureAwait(false);
        return accepted
            ? ExternalUrlOutcome.Handed(host)
            : ExternalUrlOutcome.NotHanded(host);
    }

    /// <inheritdoc />
    public Task OpenFileAsync(string filePath)
    {
        // Silent returns here are the contract stated on IPlatformSystem.OpenFileAsync.
        if (string.IsNullOrWhiteSpace(filePath))
            return Task.CompletedTask;

        // Existence is checked once; the path can still vanish before the hook runs.
        if (!File.Exists(filePath) && !Directory.Exists(filePath))
            return Task.CompletedTask;

        return OpenExistingPathAsync(filePath);
    }

    private static string? HostIfParsed(string? url)
    {
        // Null for a relative string or for a URI with no host part.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return null;

        return ExternalUrlPolicy.NormalizedHost(uri);
    }

    /// <inheritdoc />
    public abstract Task<NewInstanceResult> LaunchNewInstanceAsync(IReadOnlyList<string> arguments);
}
