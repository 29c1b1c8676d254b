using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Settings;

/// <summary>
/// Serialises the read-merge-write cycle that <see cref="JsonSettingsStore.Save"/>
/// performs, across every process sharing the settings file: the
/// running app and each CLI invocation. Without it two processes interleave —
/// both read the same file, and the later write discards whatever the other
/// wrote in between.
/// </summary>
/// <remarks>
/// A named mutex, process-wide by name; <c>Local\</c> scopes the name to one
/// session. The name is derived from a hash of the settings-file path, so
/// every process using the same file shares one lock. Acquiring is
/// best-effort: where no lock can be had, the save proceeds unserialised.
/// </remarks>
internal sealed class SettingsFileLock : IDisposable
{
    /// <summary>How long a save waits for another process to finish its
    /// read-merge-write before proceeding anyway: a hung process must not
    /// make this one unable to save.</summary>
    internal static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(5);

    private readonly Mutex? _mutex;
    private readonly bool _held;

    private SettingsFileLock(Mutex? mutex, bool held)
    {
        _mutex = mutex;
        _held = held;
    }

    /// <summary>Acquires the lock for <paramref name="path"/>. Degrades to an
    /// unlocked handle — still disposable — rather than failing: serialising
    /// against a peer is best-effort, losing the save is not.</summary>
    internal static SettingsFileLock Acquire(string path, ILogger logger)
    {
        Mutex? mutex = null;
        try
        {
            // Opens the mutex of that name or creates it; the same path from any process yields
            // the same name.
            mutex = new Mutex(initiallyOwned: false, NameFor(path));
            bool held;
            try
            {
                // Waits at most AcquireTimeout (5 s); false means another holder kept the mutex
                // that long.
                held = mutex.WaitOne(AcquireTimeout);
            }
            catch (AbandonedMutexException)
            {
                // A previous holder crashed mid-save; ownership is handed to
                // us regardless, and the file itself is never left torn.
                held = true;
            }

            if (!held)
            {
                logger.LogWarning(
                    "Waited {Seconds:0.#}s for another TelvoMex instance to finish writing {Path} — saving anyway; a section changed by that instance in the meantime may be lost",
                    AcquireTimeout.TotalSeconds, path);
            }

            // An unheld handle is still returned so the caller's using block works; Dispose then
            // releases nothing.
            return new SettingsFileLock(mutex, held);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "No cross-instance settings lock available for {Path}", path);
            // Disposed here because no returned handle owns it.
            mutex?.Dispose();
            return new SettingsFileLock(null, false);
        }
    }

    public void Dispose()
    {
        try
        {
            // ReleaseMutex must run on the thread that acquired the mutex, and only while it is
            // owned, so a using block around this lock must not span an await.
            if (_held)
            {
                _mutex?.ReleaseMutex();
            }
        }
        catch (Exception)
        {
            // The mutex was abandoned or already released; nothing to undo.
        }

        _mutex?.Dispose();
    }

    /// <summary>
    /// <c>Local\</c> gives the per-session namespace; the name is built from
    /// the SHA256 of the uppercased settings-file path.
    /// </summary>
    internal static string NameFor(string path)
    {
        // Uppercasing makes paths that differ only in case share a lock. Different spellings of
        // one file, such as relative against absolute, get different names.
        var normalised = path.ToUpperInvariant();
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(normalised));

        // 128 bits of SHA256: collisions need another path whose uppercased
        // form hashes into the same sixteen bytes.
        return "Local\\TelvoMex.Settings." + Convert.ToHexString(digest)[..32];
    }
}
