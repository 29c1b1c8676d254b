using System.Text.Json;
using System.Text.Json.Nodes;
using TelvoMex.Core.Privacy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoMex.Core.Settings;

/// <summary>
/// <see cref="ISettingsStore"/> backed by a single JSON file at
/// <c>%APPDATA%\TelvoMex\settings.json</c> (Windows) /
/// <c>~/.config/TelvoMex/settings.json</c> (Unix), or — when a
/// <c>portable.marker</c> file sits beside the executable — a
/// <c>settings.json</c> beside the executable itself. Two calling
/// processes for the same file: the app (writes on Changed) and the CLI
/// (reads-modifies-persists on <c>--set key=value</c>, restart-to-apply).
/// A corrupt or unreadable file is moved aside to a .backup-{timestamp}
/// sibling and defaults are used — never silently discarded.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>The file this store reads and writes: <c>settings.json</c>
    /// beside the executable when a <c>portable.marker</c> sits there,
    /// otherwise <c>TelvoMex\settings.json</c> in the per-user roaming
    /// profile.</summary>
    internal static string ResolveSettingsPath()
    {
        try
        {
            // An empty base directory skips the marker check and falls through to the per-user
            // path.
            string baseDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                string marker = Path.Combine(baseDir, "portable.marker");
                // Only the marker's existence counts; its contents are never read.
                if (File.Exists(marker))
                {
                    return Path.Combine(baseDir, "settings.json");
                }
            }
        }
        catch
        {
            // An unreadable executable directory is not portable mode.
        }

        // Reached when there is no marker or the marker check threw.
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return Path.Combine(appData, "TelvoMex", "settings.json");
    }

    /// <summary>
    /// Camel case makes the keys match the names set by hand elsewhere ("schemaVersion",
    /// "dashboard", "maxTotalTargets"). Never-ignore writes null-valued properties too, so every
    /// model key appears in each serialised document and the merge can compare a cleared value
    /// against its baseline.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Four attempts with 25 ms between them: at most three sleeps, 75 ms in all, before the fourth
    /// failure escapes. Only the rename is retried, not the temp-file write.
    /// </summary>
    private const int MoveAttempts = 4;
    private const int MoveRetryDelayMs = 25;

    private readonly ILogger<JsonSettingsStore> _logger;
    /// <summary>
    /// Guards _current and orders this process's writes; SettingsFileLock orders them against other
    /// processes. Every path here takes this lock before that one.
    /// </summary>
    private readonly object _saveLock = new();
    private TelvoMexSettings _current;

    /// <summary>Latest loaded settings (thread-safe snapshot).</summary>
    public TelvoMexSettings Current
    {
        // This class only ever replaces the snapshot whole, so returning the reference under the
        // lock gives a consistent read.
        get { lock (_saveLock) return _current; }
    }

    /// <inheritdoc />
    public string ActiveFilePath { get; }

    /// <summary>Invoked after a successful <see cref="Save"/> with the new snapshot.</summary>
    public event EventHandler<TelvoMexSettings>? Changed;

    /// <summary>
    /// The path is resolved once here; ActiveFilePath stays the same for the store's lifetime.
    /// </summary>
    public JsonSettingsStore(ILogger<JsonSettingsStore>? logger = null) : this(ResolveSettingsPath(), logger) { }

    public JsonSettingsStore(string filePath, ILogger<JsonSettingsStore>? logger = null)
    {
        _logger = logger ?? NullLogger<JsonSettingsStore>.Instance;
        ActiveFilePath = filePath;
        // Load runs the migration pass but writes nothing; ApplyPendingMigration has to be called
        // afterwards to persist it.
        _current = Load();
    }

    /// <summary>
    /// What the one schema migration pass on load did, held until
    /// <see cref="ApplyPendingMigration"/> writes it back — the pass stamps
    /// <c>SchemaVersion</c>, but only something that rewrites the document
    /// makes that observable.
    /// </summary>
    private SettingsMigrationOutcome? _pendingMigration;

    /// <summary>
    /// Persists the migration pass applied on the last <see cref="Load"/>
    /// by merging the stamped <c>schemaVersion</c> — and the retuned
    /// dashboard capacity, if it applied — onto the file. Surgical, not a
    /// whole-file write: a full <c>Save(store.Current)</c> here would carry the
    /// launching instance's in-memory copy of every section over whatever a
    /// second running instance has saved since, which is what
    /// <see cref="MergeOntoFile"/> exists to prevent.
    /// </summary>
    internal void ApplyPendingMigration()
    {
        // Taken and cleared before the write, so a second call does nothing even when this write
        // fails; a failed write is retried by the next launch's load, not by this session.
        var migration = _pendingMigration;
        _pendingMigration = null;
        if (migration is null)
        {
            return;
        }

        try
        {
            // Same lock order as Save: the in-process lock first, then the cross-process mutex.
            lock (_saveLock)
            using (SettingsFileLock.Acquire(ActiveFilePath, _logger))
            {
                // A file that vanished since the load has nothing to stamp: the
                // version is saved with the user's next real change instead.
                if (!File.Exists(ActiveFilePath))
                {
                    _logger.LogWarning(
                        "Settings file at {Path} is gone — the migration is not written; this session uses the migrated values",
                        ActiveFilePath);
                    return;
                }

                // The file is re-read under the lock instead of reusing the load-time text, so
                // whatever another instance wrote since the load survives; only schemaVersion and,
                // if raised, the capacity are overwritten.
                string? json = SettingsMigrations.ApplyToDocument(File.ReadAllText(ActiveFilePath), migration);
                if (json is null)
                {
                    _logger.LogWarning(
                        "Settings file at {Path} could not be re-read as JSON — the migration is not written and is re-attempted on the next launch",
                        ActiveFilePath);
                    return;
                }

                WriteAtomically(ActiveFilePath, json);
            }

            _logger.LogDebug("Migrated settings written back to {Path}", ActiveFilePath);
        }
        catch (Exception ex)
        {
            // The in-memory value is still the migration's result, so the
            // fallback costs nothing this session: the next launch finds the
            // pre-migration version on disk and runs the same pass again.
            _logger.LogWarning(ex,
                "Could not write the migrated settings back to {Path} — this session uses the migrated values and the migration is re-attempted on the next launch",
                ActiveFilePath);
        }
    }

    /// <summary>Re-read from disk. Corrupt/unreadable files are moved to a
    /// .backup-{timestamp} sibling and replaced with defaults.</summary>
    internal TelvoMexSettings Load()
    {
        try
        {
            if (!File.Exists(ActiveFilePath))
            {
                // An existing directory without the file means something else
                // is reading or writing settings elsewhere, not a first run.
                string? dir = Path.GetDirectoryName(ActiveFilePath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    _logger.LogWarning(
                        "Settings directory {Dir} exists but settings.json does not — using defaults. If preferences appear to reset or a setting has no effect, something is reading or writing settings at a different path.",
                        dir);
                }
                else
                {
                    _logger.LogInformation("No settings file at {Path} (first run) — using defaults", ActiveFilePath);
                }

                return new TelvoMexSettings();
            }

            // Any exception from here on, whether I/O, malformed JSON or the legacy block's parse,
            // ends in the catch below, which moves the file aside.
            var json = File.ReadAllText(ActiveFilePath);
            TelvoMexSettings? parsed = JsonSerializer.Deserialize<TelvoMexSettings>(json, SerializerOptions);

            // A document that is the JSON literal null deserialises to null without throwing; it
            // is left in place, not moved aside.
            if (parsed is null)
            {
                _logger.LogWarning("Settings file at {Path} deserialized to null — using defaults", ActiveFilePath);
                return new TelvoMexSettings();
            }

            // Runs before the schema pass, so that pass sees the update-check values already
            // carried over.
            parsed = MigrateLegacyTelemetryBlock(parsed, json);

            // One schema pass for every consumer: a retired default capacity is
            // raised and the schema stamped, each exactly once.
            SettingsMigrationOutcome migration = SettingsMigrations.Migrate(parsed, wasPresentOnDisk: true);
            // Changed is also true for a stamp-only pass, so a file that needed no value change
            // still gets its version written back.
            if (migration.Changed)
            {
                if (migration.CapacityRaisedFrom is { } retired)
                {
                    _logger.LogWarning(
                        "Settings {Path}: Monitor-Mode dashboard capacity raised {OldCapacity} -> {NewCapacity}, schema stamped v{FromVersion} -> v{ToVersion}. That old figure was the default before v1.16.0 and every settings file saved by an earlier version carries it, whether or not anyone chose it, so it is migrated forward once to the derived default. To keep the old figure, set Settings > Probe > Monitor-Mode Dashboard > \"Max total targets\" back to it — a value saved from now on is kept as written.",
                        ActiveFilePath, retired, migration.Settings.Dashboard.MaxTotalTargets,
                        migration.PreviousSchemaVersion, migration.Settings.SchemaVersion);
                }
                else
                {
                    _logger.LogInformation(
                        "Settings {Path}: schema stamped v{FromVersion} -> v{ToVersion}; no value changed",
                        ActiveFilePath, migration.PreviousSchemaVersion, migration.Settings.SchemaVersion);
                }

                // Written back by ApplyPendingMigration, not from here: Load is
                // also a plain read, and the write-back must not happen on every
                // read of the file.
                _pendingMigration = migration;
                // This session uses the migrated values whether or not the write-back later
                // succeeds.
                parsed = migration.Settings;
            }

            _logger.LogDebug("Settings loaded from {Path} (schema v{Version})", ActiveFilePath, parsed.SchemaVersion);
            return parsed;
        }
        catch (Exception ex)
        {
            // The backup name has second resolution (14 UTC digits). With overwrite: false a
            // second corrupt load within the same second makes the move fail: that is logged, the
            // file stays where it is, and defaults are returned all the same.
            try
            {
                var backup = ActiveFilePath + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                File.Move(ActiveFilePath, backup, overwrite: false);
                _logger.LogWarning(
                    ex,
                    "Settings file at {Path} is corrupt — moved to {Backup}; using defaults",
                    ActiveFilePath, backup);
            }
            catch (Exception moveEx)
            {
                _logger.LogError(moveEx, "Failed to backup corrupt settings file at {Path}", ActiveFilePath);
            }

            return new TelvoMexSettings();
        }
    }

    /// <summary>Load-time migration for the one schema change: the
    /// pre-v1.11.0 root "telemetry": { "checkForUpdatesEnabled", …} object
    /// now maps to the nested update-check block. Each legacy value of the
    /// expected kind overrides the nested one; values of any other kind are
    /// ignored. The disclosure flag migrates so a returning user is never
    /// re-prompted.</summary>
    internal static TelvoMexSettings MigrateLegacyTelemetryBlock(
        TelvoMexSettings parsed, string rawJson)
    {
        // The legacy key is looked up in the raw text, not in the deserialised settings. A file
        // without it returns parsed unchanged.
        using var doc = JsonDocument.Parse(rawJson);
        if (!doc.RootElement.TryGetProperty("telemetry", out var legacy))
        {
            return parsed;
        }

        var nested = parsed.UpdateCheck;
        // Each legacy key applies only when it has the expected JSON kind; a quoted "true", a
        // number or null leaves the nested value as loaded.
        if (legacy.TryGetProperty("checkForUpdatesEnabled", out var opt) &&
            (opt.ValueKind == JsonValueKind.True || opt.ValueKind == JsonValueKind.False))
        {
            nested = nested with { CheckForUpdatesEnabled = opt.GetBoolean() };
        }

        // A string that is not a valid date/time offset is ignored the same way.
        if (legacy.TryGetProperty("lastUpdateCheckUtc", out var lastAt) &&
            lastAt.ValueKind == JsonValueKind.String &&
            lastAt.TryGetDateTimeOffset(out var parsedAt))
        {
            nested = nested with { LastUpdateCheckUtc = parsedAt };
        }

        if (legacy.TryGetProperty("hasSeenTelemetryDisclosure", out var seen) &&
            (seen.ValueKind == JsonValueKind.True || seen.ValueKind == JsonValueKind.False))
        {
            nested = nested with { HasSeenUpdateCheckDisclosure = seen.GetBoolean() };
        }

        if (legacy.TryGetProperty("dismissedUpdateVersion", out var dismissed) &&
            dismissed.ValueKind == JsonValueKind.String)
        {
            nested = nested with { DismissedUpdateVersion = dismissed.GetString() };
        }

        return parsed with { UpdateCheck = nested };
    }

    /// <inheritdoc />
    /// <remarks>
    /// Follows the atomic-replace contract of <see cref="WriteAtomically"/>.
    /// </remarks>
    public void Save(TelvoMexSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        TelvoMexSettings persisted;
        lock (_saveLock)
        {
            // Creating the directory needs no cross-process lock; creating one that already exists
            // does nothing.
            var dir = Path.GetDirectoryName(ActiveFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Held across read, merge and replace, so no other process can write between this
            // one's read of the file and its rename.
            using (SettingsFileLock.Acquire(ActiveFilePath, _logger))
            {
                // The merge result, not the argument, is what gets written.
                var json = MergeOntoFile(settings, out persisted);
                WriteAtomically(ActiveFilePath, json);
                // _current becomes the merged result, which is the baseline the next merge
                // compares against. Setting it to the argument would make values another instance
                // saved look like changes made here.
                _current = persisted;
                _logger.LogDebug("Settings saved to {Path}", ActiveFilePath);
            }
        }

        // Raised after both locks are released, so a slow handler does not hold up other savers;
        // handlers receive the merged settings. A failed save throws before this point and raises
        // nothing.
        Changed?.Invoke(this, persisted);
    }

    /// <summary>
    /// The JSON document holding every change this instance made since it
    /// last read the file and everything another instance wrote since:
    /// values this instance left equal to its last loaded or saved
    /// snapshot take the file's value. The file's persisted privacy choice
    /// is kept over this instance's. Falls back to the instance's document
    /// as-is when the file cannot be read or merged — merging must never be
    /// what a save fails on. Callers hold the save lock.
    /// </summary>
    private string MergeOntoFile(TelvoMexSettings settings, out TelvoMexSettings persisted)
    {
        // Proposal and baseline use the same options, so an unchanged value serialises to an
        // identical node and compares equal.
        var proposedJson = JsonSerializer.Serialize(settings, SerializerOptions);
        string? onDiskJson = null;
        try
        {
            if (File.Exists(ActiveFilePath))
            {
                onDiskJson = File.ReadAllText(ActiveFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not re-read {Path} before saving — writing this instance's document as-is", ActiveFilePath);
        }

        // With no file, or one that could not be read, there is nothing to merge against, so the
        // proposal is written as it stands.
        if (onDiskJson is null)
        {
            return WithoutSnapshotChoice(proposedJson, null, settings, out persisted);
        }

        try
        {
            // The baseline is the snapshot this instance last loaded or saved:
            // whatever the proposal still has equal to it was not changed here.
            string baselineJson = JsonSerializer.Serialize(_current, SerializerOptions);
            string merged = SettingsDocumentMerge.Merge(baselineJson, proposedJson, onDiskJson);
            // The file's privacy choice overrides this instance's, even one this instance changed.
            merged = PersistedPrivacyChoice.KeepFileValue(merged, onDiskJson);

            // Read back from the merged text so _current matches exactly what lands on disk,
            // including values taken from the file.
            persisted = JsonSerializer.Deserialize<TelvoMexSettings>(merged, SerializerOptions)
                ?? throw new JsonException("merged settings document deserialized to null");
            return merged;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "Could not merge this instance's settings onto {Path} — writing them as-is, which reverts any section another instance changed since this one started",
                ActiveFilePath);
            return WithoutSnapshotChoice(proposedJson, onDiskJson, settings, out persisted);
        }
    }

    /// <summary>
    /// The proposed document with the file's persisted privacy choice kept
    /// (<c>proposed</c>, <c>onDisk</c> and <c>settings</c> as
    /// <see cref="MergeOntoFile"/> sees them), and the settings it reads back
    /// as — or <c>settings</c> itself when that document cannot be parsed.
    /// Used when the instance's document cannot be merged.
    /// </summary>
    private static string WithoutSnapshotChoice(
        string proposed, string? onDisk, TelvoMexSettings settings, out TelvoMexSettings persisted)
    {
        string withoutSnapshot = PersistedPrivacyChoice.KeepFileValue(proposed, onDisk);
        try
        {
            persisted = JsonSerializer.Deserialize<TelvoMexSettings>(withoutSnapshot, SerializerOptions)
                ?? settings;
        }
        catch (JsonException)
        {
            // The outer callers always hand over a proposed document that
            // parses; this keeps the method total rather than throwing where
            // the fallback it serves is supposed to succeed.
            persisted = settings;
        }

        return withoutSnapshot;
    }

    /// <summary>
    /// Stores one Wi-Fi network name identifier choice with the
    /// atomic-replace contract of <see cref="Save"/>, but surgically: only
    /// <c>privacy.wifiNetworkName</c> is overlaid onto the document, so a
    /// whole-file write cannot carry this process's stale snapshot of every
    /// other section over whatever another instance saved since. Publishes
    /// nothing on <see cref="Changed"/>. Returns whether the choice is now on
    /// disk, read back after the write; on failure this store's snapshot is
    /// left as it was.
    /// </summary>
    internal bool TryWriteWifiNetworkNameChoice(
        WifiNetworkNameChoice choice, out string? error)
    {
        // Checked outside the try: an undefined value, such as a cast integer, throws instead of
        // being reported through error.
        if (!Enum.IsDefined(choice))
        {
            throw new ArgumentOutOfRangeException(nameof(choice), choice, "not a Wi-Fi network name choice");
        }

        try
        {
            lock (_saveLock)
            {
                var dir = Path.GetDirectoryName(ActiveFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (SettingsFileLock.Acquire(ActiveFilePath, _logger))
                {
                    // An existing file gets only the privacy key overlaid on its raw text. With no
                    // file there is nothing of another instance's to keep, so the whole snapshot
                    // is written with the choice set.
                    string? json = File.Exists(ActiveFilePath)
                        ? PersistedPrivacyChoice.WriteInto(File.ReadAllText(ActiveFilePath), choice)
                        : JsonSerializer.Serialize(
                            _current with { Privacy = _current.Privacy with { WifiNetworkName = choice } },
                            SerializerOptions);
                    // Null means the file's text is not a JSON object; the file is left untouched,
                    // not replaced.
                    if (json is null)
                    {
                        error = "the settings file is not a settings document TelvoMex can read, "
                            + "so it was left as it is (settings file: " + ActiveFilePath + ")";
                        _logger.LogWarning("Wi-Fi network name choice not written: {Path} is not a JSON object",
                            ActiveFilePath);
                        return false;
                    }

                    WriteAtomically(ActiveFilePath, json);

                    // Success is reported only after the value is read back from disk, not taken
                    // from the written text.
                    WifiNetworkNameChoice? readBack = PersistedPrivacyChoice.Read(ActiveFilePath);
                    if (readBack != choice)
                    {
                        error = "the settings file did not hold the choice after it was written "
                            + "(settings file: " + ActiveFilePath + ")";
                        _logger.LogWarning("Wi-Fi network name choice {Choice} written to {Path} read back as {ReadBack}",
                            choice, ActiveFilePath, readBack);
                        return false;
                    }

                    // The snapshot changes only after the read-back matched, so every failure path
                    // leaves it as it was.
                    _current = _current with { Privacy = _current.Privacy with { WifiNetworkName = choice } };
                }

                _logger.LogDebug("Wi-Fi network name choice written to {Path}", ActiveFilePath);
                error = null;
                return true;
            }
        }
        catch (Exception ex)
        {
            error = ex.Message + " (settings file: " + ActiveFilePath + ")";
            _logger.LogWarning(ex, "Could not write the Wi-Fi network name choice to {Path}", ActiveFilePath);
            return false;
        }
    }

    /// <summary>
    /// Brings the shared snapshot in line with the value a deferred reader
    /// found on disk, so a later standalone save reads what the file
    /// already holds instead of re-asking. Touches nothing but
    /// <see cref="TelvoMexSettings.Privacy"/>, and only when the normalised
    /// snapshot value differs.
    /// </summary>
    internal void AdoptWifiNetworkNameChoice(WifiNetworkNameChoice onDisk)
    {
        lock (_saveLock)
        {
            // Compared after normalising, so a snapshot value that already means the same choice
            // causes no replacement.
            if (PersistedPrivacyChoice.Normalise(_current.Privacy.WifiNetworkName) == onDisk)
            {
                return;
            }

            _current = _current with { Privacy = _current.Privacy with { WifiNetworkName = onDisk } };
        }
    }

    /// <summary>Atomic replace via a uniquely-named temp file + rename: the
    /// main settings file is always fully valid, and the unique names mean
    /// this process and any other instance never clobber each other's temp
    /// file. The rename retries the failures that clear within milliseconds
    /// — another process holding the file mid-replace. Only when the
    /// rename keeps failing does the last exception propagate — to its
    /// caller, never into the cleanup path, so the message names the real
    /// cause.</summary>
    private void WriteAtomically(string path, string json)
    {
        // The temp file sits beside the target so the final move stays within one directory.
        // Process id plus a GUID, e.g. settings.json.4120.<32 hex digits>.tmp, keeps concurrent
        // writers apart.
        var tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, json);
            Exception? lastFailure = null;
            for (var attempt = 1; attempt <= MoveAttempts; attempt++)
            {
                try
                {
                    // overwrite: true replaces the existing file in a single rename.
                    File.Move(tmp, path, overwrite: true);
                    return;
                }
                catch (Exception moveEx) when (
                    attempt < MoveAttempts && moveEx is IOException or UnauthorizedAccessException)
                {
                    // Only I/O and access failures on attempts 1 to 3 land here; the fourth
                    // attempt's failure, and any other exception type, leaves the loop directly.
                    lastFailure = moveEx;
                    _logger.LogDebug(moveEx,
                        "Settings rename attempt {Attempt}/{Total} lost a race for {Path} — retrying",
                        attempt, MoveAttempts, path);
                    Thread.Sleep(MoveRetryDelayMs);
                }
            }

            throw lastFailure ?? new IOException($"Could not replace {path}.");
        }
        finally
        {
            // Best-effort cleanup of an orphaned temp file; the rename above
            // normally consumes it. Runs success and failure alike, so it
            // can never overwrite the save's own exception.
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger.LogDebug(cleanupEx, "Could not remove temp settings file {Path}", tmp);
            }
        }
    }
}
