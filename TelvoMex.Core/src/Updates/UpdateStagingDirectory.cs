namespace TelvoMex.Core.Updates;

/// <summary>
/// One update attempt's download directory.  A staged installer always
/// has the same file name, <see cref="InstallerFileName"/>, inside it.
/// </summary>
public sealed class UpdateStagingDirectory
{
    public UpdateStagingDirectory(
        string path,
        bool isProtected)
    {
        // A blank path throws. The path is not otherwise checked or created here.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
        IsProtected = isProtected;
    }

    /// <summary>
    /// The directory's full path.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// True for a fresh, private directory created for this attempt;
    /// false otherwise.
    /// </summary>
    public bool IsProtected { get; }

    /// <summary>
    /// The path the installer is written to.
    /// </summary>
    public string InstallerPath => System.IO.Path.Combine(Path, InstallerFileName);

    /// <summary>
    /// The one file name a staged installer has, so
    /// <see cref="InstallerPath"/> and the file the download leaves
    /// there can never disagree.
    /// </summary>
    public const string InstallerFileName = "TelvoMex-Update.exe";

    /// <summary>
    /// Deletes the directory and everything staged in it, if it still
    /// exists.  This is best-effort: failures are ignored.
    /// </summary>
    public void Discard()
    {
        // Every exception is swallowed, including one partway through a recursive delete, so some
        // of the staged contents may remain.
        try
        {
            // A directory that is already gone is not an error, so Discard can be called more than
            // once.
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, recursive: true);
            }
        }
        catch
        {
            // Best-effort: a directory that cannot be removed is left
            // behind.
        }
    }
}
