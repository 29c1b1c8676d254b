using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Settings;

/// <summary>
/// Save helpers for <see cref="ISettingsStore"/> callers: each reports
/// a failed save the same way, as a message naming the settings file.
/// </summary>
public static class SettingsStoreExtensions
{
    /// <summary>
    /// Persists <paramref name="settings"/> via
    /// <see cref="ISettingsStore.Save"/>. A failure is logged with the
    /// settings-file path and returned as the full message (plus that path)
    /// for the caller to show — never swallowed.
    /// </summary>
    public static bool TrySave(
        this ISettingsStore store,
        TelvoMexSettings settings,
        out string? error,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            store.Save(settings);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // The exception's own message plus the path, so a caller can show it even without a
            // logger.
            error = ex.Message + " (settings file: " + store.ActiveFilePath + ")";
            // Logged only when a logger is passed; the error string is returned either way.
            logger?.LogError(ex, "Could not save settings to {Path}", store.ActiveFilePath);
            return false;
        }
    }

    /// <summary>
    /// Reads the current display settings, lets <paramref name="mutate"/> derive
    /// the next ones, and persists the result — the one place the display groups'
    /// read-modify-save sequence lives. An unchanged value saves nothing and
    /// reports success; a failed save reports the same way as
    /// <see cref="TrySave"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The mutation runs against <see cref="ISettingsStore.Current"/> at the
    /// moment of the save, not against a copy captured earlier.
    /// </para>
    /// <para>
    /// <paramref name="alongside"/> derives a sibling of
    /// <see cref="ISettingsStore.Current"/> that is persisted in the same single
    /// <see cref="ISettingsStore.Save"/> as the display change. It must
    /// keep <see cref="TelvoMexSettings.Display"/> equal to the snapshot's:
    /// display fields are composed through <paramref name="mutate"/> alone.
    /// When it is given, the save happens even if the display is unchanged.
    /// </para>
    /// </remarks>
    public static bool TryUpdateDisplay(
        this ISettingsStore store,
        Func<DisplaySettings, DisplaySettings> mutate,
        out string? error,
        ILogger? logger = null,
        Func<TelvoMexSettings, TelvoMexSettings>? alongside = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(mutate);
        // Read once: alongside and mutate both see this snapshot, and the save builds on it.
        TelvoMexSettings snapshot = store.Current;
        TelvoMexSettings document = alongside is null ? snapshot : alongside(snapshot);
        // Checked before mutate runs, so a rejected alongside leaves mutate uncalled and saves
        // nothing.
        if (document.Display != snapshot.Display)
        {
            throw new ArgumentException(
                "alongside must not write Display — display fields are composed through the mutate argument and nothing else (#469).",
                nameof(alongside));
        }

        DisplaySettings display = mutate(snapshot.Display);
        // The no-op shortcut applies only without alongside; with it, the save always runs.
        if (alongside is null && display == snapshot.Display)
        {
            error = null;
            return true;
        }

        // Display comes from mutate alone; every other section comes from alongside's result, or
        // from the snapshot.
        return store.TrySave(document with { Display = display }, out error, logger);
    }
}
