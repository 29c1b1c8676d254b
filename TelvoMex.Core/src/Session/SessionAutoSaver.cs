using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using System.Collections.Generic;

namespace TelvoMex.Core.Session;

/// <summary>
/// Periodic snapshot of the current session to an autosave directory, so an app
/// that dies without a clean exit (runtime abort, OOM, OS kill, debugger stop)
/// loses at most one interval.
/// </summary>
/// <remarks>
/// <para>
/// The autosave directory is a machine-wide location where several TelvoMex
/// windows can run at once. So file names carry a per-instance owner token,
/// claimed as an advisory lock on a small slot file in the same directory: the
/// first slot nobody holds names this instance's files, so no window's save can
/// collide with another window's on disk; it is released on dispose, and a dead
/// window's slot is free to be claimed again. Only files matching
/// <c>autosave_*.ipv.xml.gz</c> are subject to retention.
/// </para>
/// <para>
/// Retention is three rules: keep at most <see cref="MaxFiles"/> files of this
/// window plus untokened ones (0 = unlimited), delete any file older than
/// <see cref="Retention"/> (0 = keep forever), and never let the directory hold
/// more than <see cref="SharedDirectoryCeiling"/> files across all owners. Ages
/// and ordering use the UTC stamp in the file name, falling back to the last
/// write time only for names without one.
/// </para>
/// <para>
/// Leftover <c>.tmp</c> files of interrupted saves are removed on every retention
/// pass (<see cref="SweepOrphanedTempFiles"/>).
/// </para>
/// </remarks>
public class SessionAutoSaver : IDisposable, IAsyncDisposable
{
    /// <summary>Default interval between automatic snapshots: 5 minutes.</summary>
    public const int DefaultIntervalMinutes = 5;

    /// <summary>Default retention window for automatic snapshots: 7 days.</summary>
    public const int DefaultRetentionDays = 7;

    /// <summary>Default maximum number of automatic snapshots (including the latest): 10.</summary>
    public const int DefaultMaxFiles = 10;

    /// <summary>File-name prefix distinguishing automatic snapshots from user-named saves.</summary>
    public const string FileNamePrefix = "autosave_";

    /// <summary>File-name suffix for saves — the compact <c>.ipv.xml.gz</c> form.</summary>
    public const string FileNameSuffix = ".ipv.xml.gz";

    /// <summary>Prefix of a window slot-lock file — a small advisory lock whose
    /// owner token (<c>w1</c>, <c>w2</c>, …, the number being the slot) names the
    /// files this window's autosaver writes.</summary>
    public const string SlotLockPrefix = "instance-";

    /// <summary>Suffix of a window slot-lock file.</summary>
    public const string SlotLockSuffix = ".lock";

    /// <summary>Slots probed before giving up on window tokens.</summary>
    private const int MaxSlotProbes = 64;

    private readonly string _autoSaveDirectory;
    private readonly XmlSessionSerializer _serializer;
    private readonly ILogger<SessionAutoSaver> _logger;
    private CancellationTokenSource? _cts;
    private Task? _runLoop;
    private bool _started;

    // Window identity: the slot file is locked for this instance's whole
    // lifetime (so no other window can claim the slot and its token); the
    // token stays null when no slot could be claimed, and the session then
    // saves under untokened names.
    private FileStream? _slotLock;
    private string? _instanceToken;
    private bool _slotClaimAttempted;

    /// <summary>
    /// Callback returning the session to snapshot; invoked on the timer thread.
    /// Empty snapshots are skipped.
    /// </summary>
    public Func<SessionDocument>? GetCurrentSession { get; set; }

    /// <summary>The automatic-export interval; <see cref="TimeSpan.Zero"/> disables saving.</summary>
    public TimeSpan Interval { get; private set; }

    /// <summary>The retention window; <see cref="TimeSpan.Zero"/> keeps snapshots forever.</summary>
    public TimeSpan Retention { get; private set; }

    /// <summary>The file-budget cap (including the latest); <c>0</c> means unlimited.</summary>
    public int MaxFiles { get; private set; }

