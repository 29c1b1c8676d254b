using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelvoMex.Core.Annotations;

/// <summary>
/// A change to one annotation, persisted one at a time.
///
/// An annotation is keyed by (<see cref="Target"/>, <see cref="HopIp"/>). A whole-document
/// <see cref="AnnotationStore.SaveAsync"/> is unsafe against an existing file, because two views can each
/// hold a complete snapshot and the later whole-document write wipes the earlier one. Persisting a
/// delta — read the current document, apply just this change, write it back — cannot lose a
/// concurrent change made through the same gate.
/// </summary>
public readonly record struct AnnotationDelta
{
    /// <summary>
    /// This is private so every delta comes through Set or Remove, which validate target and hop.
    /// </summary>
    private AnnotationDelta(string target, string hopIp, string? text)
    {
        Target = target;
        HopIp = hopIp;
        Text = text;
    }

    /// <summary>The target is the per-target record the app keys every measurement by.</summary>
    public string Target { get; }

    /// <summary>The hop the annotation is about, by its IP.</summary>
    public string HopIp { get; }

    /// <summary>
    /// The new text. <c>null</c> is a removal — <see cref="AnnotationStore.RemoveAnnotation"/> drops
    /// the entry rather than storing an empty string, so the two read back alike.
    /// </summary>
    public string? Text { get; }

    /// <summary>Whether this delta removes an annotation rather than setting one.</summary>
    public bool IsRemoval => Text is null;

    /// <summary>Sets the annotation to exactly <paramref name="text"/>.</summary>
    public static AnnotationDelta Set(string target, string hopIp, string text)
    {
        // A null here would read back as a removal, so Set refuses it. Blank text is kept as-is
        // here; only FromEditedText turns blank into a removal.
        ArgumentNullException.ThrowIfNull(text);
        return new AnnotationDelta(Require(target, nameof(target)), Require(hopIp, nameof(hopIp)), text);
    }

    /// <summary>Removes the annotation for that (target, hop) pair, if there is one.</summary>
    public static AnnotationDelta Remove(string target, string hopIp) =>
        new(Require(target, nameof(target)), Require(hopIp, nameof(hopIp)), null);

    /// <summary>
    /// The delta the app's own convention implies: blank text removes the annotation. One definition
    /// for every editor, rather than each editor deciding what blank means.
    /// </summary>
    public static AnnotationDelta FromEditedText(string target, string hopIp, string? text) =>
        string.IsNullOrWhiteSpace(text) ? Remove(target, hopIp) : Set(target, hopIp, text);

    private static string Require(string value, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(value, name);
        return value;
    }
}

/// <summary>
/// File-based annotation store for persisting hop annotations as JSON.
///
/// Annotations are keyed by target IP, then by hop IP.
///
/// Concurrency: every read and change of the in-memory cache holds the lock, so a load, a
/// save, a single write and a removal interleave without corrupting the dictionary. File
/// writes in <see cref="MutateAsync"/> additionally go through a per-file gate, which reads the
/// on-disk document before applying a single delta — so two stores in one process writing the
/// same file never overwrite each other's in-between changes.
/// </summary>
public partial class AnnotationStore
{
    private readonly ILogger<AnnotationStore> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Both levels compare keys with OrdinalIgnoreCase, and every copy made in this class keeps
    /// that comparer.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _data = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One gate per annotation file, shared by every store in the process.
    ///
    /// Two <see cref="AnnotationStore"/> instances over the same path cannot share <c>this._lock</c>,
    /// so the cross-instance guarantee lives here, keyed by full path, compared case-insensitively.
    ///
    /// An entry is never removed, so the set of gates stays as small as the number of annotation files.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileGates = new(StringComparer.OrdinalIgnoreCase);

    private const int MoveAttempts = 4;

    private static readonly TimeSpan MoveRetryDelay = TimeSpan.FromMilliseconds(25);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Creates an annotation store.
    /// </summary>
    /// <param name="logger">Optional logger.</param>
    public AnnotationStore(ILogger<AnnotationStore>? logger = null) =>
        _logger = logger ?? NullLogger<AnnotationStore>.Instance;

    /// <summary>
    /// Gets the annotation for a specific hop on a target, or null if none exists.
    /// </summary>
    public string? GetAnnotation(string target, string hopIp)
    {
        lock (_lock)
        {
            if (_data.TryGetValue(target, out var hops) &&
                hops.TryGetValue(hopIp, out var annotation))
            {
                return annotation;
            }
            return null;
        }
    }

