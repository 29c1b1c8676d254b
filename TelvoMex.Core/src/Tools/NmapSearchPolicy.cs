namespace TelvoMex.Core.Tools;

/// <summary>
/// Where TelvoMex looks for the Nmap executable on each platform: every directory on the search
/// path first, in order, then the folders the platform's installers use. The platform is passed in
/// rather than read from the host, so each platform's rules hold wherever they are evaluated.
/// </summary>
public static class NmapSearchPolicy
{
    /// <summary>The folders installers put Nmap in, per platform, after the search path.</summary>
    private static IReadOnlyList<string> InstallDirectoriesFor(ToolPlatform platform) => platform switch
    {
        ToolPlatform.Windows => [@"C:\Program Files (x86)\Nmap", @"C:\Program Files\Nmap"],
        // nmap.org's package and Intel Homebrew, Apple-silicon Homebrew, MacPorts.
        ToolPlatform.MacOs => ["/usr/local/bin", "/opt/homebrew/bin", "/opt/local/bin"],
        ToolPlatform.Linux => ["/usr/bin", "/usr/local/bin", "/snap/bin"],
        _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, "not a platform the search covers"),
    };

    /// <summary>The executable's file name: <c>nmap.exe</c> on Windows, <c>nmap</c> elsewhere.</summary>
    public static string FileNameFor(ToolPlatform platform) =>
        platform == ToolPlatform.Windows ? "nmap.exe" : "nmap";

    /// <summary>
    /// <paramref name="directory"/> and <paramref name="fileName"/> joined with the platform's own
    /// separator.
    /// </summary>
    public static string Join(ToolPlatform platform, string directory, string fileName)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var separator = platform == ToolPlatform.Windows ? '\\' : '/';
        var trimmed = platform == ToolPlatform.Windows
            ? directory.TrimEnd('\\', '/')
            : directory.TrimEnd('/');
        // A root directory ("/" or "C:\") trims to nothing or to a drive, and keeps its separator.
        return trimmed + separator + fileName;
    }

    /// <summary>
    /// Every full path Nmap may stand at, in the order to try them: each absolute directory of
    /// <paramref name="pathVariable"/>, then the platform's install folders, with repeats dropped.
    /// </summary>
    /// <remarks>
    /// Relative and empty search-path entries are skipped: they name the current directory, which
    /// is not a place an installed tool is taken from.
    /// </remarks>
    public static IReadOnlyList<string> CandidatePathsFor(ToolPlatform platform, string? pathVariable)
    {
        var windows = platform == ToolPlatform.Windows;
        var fileName = FileNameFor(platform);
        var seen = new HashSet<string>(windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var candidates = new List<string>();

        var searchPath = (pathVariable ?? string.Empty)
            .Split(windows ? ';' : ':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            // Windows PATH entries may be quoted to carry a ';'-free path with spaces.
            .Select(entry => windows ? entry.Trim('"') : entry)
            .Where(entry => IsAbsolute(platform, entry));

        foreach (var directory in searchPath.Concat(InstallDirectoriesFor(platform)))
        {
            var candidate = Join(platform, directory, fileName);
            if (seen.Add(candidate))
            {
                candidates.Add(candidate);
            }
        }

        return candidates;
    }

    private static bool IsAbsolute(ToolPlatform platform, string directory) => platform == ToolPlatform.Windows
        // A drive root (C:\...) or a UNC share (\\server\share).
        ? (directory.Length >= 3 && char.IsAsciiLetter(directory[0]) && directory[1] == ':' && directory[2] is '\\' or '/')
          || directory.StartsWith(@"\\", StringComparison.Ordinal)
        : directory.StartsWith('/');
}
