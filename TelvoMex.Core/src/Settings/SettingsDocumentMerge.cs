using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelvoMex.Core.Settings;

/// <summary>
/// Merges one instance's in-memory settings onto the settings file another
/// instance may have written since, without carrying across any value the
/// instance never changed: the instance serialises a baseline — what it
/// loaded from the file or last saved — and its new proposal; any value the
/// proposal still has equal to the baseline is "untouched" and the file's
/// own value wins.
/// </summary>
/// <remarks>
/// Objects are merged property by property; every other value (including
/// arrays) is compared whole. A value the file does not hold is written as
/// this instance has it. Unparseable input falls back to the proposal as-is.
/// </remarks>
internal static class SettingsDocumentMerge
{
    internal static string Merge(string baselineJson, string incomingJson, string? fileJson)
    {
        // With no file text at all, the proposal is written unchanged.
        if (string.IsNullOrWhiteSpace(fileJson))
        {
            return incomingJson;
        }

        JsonNode? baseline;
        JsonNode? incoming;
        JsonNode? onDisk;
        try
        {
            baseline = JsonNode.Parse(baselineJson);
            incoming = JsonNode.Parse(incomingJson);
            onDisk = JsonNode.Parse(fileJson);
        }
        catch (JsonException)
        {
            // If any of the three documents fails to parse, the proposal wins whole.
            return incomingJson;
        }

        if (incoming is null)
        {
            return incomingJson;
        }

        // A file that is the literal null counts as holding no key, so every value comes from this
        // instance.
        JsonNode? merged = MergeNode(incoming, baseline, onDisk, filePresent: onDisk is not null);
        return merged?.ToJsonString(WriteOptions) ?? incomingJson;
    }

    /// <summary>
    /// <paramref name="mine"/> is this instance's value, <paramref name="baseline"/>
    /// what it loaded, <paramref name="file"/> the value on disk now, and
    /// <paramref name="filePresent"/> whether the file holds the key at all.
    /// Returns the value to persist; child values are cloned into the result,
    /// since a node has a single parent.
    /// </summary>
    private static JsonNode? MergeNode(JsonNode? mine, JsonNode? baseline, JsonNode? file, bool filePresent)
    {
        // The result holds exactly this instance's keys: a key found only in the file or only in
        // the baseline is not carried over.
        if (mine is JsonObject mineObject)
        {
            var baselineObject = baseline as JsonObject;
            // Where this instance has an object and the file holds a value of another kind, the
            // file value is treated as absent, so every child below comes from this instance.
            var fileObject = filePresent ? file as JsonObject : null;
            var result = new JsonObject();
            foreach (var (name, child) in mineObject)
            {
                JsonNode? baselineChild = null;
                baselineObject?.TryGetPropertyValue(name, out baselineChild);
                JsonNode? fileChild = null;
                bool childInFile = fileObject is not null && fileObject.TryGetPropertyValue(name, out fileChild);
                result[name] = MergeNode(child, baselineChild, fileChild, childInFile)?.DeepClone();
            }

            return result;
        }

        // For a leaf or an array, this instance's value wins if it changed or if the file lacks
        // the key. E.g. baseline 256, file 512: mine 256 persists 512, mine 300 persists 300.
        if (!filePresent || !JsonNode.DeepEquals(mine, baseline))
        {
            return mine;
        }

        return file;
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