    /// <summary>
    /// Sets the annotation for a specific hop on a target.
    /// </summary>
    public void SetAnnotation(string target, string hopIp, string text)
    {
        _logger.LogDebug("SetAnnotation: target={Target}, hopIp={HopIp}, text length={TextLength}",
            target, hopIp, text.Length);
        lock (_lock)
        {
            // This changes only the cache. The next MutateAsync or LoadAsync replaces the whole
            // cache with the disk copy, which discards edits made only here.
            ApplyToDocument(_data, AnnotationDelta.Set(target, hopIp, text));
        }
    }

    /// <summary>
    /// Removes the annotation for a specific hop on a target.
    /// </summary>
    public void RemoveAnnotation(string target, string hopIp)
    {
        _logger.LogDebug("RemoveAnnotation: target={Target}, hopIp={HopIp}", target, hopIp);
        lock (_lock)
        {
            ApplyToDocument(_data, AnnotationDelta.Remove(target, hopIp));
        }
    }

    /// <summary>
    /// Gets all annotations for a specific target.
    /// Returns an empty dictionary if none exist.
    /// </summary>
    public Dictionary<string, string> GetAnnotationsForTarget(string target)
    {
        lock (_lock)
        {
            // A copy is returned so callers never touch the cache outside the lock.
            return _data.TryGetValue(target, out var hops)
                ? new Dictionary<string, string>(hops, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Applies one change and persists the result, guarding against a lost update.
    ///
    /// The file is read and this one change applied inside the same per-file gate as every other
    /// write, so a concurrent <see cref="MutateAsync"/> against the same path interleaves as
    /// "whole change, then whole change" rather than both changes racing on one whole document.
    /// The in-memory cache is only adopted once the file has been written — it is the disk copy plus
    /// this change, not an edit made on top of whatever happened to be cached.
    /// </summary>
    /// <param name="filePath">Path to the annotations JSON file.</param>
    /// <param name="delta">The change to persist.</param>
    public async Task MutateAsync(string filePath, AnnotationDelta delta)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        // Under contention the factory may run more than once, but GetOrAdd stores one semaphore
        // and hands that same one to every caller.
        var gate = FileGates.GetOrAdd(FullPath(filePath), _ => new SemaphoreSlim(1, 1));
        // A semaphore is used rather than lock because a lock cannot be held across await.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The read happens inside the gate. Reading before it would let two writers start from
            // the same old document, and the later write would drop the earlier change.
            var document = await ReadDocumentAsync(filePath).ConfigureAwait(false);
            ApplyToDocument(document, delta);
            await WriteDocumentAsync(filePath, document, replaceExisting: true).ConfigureAwait(false);
            // The cache is adopted only after the write succeeds. If the read or write throws, the
            // cache is left as it was, and the finally block still releases the gate.
            AdoptAsCache(document);
            _logger.LogInformation(
                "Annotation {Action} for target={Target} hop={HopIp} persisted to {FilePath} ({TargetCount} targets on disk)",
                delta.IsRemoval ? "removal" : "write", delta.Target, delta.HopIp, filePath, document.Count);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Saves the whole cache to a <em>new</em> annotations file: a snapshot/export.
    ///
    /// Refuses an existing file rather than replacing it: writing a snapshot back over a file that
    /// has since moved on would lose the changes made in between. <see cref="MutateAsync"/> is the
    /// way to change an existing file.
    /// </summary>
    public async Task SaveAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        // Existing files must be changed through MutateAsync. This method only creates new ones.
        if (File.Exists(filePath))
        {
            throw new InvalidOperationException(
                $"Refusing to replace the existing annotations file '{filePath}' with a whole-document write. " +
                "Persist one change at a time with MutateAsync (see #345).");
        }

        _logger.LogInformation("Writing an annotation snapshot to the new file {FilePath}", filePath);

        Dictionary<string, Dictionary<string, string>> snapshot;
        lock (_lock)
        {
            // The copy is taken under the lock so the file write below runs without holding it.
            snapshot = CopyDocument(_data);
        }

        await WriteDocumentAsync(filePath, snapshot, replaceExisting: false).ConfigureAwait(false);
        _logger.LogInformation(
            "Annotations saved: {TargetCount} targets to {FilePath}", snapshot.Count, filePath);
    }

    /// <summary>Loads annotations from a JSON file. Clears existing data first.</summary>
    public async Task LoadAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        _logger.LogInformation("Loading annotations from {FilePath}", filePath);

        var document = await ReadDocumentAsync(filePath).ConfigureAwait(false);
        AdoptAsCache(document);

        _logger.LogInformation("Annotations loaded: {TargetCount} targets from {FilePath}",
            document.Count, filePath);
    }

    private static async Task<Dictionary<string, Dictionary<string, string>>> ReadDocumentAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            // A missing file reads as an empty document, so the first MutateAsync creates the
            // file.
            return NewDocument();
        }