    /// <summary>Whether saving is enabled (interval greater than zero).</summary>
    public bool IsEnabled => Interval > TimeSpan.Zero;

    /// <summary>The autosave directory this saver writes and prunes.</summary>
    public string AutoSaveDirectory => _autoSaveDirectory;

    /// <summary>
    /// The owner token of this saver's window slot (<c>"w1"</c>, <c>"w2"</c>, …),
    /// or <see langword="null"/> if no slot has been claimed — every name the
    /// saver writes then carries no token.
    /// </summary>
    public string? InstanceToken => _instanceToken;

    /// <summary>
    /// The directory-wide file ceiling derived from the per-window
    /// <paramref name="maxFiles"/> cap: <c>maxFiles * SharedDirectoryCeilingFactor</c>.
    /// <c>maxFiles</c> of zero or less (unlimited per window) yields 0, which
    /// disables the ceiling as well.
    /// </summary>
    public static int SharedDirectoryCeiling(int maxFiles)
        => maxFiles <= 0 ? 0 : maxFiles * SharedDirectoryCeilingFactor;

    /// <summary>Ceiling multiple of the per-window budget the directory scan
    /// applies across all owners — see <see cref="SharedDirectoryCeiling"/>.</summary>
    public const int SharedDirectoryCeilingFactor = 4;

    /// <summary>
    /// The file name a save stamps at <paramref name="utcNow"/> under window
    /// <paramref name="instanceToken"/> (<c>null</c> = an untokened name): the
    /// millisecond stamp is the file's identity <i>and</i> its age —
    /// <see cref="GetStampedTimestamp"/> reads it back for retention. The token
    /// sits between the prefix and the stamp
    /// (<c>autosave_w2_yyyyMMdd_HHmmssfff.ipv.xml.gz</c>).
    /// </summary>
    public static string BuildAutoSaveFileName(string? instanceToken, DateTimeOffset utcNow)
        => instanceToken is null
            ? $"{FileNamePrefix}{utcNow:yyyyMMdd_HHmmssfff}{FileNameSuffix}"
            : $"{FileNamePrefix}{instanceToken}_{utcNow:yyyyMMdd_HHmmssfff}{FileNameSuffix}";

