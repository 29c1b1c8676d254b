using System.Text.Json;
using System.Text.Json.Nodes;
using TelvoMex.Core.Settings;
using Microsoft.Extensions.Logging;

namespace TelvoMex.Core.Privacy;

/// <summary>
/// Reads and writes <c>settings.privacy.wifiNetworkName</c> in the document at
/// <b>the path <c>JsonSettingsStore</c>'s loader opened</b>
/// (<see cref="JsonSettingsStore.ActiveFilePath"/>), not a default path. The JSON object model
/// only touches <c>privacy.wifiNetworkName</c>, so every other setting in the file round-trips
/// intact.
/// </summary>
/// <remarks>
/// When the store is not a <see cref="JsonSettingsStore"/>, the choice is read from and saved
/// through the store's current snapshot instead.
/// </remarks>
internal static class PersistedPrivacyChoice
{
    /// <summary>
    /// Keys match the settings file's JSON property names; renaming either orphans saved choices.
    /// </summary>
    internal const string GroupKey = "privacy";
    internal const string ChoiceKey = "wifiNetworkName";

    /// <summary>
    /// Indented output keeps a rewritten file in the same layout as one written by hand.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// A value outside the known choices is treated as "Ask before reading it", so the user is
    /// asked rather than the name read.
    /// </summary>
    public static WifiNetworkNameChoice Normalise(WifiNetworkNameChoice raw)
        => Enum.IsDefined(raw) ? raw : WifiNetworkNameChoice.Ask;

    /// <summary>
    /// The choice on disk; <see langword="null"/> when the file could not be read this instant,
    /// which the caller must spell out rather than answer from its last known state.
    /// </summary>
    public static WifiNetworkNameChoice? Read(string path)
    {
        try
        {
            // A missing file means no choice has been made yet, so the user is asked; this is not
            // a read failure.
            if (!File.Exists(path)) return WifiNetworkNameChoice.Ask;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A file that parses but is not an object is treated as unreadable, never as "Ask".
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!document.RootElement.TryGetProperty(GroupKey, out var group) ||
                group.ValueKind != JsonValueKind.Object) return WifiNetworkNameChoice.Ask;
            // A missing, non-numeric or out-of-Int32 value becomes "Ask"; only I/O, access and
            // parse failures give null.
            if (!group.TryGetProperty(ChoiceKey, out var choice)
                || choice.ValueKind != JsonValueKind.Number || !choice.TryGetInt32(out var raw))
            {
                return WifiNetworkNameChoice.Ask;
            }
            return Normalise((WifiNetworkNameChoice)raw);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The document text with only this choice changed, or <see langword="null"/> when the
    /// text is not a settings object (the caller treats that as a save error and leaves the
    /// file alone — never overwriting what it could not read).
    /// </summary>
    public static string? WriteInto(string rawJson, WifiNetworkNameChoice choice)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(rawJson); }
        catch (JsonException) { return null; }

        // A non-object root returns null, so the caller reports an error instead of replacing the
        // file.
        if (node is not JsonObject root) return null;
        // A missing or non-object privacy group is replaced by a new one; other groups are left as
        // parsed.
        if (root[GroupKey] is not JsonObject group)
        {
            group = new JsonObject();
            root[GroupKey] = group;
        }
        group[ChoiceKey] = (int)choice;
        return root.ToJsonString(WriteOptions);
    }

    /// <summary>
    /// <paramref name="documentJson"/> with its <c>privacy.wifiNetworkName</c> made to read as
    /// <paramref name="fileJson"/>'s. A file without a numeric value takes the key away; where
    /// the value already reads as the file's, the document is returned unchanged.
    /// </summary>
    public static string KeepFileValue(string documentJson, string? fileJson)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(documentJson); }
        catch (JsonException) { return documentJson; }

        if (node is not JsonObject document || document[GroupKey] is not JsonObject group)
        {
            return documentJson;
        }

        // Null when the file is blank, unparsable or lacks a numeric value, which removes the key
        // from the document.
        var onDisk = ValueOnFile(fileJson);

        // The file's value is a clone (see ValueOnFile): a node that still belongs to the
        // file's document cannot be set into this one.
        if (onDisk is not null)
        {
            if (group.TryGetPropertyValue(ChoiceKey, out var current)
                && JsonNode.DeepEquals(current, onDisk))
            {
                return documentJson;
            }
            group[ChoiceKey] = onDisk;
        }
        else if (!group.Remove(ChoiceKey))
        {
            // The key was already absent, so the document is returned unchanged rather than
            // reformatted.
            return documentJson;
        }

        return document.ToJsonString(WriteOptions);
    }

    private static JsonNode? ValueOnFile(string? fileJson)
    {
        // Blank or null text counts as having no value on file.
        if (string.IsNullOrWhiteSpace(fileJson)) return null;

        JsonNode? node;
        try { node = JsonNode.Parse(fileJson); }
        catch (JsonException) { return null; }

        // Only a numeric JSON value is kept; a string "1" yields null, as in Read.
        return node is JsonObject file
            && file[GroupKey] is JsonObject fileGroup
            && fileGroup.TryGetPropertyValue(ChoiceKey, out var fileValue)
            && fileValue is JsonValue && fileValue.GetValueKind() == JsonValueKind.Number
                ? fileValue.DeepClone()
                : null;
    }

    internal static IPersistedPrivacyChoice For(ISettingsStore store, ILogger? logger)
        => store is JsonSettingsStore json
            ? new SettingsFileChoice(json)
            : new StoreSnapshotChoice(store, logger);

    private sealed class SettingsFileChoice(JsonSettingsStore store) : IPersistedPrivacyChoice
    {
        public WifiNetworkNameChoice? Read()
        {
            var choice = PersistedPrivacyChoice.Read(store.ActiveFilePath);
            // The store adopts the value just read, so its remembered choice matches the file.
            if (choice is { } observed) store.AdoptWifiNetworkNameChoice(observed);
            return choice;
        }

        public bool TryWrite(WifiNetworkNameChoice choice, out string? error)
            => store.TryWriteWifiNetworkNameChoice(choice, out error);
    }

    private sealed class StoreSnapshotChoice(ISettingsStore store, ILogger? logger) : IPersistedPrivacyChoice
    {
        public WifiNetworkNameChoice? Read()
            => Normalise(store.Current.Privacy.WifiNetworkName);

        public bool TryWrite(WifiNetworkNameChoice choice, out string? error)
        {
            var snapshot = store.Current;
            if (!store.TrySave(snapshot with { Privacy = snapshot.Privacy with
                {
                    WifiNetworkName = choice,
                } }, out error, logger))
            {
                return false;
            }

            // A save can succeed yet leave another value, so the value is read back and compared
            // with the choice, normalising an undefined value to "Ask".
            if (Normalise(store.Current.Privacy.WifiNetworkName) != choice)
            {
                error = "the settings store did not keep the choice "
                      + $"(settings file: {store.ActiveFilePath})";
                return false;
            }
            return true;
        }
    }
}
