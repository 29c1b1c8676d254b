namespace TelvoMex.Core.Tools;

/// <summary>
/// The real <see cref="IToolSearchEnvironment"/>: this host's PATH variable, whether a file
/// exists, and the first line a file prints when run.
///
/// <para>
/// Stateless, so one <see cref="Instance"/> serves every caller. Version probes run through
/// <see cref="OwnedChildProcess.Start"/> and are bounded by <see cref="VersionProbeTimeout"/>.
/// </para>
/// </summary>
public sealed class HostToolSearchEnvironment : IToolSearchEnvironment {
    /// <summary>
    /// The private constructor leaves Instance as the only way to obtain this class.
    /// </summary>
    private HostToolSearchEnvironment() { }

    public static HostToolSearchEnvironment Instance { get; } = new();

    /// <summary>
    /// How long a version probe may run before it is abandoned and ignored. Three seconds.
    /// </summary>
    public static readonly TimeSpan VersionProbeTimeout = TimeSpan.FromSeconds(3);

    // Decided once from the host's OS family, not from its version.
    public ToolPlatform Platform { get; } = OperatingSystem.IsWindows()
        ? ToolPlatform.Windows
        : OperatingSystem.IsMacOS() ? ToolPlatform.MacOs : ToolPlatform.Linux;

    /// <summary>
    /// This is read again on every access, so changes to the process environment are seen.
    /// </summary>
    public string? PathVariable => Environment.GetEnvironmentVariable("PATH");

    public bool FileExists(string path) {
        try {
            return File.Exists(path);
        } catch {
            return false; // an unreadable path is not a file
        }
    }

    public string? TryReadFirstOutputLine(string fileName, string arguments) {
        try {
            // This blocks the caller until the probe ends, which is at most about
            // VersionProbeTimeout. Any exception, not only a timeout, becomes null.
            return ProbeAsync(fileName, arguments).GetAwaiter().GetResult();
        } catch {
            return null; // not runnable, or declined to exit — either way, not this tool
        }
    }

    private static async Task<string?> ProbeAsync(string fileName, string arguments) {
        // One deadline covers start, read and exit together. Three seconds is the total, not a
        // per-step limit.
        using var deadline = new CancellationTokenSource(VersionProbeTimeout);
        using var proc = OwnedChildProcess.Start(new() {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        }, deadline.Token);
        try {
            // .WaitAsync(deadline.Token) makes the timeout bound the read whether or not the
            // read itself observes cancellation.
            var output = await proc.StandardOutput.ReadToEndAsync(deadline.Token)
                                   .WaitAsync(deadline.Token).ConfigureAwait(false);
            // All output is read before waiting for exit. Waiting first could leave a child with a
            // lot of output blocked on a full pipe.
            await proc.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            // Only standard output is read. A tool that prints its version to standard error
            // yields null. Trim also removes the CR of CRLF output.
            var firstLine = output.Split('\n')[0].Trim();
            // A blank first line gives null even if later lines hold text.
            return firstLine.Length == 0 ? null : firstLine;
        } catch (OperationCanceledException) {
            // A hung tool must never block the run: no answer, not an error.
            return null;
        }
    }
}
