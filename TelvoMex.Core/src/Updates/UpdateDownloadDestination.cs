namespace TelvoMex.Core.Updates;

/// <summary>
/// Where a download's bytes go.  This is either one attempt's
/// protected staging directory (<see cref="Staged"/>) or a plain
/// directory for handed-off bytes (<see cref="HandOff"/>).  A staged
/// destination carries its <see cref="UpdateStagingDirectory"/>, whose
/// <see cref="UpdateStagingDirectory.InstallerPath"/> names the file.
/// </summary>
public sealed class UpdateDownloadDestination
{
    /// <summary>
    /// Only Staged and HandOff call this constructor, so Staging is non-null exactly when the
    /// destination came from Staged.
    /// </summary>
    private UpdateDownloadDestination(string directory, UpdateStagingDirectory? staging)
    {
        // For a staged destination this is Staging.Path, so Directory and the staging directory
        // always name the same place.
        Directory = directory;
        Staging = staging;
    }

    /// <summary>
    /// The directory the file goes into.
    /// </summary>
    public string Directory { get; }

    /// <summary>The per-attempt staging directory when the destination
    /// is one.  Null for a plain directory destination.</summary>
    public UpdateStagingDirectory? Staging { get; }

    /// <summary>
    /// Bytes go into this attempt's staging directory.
    /// </summary>
    public static UpdateDownloadDestination Staged(UpdateStagingDirectory staging) =>
        new(
            (staging ?? throw new ArgumentNullException(nameof(staging))).Path,
            staging);

    /// <summary>
    /// Bytes go into this plain directory, with no staging directory
    /// attached.
    /// </summary>
    public static UpdateDownloadDestination HandOff(string directory)
    {
        // A blank directory throws here, at construction, rather than later when the bytes are
        // written.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        return new UpdateDownloadDestination(directory, staging: null);
    }
}