    /// <summary>
    /// Parses the UTC timestamp stamped into <paramref name="fileName"/>
    /// by <see cref="BuildAutoSaveFileName"/>, understanding an optional
    /// window-owner token between the prefix and the stamp;
    /// <see langword="null"/> for a name the saver did not write.
    /// </summary>
    public static DateTimeOffset? GetStampedTimestamp(string fileName)
    {
        if (!fileName.StartsWith(FileNamePrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        if (!fileName.EndsWith(FileNameSuffix, StringComparison.OrdinalIgnoreCase))
            return null;

        // The span between prefix and suffix is "[wN_]yyyyMMdd_HHmmssfff".
        var stamp = fileName.AsSpan(
            FileNamePrefix.Length,
            fileName.Length - FileNamePrefix.Length - FileNameSuffix.Length);

        // <token>_ ahead of the stamp is skipped: a file carrying it still ages
        // by its own embedded stamp.
        if (stamp.Length > 1 && char.ToLowerInvariant(stamp[0]) is 'w')
        {
            var digitEnd = 1;
            while (digitEnd < stamp.Length && char.IsAsciiDigit(stamp[digitEnd]))
                digitEnd++;

            if (digitEnd > 1 && digitEnd < stamp.Length && stamp[digitEnd] is '_')
                stamp = stamp[(digitEnd + 1)..];
        }

        return DateTimeOffset.TryParseExact(
            stamp, "yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var when)
                ? when
                : null;
    }

    /// <summary>
    /// The window owner token a stamped name carries (<c>"w2"</c>), or
    /// <see langword="null"/> for an untokened name.
    /// </summary>
    public static string? GetOwnerToken(string fileName)
    {
        if (!fileName.StartsWith(FileNamePrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var rest = fileName.AsSpan(FileNamePrefix.Length);
        if (rest.Length < 3 || char.ToLowerInvariant(rest[0]) is not 'w')
            return null;

        var digitEnd = 1;
        while (digitEnd < rest.Length && char.IsAsciiDigit(rest[digitEnd]))
            digitEnd++;

        // The token is rebuilt as lowercase "w" plus its digits, so "W3_" and "w3_" match the same
        // owner in retention.
        return digitEnd == 1 || digitEnd >= rest.Length || rest[digitEnd] is not '_'
            ? null
            : string.Concat("w", rest[1..digitEnd]);
    }

    private readonly object _writeLock = new();

    /// <summary>
    /// Creates a new auto-saver.
    /// </summary>
    public SessionAutoSaver(
        string autoSaveDirectory,
        XmlSessionSerializer serializer,
        ILogger<SessionAutoSaver> logger,
        TimeSpan? interval = null,
        TimeSpan? retention = null,
        int maxFiles = DefaultMaxFiles)
    {
        _autoSaveDirectory = autoSaveDirectory;
        _serializer = serializer;
        _logger = logger;
        Interval = interval ?? TimeSpan.FromMinutes(DefaultIntervalMinutes);
        Retention = retention ?? TimeSpan.FromDays(DefaultRetentionDays);
        MaxFiles = maxFiles;

        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(_autoSaveDirectory);
    }

    /// <summary>
    /// Starts the periodic snapshot loop (when enabled) and applies retention once.
    /// </summary>
    public void Start()
    {
        // _started is set before the loop starts, so Reconfigure from here on restarts the loop
        // when the interval changes.
        _started = true;
        StartLoop();
        // Retention also runs while saving is disabled, so old files are still pruned.
        EnforceRetention();
    }

    private void StartLoop()
    {
        if (!IsEnabled)
        {
            _logger.LogInformation(
                "AutoSaver disabled (interval = 0): directory={Dir}", _autoSaveDirectory);
            return;
        }

        _cts = new CancellationTokenSource();
        _runLoop = RunLoopAsync(Interval, _cts.Token);
        _logger.LogInformation(
            "AutoSaver started: directory={Dir}, interval={Interval}s, retention={Retention} days, maxFiles={MaxFiles}",
            _autoSaveDirectory, Interval.TotalSeconds, Retention.TotalDays, MaxFiles);
    }

    /// <summary>
    /// Applies a new interval/retention/max-files. Restarts the snapshot loop
    /// promptly when <paramref name="interval"/> changes on a started saver,
    /// rather than letting the next save arrive on the previous cadence.
    /// </summary>
    public void Reconfigure(TimeSpan interval, TimeSpan retention, int maxFiles)
    {
        var intervalChanged = interval != Interval;

        Interval = interval;
        Retention = retention;
        MaxFiles = maxFiles;

        _logger.LogInformation(
            "AutoSaver reconfigured: interval={Interval}s, retention={Retention} days, maxFiles={MaxFiles}, enabled={Enabled}",
            interval.TotalSeconds, retention.TotalDays, maxFiles, IsEnabled);

        // Only a started saver owns a snapshot loop; a saver configured before
        // Start picks its interval up there.
        if (_started && intervalChanged)
        {
            DetachLoop();
            StartLoop();
        }

        EnforceRetention();
    }

    /// <summary>
    /// Cancels the current snapshot loop without waiting for it, and disposes its
    /// cancellation source once the loop has exited — what <see cref="StopAsync" />
    /// does, minus the wait, for a caller re-arming a new loop right away.
    /// </summary>
    private void DetachLoop()
    {
        var cts = _cts;
        var loop = _runLoop;

        _cts = null;
        _runLoop = null;

        if (cts is null)
            return;

        try
        {
            // Cancel can throw ObjectDisposedException when StopAsync has already disposed the
            // source.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already cancelled and disposed by a concurrent StopAsync(), which
            // takes the fields first under no lock — the new loop is safe to start.
            return;
        }

        // Dispose after the loop has observed the cancellation, not racing into it.
        _ = DisposeWhenLoopExitsAsync(cts, loop);
    }

    /// <summary>
    /// Cancels and awaits the snapshot loop, and disposes the loop's
    /// cancellation source. Safe to call without <see cref="Start" /> having run
    /// first; a second call has nothing left to stop.
    /// </summary>
    public async Task StopAsync()
    {
        // The fields are taken and cleared before awaiting, so a second call finds null and
        // returns at once.
        var cts = _cts;
        var loop = _runLoop;

        _cts = null;
        _runLoop = null;

        if (cts is null)
            return;

        await cts.CancelAsync().ConfigureAwait(false);

        if (loop is not null)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        cts.Dispose();
    }

    /// <summary>
    /// Takes a snapshot immediately. Returns <see langword="true"/> when a file
    /// was written; <see langword="false"/> when auto-save is disabled, there is
    /// no snapshot callback, the callback throws, the session is empty, or the
    /// write fails — the last stored snapshot is left intact.
    /// </summary>
    public bool SaveNow()
    {
        if (!IsEnabled)
            return false;

        if (GetCurrentSession is null)
            return false;

        SessionDocument snapshot;
        try
        {
            snapshot = GetCurrentSession();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Auto-save skipped — snapshot callback threw");
            return false;
        }

        if (snapshot is null || snapshot.IsEmpty)
        {
            // Expected while the app is idle with no probing.
            _logger.LogTrace(
                "Auto-save skipped — nothing captured yet (no populated trace tab, no monitor targets)");
            return false;
        }

        // The slot claim and the write happen under _writeLock, so concurrent
        // callers never race for the token or the file it names.
        lock (_writeLock)
        {
            try
            {
                var token = ClaimInstanceSlotOnce();
                // The name's stamp has millisecond resolution, so two saves in the same
                // millisecond would write the same name.
                var fileName = BuildAutoSaveFileName(token, DateTimeOffset.UtcNow);
                var filePath = Path.Combine(_autoSaveDirectory, fileName);

                _serializer.Save(snapshot, filePath);

                var size = new FileInfo(filePath).Length;
                _logger.LogDebug(
                    "Auto-saved session to {Path} ({Size} bytes, {Traces} trace(s), {Hops} hop(s))",
                    filePath, size, snapshot.TraceSessions.Count,
                    snapshot.TraceSessions.Sum(t => t.Hops.Count));
            }
            catch (Exception exception)
            {
                // Retention is skipped; the next tick tries again.
                _logger.LogWarning(exception, "Auto-save failed");
                return false;
            }
        }

        // Retention runs only after a write succeeds, so a failing disk does not prune the
        // snapshots already stored.
        EnforceRetention();
        return true;
    }

    private async Task RunLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        // Wait one interval, snapshot once, repeat; a running tick never
        // overlaps the next. The timer is disposed when the loop exits.
        using var timer = new PeriodicTimer(interval);

        // WaitForNextTickAsync throws OperationCanceledException on cancel; StopAsync and
        // DisposeWhenLoopExitsAsync catch it.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                SaveNow();
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(exception, "Auto-save tick failed");
            }
        }
    }

    /// <summary>
    /// Prunes the autosave directory across up to three policies (each optional),
    /// with files ordered newest first by their stamped time: of this window's
    /// files and the untokened ones, those past <see cref="MaxFiles"/> go; any file
    /// older than <see cref="Retention"/> goes; and past the directory-wide ceiling
    /// (<see cref="SharedDirectoryCeiling"/>) the oldest remaining files go
    /// regardless of owner. A failed directory scan deletes nothing.
    /// </summary>
    public void EnforceRetention()
    {
        List<FileInfo> files;
        try
        {
            // Newest first by stamped time (last write time for unstamped names),
            // the name as tie-break.
            files = Directory.GetFiles(_autoSaveDirectory, $"{FileNamePrefix}*{FileNameSuffix}")
                .Select(f => new FileInfo(f))
                .Where(f => f.Exists)
                .OrderByDescending(f => GetStampedTimestamp(f.Name) ?? new DateTimeOffset(f.LastWriteTimeUtc))
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "=== auto-save retention === aborted: directory listing failed for {Dir}", _autoSaveDirectory);
            return;
        }

        SweepOrphanedTempFiles();

        var mine = _instanceToken;
        var doomed = new List<FileInfo>();
        var doomedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Doom adds each file once, so a file past both the cap and the age limit is counted under
        // the first rule that caught it.
        void Doom(FileInfo file, ref int reason)
        {
            if (doomedPaths.Add(file.FullName))
            {
                doomed.Add(file);
                reason++;
            }
        }

        var overOwnCap = 0;
        var aged = 0;
        var overCeiling = 0;

        // The count cap covers this instance's own files and the untokened ones;
        // other windows' files are left to their own passes.
        if (MaxFiles > 0)
        {
            // Untokened files count against every window's cap, so any window may prune them.
            var ownFiles = files.Where(f =>
            {
                var owner = GetOwnerToken(f.Name);
                return owner is null || owner == mine;
            }).ToList();
            // Example: with MaxFiles 10 and 13 own files, the three oldest (indices 10 through 12)
            // go.
            for (var index = MaxFiles; index < ownFiles.Count; index++)
                Doom(ownFiles[index], ref overOwnCap);
        }

        if (Retention > TimeSpan.Zero)
        {
            // Age applies to every owner's files, the stamped time first.
            var cutoff = DateTimeOffset.UtcNow - Retention;
            foreach (var file in files)
            {
                var stamped = GetStampedTimestamp(file.Name) ?? new DateTimeOffset(file.LastWriteTimeUtc);
                if (stamped < cutoff)
                    Doom(file, ref aged);
            }
        }

        // The ceiling binds every owner: past it, what remains goes
        // oldest-first by timestamp whatever the token.
        var ceiling = SharedDirectoryCeiling(MaxFiles);
        if (ceiling > 0)
        {
            // The ceiling counts only the survivors of the first two rules; with MaxFiles 10 the
            // directory keeps at most the 40 newest.
            var beyondCeiling = files.Where(f => !doomedPaths.Contains(f.FullName)).ToList();
            for (var index = ceiling; index < beyondCeiling.Count; index++)
                Doom(beyondCeiling[index], ref overCeiling);
        }

        if (doomed.Count == 0)
            return;

        var deleted = 0;
        var removedOthers = 0;
        foreach (var file in doomed)
        {
            try
            {
                file.Delete();
                deleted++;
                // A file another window wrote — counted, not silent.
                var owner = GetOwnerToken(file.Name);
                // A file in another window's partition is counted only once its delete has gone
                // through.
                if (owner is not null && owner != mine)
                    removedOthers++;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Retention could not delete {File}", file.Name);
            }
        }

        _logger.LogInformation(
            "=== auto-save retention === kept {Kept}, deleted {Deleted} " +
            "({OverOwnCap} beyond this window's cap of {MaxFiles}, {Aged} older than {Days} days from any window, {OverCeiling} beyond the shared directory ceiling of {Ceiling}; {OtherWindows} belonged to other windows' partitions) as {Token} in {Dir}",
            files.Count - deleted, deleted, overOwnCap, MaxFiles, aged, Retention.TotalDays,
            overCeiling, ceiling, removedOthers, mine ?? "(no slot)", _autoSaveDirectory);
    }

    /// <summary>
    /// Claims a window slot once per instance, under the write lock: probes
    /// slot-lock files <c>instance-N.lock</c> upward through
    /// <see cref="MaxSlotProbes"/>, and the first this window can lock yields
    /// its owner token (<c>"wN"</c>) as <see cref="InstanceToken"/>; a slot held
    /// by a live window is skipped. When every slot is held, or a lock fails for
    /// any other reason, the result is null and the session saves untokened.
    /// </summary>
    private string? ClaimInstanceSlotOnce()
    {
        // The claim runs once per instance: if it failed, later saves stay untokened and do not
        // probe again.
        if (_slotClaimAttempted)
            return _instanceToken;

        _slotClaimAttempted = true;

        for (var slot = 1; slot <= MaxSlotProbes; slot++)
        {
            var path = Path.Combine(_autoSaveDirectory, $"{SlotLockPrefix}{slot}{SlotLockSuffix}");
            try
            {
                // FileShare.None holds the slot for the life of the stream; a second window's open
                // fails with IOException and moves on to the next slot.
                _slotLock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                _instanceToken = $"w{slot}";
                _logger.LogDebug("AutoSaver claimed window slot {Token} in {Dir}", _instanceToken, _autoSaveDirectory);
                return _instanceToken;
            }
            catch (IOException)
            {
                // Held by a live window — next slot.
                continue;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,
                    "AutoSaver could not claim a window slot in {Dir}; falling back to untokened auto-save names (retention behaves as one shared budget for this window's files)",
                    _autoSaveDirectory);
                // Errors other than IOException (access denied, for example) would likely hit
                // every slot, so the probing stops.
                return null;
            }
        }

        _logger.LogWarning(
            "AutoSaver found all {Max} window slots taken in {Dir}; falling back to untokened auto-save names",
            MaxSlotProbes, _autoSaveDirectory);
        return null;
    }

