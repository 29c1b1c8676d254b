using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TelvoMex.Core;

/// <summary>
/// Writes files that only the current user may read or write: captures, exports and sessions
/// hold addresses, names and traffic off the wire. On Unix the file is created with mode 0600;
/// on Windows it is created with a protected ACL granting the current user alone full control.
/// The permissions are set when the file is created, so there is no moment in which another
/// user could open it.
/// </summary>
public static class SecureFileHelper
{
    /// <summary>How many numbered alternatives a dated name may take before creation gives up.</summary>
    private const int MaxNameAttempts = 1000;

    /// <summary>
    /// Writes <paramref name="path"/> through <paramref name="write"/> into a new owner-only
    /// file beside it, then moves that file over <paramref name="path"/>. A write that throws
    /// leaves any existing file untouched and removes the partial one.
    /// </summary>
    public static void WriteReplacingOwnerOnly(string path, Action<Stream> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        WriteReplacingOwnerOnly(path, stream =>
        {
            write(stream);
            return true;
        });
    }

    /// <summary>
    /// As <see cref="WriteReplacingOwnerOnly(string, Action{Stream})"/>, returning what
    /// <paramref name="write"/> returns.
    /// </summary>
    public static TResult WriteReplacingOwnerOnly<TResult>(string path, Func<Stream, TResult> write)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(write);

        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath) ?? ".";
        Directory.CreateDirectory(directory);

        // The temporary name sits in the same directory, so the final move is a rename on one
        // volume rather than a copy.
        var tempPath = Path.Combine(directory,
            "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");

        TResult result;
        try
        {
            using (var stream = OpenOwnerOnly(tempPath))
            {
                result = write(stream);
                // A writer that disposed the stream (a GZipStream or StreamWriter without
                // leaveOpen) already flushed it; only an open stream is forced to disk here.
                if (stream.CanWrite) stream.Flush(flushToDisk: true);
            }
            File.Move(tempPath, fullPath, overwrite: true);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }

        // A replaced file may have carried wider permissions; the moved file keeps the ones it
        // was created with.
        return result;
    }

    /// <summary>
    /// Creates a new owner-only file named <c>{stem}_{yyyyMMdd_HHmmss}{extension}</c> in
    /// <paramref name="directory"/> (created if missing). An existing file is never replaced:
    /// a taken name gets <c>_2</c>, <c>_3</c>… before the extension. The caller owns the
    /// returned stream and the file it claims.
    /// </summary>
    public static (FileStream Stream, string Path) CreateNewOwnerOnly(
        string directory, string stem, DateTime stamp, string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(stem);
        ArgumentNullException.ThrowIfNull(extension);

        Directory.CreateDirectory(directory);
        var baseName = stem + "_" + stamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

        for (int attempt = 1; attempt <= MaxNameAttempts; attempt++)
        {
            var name = attempt == 1 ? baseName + extension : $"{baseName}_{attempt}{extension}";
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate)) continue;
            try
            {
                return (OpenOwnerOnly(candidate), candidate);
            }
            catch (IOException) when (File.Exists(candidate))
            {
                // Another writer claimed the name between the check and the create; try the next.
            }
        }

        throw new IOException(
            $"No free file name for {baseName}{extension} in {directory} after {MaxNameAttempts} attempts.");
    }

    /// <summary>
    /// Creates a new owner-only file as <see cref="CreateNewOwnerOnly"/> does and writes it
    /// through <paramref name="write"/>. A write that throws removes the file it claimed.
    /// </summary>
    /// <returns>The path written and what <paramref name="write"/> returned.</returns>
    public static (string Path, TResult Result) WriteNewOwnerOnly<TResult>(
        string directory, string stem, DateTime stamp, string extension, Func<Stream, TResult> write)
    {
        ArgumentNullException.ThrowIfNull(write);

        var (stream, path) = CreateNewOwnerOnly(directory, stem, stamp, extension);
        try
        {
            TResult result;
            using (stream)
            {
                result = write(stream);
                // A writer that disposed the stream (a GZipStream or StreamWriter without
                // leaveOpen) already flushed it; only an open stream is forced to disk here.
                if (stream.CanWrite) stream.Flush(flushToDisk: true);
            }
            return (path, result);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    /// <summary>Creates <paramref name="path"/>, which must not exist, readable and writable by the current user only.</summary>
    private static FileStream OpenOwnerOnly(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
        }

        using var identity = WindowsIdentity.GetCurrent();
        var security = new FileSecurity();
        // Protected: nothing is inherited from the directory, so only the rule below applies.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(identity.User!);
        security.AddAccessRule(new FileSystemAccessRule(
            identity.User!, FileSystemRights.FullControl, AccessControlType.Allow));
        return new FileInfo(path).Create(
            FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None,
            bufferSize: 4096, FileOptions.None, security);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // The caller's own error is the one worth reporting.
        }
    }
}
