using System.Text.Json;
using System.Text.Json.Nodes;
using TelvoMex.Core.Dashboard;

namespace TelvoMex.Core.Settings;

/// <summary>
/// The one settings-schema migration. One pass runs on load for every
/// consumer of the settings file — the GUI and the CLI read the same file —
/// and stamps <see cref="TelvoMexSettings.SchemaVersion"/>, so the next save
/// records the settings as written against the current defaults.
/// </summary>
/// <remarks>
/// Only a file that predates the current schema is migrated. Its dashboard
/// capacity, when it equals the retired default, is raised to the current
/// default. This reports which values it retuned and the caller decides how
/// to say so.
/// </remarks>
internal static class SettingsMigrations
{
    /// <summary>The version this build writes and the newest it reads. Version
    /// 1 is every file written before the constant was introduced.</summary>
    internal const int CurrentSchemaVersion = 2;

    /// <summary>The dashboard capacity shipped before v1.16.0, before the
    /// derived one. Only an unmigrated file carrying it is raised.</summary>
    internal const int RetiredDefaultMaxTotalTargets = 256;

    /// <summary>
    /// Migrates <paramref name="parsed"/> when the document on disk predates the
    /// current schema; otherwise returns it with <c>Changed == false</c>. Applied
    /// on load, so existing users reach the new figure on their next launch.
    /// </summary>
    /// <param name="parsed">What the file deserialised to; must not be
    /// <see langword="null"/>.</param>
    /// <param name="wasPresentOnDisk">Whether a settings file existed at all. A
    /// first run has nothing to migrate — the version is stamped with the first
    /// real save — so an absent file must not read as an unmigrated one.</param>
    internal static SettingsMigrationOutcome Migrate(TelvoMexSettings? parsed, bool wasPresentOnDisk)
    {
        // Null is rejected despite the nullable parameter type.
        ArgumentNullException.ThrowIfNull(parsed);

        int originalVersion = parsed.SchemaVersion;
        // A file at or beyond the current version, including one from a newer build, is returned
        // untouched, as is a first run.
        if (!wasPresentOnDisk || originalVersion >= CurrentSchemaVersion)
        {
            return new SettingsMigrationOutcome(parsed, false, originalVersion, null);
        }

        int? raisedFrom = null;
        TelvoMexSettings migrated = parsed;
        // Only the exact retired figure is raised: a file holding 256 gets the derived default,
        // while one holding 255 or 512 keeps its value and is only stamped.
        if (parsed.Dashboard.MaxTotalTargets == RetiredDefaultMaxTotalTargets)
        {
            raisedFrom = RetiredDefaultMaxTotalTargets;
            migrated = migrated with
            {
                Dashboard = migrated.Dashboard with
                {
                    // The automatic capacity, saved explicitly.
                    MaxTotalTargets = TargetManager.DefaultMaxTotalTargets,
                },
            };
        }

        // Stamped whether or not the capacity moved, so a version-1 file is migrated once and
        // later loads skip the pass.
        migrated = migrated with { SchemaVersion = CurrentSchemaVersion };
        return new SettingsMigrationOutcome(migrated, true, originalVersion, raisedFrom);
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Writes a migration's result back into <paramref name="rawJson"/> — the
    /// document as read, never re-serialised whole — so persisting the stamped
    /// <c>schemaVersion</c> adds one key and a retuned capacity changes that one
    /// value: every other section, unknown key and future-version key survives
    /// exactly as the file had them. Returns <see langword="null"/> when
    /// nothing changed or <paramref name="rawJson"/> is not a readable JSON
    /// object, which a caller must treat as "could not persist", not as a
    /// reason to discard the file.
    /// </summary>
    internal static string? ApplyToDocument(string rawJson, SettingsMigrationOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // An unchanged outcome has nothing to write; the null here also reads as "not persisted".
        if (!outcome.Changed)
        {
            return null;
        }

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(rawJson);
        }
        catch (JsonException)
        {
            return null;
        }

        // A root that is an array or a scalar cannot take a key, so nothing is written.
        if (node is not JsonObject root)
        {
            return null;
        }

        // Key names are camel case to match the store's serializer; an existing schemaVersion is
        // overwritten.
        root["schemaVersion"] = (int?)outcome.Settings.SchemaVersion;
        if (outcome.CapacityRaisedFrom is not null)
        {
            // Without a dashboard object there is no capacity to correct; the
            // stamp above still applies.
            if (root["dashboard"] is JsonObject dashboard)
            {
                // Only this one key changes; the rest of the dashboard object stays as the file
                // has it.
                dashboard["maxTotalTargets"] = (int?)outcome.Settings.Dashboard.MaxTotalTargets;
            }
        }

        // Indented, like the store's own writes.
        return root.ToJsonString(WriteOptions);
    }
}

/// <summary>What a schema migration pass did. Numbers are carried, not
/// phrased, so each caller reports in its own medium.</summary>
/// <param name="Settings">The settings to load in place of what the file held.</param>
/// <param name="Changed">Whether anything differed from the file, including a
/// schema stamp that rewrote no value.</param>
/// <param name="PreviousSchemaVersion">The version the file declared.</param>
/// <param name="CapacityRaisedFrom">The pre-v1.16.0 capacity the file carried and
/// was moved off, when that is why the file changed.</param>
internal sealed record SettingsMigrationOutcome(
    TelvoMexSettings Settings,
    bool Changed,
    int PreviousSchemaVersion,
    int? CapacityRaisedFrom);
