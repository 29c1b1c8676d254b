using TelvoMex.Core.Updates;

namespace TelvoMex.Platform;

/// <summary>
/// The update staging area of the hand-off systems (macOS, Linux): a fresh folder per attempt under the
/// user's temporary directory, created readable and writable by this user only (mode 0700).
/// </summary>
/// <remarks>
/// The folder counts as protected only when, after creation, it is a real directory (not a link) whose
/// mode is exactly 0700 — what a concurrent process could have changed between create and check is read
/// back, not assumed.
/// </remarks>
public sealed class HandOffUpdateStagingArea : IUpdateStagingArea
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private readonly string _root;

    public HandOffUpdateStagingArea()
        : this(Path.GetTempPath())
    {
    }

    internal HandOffUpdateStagingArea(string root)
    {
        _root = root;
    }

    /// <inheritdoc />
    public UpdateStagingOutcome Create()
    {
        var path = Path.Combine(_root, "TelvoMex-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            var created = OperatingSystem.IsWindows()
                ? Directory.CreateDirectory(path)
                : Directory.CreateDirectory(path, OwnerOnly);
            created.Refresh();
            var isProtected = !OperatingSystem.IsWindows()
                && created.LinkTarget is null
                && !created.Attributes.HasFlag(FileAttributes.ReparsePoint)
                && created.UnixFileMode == OwnerOnly;
            return UpdateStagingOutcome.Ready(new UpdateStagingDirectory(created.FullName, isProtected));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return UpdateStagingOutcome.Refused($"the update folder {path} could not be created: {ex.Message}");
        }
    }
}