        try
        {
            await using var stream = File.OpenRead(filePath);
            var data = await JsonSerializer.DeserializeAsync<Dictionary<string, Dictionary<string, string>>>(stream)
                .ConfigureAwait(false);
            // A JSON null literal deserializes to null and is treated as empty. The copy applies
            // OrdinalIgnoreCase, which the deserializer's own dictionaries do not use. Keys
            // differing only in case collapse, and the later one wins.
            return data is null ? NewDocument() : CopyDocument(data);
        }
        catch (JsonException ex)
        {
            // The distinct exception stops MutateAsync before it writes, so an unreadable file is
            // never replaced. I/O errors pass through unchanged.
            throw new InvalidDataException(
                $"'{filePath}' is not a readable annotations file, so it will not be overwritten. " +
                "Move it aside to start a new one.", ex);
        }
    }

    /// <summary>
    /// Writes a whole document beside <paramref name="filePath"/> first and then moves it into place,
    /// so a reader never sees a half-written file. With <paramref name="replaceExisting"/> false an
    /// existing file is refused by the move itself rather than overwritten.
    /// </summary>
    private static async Task WriteDocumentAsync(
        string filePath, Dictionary<string, Dictionary<string, string>> document, bool replaceExisting)
    {
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Same directory as the target, so the move is a rename on one volume.
        var tempPath = Path.Combine(directory ?? string.Empty,
            "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, document, JsonOptions).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Move(tempPath, fullPath, overwrite: replaceExisting);
                    return;
                }
                // A sharing violation from a reader or scanner holding the target is retried; a
                // target that appeared while replaceExisting is false is not.
                catch (IOException) when (attempt < MoveAttempts && (replaceExisting || !File.Exists(fullPath)))
                {
                    await Task.Delay(MoveRetryDelay).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Left only when the write or the move failed.
            try
            {
                File.Delete(tempPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Applies one <see cref="AnnotationDelta"/> to a document in place.</summary>
    private static void ApplyToDocument(
        Dictionary<string, Dictionary<string, string>> document, AnnotationDelta delta)
    {
        if (delta.IsRemoval)
        {
            if (!document.TryGetValue(delta.Target, out var hops))
            {
                return;
            }
            hops.Remove(delta.HopIp);
            // A target left with no hops is dropped, so removing the last note leaves the document
            // as if it had never been set.
            if (hops.Count == 0)
            {
                document.Remove(delta.Target);
            }
            return;
        }

        if (!document.TryGetValue(delta.Target, out var targetHops))
        {
            targetHops = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            document[delta.Target] = targetHops;
        }
        // Text is non-null here because removals returned above.
        targetHops[delta.HopIp] = delta.Text!;
    }

    /// <summary>Replaces the in-memory cache with a copy of a freshly read or written document.</summary>
    private void AdoptAsCache(Dictionary<string, Dictionary<string, string>> document)
    {
        lock (_lock)
        {
            _data.Clear();
            foreach (var (target, hops) in document)
            {
                // The hop dictionaries are copied so the cache shares no instance with the
                // document passed in.
                _data[target] = new Dictionary<string, string>(hops, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    private static Dictionary<string, Dictionary<string, string>> NewDocument() =>
        new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Dictionary<string, string>> CopyDocument(
        Dictionary<string, Dictionary<string, string>> source)
    {
        var copy = NewDocument();
        foreach (var (target, hops) in source)
        {
            copy[target] = new Dictionary<string, string>(hops, StringComparer.OrdinalIgnoreCase);
        }
        return copy;
    }

    /// <summary>
    /// A stable key for one file, so two spellings of it share a gate.
    /// </summary>
    private static string FullPath(string filePath)
    {
        try
        {
            // Relative paths resolve against the current directory, so "a.json" and "./a.json" get
            // one gate.
            return Path.GetFullPath(filePath);
        }
        catch
        {
            // Not a syntactically valid path: use it as typed, and let the file write report the
            // real error.
            return filePath;
        }
    }
}