    /// <summary>
    /// Releases the window slot's lock, so the token is free for the next window
    /// on this directory.
    /// </summary>
    private void ReleaseInstanceSlot()
    {
        var slot = _slotLock;
        _slotLock = null;

        try
        {
            slot?.Dispose();
        }
        catch
        {
            // Disposal failure on the lock is not actionable.
        }
    }

    /// <summary>
    /// Removes the directory's leftover <c>.tmp</c> files of interrupted saves
    /// (<c>*.ipv.xml.gz.tmp</c> and <c>*.ipv.xml.gz.*.tmp</c>). Failures are
    /// logged and ignored.
    /// </summary>
    private void SweepOrphanedTempFiles()
    {
        try
        {
            string[] patterns = [$"*{FileNameSuffix}.tmp", $"*{FileNameSuffix}.*.tmp"];
            foreach (var tmp in patterns.SelectMany(p => Directory.GetFiles(_autoSaveDirectory, p)).Distinct())
            {
                try
                {
                    File.Delete(tmp);
                    _logger.LogDebug("Swept orphaned temp file {File}", Path.GetFileName(tmp));
                }
                catch (Exception exception)
                {
                    _logger.LogTrace(exception, "Could not sweep {File}", tmp);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogTrace(exception, "Temp-file sweep failed for {Dir}", _autoSaveDirectory);
        }
    }

    /// <summary>
    /// Stops the loop and writes a final snapshot — the quit path, where the
    /// session as it stands at exit is saved.
    /// </summary>
    public async Task FlushAndStopAsync()
    {
        await StopAsync();
        // This is set after StopAsync so a Reconfigure that runs before shutdown cannot start a
        // new loop.
        _started = false; // shutting down: no loop restarts on reconfigure
        // The final save still needs a nonzero Interval; a disabled saver writes nothing here.
        SaveNow();
    }

    /// <summary>
    /// Synchronous best-effort dispose: cancels the loop without waiting and
    /// releases the window slot — see <see cref="DisposeAsync" /> for the
    /// waiting variant.
    /// </summary>
    public void Dispose()
    {
        _started = false; // shutting down: no loop restarts on reconfigure
        DetachLoop();
        // The slot lock is held until dispose, so its token stays reserved for this window for its
        // whole lifetime.
        ReleaseInstanceSlot();
        // The loop may still be running after Dispose; DisposeAsync is the variant that waits for
        // it.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cancels the snapshot loop, waits for it, disposes the loop's
    /// cancellation source, and releases the window slot.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();

        ReleaseInstanceSlot();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The task <see cref="DetachLoop" /> fires and forgets: waits for the
    /// cancelled loop to exit (it may be mid-snapshot when the cancel lands),
    /// then disposes its cancellation source.
    /// </summary>
    internal static async Task DisposeWhenLoopExitsAsync(CancellationTokenSource cts, Task? loop)
    {
        if (loop is not null)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        cts.Dispose();
    }
}
